/*
 * Checks that a request comes from one of two extension origins, and frames JSON messages for a
 * native messaging channel. ValidateRequest forces RestrictYouTube on store-origin downloads
 * before the request's own validation runs. ReadAsync and WriteAsync use the same size cap and
 * serializer options. Each frame is a 4-byte little-endian length prefix followed by that many
 * UTF-8 JSON bytes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;

namespace ClipDock.Core;

public static class Integration
{
    public const string HostName = "com.clipdock.downloader";
    public const string ExtensionId = "YOUR_EXTENSION_ID";
    public const string Origin = $"chrome-extension://{ExtensionId}/";
    public const string StoreExtensionId = "YOUR_STORE_EXTENSION_ID";
    public const string StoreOrigin = $"chrome-extension://{StoreExtensionId}/";
    public static IReadOnlyList<string> AllowedOrigins { get; } = Array.AsReadOnly(new[] { Origin, StoreOrigin });
    /// <summary>
    /// The constant pattern compares string values, so a null origin matches neither constant and
    /// returns false.
    /// </summary>
    public static bool IsAllowedOrigin(string origin) => origin is Origin or StoreOrigin;

    public static DownloadRequest ValidateRequest(string origin, DownloadRequest request)
    {
        if (!IsAllowedOrigin(origin)) throw new ArgumentException("許可されていない拡張機能です。");
        // Only "download" actions from the store origin are restricted, and the with expression
        // builds a copy, so the caller's record is unchanged.
        if (origin == StoreOrigin && request.Action == "download") request = request with { RestrictYouTube = true };
        return request.Validated();
    }

    public static ProcessStartInfo AppStartInfo(string executable) => new(executable) { UseShellExecute = true };
}

public sealed record BrowserCookie
{
    public string Domain { get; init; } = "";
    public string Path { get; init; } = "/";
    public string Name { get; init; } = "";
    public string Value { get; init; } = "";
    public bool Secure { get; init; }
    public bool HttpOnly { get; init; }
    public bool HostOnly { get; init; }
    public double? ExpirationDate { get; init; }
}

public static class NativeProtocol
{
    public const int MaxMessageBytes = 512 * 1024;
    public const int MaxQueuedMessageBytes = 4 * 1024 * 1024;

    public static async Task<T> ReadAsync<T>(Stream input, CancellationToken cancellationToken = default)
    {
        var prefix = new byte[4];
        await input.ReadExactlyAsync(prefix, cancellationToken);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        // A prefix with its top bit set reads as negative and is rejected along with zero and
        // anything above 524,288, all before the body buffer is allocated.
        if (length is <= 0 or > MaxMessageBytes) throw new InvalidDataException("メッセージのサイズが正しくありません。");
        var body = new byte[length];
        await input.ReadExactlyAsync(body, cancellationToken);
        // A body of the JSON literal null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(body, Json.Options) ?? throw new InvalidDataException("空のメッセージです。");
    }

    public static async Task WriteAsync(Stream output, object value, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, Json.Options);
        // The cap is checked on the serialized UTF-8 byte count, which is the same number written
        // into the prefix.
        if (body.Length > MaxMessageBytes) throw new InvalidDataException("メッセージが大きすぎます。");
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, body.Length);
        await output.WriteAsync(prefix, cancellationToken);
        await output.WriteAsync(body, cancellationToken);
        await output.FlushAsync(cancellationToken);
    }
}
