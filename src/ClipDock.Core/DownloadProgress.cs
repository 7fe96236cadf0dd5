/*
 * Turns one prefixed yt-dlp progress line into a DownloadProgress, then merges updates from
 * several downloaded parts into a single percentage. The tracker's percentage never drops and
 * stays at or below 95.
 */
using System.Text.Json;

namespace ClipDock.Core;

public sealed record DownloadProgress(double Percent, double BytesPerSecond,
    double? SecondsRemaining, bool Finished, string FileName = "")
{
    /// <summary>
    /// Returns null for lines without the prefix, for malformed JSON, and for a non-string
    /// "status".
    /// </summary>
    public static DownloadProgress? Parse(string line)
    {
        const string prefix = "CLIPDOCK_PROGRESS ";
        if (!line.StartsWith(prefix, StringComparison.Ordinal)) return null;

        try
        {
            using var document = JsonDocument.Parse(line[prefix.Length..]);
            var root = document.RootElement;
            // Missing, non-numeric, NaN or infinite values read as 0.
            double Number(string key) => root.TryGetProperty(key, out var value) &&
                value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number)
                ? number : 0;

            var bytes = Number("total_bytes");
            if (bytes <= 0) bytes = Number("total_bytes_estimate");
            var finished = root.TryGetProperty("status", out var status) && status.GetString() == "finished";
            var parsedFile = root.TryGetProperty("filename", out var fileElement) &&
                fileElement.ValueKind == JsonValueKind.String ? fileElement.GetString() ?? "" : "";
            // With 50 of 200 bytes downloaded, Percent is 25; a missing or zero eta becomes null,
            // and without any total the percent stays 0.
            return new DownloadProgress(bytes > 0 ? Math.Clamp(Number("downloaded_bytes") / bytes * 100, 0, 100) : 0,
                Number("speed"),
                Number("eta") > 0 ? Number("eta") : null,
                finished,
                parsedFile);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException) { return null; }
    }
}

public sealed class DownloadProgressTracker
{
    /// <summary>
    /// Names of finished parts; an update with no file name is keyed by unnamedPart as a string.
    /// </summary>
    private readonly HashSet<string> finished = new();
    private int partCount = 1;
    private int unnamedPart;
    private bool lastFinished;
    private double highest;

    /// <summary>
    /// The part count is the array length clamped to 1–16; JSON that is not an array, or is
    /// malformed, leaves the previous count.
    /// </summary>
    public void SetParts(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Array)
                partCount = Math.Clamp(document.RootElement.GetArrayLength(), 1, 16);
        }
        catch (JsonException) { }
    }

    public DownloadProgress Apply(DownloadProgress progress)
    {
        // An unfinished update with no name that follows a finished one is counted as the next
        // part.
        if (!progress.Finished && lastFinished && progress.FileName.Length == 0) unnamedPart++;

        var part = progress.FileName.Length > 0 ? progress.FileName : unnamedPart.ToString();
        if (progress.Finished) finished.Add(part);
        // Example: with two parts, one finished and the other at 40%, completed is 1.4, giving 1.4
        // / 2 × 95 = 66.5.
        var completed = finished.Count + (finished.Contains(part) ? 0 : progress.Percent / 100);
        highest = Math.Max(highest, Math.Clamp(completed / partCount * 95, 0, 95));
        lastFinished = progress.Finished;
        // Finished becomes true only once every expected part has finished, and no remaining-time
        // estimate is reported.
        return progress with { Percent = highest, Finished = finished.Count >= partCount, SecondsRemaining = null };
    }
}
