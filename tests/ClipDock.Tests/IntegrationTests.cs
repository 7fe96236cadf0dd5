/*
 * Covers the native message framing and the checks on where a download request comes from. A
 * message written to a MemoryStream must read back equal, and a four-byte little-endian length of
 * zero or above MaxMessageBytes is refused. The request checks refuse an unknown origin. They also
 * tie YouTube restriction to the store origin.
 */
using System.Buffers.Binary;
using ClipDock.Core;

namespace ClipDock.Tests;

public class NativeProtocolTests
{
    [Fact]
    public async Task AWrittenMessageReadsBack()
    {
        var stream = new MemoryStream();
        var request = new DownloadRequest { Url = "https://example.com/v", Action = "download", UseLogin = true };
        await NativeProtocol.WriteAsync(stream, request);
        // Rewinds so the read starts at the length prefix that was just written.
        stream.Position = 0;
        // Equal compares field by field, because DownloadRequest is a record.
        Assert.Equal(request, await NativeProtocol.ReadAsync<DownloadRequest>(stream));
    }

    [Theory]
    [InlineData(NativeProtocol.MaxMessageBytes + 1)]
    [InlineData(0)]
    public async Task ABadLengthIsRefused(int length)
    {
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, length);
        // The stream holds only the prefix and no body; the length check alone must raise
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => NativeProtocol.ReadAsync<DownloadRequest>(new MemoryStream(prefix)));
    }
}

public class IntegrationTests
{
    [Fact]
    public void AnUnknownOriginIsRefused() =>
        Assert.Throws<ArgumentException>(() => Integration.ValidateRequest("chrome-extension://other/", new DownloadRequest { Url = "https://example.com/v" }));

    [Fact]
    public void TheStoreExtensionMayNotDownloadFromYouTube()
    {
        var request = Integration.ValidateRequest(Integration.StoreOrigin, new DownloadRequest { Url = "https://www.youtube.com/watch?v=1", Action = "download" });
        Assert.True(request.RestrictYouTube);
        Assert.Throws<ArgumentException>(request.ValidateVideoPage);
        // A request from Integration.Origin with the flag off keeps it off.
        Assert.False(Integration.ValidateRequest(Integration.Origin, request with { RestrictYouTube = false }).RestrictYouTube);
    }
}
