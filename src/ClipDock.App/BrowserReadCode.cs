using System;
using System.IO;
using System.Threading;
using ClipDock.Core;

namespace ClipDock.App;

internal enum BrowserReadCode
{
    Success,
    Busy,
    Cancelled,
    ElementUnavailable,
    UiaException,
    InvalidOperation,
    ReadException,
    WorkerStart,
    WaitTimeout,
    InitialForeground,
    BrowserWindow,
    RootProcess,
    NodeLimit,
    WalkTimeout,
    ChildLimit,
    AmbiguousAddress,
    GeometryMismatch,
    BoundedSubtree,
    NoToolbar,
    NoProcessEdit,
    NoNamedEdit,
    StartFocus,
    BeforeValueForeground,
    ValuePatternMissing,
    EndForeground,
    EndFocus,
    UrlCandidate,
}

internal sealed partial class BrowserCaptureDiagnostics
{
    internal void Report(BrowserReadCode code)
    {
        // Only the first Report call on an instance writes a line, even when several threads
        // report at once. Nothing is written while Enabled is false.
        if (!Enabled || Interlocked.Exchange(ref reported, 1) != 0) return;
        var line = $"{DateTimeOffset.Now:O}\t{code}\tvisited={Visited}\tdepth={Depth}\tcandidates={Candidates}\telapsed={ElapsedMilliseconds}ms{Environment.NewLine}";
        // The shared lock keeps appends to the one log file from interleaving. IO and access
        // errors are dropped so logging never fails a read.
        lock (FileGate)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.Data);
                File.AppendAllText(Path.Combine(AppPaths.Data, "browser-diagnostics.log"), line);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
