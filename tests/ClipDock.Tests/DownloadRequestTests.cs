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
        request.ValidateVideoPage();
    }
}
