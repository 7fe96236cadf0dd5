/*
 * Shows a small topmost button window that never takes activation, near the top centre of the
 * foreground browser window, while the cursor hovers there. A timer polls every 180 ms to place,
 * show or hide it. A click hides it, runs a `BrowserAddressReader` on that browser window, and
 * passes the result to the `receive` callback. `busy` pauses positioning during a read. Turning
 * `Enabled` off cancels the read.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace ClipDock.App;

internal sealed class BrowserOverlay : IDisposable
{
    readonly Action<BrowserAddressResult> receive;
    readonly Window pill;
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    readonly BrowserAddressReader reader = new();
    System.Threading.CancellationTokenSource? readCancellation;
    /// <summary>
    /// The browser window the pill currently belongs to, or zero when no browser is in front.
    /// </summary>
    IntPtr browserWindow;
    IntPtr handle;
    bool enabled;
    bool disposed;
    bool busy;
    /// <summary>
    /// Time of the last tick with the cursor in the hover zone. `DateTime.MinValue` means no hover
    /// yet on the current window.
    /// </summary>
    DateTime lastHover;

    internal BrowserOverlay(Action<BrowserAddressResult> receive)
    {
        this.receive = receive;
        // The button is not focusable, so clicking it does not move keyboard focus.
        var capture = new Button
        {
            Content = "↓  ClipDockに取り込む",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(19, 43, 29)),
            Background = new SolidColorBrush(Color.FromRgb(165, 231, 186)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 7, 12, 7),
            Focusable = false,
            ToolTip = "このページのURLをClipDockで確認する",
        };
        AutomationProperties.SetName(capture, "ClipDockに取り込む");
        capture.Click += Capture_Click;
        pill = new Window
        {
            Title = "ClipDock 保存タブ",
            Width = 220,
            Height = 38,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            Focusable = false,
            Content = new Border
            {
                Background = capture.Background,
                CornerRadius = new CornerRadius(7),
                Child = capture,
            },
        };
        // Once the window handle exists, the no-activate and tool-window extended styles are
        // added, and the hook is installed. The pill then stays out of the taskbar, and clicking
        // it leaves the browser in the foreground, which the reader's foreground checks require.
        pill.SourceInitialized += (_, _) =>
        {
            handle = new WindowInteropHelper(pill).Handle;
            BrowserWindow.SetWindowLongPtr(
                handle,
                BrowserWindow.GWL_EXSTYLE,
                BrowserWindow.GetWindowLongPtr(handle, BrowserWindow.GWL_EXSTYLE)
                    | BrowserWindow.WS_EX_NOACTIVATE
                    | BrowserWindow.WS_EX_TOOLWINDOW);
            HwndSource.FromHwnd(handle)?.AddHook(WindowMessage);
        };
        timer.Tick += (_, _) => UpdatePosition();
    }

    internal bool Enabled
    {
        get => enabled;
        // Turning this off stops polling, cancels any read in progress, hides the pill and forgets
        // the window. Setting the current value, or any value after dispose, does nothing.
        set
        {
            if (disposed || enabled == value) return;
            enabled = value;
            if (enabled)
            {
                timer.Start();
                return;
            }
            timer.Stop();
            readCancellation?.Cancel();
            pill.Hide();
            browserWindow = default;
        }
    }

    /// <summary>
    /// Answers message 0x21 with `MA_NOACTIVATE` and marks it handled. Every other message passes
    /// through with zero and is left unhandled.
    /// </summary>
    static IntPtr WindowMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == 0x21)
        {
            handled = true;
            return (IntPtr)BrowserWindow.MA_NOACTIVATE;
        }
        return IntPtr.Zero;
    }

    void UpdatePosition()
    {
        if (!enabled || disposed || busy) return;
        var foreground = BrowserWindow.GetForegroundWindow();
        if (!BrowserWindow.TryGet(foreground, out var frame) || !BrowserWindow.GetCursorPos(out var cursor))
        {
            pill.Hide();
            browserWindow = default;
            return;
        }
        // After switching to another browser window, the pill stays hidden until the cursor hovers
        // over the new window.
        if (browserWindow != foreground)
        {
            pill.Hide();
            browserWindow = foreground;
            lastHover = DateTime.MinValue;
        }
        var width = (int)Math.Round(220 * frame.Scale);
        var height = (int)Math.Round(38 * frame.Scale);
        // For example, with Left 0, Right 1920 and Scale 1, the width is 220 and left is (1920 −
        // 220) / 2 = 850, clamped to the work area. `Math.Max` keeps the clamp range valid when
        // the work area is narrower than the pill.
        var left = Math.Clamp(
            frame.Left + ((frame.Right - frame.Left - width) / 2),
            frame.WorkArea.Left,
            Math.Max(frame.WorkArea.Left, frame.WorkArea.Right - width));
        var top = Math.Clamp(
            frame.Top + (int)Math.Round(2 * frame.Scale),
            frame.WorkArea.Top,
            Math.Max(frame.WorkArea.Top, frame.WorkArea.Bottom - height));
        // While the pill is hidden, the hover zone runs from 3 scaled pixels above its top to 16
        // below. While it is shown, the zone reaches 8 pixels past its bottom, so moving onto the
        // pill keeps it visible.
        var hovered = cursor.X >= left && cursor.X <= left + width &&
            cursor.Y >= top - 3 * frame.Scale &&
            cursor.Y <= top + (pill.IsVisible ? height + 8 * frame.Scale : 16 * frame.Scale);
        if (hovered) lastHover = DateTime.UtcNow;
        // The pill hides only after 450 ms without hover.
        if (!hovered && DateTime.UtcNow - lastHover > TimeSpan.FromMilliseconds(450))
        {
            pill.Hide();
            return;
        }
        if (!pill.IsVisible)
        {
            // `EnsureHandle` raises `SourceInitialized`, so `handle` is set before it is
            // positioned. The pill is placed before `Show`, and the `SetWindowPos` on every tick
            // then keeps it topmost and following the window.
            new WindowInteropHelper(pill).EnsureHandle();
            BrowserWindow.SetWindowPos(handle, BrowserWindow.HWND_TOPMOST, left, top, width, height,
                BrowserWindow.SWP_NOACTIVATE);
            pill.Show();
        }
        BrowserWindow.SetWindowPos(handle, BrowserWindow.HWND_TOPMOST, left, top, width, height,
            BrowserWindow.SWP_NOACTIVATE);
    }

    async void Capture_Click(object? sender, RoutedEventArgs e)
    {
        // A click counts only when no read is running and the pill's browser window is still in
        // the foreground.
        if (!enabled || disposed || busy || browserWindow == IntPtr.Zero ||
            BrowserWindow.GetForegroundWindow() != browserWindow)
        {
            return;
        }
        busy = true;
        pill.Hide();
        // `readCancellation` exposes this token so that disabling can cancel the read. The source
        // is disposed when the handler ends.
        using var cancellation = readCancellation = new System.Threading.CancellationTokenSource();
        try
        {
            var result = await reader.ReadAsync(browserWindow, cancellation.Token);
            // A result that arrives after the overlay was disabled, disposed or cancelled is
            // dropped.
            if (enabled && !disposed && !cancellation.IsCancellationRequested) receive(result);
        }
        finally
        {
            readCancellation = null;
            busy = false;
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        // `Enabled` is cleared before `disposed` is set, because the setter does nothing once
        // `disposed` is true.
        Enabled = false;
        disposed = true;
        pill.Close();
    }
}
