/*
 * Reads the current URL from a browser's address bar through UI Automation. The work runs on a
 * separate MTA thread, and the caller waits at most three seconds for it. `Read` checks that the
 * window is still in front and belongs to the browser's process. It then walks the automation tree
 * with limits on nodes, depth, children and time, and requires exactly one toolbar edit with a
 * known name and plausible bounds. It reads that edit's value only if the edit has no keyboard
 * focus. Every outcome is reported to a `BrowserCaptureDiagnostics` as a `BrowserReadCode`. Any
 * failure returns no URL and a message asking the user to paste the URL.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;

namespace ClipDock.App;
/// <summary>
/// With the defaults, a result has no URL and carries the paste-it-yourself message, so
/// `new(Message: ...)` builds a failure. A success also keeps `ManualMessage` as its `Message`.
/// </summary>
internal sealed record BrowserAddressResult(
    string? Url = null,
    bool AddedScheme = false,
    string Message = BrowserAddressReader.ManualMessage);

internal sealed class BrowserAddressReader
{
    internal const string ManualMessage = "ブラウザーからURLを取得できませんでした。アドレスバーのURLをコピーし、ここに貼り付けてください。";
    const string EditingMessage = "アドレスバーが編集中です。ページを開いてから取り込むか、URLをここに貼り付けてください。";
    /// <summary>
    /// The edit's accessible name must equal one of these English or Japanese labels exactly, with
    /// ordinal, case-sensitive comparison.
    /// </summary>
    static readonly HashSet<string> AddressNames = new(StringComparer.Ordinal)
    {
        "Address and search bar", "Address bar", "Search or enter web address",
        "アドレスと検索バー", "アドレス バーと検索バー", "アドレス バー", "検索または Web アドレスを入力",
    };
    /// <summary>
    /// Busy flag: 0 when idle and 1 while a worker runs. It is claimed by `CompareExchange` and
    /// cleared by the worker's `finally`, or by the start failure path.
    /// </summary>
    int reading;

    internal async Task<BrowserAddressResult> ReadAsync(IntPtr window, CancellationToken cancellationToken)
    {
        var attempt = new BrowserCaptureDiagnostics();
        // A call made while another read is running gets a Busy failure at once rather than
        // waiting.
        if (Interlocked.CompareExchange(ref reading, 1, 0) != 0)
        {
            attempt.Report(BrowserReadCode.Busy);
            return new(Message: ManualMessage);
        }
        // `budget` is cancelled in the `finally` below on every exit, including a timeout. A
        // worker still walking the tree then stops at its next token check.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = budget.Token;
        // Asynchronous continuations keep the awaiting caller from resuming on the worker thread
        // inside `TrySetResult`.
        var completion = new TaskCompletionSource<BrowserAddressResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new Thread(() =>
        {
            try
            {
                completion.TrySetResult(Read(window, token, attempt));
            }
            catch (Exception exception)
            {
                // Every exception is mapped to a diagnostic code and still completes the task with
                // a failure result, so the awaiter never sees an exception from the worker.
                attempt.Report(exception switch
                {
                    OperationCanceledException => BrowserReadCode.Cancelled,
                    ElementNotAvailableException => BrowserReadCode.ElementUnavailable,
                    COMException => BrowserReadCode.UiaException,
                    InvalidOperationException => BrowserReadCode.InvalidOperation,
                    _ => BrowserReadCode.ReadException,
                });
                completion.TrySetResult(new(Message: ManualMessage));
            }
            finally
            {
                // The flag is cleared only when the worker itself ends. A new read therefore
                // cannot start while a timed-out walk is still running.
                Volatile.Write(ref reading, 0);
            }
        })
        {IsBackground = true, Name = "ClipDock browser address"};
        try
        {
            // The blocking automation calls run on their own background MTA thread, not on the WPF
            // dispatcher thread.
            worker.SetApartmentState(ApartmentState.MTA);
            worker.Start();
        }
        catch (Exception)
        {
            // No worker runs to clear the flag, so it is cleared here.
            Volatile.Write(ref reading, 0);
            attempt.Report(BrowserReadCode.WorkerStart);
            return new(Message: ManualMessage);
        }
        try
        {
            // This wait allows 3 s, while the walk stops itself after 2600 ms of the attempt's
            // stopwatch. The worker can usually report its own reason before the wait gives up.
            // The caller's token also ends the wait early.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(3), cancellationToken);
        }
        catch (TimeoutException)
        {
            attempt.Report(BrowserReadCode.WaitTimeout);
            return new(Message: ManualMessage);
        }
        catch (OperationCanceledException)
        {
            attempt.Report(BrowserReadCode.Cancelled);
            return new(Message: ManualMessage);
        }
        finally
        {
            budget.Cancel();
        }
    }

    /// <summary>
    /// Builds a request that fetches the listed properties in one cross-process round trip for the
    /// given scope, limited to the control view. Full mode keeps live `Current` access, which is
    /// needed for the uncached `Name` and `HasKeyboardFocus`.
    /// </summary>
    static CacheRequest MetadataCache(TreeScope scope)
    {
        var cache = new CacheRequest
        {
            TreeScope = scope,
            TreeFilter = Automation.ControlViewCondition,
            AutomationElementMode = AutomationElementMode.Full,
        };
        foreach (var property in new AutomationProperty[]
        {
            AutomationElement.ControlTypeProperty,
            AutomationElement.ClassNameProperty,
            AutomationElement.ProcessIdProperty,
            AutomationElement.IsPasswordProperty,
            AutomationElement.IsOffscreenProperty,
            AutomationElement.IsEnabledProperty,
            AutomationElement.BoundingRectangleProperty,
        }) cache.Add(property);
        return cache;
    }

    static BrowserAddressResult Read(
        IntPtr window,
        CancellationToken cancellationToken,
        BrowserCaptureDiagnostics attempt)
    {
        // Reports the code and returns a failure. With `editing` set, the failure carries the
        // message saying the address bar is being edited.
        BrowserAddressResult Rejected(BrowserReadCode code, bool editing = false)
        {
            attempt.Report(code);
            return new(Message: editing ? EditingMessage : ManualMessage);
        }
        if (BrowserWindow.GetForegroundWindow() != window)
            return Rejected(BrowserReadCode.InitialForeground);
        if (!BrowserWindow.TryGet(window, out var frame))
            return Rejected(BrowserReadCode.BrowserWindow);
        // The root element must come from the same process that `BrowserWindow.TryGet` reported
        // for the frame.
        var root = AutomationElement.FromHandle(window)
            .GetUpdatedCache(MetadataCache(TreeScope.Element));
        if (root.Cached.ProcessId != frame.ProcessId)
            return Rejected(BrowserReadCode.RootProcess);
        var childRequest = MetadataCache(TreeScope.Children);
        // Depth-first walk. Each entry carries its depth and whether any ancestor was a toolbar,
        // so edits anywhere under a toolbar count.
        var pending = new Stack<(AutomationElement Element, int Depth, bool Toolbar)>();
        pending.Push((root, 0, false));
        var matches = new List<AutomationElement>();
        var limitedSubtree = false;
        var rejectedGeometry = false;
        var foundToolbar = false;
        var foundEdit = false;
        while (pending.TryPop(out var current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempt.Visited++;
            attempt.Depth = Math.Max(attempt.Depth, current.Depth);
            // Hard limits are 256 visited nodes and 2600 ms since the diagnostics object was
            // created. Either one ends the read as a failure.
            if (attempt.Visited > 256)
                return Rejected(BrowserReadCode.NodeLimit);
            if (attempt.ElapsedMilliseconds > 2600)
                return Rejected(BrowserReadCode.WalkTimeout);
            var element = current.Element.Cached;
            // Page content, tabs and Chromium render widgets are skipped with their whole
            // subtrees, so the search stays in the browser chrome.
            if (element.ControlType == ControlType.Document ||
                element.ControlType == ControlType.Tab ||
                element.ClassName == "Chrome_RenderWidgetHostHWND")
            {
                continue;
            }
            var toolbar = current.Toolbar || element.ControlType == ControlType.ToolBar;
            foundToolbar |= toolbar;
            if (toolbar && element.ControlType == ControlType.Edit &&
                element.ProcessId == frame.ProcessId && !element.IsPassword &&
                !element.IsOffscreen && element.IsEnabled)
            {
                foundEdit = true;
                if (AddressNames.Contains(current.Element.Current.Name))
                {
                    // The box must be at least 100 scaled pixels wide, lie within the frame
                    // horizontally, and start and end within the top 240 scaled pixels. For
                    // example, at Scale 1.5 the width must be 150 or more, with the bottom at most
                    // Top + 360.
                    var box = element.BoundingRectangle;
                    if (box.Width >= 100 * frame.Scale &&
                        box.Top >= frame.Top &&
                        box.Bottom <= frame.Top + 240 * frame.Scale &&
                        box.Left >= frame.Left &&
                        box.Right <= frame.Right)
                    {
                        matches.Add(current.Element);
                        attempt.Candidates = matches.Count;
                    }
                    else
                    {
                        rejectedGeometry = true;
                    }
                }
            }
            // An edit's children are never walked.
            if (element.ControlType == ControlType.Edit)
                continue;
            // Nodes at depth 10 are not expanded. Noting this lets a miss be reported as a bounded
            // subtree.
            if (current.Depth >= 10)
            {
                limitedSubtree = true;
                continue;
            }
            var children = current.Element.GetUpdatedCache(childRequest).CachedChildren;
            // Up to 64 children per node are allowed. Pending plus new children may not exceed
            // 256; otherwise the read fails before anything is pushed.
            if (children.Count > 64) return Rejected(BrowserReadCode.ChildLimit);
            if (pending.Count + children.Count > 256) return Rejected(BrowserReadCode.NodeLimit);
            // Children are pushed in reverse so they are popped in their natural order.
            for (var index = children.Count - 1; index >= 0; index--)
                pending.Push((children[index], current.Depth + 1, toolbar));
        }
        // Exactly one match is required. For zero matches, the reason is chosen in this order:
        // rejected geometry, cut-off subtree, no toolbar, no qualifying edit, and otherwise no
        // edit with a known name.
        if (matches.Count != 1)
            return Rejected(matches.Count switch
            {
                > 1 => BrowserReadCode.AmbiguousAddress,
                0 when rejectedGeometry => BrowserReadCode.GeometryMismatch,
                0 when limitedSubtree => BrowserReadCode.BoundedSubtree,
                0 when !foundToolbar => BrowserReadCode.NoToolbar,
                0 when !foundEdit => BrowserReadCode.NoProcessEdit,
                _ => BrowserReadCode.NoNamedEdit,
            });
        cancellationToken.ThrowIfCancellationRequested();
        if (attempt.ElapsedMilliseconds > 2600) return Rejected(BrowserReadCode.WalkTimeout);
        var candidate = matches[0];
        // A focused address bar may hold text the user is typing. Focus and foreground are checked
        // both before and after the value is read, so the text belongs to the same unedited bar of
        // the window still in front.
        if (candidate.Current.HasKeyboardFocus) return Rejected(BrowserReadCode.StartFocus, true);
        if (BrowserWindow.GetForegroundWindow() != window) return Rejected(BrowserReadCode.BeforeValueForeground);
        cancellationToken.ThrowIfCancellationRequested();
        if (!candidate.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
            return Rejected(BrowserReadCode.ValuePatternMissing);
        cancellationToken.ThrowIfCancellationRequested();
        var text = ((ValuePattern)pattern).Current.Value;
        cancellationToken.ThrowIfCancellationRequested();
        if (BrowserWindow.GetForegroundWindow() != window) return Rejected(BrowserReadCode.EndForeground);
        if (candidate.Current.HasKeyboardFocus) return Rejected(BrowserReadCode.EndFocus, true);
        // `url` and `addedScheme` come from `BrowserUrlCandidate.TryParse`. Text it rejects fails
        // the read.
        if (!BrowserUrlCandidate.TryParse(text, out var url, out var addedScheme))
            return Rejected(BrowserReadCode.UrlCandidate);
        attempt.Report(BrowserReadCode.Success);
        return new(url, addedScheme, ManualMessage);
    }
}
