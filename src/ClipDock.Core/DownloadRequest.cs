using System.Text.RegularExpressions;

namespace ClipDock.Core;

public sealed record DownloadRequest
{
    public string Url { get; init; } = "";
    public string PageUrl { get; init; } = "";
    public string Quality { get; init; } = "1080";
    public string Format { get; init; } = "mp4";
    public string Title { get; init; } = "";
    public string Referer { get; init; } = "";
    public string UserAgent { get; init; } = "";
    public string Action { get; init; } = "";
    public bool UseLogin { get; init; }
    public bool RestrictYouTube { get; init; }

    public DownloadRequest Validated()
    {
        var url = Url?.Trim() ?? "";
        if (url.Length == 0) throw new ArgumentException("動画ページのURLを入力してください。");
        if (!IsWebUrl(url)) throw new ArgumentException("http:// または https:// で始まる動画ページのURLを入力してください。");
        var quality = Quality ?? "";
        if (quality != "best" && !(quality.Length is > 0 and <= 5 && quality.All(char.IsAsciiDigit) && int.Parse(quality) > 0))
            throw new ArgumentException("画質の指定が正しくありません。");
        if (Format is not ("mp4" or "mp3")) throw new ArgumentException("保存形式はMP4またはMP3を選んでください。");
        var referer = Referer?.Trim() ?? "";
        if (referer.Length > 0 && !IsWebUrl(referer)) throw new ArgumentException("参照元のURLが正しくありません。");
        return this with
        {
            Url = url,
            PageUrl = PageUrl ?? "",
            Quality = quality,
            Title = CleanText(Title, 250),
            Referer = referer,
            UserAgent = CleanText(UserAgent, 500),
            Action = Action ?? ""
        };
    }

    public void ValidateVideoPage()
    {
        if (!IsWebUrl(Url)) throw new ArgumentException("http:// または https:// で始まる動画ページのURLを入力してください。");
        var uri = new Uri(Url);
        if (uri.AbsolutePath == "/" && uri.Query.Length == 0)
            throw new ArgumentException("サイトのトップページは保存できません。動画そのもののページを開いてURLを追加してください。");
        if (RestrictYouTube && SiteSessionScope.Site(Url) == "youtube")
            throw new ArgumentException("この拡張機能からはYouTubeの動画を保存できません。");
    }

    public static bool IsWebUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0;

    public static string CleanText(string? text, int maxLength)
    {
        var cleaned = Regex.Replace(text ?? "", @"[\p{Cc}\s]+", " ").Trim();
        return cleaned.Length > maxLength ? cleaned[..maxLength].TrimEnd() : cleaned;
    }
}

public static class AppPaths
{
    public static string Data { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipDock");
    public static string Tools { get; } = Path.Combine(Data, "tools");
    public static string DefaultOutput { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ClipDock");
}
