/*
 * Runs the tool installer against a stub GitHub release handler that serves files from the
 * repository's stubs/tools folder. Each test gets a fresh folder under the temp directory, and
 * Dispose deletes it afterwards. The tests cover a first install, a repeat install with the same
 * tag, a new tag, and an asset that fails its digest check. They check versions.json, license
 * files, progress messages and the URLs the handler recorded.
 */
using ClipDock.Core;
using ClipDock.Stubs;

namespace ClipDock.Tests;

public class ToolInstallerTests : IDisposable
{
    private readonly string destination = Path.Combine(Path.GetTempPath(), "clipdock-tests", Guid.NewGuid().ToString("N"));
    private readonly GitHubReleaseHandler server = new(Repository.Tools);
    private readonly Messages messages = new();

    /// <summary>
    /// Each call builds a new HttpClient over the same handler, so server.Requests and Tag carry
    /// across repeated installs within a test.
    /// </summary>
    private Task InstallAsync() => ToolInstaller.InstallWithClientAsync(destination, new HttpClient(server), messages);

    [Fact]
    public async Task FirstInstallMakesTheEnginesReady()
    {
        await InstallAsync();
        Assert.True(ToolInstaller.IsReady(destination));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Repository.Tools, "yt-dlp.exe")), File.ReadAllBytes(Path.Combine(destination, "yt-dlp.exe")));
        Assert.Contains("2026.01.01", File.ReadAllText(Path.Combine(destination, "versions.json")));
        foreach (var license in new[] { "yt-dlp-yt-dlp/LICENSE", "yt-dlp-yt-dlp/THIRD_PARTY_LICENSES.txt", "yt-dlp-FFmpeg-Builds/LICENSE.txt", "denoland-deno/LICENSE.md" })
            Assert.True(File.Exists(Path.Combine(destination, "licenses", license)), license);
        Assert.Equal("ダウンロードエンジンの準備ができました。", messages.Last());
    }

    [Fact]
    public async Task SameTagDownloadsNothingAgainAndANewTagReplaces()
    {
        await InstallAsync();
        // Clearing first leaves only the second install's requests to be checked below.
        server.Requests.Clear();
        await InstallAsync();
        Assert.Equal("ダウンロードエンジンは最新版です。再ダウンロードは不要です。", messages.Last());
        // Only API calls and no asset downloads show that an unchanged tag skips downloading.
        Assert.All(server.Requests, url => Assert.StartsWith("https://api.github.com/", url));

        server.Tag = "2026.02.01";
        await InstallAsync();
        Assert.Contains("2026.02.01", File.ReadAllText(Path.Combine(destination, "versions.json")));
        Assert.Contains(server.Requests, url => url.EndsWith("/2026.02.01/deno-x86_64-pc-windows-msvc.zip"));
    }

    [Fact]
    public async Task AnAssetThatMissesItsDigestIsRefusedAndLeavesTheEngines()
    {
        await InstallAsync();
        var versions = File.ReadAllText(Path.Combine(destination, "versions.json"));
        server.Tag = "2026.02.01";
        server.CorruptAsset = "ffmpeg-master-latest-win64-gpl.zip";
        // A digest mismatch must fail with an IOException whose message contains the expected
        // text.
        Assert.Contains("整合性", (await Assert.ThrowsAsync<IOException>(InstallAsync)).Message);
        Assert.True(ToolInstaller.IsReady(destination));
        // The earlier install must survive: still ready, same versions.json, and no leftover
        // .staging-* folders.
        Assert.Equal(versions, File.ReadAllText(Path.Combine(destination, "versions.json")));
        Assert.Empty(Directory.GetDirectories(destination, ".staging-*"));
    }

    public void Dispose()
    {
        if (Directory.Exists(destination)) Directory.Delete(destination, true);
    }
}

/// <summary>
/// Collects progress messages in order so tests can read the last one.
/// </summary>
internal sealed class Messages : List<string>, IProgress<string>
{
    public void Report(string value)
    {
        // Report may be called from other threads, so each Add is made under a lock on the list.
        lock (this) Add(value);
    }
}

internal static class Repository
{
    public static string Root { get; } = FindRoot();
    public static string Tools => Path.Combine(Root, "stubs", "tools");

    /// <summary>
    /// Walks up from the test binaries' folder until it finds the folder holding ClipDock.slnx and
    /// returns that folder's path.
    /// </summary>
    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "ClipDock.slnx"))) directory = directory.Parent!;
        return directory.FullName;
    }
}
