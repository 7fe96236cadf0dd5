/*
 * Installs yt-dlp, FFmpeg with ffprobe, and Deno from the latest GitHub releases into a tools
 * folder, checking each downloaded asset against the SHA-256 digest that the release API
 * publishes. InstallWithClientAsync takes a lock file and reads versions.json. For each component
 * it then decides whether the installed files still match the latest tag and digest, and it
 * returns early if every component matches. Otherwise it builds a full package in a staging
 * folder, copying the components it can reuse and downloading the rest, and writes a new
 * versions.json. PromoteStagedPackage then swaps that package in through a backup folder and rolls
 * back if a move fails.
 */
namespace ClipDock.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public static class ToolInstaller {
    /// <summary>
    /// One shared client is used for all requests. Its 15-minute timeout applies to each request,
    /// while InstallWithClientAsync separately limits the whole install to 20 minutes.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// IsReady and PromoteStagedPackage both rely on this list, so it must stay equal to the union
    /// of Names across Components, or promotion will reject every staged package.
    /// </summary>
    private static readonly string[] Executables = ["yt-dlp.exe", "ffmpeg.exe", "ffprobe.exe", "deno.exe"];
    /// <summary>
    /// The yt-dlp asset is the bare executable, so nothing is extracted from it and its licenses
    /// come only from the repository files listed. The FFmpeg build lists no repository licenses,
    /// so its license folder must be filled from entries inside the zip.
    /// </summary>
    private static readonly Component[] Components = [
        new("yt-dlp/yt-dlp", "yt-dlp.exe", ["yt-dlp.exe"], ["LICENSE", "THIRD_PARTY_LICENSES.txt"]),
        new("yt-dlp/FFmpeg-Builds", "ffmpeg-master-latest-win64-gpl.zip", ["ffmpeg.exe", "ffprobe.exe"], []),
        new("denoland/deno", "deno-x86_64-pc-windows-msvc.zip", ["deno.exe"], ["LICENSE.md"]),
    ];

    static ToolInstaller() {
        // GitHub's API rejects requests without a User-Agent. ToString(3) gives a version such as
        // "1.4.0".
        Client.DefaultRequestHeaders.UserAgent.ParseAdd("ClipDock/" + typeof(ToolInstaller).Assembly.GetName().Version!.ToString(3));
    }

    /// <summary>
    /// Only checks that the files exist, not their hashes.
    /// </summary>
    public static bool IsReady(string path) => Executables.All(name => File.Exists(Path.Combine(path, name)));

    /// <summary>
    /// Falls back to the tools folder beside the application without checking whether it is ready.
    /// </summary>
    public static string FindTools() {
        if (IsReady(AppPaths.Tools)) return AppPaths.Tools;
        return Path.Combine(AppContext.BaseDirectory, "tools");
    }

    public static Task InstallAsync(string destination, IProgress<string>? progress = null, CancellationToken ct = default)
        => InstallWithClientAsync(destination, Client, progress, ct);

