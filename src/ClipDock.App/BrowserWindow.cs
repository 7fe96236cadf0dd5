using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ClipDock.App;

[StructLayout(LayoutKind.Sequential)]
readonly record struct NativeRect(int Left, int Top, int Right, int Bottom);

[StructLayout(LayoutKind.Sequential)]
readonly record struct NativePoint(int X, int Y);

static class BrowserWindow
{
    internal const int GWL_EXSTYLE = -20;
    internal const int WS_EX_NOACTIVATE = 0x08000000;
    internal const int WS_EX_TOOLWINDOW = 0x00000080;
    internal const int MA_NOACTIVATE = 3;
    internal const uint SWP_NOACTIVATE = 0x0010;
    internal static readonly IntPtr HWND_TOPMOST = new(-1);
    const uint GA_ROOT = 2;
    const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    internal static extern IntPtr GetWindowLongPtr(IntPtr window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    internal static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    static extern IntPtr GetAncestor(IntPtr window, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr window, StringBuilder name, int capacity);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool GetWindowRect(IntPtr window, out NativeRect rect);

    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(IntPtr window);

    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    /// <summary>
    /// Succeeds only for a visible, non-minimized top-level window of class Chrome_WidgetWin_1
    /// owned by a process named chrome or msedge. Every other case returns false with a default
    /// frame.
    /// </summary>
    internal static bool TryGet(IntPtr window, out BrowserFrame frame)
    {
        frame = default;
        // GetAncestor with GA_ROOT returns the window itself only for a top-level window, so child
        // windows are rejected.
        if (window == IntPtr.Zero || !IsWindowVisible(window) || IsIconic(window) || GetAncestor(window, GA_ROOT) != window)
            return false;
        // Class names longer than the buffer come back truncated and so fail the exact match
        // below.
        var className = new StringBuilder(64);
        if (GetClassName(window, className, className.Capacity) == 0 || className.ToString() != "Chrome_WidgetWin_1")
            return false;
        // The process may exit between these calls. GetProcessById and ProcessName then throw, and
        // the catch turns that into a rejection.
        GetWindowThreadProcessId(window, out var processId);
        try
        {
            using var process = Process.GetProcessById(processId);
            if (!process.ProcessName.Equals("chrome", StringComparison.OrdinalIgnoreCase) &&
                !process.ProcessName.Equals("msedge", StringComparison.OrdinalIgnoreCase)) return false;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { return false; }
        // GetMonitorInfo requires Size to be set before the call.
        var monitor = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        var dpi = GetDpiForWindow(window);
        // A DPI of zero means the query failed. Accepting it would give a zero scale.
        if (!GetWindowRect(window, out var rect) || dpi == 0 ||
            !GetMonitorInfo(MonitorFromWindow(window, MONITOR_DEFAULTTONEAREST), ref monitor)) return false;
        // Scale is relative to 96 DPI: 120 gives 1.25 and 144 gives 1.5. Work is the work area of
        // the monitor nearest the window.
        frame = new BrowserFrame(processId, rect.Left, rect.Top, rect.Right, rect.Bottom, dpi / 96.0, monitor.Work);
        return true;
    }
}
