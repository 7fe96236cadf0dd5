/*
 * Turns a raw failure message into user-facing text. It prepends TwitterHint only when the message
 * contains the "No video could be found in this tweet" error and the URL is http or https on
 * x.com, twitter.com or one of their subdomains; otherwise it returns the message unchanged.
 */
namespace ClipDock.App;

public static class DownloadFailure
{
    private const string TwitterHint = "Xの動画情報を取得できませんでした。ログインや投稿の公開条件が影響する場合があります。「ログイン」からClipDock内でXにログインし、「この保存にログイン情報を使う」をONにして再試行してください。接続済みならログインし直すか、エンジンの更新を確認してください。";

    public static string Describe(string url, string detail)
    {
        // A null detail is treated as empty, so the caller always gets a string back.
        detail ??= "";
        if (!detail.Contains("No video could be found in this tweet", StringComparison.OrdinalIgnoreCase)) return detail;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return detail;

        var host = uri.Host;
        // The leading dot in the suffix checks matches mobile.x.com but not a host such as
        // notx.com.
        var isTwitter = host.Equals("x.com", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".x.com", StringComparison.OrdinalIgnoreCase)
            || host.Equals("twitter.com", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".twitter.com", StringComparison.OrdinalIgnoreCase);
        if (!isTwitter) return detail;

        // Repeated attempts must not stack the same hint above itself.
        while (detail.StartsWith("Xの動画情報を取得できませんでした。", StringComparison.Ordinal)
            && detail.IndexOf('\n') is >= 0 and var lineBreak)
        {
            // Removes text up to the first newline while the detail still begins with the hint's
            // first sentence.
            detail = detail[(lineBreak + 1)..];
        }

        return TwitterHint + "\n" + detail;
    }
}