    internal static async Task InstallWithClientAsync(string destination, HttpClient client, IProgress<string>? progress = null, CancellationToken ct = default) {
        // The linked source keeps caller cancellation working and adds a 20-minute deadline.
        // Because ct is reassigned, every later await observes both.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(20));
        ct = deadline.Token;
        ct.ThrowIfCancellationRequested();
        destination = Path.GetFullPath(destination);
        Directory.CreateDirectory(destination);
        // The lock stays held until the method returns, including promotion, so a second
        // concurrent install fails here instead of interleaving moves.
        using var installLock = AcquireInstallLock(destination);
        // Leftover staging folders from interrupted runs are removed only after the lock is held,
        // so a running install's staging folder is never deleted. Any folder that cannot be
        // removed is left in place.
        foreach (var path in Directory.EnumerateDirectories(destination, ".staging-*")) {
            try { Directory.Delete(path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        var previousVersions = ReadInstalled(destination);
        var plans = new List<(Component Component, InstalledComponent Release, bool Reuse)>();
        foreach (var component in Components) {
            progress?.Report($"{component.Repository} の配布情報を取得しています…");
            var release = await ReadReleaseAsync(component, client, ct);
            var previous = previousVersions.Where(v => v.Repository == component.Repository && v.Asset == component.Asset).ToArray();
            // Reuse needs exactly one recorded entry for this repository and asset, an equal tag,
            // an equal digest, and on-disk files that hash to the recorded values. If there are
            // duplicate entries, the component is downloaded again.
            var reuse = previous.Length == 1 && previous[0].Tag == release.Tag &&
                release.Sha256.Equals(previous[0].Sha256, StringComparison.OrdinalIgnoreCase) &&
                await VerifyInstalledAsync(destination, component, previous[0].Files ?? [], ct);
            if (reuse) {
                // Release data from the API has no Files, so the verified file map is carried over
                // for CopyInstalledAsync and versions.json.
                release = release with { Files = previous[0].Files! };
                progress?.Report($"{component.Asset} は最新版です。");
            }
            plans.Add((component, release, reuse));
        }
        ct.ThrowIfCancellationRequested();
        if (plans.All(plan => plan.Reuse)) {
            progress?.Report("ダウンロードエンジンは最新版です。再ダウンロードは不要です。");
            // Returning here leaves the destination completely untouched.
            return;
        }
        // Staging sits inside the destination so that promotion's moves stay on one volume.
        var staging = Path.Combine(destination, ".staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try {
            var versions = new List<InstalledComponent>();
            foreach (var (component, release, reuse) in plans) {
                versions.Add(reuse
                    ? await CopyInstalledAsync(destination, staging, release, ct)
                    : await DownloadComponentAsync(staging, component, release, client, progress, ct));
            }
            // versions.json is written only after every component is staged, so it describes
            // exactly the files that will be promoted.
            await File.WriteAllTextAsync(Path.Combine(staging, "versions.json"), JsonSerializer.Serialize(versions, Json.Options), ct);
            ct.ThrowIfCancellationRequested();
            PromoteStagedPackage(staging, destination);
            progress?.Report("ダウンロードエンジンの準備ができました。");
        } finally {
            // On success promotion has already moved everything out, so this mostly removes the
            // downloaded archives or a failed partial package.
            try { Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private static List<InstalledComponent> ReadInstalled(string destination) {
        try {
            // A missing, unreadable or malformed file, or a JSON null, yields an empty list, which
            // forces every component to download. Null entries are dropped.
            return JsonSerializer.Deserialize<List<InstalledComponent?>>(File.ReadAllText(Path.Combine(destination, "versions.json")), Json.Options)?
                .Where(v => v is not null).Cast<InstalledComponent>().ToList() ?? [];
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    private static async Task<InstalledComponent> ReadReleaseAsync(Component component, HttpClient client, CancellationToken ct) {
        using var json = await GetReleaseAsync(component.Repository, client, ct);
        // A default JsonElement has ValueKind Undefined, so a missing "assets" array and an
        // unmatched name both reach the throw below.
        var asset = json.RootElement.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array
            ? assets.EnumerateArray().FirstOrDefault(a => a.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && name.GetString() == component.Asset)
            : default;
        if (asset.ValueKind != JsonValueKind.Object) throw new IOException($"{component.Repository} の最新リリースに {component.Asset} が見つかりません。時間をおいて再実行してください。");
        string? String(string key) => asset.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var url = String("browser_download_url");
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) throw new IOException($"{component.Asset} の取得先が正しくありません。");
        var digest = String("digest");
        // The expected form is "sha256:" followed by 64 hex digits, and digest[7..] strips that
        // seven-character prefix. Without a digest nothing is installed.
        if (digest is null || !digest.StartsWith("sha256:", StringComparison.Ordinal) || !IsSha256(digest[7..])) throw new IOException($"{component.Asset} のSHA-256情報がありません。未検証のファイルはインストールしません。");
        if (!json.RootElement.TryGetProperty("tag_name", out var tag) || tag.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(tag.GetString())) throw new IOException($"{component.Repository} のリリース識別情報がありません。");
        return new(component.Repository, tag.GetString()!, component.Asset, url, digest[7..]);
    }

    /// <summary>
    /// Accepts either letter case. The null-conditional makes a null hash return false.
    /// </summary>
    private static bool IsSha256(string hash) => hash?.Length == 64 && hash.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Validates a file map either read from versions.json or built after a download. Each
    /// executable, each listed license, and at least one file under the license folder must be
    /// present. Every other key must be a single plain file name directly inside that folder, not
    /// empty, "." or "..", without a nested '/' and without invalid file name characters.
    /// </summary>
    private static bool HasExpectedFiles(Component component, Dictionary<string, string>? files) {
        if (files is null || !component.Names.All(files.ContainsKey) ||
            !component.Licenses.All(name => files.ContainsKey(component.LicenseFolder + "/" + name)) ||
            !files.Keys.Any(path => path.StartsWith(component.LicenseFolder + "/", StringComparison.Ordinal))) {
            return false;
        }
        foreach (var (path, hash) in files) {
            if (!IsSha256(hash)) return false;
            if (!component.Names.Contains(path)) {
                if (!path.StartsWith(component.LicenseFolder + "/", StringComparison.Ordinal) || path[(component.LicenseFolder.Length + 1)..] is "" or "." or ".." || path[(component.LicenseFolder.Length + 1)..].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || path[(component.LicenseFolder.Length + 1)..].Contains('/')) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A missing or unreadable file returns false rather than throwing, so reuse falls back to a
    /// download. Cancellation still propagates.
    /// </summary>
    private static async Task<bool> VerifyInstalledAsync(string destination, Component component, Dictionary<string, string> files, CancellationToken ct) {
        if (!HasExpectedFiles(component, files)) return false;
        try {
            foreach (var (path, expected) in files) {
                if (!expected.Equals(await HashFileAsync(Path.Combine(destination, path), ct), StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct) {
        await using var stream = File.OpenRead(path);
        // Convert.ToHexString returns uppercase, which is why every comparison here ignores case.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
    }
    /// <summary>
    /// Files are copied rather than moved, so the live installation stays intact until promotion.
    /// Each copy is hashed again to catch a change made after VerifyInstalledAsync ran.
    /// </summary>
    private static async Task<InstalledComponent> CopyInstalledAsync(string destination, string staging, InstalledComponent release, CancellationToken ct) {
        foreach (var (path, expected) in release.Files!) {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(staging, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(destination, path), target);
            if (!expected.Equals(await HashFileAsync(target, ct), StringComparison.OrdinalIgnoreCase)) throw new IOException("更新中にエンジンが変更されました。再実行してください。");
        }
        return release;
    }

    private static async Task<InstalledComponent> DownloadComponentAsync(string staging, Component component, InstalledComponent release, HttpClient client, IProgress<string>? progress, CancellationToken ct) {
        // For yt-dlp the asset name is the executable name itself, so the download lands directly
        // where promotion expects the executable.
        var archive = Path.Combine(staging, component.Asset);
        using (var response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct)) {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = File.Create(archive);
            var buffer = new byte[128 * 1024];
            // Starting reported at -1 makes the first chunk report "0 MB". After that a report is
            // made only when the whole-megabyte count changes, so 3.5 MB written reports 3.
            long written = 0, reported = -1;
            while (true) {
                var read = await input.ReadAsync(buffer, ct);
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                written += read;
                var megabytes = written / 1024 / 1024;
                if (megabytes != reported) { progress?.Report($"{component.Asset} を取得中 · {megabytes} MB"); reported = megabytes; }
            }
        }
        // Hashing happens after the using block closes both streams, so the file is complete on
        // disk.
        var actual = await HashFileAsync(archive, ct);
        if (!release.Sha256.Equals(actual, StringComparison.OrdinalIgnoreCase)) {
            throw new IOException(component.Asset + " の整合性確認に失敗しました。再実行してください。");
        }
        var licenseDir = Path.Combine(staging, component.LicenseFolder);
        Directory.CreateDirectory(licenseDir);
        if (component.Asset.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) {
            using var archiveFile = ZipFile.OpenRead(archive);
            foreach (var name in component.Names) {
                // Matching uses entry.Name, which ignores folders inside the zip. Single throws if
                // the name appears zero times or more than once.
                archiveFile.Entries.Single(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ExtractToFile(Path.Combine(staging, name));
            }
            // Any entry whose file name contains "license" or "copying" is copied flat into the
            // license folder, with later entries overwriting same-named earlier ones. Directory
            // entries have an empty Name and are skipped.
            foreach (var entry in archiveFile.Entries.Where(e => e.Name.Contains("license", StringComparison.OrdinalIgnoreCase) || e.Name.Contains("copying", StringComparison.OrdinalIgnoreCase))) {
                if (entry.Name.Length > 0) entry.ExtractToFile(Path.Combine(licenseDir, Path.GetFileName(entry.Name)), true);
            }
        }
        foreach (var license in component.Licenses) {
            // License files are fetched from the repository at the release tag, which is escaped
            // because it becomes part of the URL path.
            var text = await client.GetStringAsync($"https://raw.githubusercontent.com/{component.Repository}/{Uri.EscapeDataString(release.Tag)}/{license}", ct);
            await File.WriteAllTextAsync(Path.Combine(licenseDir, license), text, ct);
        }
        var licensedFiles = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys use '/' and the license folder prefix so they match the paths that HasExpectedFiles
        // checks and that CopyInstalledAsync later combines with a root folder.
        foreach (var path in component.Names.Concat(Directory.EnumerateFiles(licenseDir).Select(path => component.LicenseFolder + "/" + Path.GetFileName(path)))) {
            licensedFiles.Add(path, await HashFileAsync(Path.Combine(staging, path), ct));
        }
        // This catches an FFmpeg zip that yields no license file, because that component lists no
        // repository licenses.
        if (!HasExpectedFiles(component, licensedFiles)) throw new IOException(component.Asset + " のライセンス情報が不足しています。");
        return release with { Files = licensedFiles };
    }
    internal static FileStream AcquireInstallLock(string destination) {
        try {
            // FileShare.None makes any other open fail with IOException while this stream is
            // alive. DeleteOnClose removes the lock file when the stream is disposed.
            return new(Path.Combine(destination, ".install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        } catch (IOException ex) {
            throw new IOException("別のエンジン更新が実行中です。完了してから再実行してください。", ex);
        }
    }

    internal static void PromoteStagedPackage(string staging, string destination) {
        // The package is the four executables, the licenses folder and versions.json. Other files
        // in the destination are never moved.
        string[] items = [.. Executables, "licenses", "versions.json"];
        // Everything is checked in staging before the destination is touched.
        foreach (var item in items) {
            if (!Exists(Path.Combine(staging, item))) throw new IOException("エンジンの配布ファイルが不足しています: " + item);
        }

        var backup = Path.Combine(destination, ".backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backup);
        var displaced = new List<string>();
        var promoted = new List<string>();
        var completed = false;
        try {
            // Existing items are moved to the backup first, because File.Move and Directory.Move
            // require the target to be absent.
            foreach (var item in items) {
                if (!Exists(Path.Combine(destination, item))) continue;
                Move(destination, backup, item);
                displaced.Add(item);
            }
            foreach (var item in items) {
                Move(staging, destination, item);
                promoted.Add(item);
            }
            completed = true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            try {
                // Rollback runs in reverse order: promoted items go back to staging, then
                // displaced items return from the backup. The original exception is then rethrown.
                foreach (var item in promoted.AsEnumerable().Reverse()) Move(destination, staging, item);
                foreach (var item in displaced.AsEnumerable().Reverse()) Move(backup, destination, item);
                completed = true;
            } catch (Exception restoreError) when (restoreError is IOException or UnauthorizedAccessException) {
                // If the restore itself fails, the backup folder is kept and its path is given in
                // the message.
                throw new IOException("更新と復元に失敗しました。以前のエンジンは " + backup + " に保持されています。", new AggregateException(ex, restoreError));
            }
            throw;
        } finally {
            // The backup is deleted only after success or a complete rollback, because otherwise
            // it may hold the only copy of the previous tools.
            if (completed) {
                try { Directory.Delete(backup, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    internal static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    internal static void Move(string source, string target, string name) {
        var from = Path.Combine(source, name);
        var to = Path.Combine(target, name);
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to);
    }
    private static Task<JsonDocument> GetReleaseAsync(string repo, HttpClient client, CancellationToken ct)
        => client.GetFromJsonAsync<JsonDocument>($"https://api.github.com/repos/{repo}/releases/latest", ct)!;
    private sealed record Component(string Repository, string Asset, string[] Names, string[] Licenses) {
        /// <summary>
        /// For example, "yt-dlp/FFmpeg-Builds" gives "licenses/yt-dlp-FFmpeg-Builds".
        /// </summary>
        public string LicenseFolder => "licenses/" + Repository.Replace('/', '-');
    }
    /// <summary>
    /// This describes both a release read from the API, which has no Files, and a versions.json
    /// entry. Files maps '/'-separated relative paths to hex SHA-256 hashes.
    /// </summary>
    private sealed record InstalledComponent(string Repository, string Tag, string Asset, string Url, string Sha256, Dictionary<string, string>? Files = null);
}
