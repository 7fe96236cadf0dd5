/*
 * Holds saved user settings with defaults, plus shared camelCase, indented JSON serializer options
 * for reading and writing them.
 */
using System.Text.Json;

namespace ClipDock.Core;

public sealed record AppSettings(string OutputDirectory, string Quality, int MaxConcurrentDownloads = DownloadScheduler.DefaultConcurrency,
    string Format = "mp4", bool BrowserOverlayEnabled = false, bool UseLogin = true);

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
