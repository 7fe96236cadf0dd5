/*
 * Runs one download item to completion by starting an external tool process whose settings come
 * from DownloadPlan, then reading its output lines as progress, title and result-file messages.
 * Every change to the item goes through dispatch, so the caller decides which thread applies it. A
 * session cookie file is fetched only when the request asks for login and a provider is given, and
 * it is disposed in finally on every path. The end state (completed, cancelled or failed) is
 * stored in the finish closure and applied in one dispatched action, along with a note if cookie
 * cleanup failed.
 */
using ClipDock.Core;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ClipDock.App;

public static partial class DownloadEngine
{
    /// <summary>
    /// Matches http or https URLs up to whitespace, a quote or an angle bracket, so stderr text can
    /// be cut down before it is shown to the user.
    /// </summary>
    [GeneratedRegex(@"https?://[^\s""<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlPattern();

    public static async Task RunAsync(DownloadItem item, string tools, Action<Action> dispatch, CancellationToken ct,
        Func<DownloadRequest, CancellationToken, Task<SessionCookieFile?>>? sessionProvider = null)
    {
        SessionCookieFile? session = null;
        // Every exit path sets finish, and only the finally block runs it, so the end state and
        // the cleanup note land in the same dispatched action.
        Action? finish = null;
        // One tracker is used per run; CLIPDOCK_PARTS lines configure it and each progress line
        // passes through it.
        var progressTracker = new DownloadProgressTracker();
        try
        {
            dispatch(() => { item.State = "downloading"; item.Detail = "動画情報を解析しています…"; });
            ct.ThrowIfCancellationRequested();

            var request = item.Request;
            request.ValidateVideoPage();
            Directory.CreateDirectory(item.OutputDirectory);
            // This check runs before the session provider, so no cookie file is created when the
            // tools are missing.
            if (!ToolInstaller.IsReady(tools)) throw new IOException("左下の「保存エンジンを準備」を押してください。");
            if (request.UseLogin && sessionProvider is not null)
                session = await sessionProvider(request, ct);

            ct.ThrowIfCancellationRequested();
            dispatch(() => item.Detail = session is null ? "動画情報を解析しています…" : "ログイン情報を使って動画情報を解析しています…");
            // The work directory is keyed by item Id and cleaned only after success; cancellation
            // and failure leave it in place.
            DownloadPlan.PrepareWorkDirectory(item.OutputDirectory, item.Id);
            using var process = new Process
            {
                StartInfo = DownloadPlan.Create(request, tools, item.OutputDirectory, item.Id, session?.FilePath)
            };
            var errors = new Queue<string>();
            string? resultPath = null;
            process.Start();
            // Closing stdin means the tool sees end of input instead of waiting for it; an
            // IOException means the pipe is already gone and is ignored.
            try { process.StandardInput.Close(); } catch (IOException) { }
            // Killing the process tree makes WaitForExitAsync return, and the
            // ThrowIfCancellationRequested after it then turns the exit into cancellation. Errors
            // from a process that has already exited, or cannot be killed, are swallowed.
            using var registration = ct.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            });

            async Task ReadStandardOutput()
            {
                while (await process.StandardOutput.ReadLineAsync() is { } line) HandleLine(line);
            }

            // Stderr can also carry progress and marker lines, which HandleLine consumes first.
            // Other lines have session values redacted and URLs cut down. Each is then limited to
            // 500 characters, and only the last 6 are kept for the error message.
            async Task ReadErrors()
            {
                while (await process.StandardError.ReadLineAsync() is { } line)
                {
                    if (HandleLine(line)) continue;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var sanitized = session?.Redact(line) ?? line;
                    var safe = UrlPattern().Replace(sanitized, match =>
                        Uri.TryCreate(match.Value, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Path) : "[URL]");
                    errors.Enqueue(DownloadRequest.CleanText(safe, 500));
                    while (errors.Count > 6) errors.Dequeue();
                }
            }

            // Both readers start before the wait, so neither pipe can fill up and stall the tool.
            var stdOut = ReadStandardOutput();
            var stdErr = ReadErrors();
            await process.WaitForExitAsync();
            // Awaiting the readers ensures every line has been handled before errors and
            // resultPath are read.
            await Task.WhenAll(stdOut, stdErr);
            ct.ThrowIfCancellationRequested();

            if (process.ExitCode != 0)
                throw new IOException(errors.Count > 0 ? string.Join("\n", errors) : "動画を取得できませんでした。ページを再読み込みして、もう一度送信してください。");
            // resultPath is the last CLIPDOCK_FILE value; it must lie in the output directory,
            // match the requested format and exist.
            if (resultPath is null || !DownloadPlan.IsOutputFile(resultPath, item.OutputDirectory, request.Format) || !File.Exists(resultPath))
                throw new IOException("このURLから保存できる動画が見つかりませんでした。動画そのもののページを開いてURLを追加してください。");

            finish = () =>
            {
                item.FilePath = resultPath;
                item.Percent = 100;
                item.State = "completed";
                item.Detail = Path.GetFileName(resultPath);
            };
            // Cleanup errors are ignored because the saved file is already in place.
            try { DownloadPlan.CleanWorkDirectory(item.OutputDirectory, item.Id); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            // The early return lets the local function HandleLine be declared below.
            return;

            // Returns true when the line was consumed as progress or as a marker, so ReadErrors
            // does not record it. Both reader loops call it.
            bool HandleLine(string line)
            {
                var progress = DownloadProgress.Parse(line);
                if (progress is not null)
                {
                    progress = progressTracker.Apply(progress);
                    dispatch(() =>
                    {
                        item.Percent = progress.Percent;
                        item.State = progress.Finished ? "converting" : "downloading";
                        // The remaining-time part appears only when SecondsRemaining is above
                        // zero, and the value is capped at 8,640,000 seconds before it is
                        // formatted.
                        item.Detail = progress.Finished
                            ? "結合・変換を処理中です。完了までお待ちください…"
                            : $"{progress.Percent:0.0}%  ·  {progress.BytesPerSecond / 1024.0 / 1024.0:0.0} MB/s" +
                              (progress.SecondsRemaining is > 0 ? $"  ·  残り約 {TimeSpan.FromSeconds(Math.Min(progress.SecondsRemaining.Value, 8_640_000)):hh\\:mm\\:ss}" : "");
                    });
                    return true;
                }
                // 15 is the length of "CLIPDOCK_PARTS "; the rest of the line goes to the tracker
                // as it is.
                if (line.StartsWith("CLIPDOCK_PARTS ", StringComparison.Ordinal)) { progressTracker.SetParts(line[15..]); return true; }
                if (line.StartsWith("CLIPDOCK_TITLE ", StringComparison.Ordinal))
                {
                    try
                    {
                        // The title is a JSON string, so quotes and escapes survive on one line.
                        // Malformed JSON is ignored, and a valid title is cleaned to at most 250
                        // characters.
                        var title = JsonSerializer.Deserialize<string>(line[15..]);
                        if (!string.IsNullOrWhiteSpace(title))
                            dispatch(() => item.Title = DownloadRequest.CleanText(title, 250));
                    }
                    catch (JsonException) { }
                    return true;
                }
                if (line.StartsWith("CLIPDOCK_FILE ", StringComparison.Ordinal))
                {
                    // 14 is the length of "CLIPDOCK_FILE "; a later marker replaces an earlier
                    // one, and malformed JSON keeps the previous value.
                    try { resultPath = JsonSerializer.Deserialize<string>(line[14..]); }
                    catch (JsonException) { }
                    return true;
                }
                return false;
            }
        }
        catch (OperationCanceledException)
        {
            // This is reached from the token checks, from the session provider, or after the kill
            // triggered by cancellation.
            finish = () => { item.State = "cancelled"; item.Detail = "中断しました。再試行すると取得済みの断片から再開を試みます。"; };
        }
        catch (Exception ex)
        {
            // Session values are redacted before the message reaches Describe, which may add the X
            // login hint.
            var message = session?.Redact(ex.Message) ?? ex.Message;
            finish = () => { item.State = "failed"; item.Detail = DownloadFailure.Describe(item.Request.Url, message); };
        }
        finally
        {
            // A failed cookie-file deletion does not change the end state; it only appends a note
            // to Detail after finish runs.
            var cleanupFailed = false;
            try { session?.Dispose(); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                cleanupFailed = true;
            }
            dispatch(() =>
            {
                finish?.Invoke();
                if (cleanupFailed)
                    item.Detail += "\n一時ログイン情報を削除できませんでした。アプリを再起動して削除を再試行してください。";
            });
        }
    }
}
