/*
 * Runs the main window of a video download queue. URLs come from the text box, the browser
 * overlay's save tab or the login browser; they are validated and kept in `jobs`, newest first.
 * `StartQueue` hands queued items to `DownloadScheduler`, and `ObserveDownloadAsync` turns each
 * outcome back into the item's state. Settings and history are written through temp files after
 * most changes, and the history is passed through `WindowsProtection`. Closing stops the tool
 * install and the scheduler first, then saves and closes the window a second time.
 */
using ClipDock.Core;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace ClipDock.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Background for the selected filter button; `Filter_Click` gives the other filter buttons a
    /// transparent background.
    /// </summary>
    private static readonly System.Windows.Media.Brush SelectedFilter = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xd9, 0xee, 0xdf));

    /// <summary>
    /// Newest item first: `Add` inserts at index 0, `Retry_Click` moves to index 0, and `LoadState`
    /// appends in saved order. The filtered view, the history snapshot and every count read this
    /// collection.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<DownloadItem> jobs = new();
    private readonly string historyFile = System.IO.Path.Combine(AppPaths.Data, "history.dat");
    private readonly string settingsFile = System.IO.Path.Combine(AppPaths.Data, "settings.json");
    /// <summary>
    /// Polls the activation handle passed to the constructor; see the Tick handler.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer activationTimer;
    /// <summary>
    /// Filtered view over `jobs`. Its filter reads the `filter` field when it is evaluated, so
    /// `RefreshSummary` must call `view.Refresh` after a state or filter change.
    /// </summary>
    private readonly ICollectionView view;
    /// <summary>
    /// Kept so `OnClosing` can await an install that is still running; `installCancellation` is
    /// non-null only while `InstallEngineAsync` runs.
    /// </summary>
    private System.Threading.Tasks.Task? installTask;
    private System.Threading.CancellationTokenSource? installCancellation;
    private string outputDirectory = AppPaths.DefaultOutput;
    private string filter = "all";
    /// <summary>
    /// `installing` blocks `StartQueue` and the engine button. `shuttingDown` is set once a busy
    /// close has been accepted. `allowClose` lets the final `Close()` call pass through
    /// `OnClosing`.
    /// </summary>
    private bool installing, shuttingDown, allowClose;

    // 並行キューそのもの(実行ロジックはDownloadSchedulerに委譲)
    private readonly DownloadScheduler scheduler = new(DownloadScheduler.DefaultConcurrency);
    /// <summary>
    /// Items already handed to the scheduler. `StartQueue` skips them and `Retry_Click` refuses
    /// them; `ObserveDownloadAsync` removes each entry when its operation ends.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<DownloadItem, DownloadOperation> operations = new();
    /// <summary>
    /// Items that were still cancellable when shutdown began; passed to `DownloadHistory.Snapshot`.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<DownloadItem> closingJobs = new();

    private readonly BrowserOverlay browserOverlay;
    private readonly BrowserSession browserSession;

    public MainWindow(System.Threading.EventWaitHandle activation)
    {
        InitializeComponent();
        VersionLabel.Text = "ClipDock  " + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "") + "  /  Windows";
        System.IO.Directory.CreateDirectory(AppPaths.Data);
        // ログインセッションで作成した一時Cookieが、クラッシュなどで残っていれば消す。
        var cookieDirectory = System.IO.Path.Join(AppPaths.Data, "sessions");
        // Files that cannot be deleted are skipped so that startup continues.
        if (System.IO.Directory.Exists(cookieDirectory))
            foreach (var file in System.IO.Directory.EnumerateFiles(cookieDirectory, "*.cookies"))
                try { System.IO.File.Delete(file); }
                catch (System.IO.IOException) { } catch (System.UnauthorizedAccessException) { }
        view = CollectionViewSource.GetDefaultView(jobs);
        view.Filter = value => value is DownloadItem item &&
            (filter == "all" ||
             (filter == "active" && item.CanCancel) ||
             (filter == "completed" && item.IsCompleted));
        JobList.ItemsSource = view;
        // Runs before the control event handlers below are attached, so restoring checkbox and
        // combo-box selections does not trigger `SaveState`, notices or requeueing.
        LoadState();
        browserSession = new BrowserSession(this);
        browserSession.StatusChanged += message => LoginStatus.Text = message;
        browserOverlay = new BrowserOverlay(ReceiveBrowserAddress);
        // Reads the checkbox value that `LoadState` has just restored.
        browserOverlay.Enabled = BrowserOverlayBox.IsChecked == true;
        OutputLabel.Text = outputDirectory;
        RefreshSummary();
        UpdateEngineStatus();
        // Every 350 ms, `WaitOne(0)` tests the handle without blocking. When it is signalled, the
        // window is restored from minimized and brought to the front, unless shutdown has begun.
        activationTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        activationTimer.Tick += (_, _) =>
        {
            if (shuttingDown || !activation.WaitOne(0)) return;
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show(); Activate();
        };
        activationTimer.Start();
        ConcurrencyBox.SelectionChanged += Concurrency_Changed;
        QualityBox.SelectionChanged += (_, _) => SaveState();
        FormatBox.SelectionChanged += (_, _) => { UpdateFormat(); SaveState(); };
        BrowserOverlayBox.Checked += BrowserOverlay_Changed;
        BrowserOverlayBox.Unchecked += BrowserOverlay_Changed;
        UseLoginBox.Checked += LoginPreference_Changed;
        UseLoginBox.Unchecked += LoginPreference_Changed;
        // The login status is refreshed once the window has loaded; any failure is shown as text
        // in place of the status.
        Loaded += async (_, _) =>
        {
            try { await browserSession.RefreshStatusAsync(null); }
            catch (Exception exception) { LoginStatus.Text = exception.Message; }
        };
        // Called after the handlers are attached so the quality box's enabled state matches the
        // restored format.
        UpdateFormat();
        Closing += OnClosing;
        Closed += (_, _) => { browserOverlay.Dispose(); browserSession.Dispose(); };
    }

    /// <summary>
    /// Takes the `Tag` of the selected item and falls back to "1080" when nothing is selected or
    /// the tag is not a string; `Format` falls back to "mp4" in the same way.
    /// </summary>
    private string Quality => QualityBox.SelectedItem is System.Windows.Controls.ComboBoxItem item
        ? item.Tag as string ?? "1080" : "1080";
    private string Format => FormatBox.SelectedItem is System.Windows.Controls.ComboBoxItem item
        ? item.Tag as string ?? "mp4" : "mp4";

    /// <summary>
    /// Quality is editable only for mp4. Other formats disable the box, but its value is still
    /// saved and sent with each request.
    /// </summary>
    private void UpdateFormat() => QualityBox.IsEnabled = Format == "mp4";

    private void LoginPreference_Changed(object sender, RoutedEventArgs e)
    {
        SaveState();
        Notice.Text = UseLoginBox.IsChecked == true
            ? "接続済みサイトのログイン情報を保存に使います。初回は「ログイン」から接続してください。"
            : "次の追加・再試行ではログイン情報を使いません。";
    }

    /// <summary>
    /// The login browser starts at the trimmed input, or else at the URL of the newest job
    /// (`jobs[0]`), or at null when both are empty. The second delegate reports whether any job is
    /// still cancellable; the third receives a chosen URL.
    /// </summary>
    private void Login_Click(object sender, RoutedEventArgs e)
    {
        var current = UrlInput.Text.Trim();
        browserSession.Show(
            current.Length > 0 ? current : jobs.FirstOrDefault()?.Request.Url,
            () => jobs.Any(job => job.CanCancel),
            url =>
            {
                UrlInput.Text = url;
                Notice.Text = "URLと保存先を確認して追加してください。";
                Activate();
            });
    }

    private void BrowserOverlay_Changed(object sender, RoutedEventArgs e)
    {
        browserOverlay.Enabled = BrowserOverlayBox.IsChecked == true;
        SaveState();
        Notice.Text = browserOverlay.Enabled
            ? "Chrome / Edgeの上中央にマウスを置くと、保存タブが表示されます。クリックしてURLを取り込んでください。"
            : "ブラウザー上部の保存タブを非表示にしました。";
    }

    /// <summary>
    /// Callback from the browser overlay. Whether or not it carries a URL, it restores the window
    /// and leaves the input focused and fully selected for review.
    /// </summary>
    private void ReceiveBrowserAddress(BrowserAddressResult result)
    {
        if (shuttingDown) return;
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // The property pattern binds a non-null `Url`; with no URL, the result's `Message` is
        // shown instead.
        if (result.Url is { } url)
        {
            UrlInput.Text = url;
            Notice.Text = result.AddedScheme
                ? "ブラウザーの表示に https:// を補いました。URLを確認して追加してください。"
                : "URLを確認して追加してください。";
        }
        else
        {
            Notice.Text = result.Message;
        }
        UrlInput.Focus();
        UrlInput.SelectAll();
    }

    /// <summary>
    /// The checks run in order: shutdown, `Validated()` (which returns the request that is used),
    /// the video-page check, duplicates, then the 100-item limit. Thrown exceptions reach `AddUrl`,
    /// which shows their message. A duplicate only sets a notice and returns normally.
    /// </summary>
    private void Add(DownloadRequest source)
    {
        if (shuttingDown) throw new InvalidOperationException("終了処理中です。アプリを開き直してから追加してください。");
        var request = source.Validated();
        request.ValidateVideoPage();
        // Only cancellable jobs count as duplicates. A finished item with the same URL, or a
        // queued one with another quality or format, does not block adding.
        if (jobs.Any(j => j.CanCancel && j.Request.Url == request.Url
                          && j.Request.Quality == request.Quality && j.Request.Format == request.Format))
        {
            Notice.Text = "この動画はすでにダウンロード一覧に追加されています。";
            return;
        }
        if (jobs.Count(j => j.CanCancel) >= 100) throw new InvalidOperationException("待機中の動画は100件までです。");
        var item = new DownloadItem
        {
            Request = request,
            Title = request.Title.Length > 0 ? request.Title : new System.Uri(request.Url).Host,
            OutputDirectory = outputDirectory
        };
        // Attached before insertion so every later State change refreshes the counts.
        Attach(item);
        jobs.Insert(0, item);
        // `StartQueue` does nothing until the tools are ready, so the notice tells the user to
        // prepare the engine first.
        Notice.Text = ToolInstaller.IsReady(ToolInstaller.FindTools())
            ? "ダウンロード一覧に追加しました。"
            : "待機リストに追加しました。「保存エンジンを準備」を押すと開始します。";
        SaveState();
        RefreshSummary();
        StartQueue();
    }

    private void Attach(DownloadItem item) =>
        item.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(DownloadItem.State)) { RefreshSummary(); }
        };

    /// <summary>
    /// Returns early during shutdown, during an install or without ready tools. Otherwise each
    /// "queued" item not yet in `operations` is enqueued, oldest first; the scheduler applies
    /// `MaxConcurrency`.
    /// </summary>
    private void StartQueue()
    {
        var tools = ToolInstaller.FindTools();
        if (shuttingDown || installing || !ToolInstaller.IsReady(tools)) return;
        // FIFO: jobs.Lastがいちばん古いので、逆順に走らせる
        foreach (var item in jobs.Reverse().Where(j => j.State == "queued" && !operations.ContainsKey(j)).ToList())
        {
            // The engine gets a synchronous UI-thread marshaller and a cookie-file factory that
            // runs `CreateCookieFileAsync` on the UI thread. `InvokeAsync` yields a task of a
            // task, and `Unwrap` flattens it to the inner one.
            var operation = scheduler.Enqueue(ct => DownloadEngine.RunAsync(
                item, tools, action => Dispatcher.Invoke(action), ct,
                (request, token) => Dispatcher.InvokeAsync(() => browserSession.CreateCookieFileAsync(request, token)).Task.Unwrap()));
            operations.Add(item, operation);
            // Not awaited; `ObserveDownloadAsync` catches every exception itself.
            _ = ObserveDownloadAsync(item, operation);
        }
        // `InstallEngine_Click` also refuses while `operations` is non-empty.
        EngineButton.IsEnabled = operations.Count == 0;
    }

    /// <summary>
    /// Normal completion keeps the state the engine set, except that "cancelled" during shutdown
    /// becomes "interrupted". A cancellation exception becomes "cancelled", or "interrupted" during
    /// shutdown, and any other exception becomes "failed" with its message. During shutdown, saving
    /// is left to `OnClosing`, which saves once after the scheduler stops.
    /// </summary>
    private async System.Threading.Tasks.Task ObserveDownloadAsync(DownloadItem item, DownloadOperation operation)
    {
        try { await operation.Completion; if (shuttingDown && item.State == "cancelled") item.State = "interrupted"; }
        catch (OperationCanceledException)
        {
            item.State = shuttingDown ? "interrupted" : "cancelled";
            item.Detail = shuttingDown ? "終了に伴い待機を中断しました。" : "待機を取り消しました。";
        }
        catch (Exception exception) { item.State = "failed"; item.Detail = exception.Message; }
        finally
        {
            operations.Remove(item);
            // Re-enabled only when nothing is installing, no operation remains and shutdown has
            // not begun.
            EngineButton.IsEnabled = !shuttingDown && !installing && operations.Count == 0;
            if (!shuttingDown) SaveState();
            RefreshSummary();
        }
    }

    /// <summary>
    /// Ignored during shutdown or when the selected tag does not parse as an integer. After the
    /// limit changes, `StartQueue` enqueues any queued items that were not handed over yet.
    /// </summary>
    private void Concurrency_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (shuttingDown || ConcurrencyBox.SelectedItem is not System.Windows.Controls.ComboBoxItem item ||
            !int.TryParse(item.Tag as string, out var value)) return;
        scheduler.MaxConcurrency = value;
        SaveState();
        StartQueue();
        RefreshSummary();
        Notice.Text = $"同時に保存する動画を{value}件に設定しました。進行中の保存は中断しません。";
    }
    private void Add_Click(object sender, RoutedEventArgs e) => AddUrl();
    private void UrlInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    { if (e.Key == System.Windows.Input.Key.Enter) { AddUrl(); e.Handled = true; } }
    /// <summary>
    /// `Url` and `PageUrl` both take the trimmed input. The input is cleared whenever `Add`
    /// returns, including the duplicate case, and is kept when `Add` throws.
    /// </summary>
    private void AddUrl()
    {
        try {
            Add(new DownloadRequest {
                Url = UrlInput.Text.Trim(),
                PageUrl = UrlInput.Text.Trim(),
                Quality = Quality, Format = Format,
                UseLogin = UseLoginBox.IsChecked == true
            });
            UrlInput.Clear();
        } catch (Exception exception) { Notice.Text = exception.Message; }
    }

    /// <summary>
    /// An item held by the scheduler only gets a cancel request; its final state is set by
    /// `ObserveDownloadAsync`. A queued item that was never handed over, e.g. while the tools are
    /// missing, is marked cancelled directly.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is not DownloadItem item) return;
        if (operations.TryGetValue(item, out var operation))
        {
            item.Detail = "キャンセルしています…";
            operation.Cancel();
        }
        else if (item.State == "queued")
        {
            item.State = "cancelled"; item.Detail = "待機を取り消しました。";
        }
        SaveState();
    }
    /// <summary>
    /// Repeats `Add`'s duplicate and limit checks but reports through `Notice`. The item moves to
    /// the front, so because `StartQueue` runs oldest first it waits behind older queued items.
    /// `with` copies the request using the current login choice.
    /// </summary>
    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (shuttingDown || (sender as System.Windows.FrameworkElement)?.DataContext is not DownloadItem item || !item.CanRetry || operations.ContainsKey(item)) return;
        try { item.Request.ValidateVideoPage(); }
        catch (ArgumentException exception) { Notice.Text = exception.Message; return; }
        if (jobs.Any(j => j.CanCancel && j.Request.Url == item.Request.Url
                          && j.Request.Quality == item.Request.Quality && j.Request.Format == item.Request.Format))
        {
            Notice.Text = "この動画はすでにダウンロード一覧に追加されています。";
            return;
        }
        if (jobs.Count(j => j.CanCancel) >= 100) { Notice.Text = "待機中の動画は100件までです。"; return; }
        jobs.Move(jobs.IndexOf(item), 0);
        item.Request = item.Request with { UseLogin = UseLoginBox.IsChecked == true };
        // Setting `State` fires the `Attach` handler, which updates the counts.
        item.Percent = 0; item.State = "queued"; item.Detail = "再試行を待っています";
        Notice.Text = item.Request.UseLogin
            ? "最新のログイン情報を確認して、もう一度取得します。"
            : "ログイン情報を使わずに、もう一度取得します。";
        SaveState(); StartQueue();
    }
    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        // A sender without a string tag selects "all".
        filter = (sender as System.Windows.FrameworkElement)?.Tag as string ?? "all";
        foreach (var button in new[] { AllFilter, ActiveFilter, CompletedFilter })
            button.Background = (button.Tag as string) == filter ? SelectedFilter : System.Windows.Media.Brushes.Transparent;
        RefreshSummary();
    }
    /// <summary>
    /// The first count covers the filtered view, but the completed, busy and queued counts cover
    /// every job whatever the filter.
    /// </summary>
    private void RefreshSummary()
    {
        view.Refresh();
        CountLabel.Text = $"{(filter == "active" ? "ダウンロード中" : filter == "completed" ? "保存したファイル" : "ライブラリ")}  /  {view.Cast<object>().Count()} 件     ·     保存完了 {jobs.Count(j => j.IsCompleted)} 件";
        QueueStatus.Text = $"保存中 {jobs.Count(j => j.IsBusy)} 件  ·  待機 {jobs.Count(j => j.State == "queued")} 件";
        EmptyState.Visibility = view.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
    }
    private void ChooseOutput_Click(object sender, RoutedEventArgs e)
    {
        // Opens at the current folder, or at the user profile when that folder no longer exists.
        var dialog = new OpenFolderDialog {
            Title = "動画の保存先",
            InitialDirectory = System.IO.Directory.Exists(outputDirectory)
                ? outputDirectory
                : System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)
        };
        if (dialog.ShowDialog(this) != true) return;
        outputDirectory = dialog.FolderName;
        OutputLabel.Text = outputDirectory;
        SaveState();
        Notice.Text = "次に追加する動画から、新しい保存先を使います。";
    }
    /// <summary>
    /// Creates the folder first so there is always something to open. The path is made absolute and
    /// ends in exactly one separator, e.g. `C:\Videos\` and `C:\Videos` both give `C:\Videos\`.
    /// </summary>
    private void OpenFolder(string directory)
    {
        try {
            System.IO.Directory.CreateDirectory(directory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($@"{System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(directory))}{System.IO.Path.DirectorySeparatorChar}") { UseShellExecute = true })?.Dispose();
        } catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.ComponentModel.Win32Exception)
        { Notice.Text = $"フォルダーを開けませんでした: {exception.Message}"; }
    }
    private void OpenOutput_Click(object sender, RoutedEventArgs e) => OpenFolder(outputDirectory);
    private void OpenPage_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is not DownloadItem item) return;
        // pageUrlはユーザー入力のURLをそのまま信用しない
        var url = DownloadRequest.IsWebUrl(item.Request.PageUrl) ? item.Request.PageUrl : item.Request.Url;
        if (!DownloadRequest.IsWebUrl(url)) return;
        try {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            { UseShellExecute = true })?.Dispose();
        } catch (System.ComponentModel.Win32Exception exception) { Notice.Text = $"ページを開けませんでした: {exception.Message}"; }
    }
    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is not DownloadItem item) return;
        // A file is launched only when `IsOutputFile` accepts its path for the item's folder and
        // format and the file still exists.
        if (!DownloadPlan.IsOutputFile(item.FilePath, item.OutputDirectory, item.Request.Format) || !System.IO.File.Exists(item.FilePath))
        { Notice.Text = "ファイルが見つかりません。移動または削除されていないか確認してください。"; return; }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.FilePath)
            { UseShellExecute = true })?.Dispose(); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or System.IO.IOException or UnauthorizedAccessException)
        { Notice.Text = $"ファイルを開けませんでした: {exception.Message}"; }
    }
    private void ShowFile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is not DownloadItem item) return;
        if (DownloadPlan.IsOutputFile(item.FilePath, item.OutputDirectory, item.Request.Format) && System.IO.File.Exists(item.FilePath))
        {
            var explorer = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "explorer.exe");
            // Starts explorer.exe from the Windows folder with `/select` and the quoted full path.
            // If that fails, or the file check fails, the item's output folder is opened instead.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(explorer, $"/select,\"{System.IO.Path.GetFullPath(item.FilePath)}\"") { UseShellExecute = false })?.Dispose(); return; }
            catch (System.ComponentModel.Win32Exception) { }
        }
        OpenFolder(item.OutputDirectory);
    }

    private async void InstallEngine_Click(object sender, RoutedEventArgs e)
    {
        if (operations.Count > 0 || installing || shuttingDown) return;
        // The task is stored so that `OnClosing` can wait for the install to finish.
        installTask = InstallEngineAsync();
        await installTask;
    }

    private async System.Threading.Tasks.Task InstallEngineAsync()
    {
        installing = true;
        EngineButton.IsEnabled = false;
        // The field and the local refer to the same source; `finally` clears the field before
        // `using` disposes it.
        using var cancellation = installCancellation = new();
        try
        {
            await ToolInstaller.InstallAsync(AppPaths.Tools, new Progress<string>(message =>
            {
                EngineStatus.Text = message;
                Notice.Text = message;
            }), cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation through this token means the user stopped closing or shutdown cancelled
            // it; any other `OperationCanceledException` from the install is reported as a
            // timeout.
            Notice.Text = cancellation.IsCancellationRequested
                ? "エンジンの準備を中止しました。"
                : "エンジンの取得が時間内に終わりませんでした。通信環境を確認して再実行してください。";
        }
        catch (Exception exception) { Notice.Text = $"エンジンの取得に失敗しました: {exception.Message}"; }
        finally
        {
            installCancellation = null;
            installing = false;
            EngineButton.IsEnabled = !shuttingDown;
            UpdateEngineStatus();
            // Starts any items that were waiting for the tools; `StartQueue` returns early during
            // shutdown.
            StartQueue();
        }
    }

    private void UpdateEngineStatus()
    {
        var ready = ToolInstaller.IsReady(ToolInstaller.FindTools());
        EngineStatus.Text = ready ? "● エンジンの準備完了" : "○ 初回はエンジンを準備してください";
        EngineButton.Content = ready ? "エンジンの更新を確認" : "保存エンジンを準備";
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        // Removes only items that are neither cancellable nor held by the scheduler. Failures
        // while cleaning an item's work folder are ignored and the item is still removed.
        foreach (var item in jobs.Where(j => !j.CanCancel && !operations.ContainsKey(j)).ToList())
        {
            try { DownloadPlan.CleanWorkDirectory(item.OutputDirectory, item.Id); }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            { }
            jobs.Remove(item);
        }
        SaveState();
        RefreshSummary();
        Notice.Text = "完了・失敗・キャンセルの履歴を消去しました。保存した動画ファイルはそのままです。";
    }

    /// <summary>
    /// Settings and history load in separate try blocks, so a bad settings file does not prevent
    /// the history from loading.
    /// </summary>
    private void LoadState()
    {
        try
        {
            if (System.IO.File.Exists(settingsFile))
            {
                var settings = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(settingsFile), Json.Options);
                if (settings is not null)
                {
                    // Only fully qualified, non-empty folders are accepted; otherwise the default
                    // output folder stays.
                    if (settings.OutputDirectory is { Length: > 0 } folder && System.IO.Path.IsPathFullyQualified(folder))
                        outputDirectory = folder;
                    foreach (System.Windows.Controls.ComboBoxItem item in QualityBox.Items)
                        if ((item.Tag as string) == settings.Quality) QualityBox.SelectedItem = item;
                    foreach (System.Windows.Controls.ComboBoxItem item in FormatBox.Items)
                        if ((item.Tag as string) == settings.Format) FormatBox.SelectedItem = item;
                    BrowserOverlayBox.IsChecked = settings.BrowserOverlayEnabled;
                    UseLoginBox.IsChecked = settings.UseLogin;
                    // A saved value of 0 becomes 1, and anything above `MaximumConcurrency` is
                    // capped. If no combo item's tag matches, the selection is left unchanged.
                    scheduler.MaxConcurrency = Math.Clamp(settings.MaxConcurrentDownloads, 1, DownloadScheduler.MaximumConcurrency);
                    foreach (System.Windows.Controls.ComboBoxItem item in ConcurrencyBox.Items)
                        if ((item.Tag as string) == scheduler.MaxConcurrency.ToString()) ConcurrencyBox.SelectedItem = item;
                }
            }
        }
        catch (Exception) { Notice.Text = "以前の設定を読み込めませんでした。既定の設定で続行します。"; }
        try
        {
            // This return leaves `LoadState` altogether.
            if (!System.IO.File.Exists(historyFile)) return;
            var protectedBytes = System.IO.File.ReadAllBytes(historyFile);
            var saved = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<SavedDownload>>(WindowsProtection.Unprotect(protectedBytes), Json.Options)
                ?? [];
            var seenIds = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only the first 300 entries are read. An entry is skipped if it is null or lacks a
            // request, if its Id is not a 32-digit "N" GUID or repeats one already seen
            // (case-insensitive), if its folder is empty or relative, or if its request fails
            // `Validated()`.
            foreach (var value in saved.Take(300))
            {
                if (value?.Request is null || !Guid.TryParseExact(value.Id, "N", out _)
                    || value.OutputDirectory is not { Length: > 0 } directory
                    || !System.IO.Path.IsPathFullyQualified(value.OutputDirectory)
                    || !seenIds.Add(value.Id)) continue;
                DownloadRequest request;
                try { request = value.Request.Validated(); }
                catch (ArgumentException) { continue; }
                // Any other saved state, such as an unfinished download, becomes "interrupted".
                // `StartQueue` only picks "queued", so these items wait for a retry.
                var finished = value.State is "completed" or "failed" or "cancelled";
                var item = new DownloadItem {
                    Id = value.Id,
                    Request = request,
                    Title = value.Title ?? "",
                    State = finished ? value.State : "interrupted",
                    FilePath = value.FilePath ?? "",
                    Detail = value.State == "failed"
                        ? DownloadFailure.Describe(request.Url, value.Detail)
                        : finished ? value.Detail ?? "" : "前回の終了で中断しました。再試行するか、URLを追加し直してください。",
                    Percent = value.State == "completed" ? 100 : 0,
                    CreatedAt = value.CreatedAt,
                    OutputDirectory = value.OutputDirectory
                };
                Attach(item);
                jobs.Add(item);
            }
        }
        catch (Exception) { Notice.Text = "以前の履歴を読み込めませんでした。新しい履歴で続行します。"; }
    }

    /// <summary>
    /// Each file is written to a ".tmp" file first and then moved over the old one. If the settings
    /// write fails, the history write is skipped, and only the three listed exception types are
    /// caught.
    /// </summary>
    private void SaveState()
    {
        try
        {
        var temp = settingsFile + ".tmp";
        System.IO.File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(new AppSettings(outputDirectory, Quality, scheduler.MaxConcurrency, Format, BrowserOverlayBox.IsChecked == true, UseLoginBox.IsChecked == true), Json.Options));
        System.IO.File.Move(temp, settingsFile, true);
        var historyTemp = historyFile + ".tmp";
        System.IO.File.WriteAllBytes(historyTemp, WindowsProtection.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(DownloadHistory.Snapshot(jobs, closingJobs), Json.Options)));
        System.IO.File.Move(historyTemp, historyFile, true);
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { Notice.Text = $"履歴を保存できませんでした: {exception.Message}"; }
    }

    /// <summary>
    /// The first closing pass of an idle window just saves and lets the close go ahead. A busy pass
    /// cancels the close and, after confirmation, stops everything before closing again. If no job
    /// is cancellable but operations remain, shutdown proceeds without asking.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose) return;
        var busy = installing || jobs.Any(j => j.CanCancel);
        if (!busy && operations.Count == 0)
        {
            activationTimer.Stop();
            SaveState();
            return;
        }
        e.Cancel = true;
        // A repeated close while shutdown is in progress is simply refused.
        if (shuttingDown) return;
        var message = installing
            ? "エンジンの準備を中止して終了しますか？\n続ける場合は、このウィンドウを最小化してください。"
            : "ダウンロードを中断して終了しますか？\n続ける場合は、このウィンドウを最小化してください。";
        if (busy && System.Windows.MessageBox.Show(this, message, "ClipDock", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        shuttingDown = true;
        browserOverlay.Enabled = false;
        activationTimer.Stop();
        installCancellation?.Cancel();
        // Recorded before any states change, so the snapshot still knows which items were active.
        closingJobs.UnionWith(jobs.Where(j => j.CanCancel));
        foreach (var item in jobs.Where(j => j.State == "queued").ToList()) item.State = "interrupted";
        // The scheduler stop starts before the install is awaited so both wind down together;
        // failures are ignored so the window still closes.
        var stopDownloads = scheduler.StopAsync();
        try { if (installTask is not null) await installTask; await stopDownloads; } catch (Exception) { }
        SaveState();
        allowClose = true;
        // Re-enters `OnClosing`, which now returns at once because `allowClose` is set.
        Close();
    }
}
