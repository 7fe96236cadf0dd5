/*
 * Builds the yt-dlp process launch for one download job and manages that job's temporary work
 * folder under the output directory. Create validates the request and the 32-hex-digit job id,
 * then adds fixed options, a format branch, optional cookie, referer and user-agent options, and
 * finally the URL. Some options make yt-dlp print marker lines such as "CLIPDOCK_PROGRESS" on
 * standard output, and DownloadProgress.Parse reads those lines. PrepareWorkDirectory creates the
 * folder that Create passes as the temp path, CleanWorkDirectory removes it, and IsOutputFile
 * checks a reported file path against the output folder and format.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ClipDock.Core;

public static class DownloadPlan
{
    /// <summary>
    /// Sort order passed with --format-sort, used only when the format is not mp3.
    /// </summary>
    public const string FormatSort = "lang,quality,res,fps,hdr:12,vcodec:h264,acodec:aac";

    public static ProcessStartInfo Create(
        DownloadRequest input,
        string tools,
        string output,
        string jobId,
        string? cookieFile = null)
    {
        var request = input.Validated();
        request.ValidateVideoPage();
        // The "N" format means 32 hex digits without hyphens, which also guarantees that
        // jobId[..8] in the output template has eight characters.
        if (!Guid.TryParseExact(jobId, "N", out _)) throw new ArgumentException("Invalid job identifier.");

        var startInfo = new ProcessStartInfo(Path.Combine(tools, "yt-dlp.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        // "best" adds no height limit; for example, a Quality of "720" gives "[height<=?720]", so
        // the video format becomes "bv*[height<=?720]+ba/b[height<=?720]".
        var heightFilter = request.Quality == "best" ? "" : $"[height<=?{request.Quality}]";

        // Each argument becomes its own ArgumentList entry, so values containing spaces need no
        // manual quoting.
        void Add(params string[] arguments)
        {
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        }

        // The file name is the title cut to 100 bytes plus the id cut to 50, suffixed with the
        // first eight characters of the job id so that two jobs for the same video get different
        // names.
        Add(
            "--ignore-config",
            "--no-playlist",
            "--no-colors",
            "--newline",
            "--progress",
            "--no-simulate",
            "--encoding", "utf-8",
            "--windows-filenames",
            "--trim-filenames", "160",
            "--no-overwrites",
            "--socket-timeout", "30",
            "--retries", "3",
            "--fragment-retries", "3",
            "--abort-on-unavailable-fragments",
            "--ffmpeg-location", tools,
            "--js-runtimes", $"deno:{Path.Combine(tools, "deno.exe")}",
            "--paths", Path.GetFullPath(output),
            "--paths", $"temp:{WorkDirectory(output, jobId)}",
            "--output", $"%(title).100B [%(id).50B]-{jobId[..8]}.%(ext)s",
            "--progress-template", "download:CLIPDOCK_PROGRESS %(progress)j",
            "--print", "before_dl:CLIPDOCK_TITLE %(title)j",
            "--print", "before_dl:CLIPDOCK_PARTS %(requested_formats.:.format_id)j",
            "--print", "after_move:CLIPDOCK_FILE %(filepath)j");
        // mp3 keeps only the best audio and converts it; otherwise video and audio are merged into
        // mp4 and re-encoded with libx264 and AAC.
        Add(request.Format == "mp3"
            ? ["--format", "ba/b", "--extract-audio", "--audio-format", "mp3", "--audio-quality", "0"]
            : ["--format", $"bv*{heightFilter}+ba/b{heightFilter}", "--format-sort", FormatSort,
               "--merge-output-format", "mp4", "--recode-video", "mp4",
               "--postprocessor-args", "VideoConvertor+ffmpeg_o:-c:v libx264 -preset fast -crf 20 -c:a aac -b:a 192k -movflags +faststart"]);
        Add("--no-plugin-dirs");
        // A cookie file is passed only when the request asks for login and a file is supplied; a
        // relative path throws instead of being resolved against the current directory.
        if (request.UseLogin && cookieFile != null)
        {
            if (!Path.IsPathFullyQualified(cookieFile)) throw new ArgumentException("Invalid session file path.");
            Add("--cookies", cookieFile);
        }

        if (request.Referer.Length > 0) Add("--referer", request.Referer);
        if (request.UserAgent.Length > 0) Add("--user-agent", request.UserAgent);
        // "--" ends option parsing, so a URL that starts with "-" is still read as the URL.
        startInfo.ArgumentList.Add("--");
        startInfo.ArgumentList.Add(request.Url);
        return startInfo;
    }

    /// <summary>
    /// True only for an absolute path whose parent folder equals the output folder
    /// (case-insensitive, trailing separator ignored) and whose extension is "." + format; for
    /// example, with output "D:\Clips\" and format "mp4", "D:\Clips\a.mp4" passes but
    /// "D:\Clips\sub\a.mp4" does not.
    /// </summary>
    public static bool IsOutputFile(string? path, string outputDirectory, string format) =>
        path is not null && Path.IsPathFullyQualified(path) &&
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectory)),
            StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetExtension(path), "." + format, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gives &lt;full output&gt;\.clipdock-work\&lt;jobId&gt;; the id check keeps separators and
    /// ".." out of the last segment.
    /// </summary>
    public static string WorkDirectory(string output, string jobId)
    {
        if (!Guid.TryParseExact(jobId, "N", out _)) throw new ArgumentException("Invalid job identifier.");
        return Path.Combine(Path.GetFullPath(output), ".clipdock-work", jobId);
    }

    public static void PrepareWorkDirectory(string output, string jobId)
    {
        var path = WorkDirectory(output, jobId);
        // The shared parent is checked and created before the job folder; at either level, an
        // existing reparse point throws before Create runs.
        foreach (var target in new[] { Path.GetDirectoryName(path)!, path })
        {
            var info = new DirectoryInfo(target);
            if (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("一時保存先を使用できません。");
            info.Create();
        }
        // On Windows only the shared .clipdock-work folder is marked hidden, not the per-job
        // folder.
        if (OperatingSystem.IsWindows()) File.SetAttributes(Path.GetDirectoryName(path)!,
            File.GetAttributes(Path.GetDirectoryName(path)!) | FileAttributes.Hidden);
    }

    public static void CleanWorkDirectory(string output, string jobId)
    {
        var path = WorkDirectory(output, jobId);
        var info = new DirectoryInfo(path);
        // A missing folder returns quietly, so cleaning twice does nothing.
        if (!info.Exists) return;
        // Recursive deletion is refused when the job folder or its parent is a reparse point.
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) ||
            info.Parent!.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("一時保存先を削除できません。");
        info.Delete(true);
    }
}
