/*
 * Manages one hidden WebView2 browser profile under the app's data folder, used to read login
 * cookies for downloads and to show a login window. The environment and controller are created
 * lazily and cached as tasks, and a failed creation clears its cache so the next call retries.
 * Cookie reads go through CoreAsync, which builds both on first use. Dispose sets a flag that any
 * controller creation still in progress checks, so a controller finished after disposal is closed.
 */
using ClipDock.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;

namespace ClipDock.App;
sealed class BrowserSession(Window owner) : IDisposable
{
    Window ownerWindow = owner;
    readonly string profileDirectory = Path.Combine(AppPaths.Data, "browser-profile");
    /// <summary>
    /// Cached tasks, so concurrent callers share one creation; a null value means not started yet
    /// or failed.
    /// </summary>
    Task<CoreWebView2Environment>? environment;
    Task<CoreWebView2Controller>? controller;
    SessionBrowserWindow? browser;
    bool disposed;
    string? currentUrl;
    public event Action<string>? StatusChanged;

    internal Task<CoreWebView2Environment> EnvironmentAsync() =>
        environment ??= CreateEnvironmentAsync();
    async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        try { return await CoreWebView2Environment.CreateAsync(userDataFolder: profileDirectory); }
        catch { environment = null; throw new InvalidOperationException("ログイン画面にはMicrosoft Edge WebView2 Runtimeが必要です。Microsoft公式サイトからインストールしてください。"); }
    }
    async Task<CoreWebView2Controller> CreateControllerAsync()
    {
        try
        {
            // EnsureHandle creates the owner's native handle if the window has not been shown yet,
            // so the controller can attach to it.
            var controller = await (await EnvironmentAsync())
                .CreateCoreWebView2ControllerAsync(new System.Windows.Interop.WindowInteropHelper(ownerWindow).EnsureHandle());
            controller.IsVisible = false;
            // Dispose may run while creation is awaited; closing here prevents a controller that
            // nobody would ever close.
            if (disposed) { controller.Close(); throw new ObjectDisposedException(nameof(BrowserSession)); }
            return controller;
        }
        catch { this.controller = null; throw; }
    }
    async Task<CoreWebView2> CoreAsync() => (await (controller ??= CreateControllerAsync())).CoreWebView2;
    async Task<List<SessionCookie>> CookiesAsync(string url)
    {
        var result = new List<SessionCookie>();
        var core = await CoreAsync();
        // Expires of 0 marks a session cookie, which HasLogin treats as not expired.
        foreach (var origin in SiteSessionScope.CookieOrigins(url))
            result.AddRange((await core.CookieManager.GetCookiesAsync(origin)).Select(c => new SessionCookie(c.Domain, c.Path, c.Name,
                c.Value, c.IsSecure, c.IsHttpOnly, c.IsSession ? 0 : new DateTimeOffset(c.Expires.ToUniversalTime()).ToUnixTimeSeconds())));
        return result;
    }
    internal async Task<SessionCookieFile?> CreateCookieFileAsync(DownloadRequest request, CancellationToken ct)
    {
        // Returning early avoids starting WebView2 when login was not asked for, the site has no
        // cookie origins, or no profile was ever created.
        if (!request.UseLogin || SiteSessionScope.CookieOrigins(request.Url).Length == 0 || !Directory.Exists(profileDirectory)) return null;
        ct.ThrowIfCancellationRequested();
        var cookies = await CookiesAsync(request.Url);
        ct.ThrowIfCancellationRequested();
        // A cookie file is written only when HasLogin finds site-specific evidence, not merely any
        // leftover cookie.
        return HasLogin(request.Url, cookies) ? SessionCookieFile.Create(request.Url, cookies, Path.Combine(AppPaths.Data, "sessions")) : null;
    }
    // 汎用ゲートは「何らかのCookieが残っている」で十分だと、古いセッションCookieに釣られた誤判定を誘う。
    // 「このサイトにログインした」と言えるだけの根拠(Cookie名・有効期限)を持つか確認する。
    static bool HasLogin(string url, IEnumerable<SessionCookie> cookies) => cookies.Any(c =>
        c.Value.Length > 0 && (c.Expires == 0 || c.Expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) &&
        (SiteSessionScope.Site(url) switch
        {
            "x" => c.Name == "auth_token",
            "youtube" => c.Name is "SAPISID" or "__Secure-3PAPISID" or "__Secure-1PAPISID",
            _ => true
        }));
    internal async Task<string> RefreshStatusAsync(string? url = null)
    {
        // A null or non-navigable url keeps the previous currentUrl, so a plain refresh reports on
        // the last site.
        if (url is not null && SiteSessionScope.AllowsNavigation(url)) currentUrl = url;
        var text = currentUrl is null || !Directory.Exists(profileDirectory) ? "ログインが必要なサイトは「ログイン」から接続できます。" :
            new Uri(currentUrl).Host + ": " + (HasLogin(currentUrl, await CookiesAsync(currentUrl)) ?
                (SiteSessionScope.Site(currentUrl) is null ? "サイト情報を利用できます" : "ログイン情報あり") : "未接続");
        StatusChanged?.Invoke(text);
        return text;
    }
    internal void Show(string url, Func<bool> hasActiveDownloads, Action<string> receiveUrl)
    {
        if (browser is null)
        {
            browser = new SessionBrowserWindow(this, hasActiveDownloads, receiveUrl) { Owner = ownerWindow };
            // Clearing the field on close makes the next Show build a new window.
            browser.Closed += (_, _) => browser = null;
        }
        browser.Show(); browser.Activate();
        // A disallowed or null url opens the window with an empty address.
        browser.Open(SiteSessionScope.AllowsNavigation(url ?? "") ? url! : "");
    }
    internal async Task ClearAsync()
    {
        // After wiping all profile data, the status is refreshed so StatusChanged listeners stop
        // showing a login.
        await (await CoreAsync()).Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
        await RefreshStatusAsync();
    }
    public void Dispose()
    {
        // The flag is set first so a pending CreateControllerAsync closes its own controller; only
        // a completed controller is closed here.
        disposed = true;
        browser?.Close();
        if (controller?.IsCompletedSuccessfully == true) controller.Result.Close();
    }
}
// アドレスバーの入力を検証する。http/httpsとして解釈できないURLはここで弾く。
static class BrowserUrlCandidate
{
    internal static bool TryParse(string? displayed, out string url, out bool addedScheme)
    {
        url = ""; addedScheme = false;
        var value = displayed?.Trim();
        if (string.IsNullOrEmpty(value) || value.Length is > 8192 || value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) ||
            value.Contains('\\')) return false;
        if (!value.Contains("://", StringComparison.Ordinal))
        {
            var host = value.Split('/', '?', '#')[0];
            if (!host.Contains('.') && !host.StartsWith('[')) return false;
            value = "https://" + value; addedScheme = true;
        }
        // Besides non-http schemes, URLs carrying user info and hosts that are not a DNS name or
        // IP address are refused.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") ||
            uri.UserInfo.Length != 0 || uri.HostNameType is UriHostNameType.Unknown or UriHostNameType.Basic) return false;
        url = value; return true;
    }
}
readonly record struct BrowserFrame(int ProcessId, int Left, int Top, int Right, int Bottom,
    double Scale, NativeRect WorkArea);
