using System.Text;

namespace ClipDock.Core;

public sealed record SessionCookie(string Domain, string Path, string Name, string Value, bool Secure, bool HttpOnly, long Expires);

public static class SiteSessionScope
{
    public static string? Site(string url)
    {
        if (!DownloadRequest.IsWebUrl(url)) return null;
        var host = new Uri(url).Host;
        bool Is(string domain) => host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
        return Is("x.com") || Is("twitter.com") ? "x"
            : Is("youtube.com") || host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase) ? "youtube" : null;
    }

    public static string[] CookieOrigins(string url) => Site(url) switch
    {
        "x" => ["https://x.com", "https://twitter.com"],
        "youtube" => ["https://www.youtube.com"],
        _ when DownloadRequest.IsWebUrl(url) => [$"{new Uri(url).Scheme}://{new Uri(url).Authority}"],
        _ => []
    };

    public static bool AllowsNavigation(string url) => DownloadRequest.IsWebUrl(url);
}

public sealed class SessionCookieFile : IDisposable
{
    private readonly string[] values;

    private SessionCookieFile(string filePath, string[] values)
    {
        FilePath = filePath;
        this.values = values;
    }

    public string FilePath { get; }

    public static SessionCookieFile Create(string url, IEnumerable<SessionCookie> cookies, string directory)
    {
        var unique = cookies.DistinctBy(c => (c.Domain, c.Path, c.Name)).ToArray();
        var text = new StringBuilder("# Netscape HTTP Cookie File\n");
        foreach (var c in unique)
            text.AppendJoin('\t', (c.HttpOnly ? "#HttpOnly_" : "") + c.Domain, c.Domain.StartsWith('.') ? "TRUE" : "FALSE",
                c.Path, c.Secure ? "TRUE" : "FALSE", c.Expires, c.Name, c.Value).Append('\n');
        Directory.CreateDirectory(directory);
        var path = Path.Combine(Path.GetFullPath(directory), Guid.NewGuid().ToString("N") + ".cookies");
        using (var file = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write))) file.Write(text);
        return new(path, unique.Select(c => c.Value).Where(v => v.Length > 0).Distinct().OrderByDescending(v => v.Length).ToArray());
    }

    public string Redact(string text) => values.Aggregate(text, (current, value) => current.Replace(value, "[cookie]", StringComparison.Ordinal));

    public void Dispose() => File.Delete(FilePath);
}
