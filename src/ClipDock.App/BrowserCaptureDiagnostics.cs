/*
 * Holds per-attempt counters and a stopwatch started at construction, which the reader also uses
 * as its time budget. Output is enabled only when CLIPDOCK_BROWSER_DIAGNOSTICS is exactly "1".
 */
using System;
using System.Diagnostics;

namespace ClipDock.App;

internal sealed partial class BrowserCaptureDiagnostics
{
    static readonly bool Enabled =
        Environment.GetEnvironmentVariable("CLIPDOCK_BROWSER_DIAGNOSTICS") == "1";
    static readonly object FileGate = new();
    readonly Stopwatch elapsed = Stopwatch.StartNew();
    int reported;
    internal int Visited;
    internal int Depth;
    internal int Candidates;
    internal long ElapsedMilliseconds => elapsed.ElapsedMilliseconds;
}
