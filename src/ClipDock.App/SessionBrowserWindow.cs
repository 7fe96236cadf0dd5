using ClipDock.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClipDock.App;

// ログイン用の小さなブラウザー。BrowserSessionと同じWebView2プロファイルを使うので、ここでのログインがyt-dlpのCookieになる。
sealed class SessionBrowserWindow : Window
{
    readonly BrowserSession session;
    readonly Func<bool> hasActiveDownloads;
    readonly WebView2 web = new();
    readonly TextBox address = new() { Padding = new Thickness(6), VerticalContentAlignment = VerticalAlignment.Center };
    readonly TextBlock message = new() { Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Completes with false when WebView2 could not start. Open waits on it before navigating.
    /// </summary>
    readonly Task<bool> ready;

    internal SessionBrowserWindow(BrowserSession session, Func<bool> hasActiveDownloads, Action<string> receiveUrl)
    {
        this.session = session;
        this.hasActiveDownloads = hasActiveDownloads;
        Title = "ClipDock ログイン";
        Width = 1000;
        Height = 720;
        var use = new Button { Content = "このページのURLを使う", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        var clear = new Button { Content = "ログイン情報を消去", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        use.Click += (_, _) =>
        {
            // Only a URL that passes DownloadRequest.IsWebUrl is handed back.
            if (web.CoreWebView2?.Source is { } url && DownloadRequest.IsWebUrl(url)) receiveUrl(url);
        };
        clear.Click += Clear_Click;
        address.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Before initialization CoreWebView2 is null, so Enter does nothing. Text that does
            // not parse as a URL candidate is also ignored.
            if (web.CoreWebView2 is { } core && BrowserUrlCandidate.TryParse(address.Text, out var url, out bool _)) core.Navigate(url);
        };
        var bar = new DockPanel { Margin = new Thickness(8) };
        // Clear is added first, so it docks rightmost. The address box fills whatever space is
        // left.
        DockPanel.SetDock(clear, Dock.Right);
        DockPanel.SetDock(use, Dock.Right);
        bar.Children.Add(clear);
        bar.Children.Add(use);
        bar.Children.Add(address);
        var page = new Grid();
        page.Children.Add(web);
        page.Children.Add(message);
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(page);
        Content = root;
        Closed += (_, _) => web.Dispose();
        ready = InitializeAsync();
    }

    async Task<bool> InitializeAsync()
    {
        // On failure the browser is replaced by the error message and ready becomes false.
        try { await web.EnsureCoreWebView2Async(await session.EnvironmentAsync()); }
        catch (Exception exception)
        {
            web.Visibility = Visibility.Collapsed;
            message.Text = exception.Message;
            message.Visibility = Visibility.Visible;
            return false;
        }
        // Every navigation outside SiteSessionScope is cancelled, including ones the page starts
        // itself.
        web.CoreWebView2.NavigationStarting += (_, e) => e.Cancel = !SiteSessionScope.AllowsNavigation(e.Uri);
        web.CoreWebView2.NavigationCompleted += async (_, _) =>
        {
            address.Text = web.CoreWebView2.Source;
            // Login status is refreshed after each completed navigation.
            await session.RefreshStatusAsync(web.CoreWebView2.Source);
        };
        return true;
    }

    internal async void Open(string url)
    {
        address.Text = url;
        // After a failed initialization or with a disallowed URL, the address stays in the box
        // with focus and nothing loads.
        if (await ready && SiteSessionScope.AllowsNavigation(url)) web.CoreWebView2.Navigate(url);
        else address.Focus();
    }

    async void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Login data cannot be cleared while downloads are saving or waiting, because they may
        // still need its cookies.
        if (hasActiveDownloads())
        {
            MessageBox.Show(this, "保存中・待機中の動画があるため、ログイン情報を消去できません。完了またはキャンセルしてから再実行してください。",
                "ClipDock", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            await session.ClearAsync();
            // Reloads the page so it reflects the cleared login.
            web.CoreWebView2?.Reload();
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "ClipDock", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
