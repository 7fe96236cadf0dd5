/*
 * An observable download row for WPF binding. Its backing fields raise PropertyChanged only when a
 * value actually changes, and a State change also notifies every property derived from it. State
 * is a plain string; queued, downloading, converting, completed, failed, cancelled and interrupted
 * are the values the code checks for. Save copies the persisted fields into a SavedDownload.
 */
using ClipDock.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shell;

namespace ClipDock.App;

public sealed class DownloadItem : System.ComponentModel.INotifyPropertyChanged
{
    private double percent;
    private string title = "";
    private string state = "queued";
    private string detail = "順番を待っています";
    private string filePath = "";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A 32-character hex string with no dashes; DownloadEngine also uses it to name the work
    /// directory.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Title { get => title; set => Set(ref title, value); }
    public string State
    {
        get => state;
        set
        {
            // Derived properties are re-notified only when State actually changed.
            if (!Set(ref state, value)) return;
            Notify(nameof(StateLabel));
            Notify(nameof(CanCancel));
            Notify(nameof(CanRetry));
            Notify(nameof(IsCompleted));
            Notify(nameof(IsBusy));
        }
    }
    public string Detail { get => detail; set => Set(ref detail, value); }
    public string FilePath { get => filePath; set => Set(ref filePath, value); }
    public double Percent { get => percent; set => Set(ref percent, value); }

    public DownloadRequest Request { get; set; } = new();
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;
    public string OutputDirectory { get; init; } = "";

    /// <summary>
    /// Queued items count as cancellable, which also gives them priority in
    /// DownloadHistory.Snapshot.
    /// </summary>
    public bool CanCancel => State is "queued" or "downloading" or "converting";
    public bool CanRetry => State is "failed" or "cancelled" or "interrupted";
    public bool IsCompleted => State == "completed";
    public bool IsBusy => State is "downloading" or "converting";
    public string FormatLabel => Request.Format == "mp3" ? "MP3" : "MP4";

    /// <summary>
    /// Shows the page host (empty if the URL does not parse), a format or quality label and the
    /// creation time; for example, Quality "720" gives "720p 以下". No change notification is raised
    /// for it.
    /// </summary>
    public string Meta => $"{(Uri.TryCreate(Request.PageUrl, UriKind.Absolute, out var uri) ? uri.Host : "")}   ·   {(Request.Format == "mp3" ? "音声のみ" : Request.Quality == "best" ? "最高画質" : Request.Quality + "p 以下")}   ·   {CreatedAt:MM/dd HH:mm}";

    /// <summary>
    /// Any unlisted state, including "interrupted", falls through to the last label.
    /// </summary>
    public string StateLabel => State switch
    {
        "queued" => "待機中",
        "downloading" => "ダウンロード中",
        "converting" => FormatLabel + "を仕上げています",
        "completed" => "保存完了",
        "failed" => "保存できませんでした",
        "cancelled" => "キャンセル済み",
        _ => "中断されました"
    };

    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? property = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));

    /// <summary>
    /// Returns whether the value changed; CallerMemberName supplies the name of the property being
    /// set.
    /// </summary>
    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(property);
        return true;
    }

    /// <summary>
    /// Percent is not saved.
    /// </summary>
    public SavedDownload Save() => new(Id, Request, CreatedAt, OutputDirectory, Title, State, FilePath, Detail);
}
