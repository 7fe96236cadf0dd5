using ClipDock.Core;

namespace ClipDock.Tests;

public class DownloadRequestTests
{
    [Fact]
    public void ValidatedCleansAGoodRequest()
    {
        var request = new DownloadRequest { Url = "  https://example.com/watch?v=1 ", Quality = "720", Title = "a\tb\n  c" }.Validated();
        Assert.Equal("https://example.com/watch?v=1", request.Url);
        Assert.Equal("a b c", request.Title);
        Assert.Equal("mp4", request.Format);
        request.ValidateVideoPage();
    }

    [Theory]
    [InlineData("", "1080", "mp4", "")]
    [InlineData("ftp://example.com/a", "1080", "mp4", "")]
    [InlineData("https://example.com/a", "1080p", "mp4", "")]
    [InlineData("https://example.com/a", "0", "mp4", "")]
    [InlineData("https://example.com/a", "best", "webm", "")]
    [InlineData("https://example.com/a", "best", "mp3", "javascript:alert(1)")]
    public void ValidatedRefusesBadFields(string url, string quality, string format, string referer)
    {
        var exception = Assert.Throws<ArgumentException>(() =>
            new DownloadRequest { Url = url, Quality = quality, Format = format, Referer = referer }.Validated());
        Assert.NotEmpty(exception.Message);
    }

    [Fact]
    public void EmptyUrlHasItsOwnMessage()
    {
        var empty = Assert.Throws<ArgumentException>(() => new DownloadRequest { Url = " " }.Validated());
        var bad = Assert.Throws<ArgumentException>(() => new DownloadRequest { Url = "example" }.Validated());
        Assert.NotEqual(empty.Message, bad.Message);
    }

    [Fact]
    public void NullsReadFromHistoryBecomeEmpty()
    {
        var request = new DownloadRequest { Url = "https://example.com/v", PageUrl = null!, Title = null!, Referer = null!, UserAgent = null!, Action = null! }.Validated();
        Assert.Equal(("", "", "", "", ""), (request.PageUrl, request.Title, request.Referer, request.UserAgent, request.Action));
    }

    [Theory]
    [InlineData("https://example.com/", false)]
    [InlineData("https://example.com/?v=1", true)]
    public void ValidateVideoPageRefusesTopPages(string url, bool accepted)
    {
        var request = new DownloadRequest { Url = url };
        if (accepted) request.ValidateVideoPage();
        else Assert.Throws<ArgumentException>(request.ValidateVideoPage);
    }

    [Theory]
    [InlineData("https://www.youtube.com/watch?v=1")]
    [InlineData("https://youtu.be/abc")]
    public void RestrictYouTubeRefusesYouTube(string url)
    {
        Assert.Throws<ArgumentException>(new DownloadRequest { Url = url, RestrictYouTube = true }.ValidateVideoPage);
        new DownloadRequest { Url = "https://notyoutube.com/watch?v=1", RestrictYouTube = true }.ValidateVideoPage();
    }

    [Fact]
    public void CleanTextFoldsControlsAndCuts()
    {
        Assert.Equal("a b", DownloadRequest.CleanText(" a\u0007\r\n\tb ", 10));
        Assert.Equal("abc", DownloadRequest.CleanText("abcdef", 3));
        Assert.Equal("", DownloadRequest.CleanText(null, 3));
    }

    [Fact]
    public void IsOutputFileAcceptsOnlyFilesDirectlyInTheFolder()
    {
        var output = Path.Combine(Path.GetTempPath(), "clipdock-out");
        Assert.True(DownloadPlan.IsOutputFile(Path.Combine(output, "a.mp4"), output + Path.DirectorySeparatorChar, "mp4"));
        Assert.False(DownloadPlan.IsOutputFile(Path.Combine(output, ".clipdock-work", "a.mp4"), output, "mp4"));
        Assert.False(DownloadPlan.IsOutputFile(Path.Combine(output, "a.webm"), output, "mp4"));
        Assert.False(DownloadPlan.IsOutputFile("a.mp4", output, "mp4"));
        Assert.False(DownloadPlan.IsOutputFile(null, output, "mp4"));
    }
}

public class SessionCookieTests
{
    [Theory]
    [InlineData("https://x.com/a/status/1", "x")]
    [InlineData("https://mobile.twitter.com/a/status/1", "x")]
    [InlineData("https://www.youtube.com/watch?v=1", "youtube")]
    [InlineData("https://youtu.be/1", "youtube")]
    [InlineData("https://notx.com/a", null)]
    [InlineData("file:///C:/a", null)]
    public void SiteNamesTheLoginSites(string url, string? site) => Assert.Equal(site, SiteSessionScope.Site(url));

    [Fact]
    public void CookieOriginsFollowTheSite()
    {
        Assert.Equal(["https://x.com", "https://twitter.com"], SiteSessionScope.CookieOrigins("https://twitter.com/a/status/1"));
        Assert.Equal(["https://www.youtube.com"], SiteSessionScope.CookieOrigins("https://youtu.be/1"));
        Assert.Equal(["http://example.com:8080"], SiteSessionScope.CookieOrigins("http://user@example.com:8080/v?x=1"));
        Assert.Empty(SiteSessionScope.CookieOrigins("about:blank"));
    }

    [Fact]
    public void CookieFileWritesNetscapeLinesRedactsAndDeletes()
    {
        var directory = Path.Combine(Path.GetTempPath(), "clipdock-tests", Guid.NewGuid().ToString("N"));
        var cookie = new SessionCookie(".x.com", "/", "auth_token", "secret-value", true, true, 1900000000);
        string path;
        using (var file = SessionCookieFile.Create("https://x.com/a/status/1",
                   [cookie, cookie, new SessionCookie("x.com", "/i", "lang", "", false, false, 0)], directory))
        {
            path = file.FilePath;
            Assert.True(Path.IsPathFullyQualified(path));
            Assert.EndsWith(".cookies", path);
            var lines = File.ReadAllLines(path).Where(line => !line.StartsWith("# ")).ToArray();
            Assert.Equal(["#HttpOnly_.x.com\tTRUE\t/\tTRUE\t1900000000\tauth_token\tsecret-value", "x.com\tFALSE\t/i\tFALSE\t0\tlang\t"], lines);
            Assert.Equal("token=[cookie] end", file.Redact("token=secret-value end"));
        }
        Assert.False(File.Exists(path));
    }
}
