using System.Net;
using System.Net.Sockets;
using ClipDock.App;
using ClipDock.Core;

namespace ClipDock.Tests;

public sealed class DownloadEngineTests : IDisposable
{
    private static readonly byte[] Video = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
    private readonly string output = Path.Combine(Path.GetTempPath(), "clipdock-tests", Guid.NewGuid().ToString("N"));
    private readonly HttpListener listener = new();
    private readonly TaskCompletionSource slowRequest = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource release = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string site;
    private string? cookieHeader;

    public DownloadEngineTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        site = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(site);
        listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                var response = context.Response;
                try
                {
                    cookieHeader = context.Request.Headers["Cookie"];
                    if (context.Request.Url!.AbsolutePath.StartsWith("/videos/"))
                    {
                        response.ContentLength64 = Video.Length;
                        await response.OutputStream.WriteAsync(Video);
                        if (context.Request.Url.AbsolutePath.StartsWith("/videos/slow/"))
                        {
                            slowRequest.TrySetResult();
                            await release.Task;
                        }
                    }
                    else response.StatusCode = 404;
                    response.Close();
                }
                catch (Exception) { response.Abort(); }
            });
        }
    }

    private async Task<DownloadItem> DownloadAsync(DownloadRequest request, string? tools = null,
        Func<DownloadRequest, CancellationToken, Task<SessionCookieFile?>>? sessions = null, Func<DownloadOperation, Task>? during = null)
    {
        var item = new DownloadItem { Request = request.Validated(), OutputDirectory = output };
        var scheduler = new DownloadScheduler();
        var operation = scheduler.Enqueue(ct => DownloadEngine.RunAsync(item, tools ?? Repository.Tools, action => action(), ct, sessions));
        if (during is not null) await during(operation);
        await operation.Completion.WaitAsync(TimeSpan.FromSeconds(60));
        return item;
    }

    [Theory]
    [InlineData("mp4")]
    [InlineData("mp3")]
    public async Task ARequestEndsCompletedWithTheServedFile(string format)
    {
        var item = await DownloadAsync(new DownloadRequest { Url = site + "videos/Sample%20Clip.mp4", Format = format });
        Assert.Equal("completed", item.State);
        Assert.True(DownloadPlan.IsOutputFile(item.FilePath, output, format), item.FilePath);
        Assert.Equal(Video, File.ReadAllBytes(item.FilePath));
        Assert.Equal("Sample Clip", item.Title);
        Assert.Equal(100, item.Percent);
        Assert.False(Directory.Exists(DownloadPlan.WorkDirectory(output, item.Id)));
    }

    [Fact]
    public async Task AMissingPageEndsFailedWithTheErrorLine()
    {
        var item = await DownloadAsync(new DownloadRequest { Url = site + "gone/clip.mp4" });
        Assert.Equal("failed", item.State);
        Assert.Contains("HTTP Error 404", item.Detail);
    }

    [Fact]
    public async Task LoginCookiesReachTheSiteAndTheFileIsRemoved()
    {
        string? cookieFile = null;
        var item = await DownloadAsync(new DownloadRequest { Url = site + "videos/clip.mp4", UseLogin = true }, sessions: (request, _) =>
        {
            var file = SessionCookieFile.Create(request.Url, [new SessionCookie("127.0.0.1", "/", "sid", "abc123", false, true, 0)], Path.Combine(output, "sessions"));
            cookieFile = file.FilePath;
            return Task.FromResult<SessionCookieFile?>(file);
        });
        Assert.Equal("completed", item.State);
        Assert.Equal("sid=abc123", cookieHeader);
        Assert.False(File.Exists(cookieFile));
    }

    [Fact]
    public async Task ToolsWithoutTheEnginesEndFailed()
    {
        var item = await DownloadAsync(new DownloadRequest { Url = site + "videos/clip.mp4" }, tools: Path.Combine(output, "no-tools"));
        Assert.Equal("failed", item.State);
        Assert.Contains("「保存エンジンを準備」", item.Detail);
    }

    [Fact]
    public async Task CancellingTheOperationEndsCancelled()
    {
        var item = await DownloadAsync(new DownloadRequest { Url = site + "videos/slow/clip.mp4" }, during: async operation =>
        {
            await slowRequest.Task.WaitAsync(TimeSpan.FromSeconds(30));
            operation.Cancel();
        });
        Assert.Equal("cancelled", item.State);
    }

    public void Dispose()
    {
        release.TrySetResult();
        listener.Close();
        if (Directory.Exists(output)) Directory.Delete(output, true);
    }
}
