using ClipDock.Core;

namespace ClipDock.Tests;

public class DownloadPlanTests
{
    private static readonly string Output = Path.Combine(Path.GetTempPath(), "clipdock-tests", "plan");
    private static readonly string JobId = Guid.NewGuid().ToString("N");
    private static readonly string Cookies = Path.Combine(Output, "a.cookies");

    private static List<string> Arguments(DownloadRequest request, string? cookieFile = null) =>
        [.. DownloadPlan.Create(request, "/tools", Output, JobId, cookieFile).ArgumentList];

    private static string After(List<string> arguments, string option) => arguments[arguments.IndexOf(option) + 1];

    [Fact]
    public void Mp4AsksForMergedVideoUnderTheHeightAndEndsWithTheUrl()
    {
        var arguments = Arguments(new DownloadRequest { Url = "https://example.com/v/1", Quality = "720" });
        Assert.Equal("bv*[height<=?720]+ba/b[height<=?720]", After(arguments, "--format"));
        Assert.Equal("mp4", After(arguments, "--merge-output-format"));
        Assert.DoesNotContain("--extract-audio", arguments);
        Assert.Equal(["--", "https://example.com/v/1"], arguments[^2..]);
        Assert.Equal("bv*+ba/b", After(Arguments(new DownloadRequest { Url = "https://example.com/v/1", Quality = "best" }), "--format"));
    }

    [Fact]
    public void Mp3ExtractsAudio()
    {
        var arguments = Arguments(new DownloadRequest { Url = "https://example.com/v/1", Format = "mp3" });
        Assert.Equal("ba/b", After(arguments, "--format"));
        Assert.Equal("mp3", After(arguments, "--audio-format"));
        Assert.DoesNotContain("--merge-output-format", arguments);
    }

    [Fact]
    public void CookiesRefererAndUserAgentOnlyWhenAsked()
    {
        var plain = Arguments(new DownloadRequest { Url = "https://example.com/v/1" }, Cookies);
        Assert.DoesNotContain("--cookies", plain);
        Assert.DoesNotContain("--referer", plain);
        Assert.DoesNotContain("--user-agent", plain);

        var login = Arguments(new DownloadRequest { Url = "https://example.com/v/1", UseLogin = true, Referer = "https://example.com/", UserAgent = "Agent" }, Cookies);
        Assert.Equal(Cookies, After(login, "--cookies"));
        Assert.Equal("https://example.com/", After(login, "--referer"));
        Assert.Equal("Agent", After(login, "--user-agent"));
        Assert.Throws<ArgumentException>(() => Arguments(new DownloadRequest { Url = "https://example.com/v/1", UseLogin = true }, "a.cookies"));
    }

    [Fact]
    public void AJobIdThatIsNotAGuidIsRefused() =>
        Assert.Throws<ArgumentException>(() => DownloadPlan.Create(new DownloadRequest { Url = "https://example.com/v/1" }, "/tools", Output, "../x"));

    [Fact]
    public void WorkDirectoryIsPreparedAndCleanedUnderClipdockWork()
    {
        var work = DownloadPlan.WorkDirectory(Output, JobId);
        Assert.Equal(Path.Combine(Output, ".clipdock-work", JobId), work);
        DownloadPlan.PrepareWorkDirectory(Output, JobId);
        File.WriteAllText(Path.Combine(work, "part"), "x");
        DownloadPlan.CleanWorkDirectory(Output, JobId);
        Assert.False(Directory.Exists(work));
    }
}
