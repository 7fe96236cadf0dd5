using ClipDock.App;
using ClipDock.Core;

namespace ClipDock.Tests;

public class DownloadHistoryTests
{
    [Fact]
    public void SnapshotKeeps300WithUnfinishedAndPreservedFirstInListOrder()
    {
        DownloadItem Job(string state) => new() { State = state, Request = new DownloadRequest { Url = "https://example.com/v" } };
        var jobs = Enumerable.Range(0, 305).Select(_ => Job("completed")).ToList();
        jobs.Add(Job("queued"));
        jobs.Insert(0, Job("failed"));
        jobs.Insert(200, Job("downloading"));

        var saved = DownloadHistory.Snapshot(jobs, [jobs[^2]]);

        Assert.Equal(300, saved.Count);
        var ids = saved.Select(s => s.Id).ToHashSet();
        Assert.Equal(jobs.Select(j => j.Id).Where(ids.Contains), saved.Select(s => s.Id));
        Assert.Contains(saved, s => s.State == "queued");
        Assert.Contains(saved, s => s.State == "downloading");
        Assert.Contains(saved, s => s.Id == jobs[^2].Id);
    }
}

public class DownloadFailureTests
{
    private const string NoVideo = "ERROR: [twitter] 1: No video could be found in this tweet";

    [Theory]
    [InlineData("https://x.com/a/status/1", true)]
    [InlineData("https://mobile.twitter.com/a/status/1", true)]
    [InlineData("https://example.com/a/status/1", false)]
    public void TheXHintComesOnlyForX(string url, bool hinted)
    {
        var detail = DownloadFailure.Describe(url, NoVideo);
        Assert.Equal(hinted, detail != NoVideo);
        Assert.EndsWith(NoVideo, detail);
        Assert.Equal("HTTP Error 404", DownloadFailure.Describe(url, "HTTP Error 404"));
    }

    [Fact]
    public void ARetriedFailureDoesNotStackTheHint()
    {
        var once = DownloadFailure.Describe("https://x.com/a/status/1", NoVideo);
        Assert.Equal(once, DownloadFailure.Describe("https://x.com/a/status/1", once));
    }
}

public class BrowserUrlCandidateTests
{
    [Fact]
    public void AnAddressWithoutSchemeGainsHttps()
    {
        Assert.True(BrowserUrlCandidate.TryParse(" example.com/watch ", out var url, out var added));
        Assert.Equal(("https://example.com/watch", true), (url, added));
        Assert.True(BrowserUrlCandidate.TryParse("http://example.com/a", out url, out added));
        Assert.Equal(("http://example.com/a", false), (url, added));
    }

    [Theory]
    [InlineData("example.com/a b")]
    [InlineData("https://user:pw@example.com/a")]
    [InlineData("ftp://example.com/a")]
    [InlineData("javascript:alert(1)")]
    [InlineData("localhost")]
    public void OtherTextIsRefused(string text) => Assert.False(BrowserUrlCandidate.TryParse(text, out _, out _));
}
