/*
 * Exercises the download scheduler and the progress parser and tracker. The scheduler tests hold
 * queued work open with unfinished TaskCompletionSource signals, so the test decides when each
 * operation may start or end. They check the concurrency cap, a cap raised while work waits,
 * cancelling work that has not started, and StopAsync. The progress tests feed single
 * CLIPDOCK_PROGRESS lines to Parse, then pass a sequence of per-part updates through one tracker
 * and check the combined percentage.
 */
using ClipDock.Core;

namespace ClipDock.Tests;

public class DownloadSchedulerTests
{
    [Fact]
    public async Task NeverRunsMoreThanMaxConcurrencyAndRaisingItStartsWaitingWork()
    {
        var scheduler = new DownloadScheduler(2);
        var release = new TaskCompletionSource();
        var started = Enumerable.Range(0, 3).Select(_ => new TaskCompletionSource()).ToArray();
        int running = 0, highest = 0;
        // ToArray makes all three Enqueue calls happen now, since Select alone is lazy and would
        // enqueue nothing until enumerated.
        var operations = started.Select(signal => scheduler.Enqueue(async _ =>
        {
            var now = Interlocked.Increment(ref running);
            // The lock makes the read of highest, the Math.Max and the write one step, so two
            // bodies starting together cannot lose the larger count.
            lock (started) highest = Math.Max(highest, now);
            signal.SetResult();
            await release.Task;
            Interlocked.Decrement(ref running);
        })).ToArray();

        await Task.WhenAll(started[0].Task, started[1].Task).WaitAsync(TimeSpan.FromSeconds(10));
        // Gives a wrongly scheduled third operation time to start, so the IsCompleted check below
        // has something to catch.
        await Task.Delay(200);
        Assert.False(started[2].Task.IsCompleted);
        Assert.Equal(2, highest);

        // Raising the cap while two operations still hold the release signal must start the queued
        // third one.
        scheduler.MaxConcurrency = 3;
        await started[2].Task.WaitAsync(TimeSpan.FromSeconds(10));
        release.SetResult();
        await Task.WhenAll(operations.Select(o => o.Completion));
        Assert.Equal(3, highest);
    }

    [Fact]
    public async Task CancellingWaitingWorkEndsItWithoutRunningIt()
    {
        var scheduler = new DownloadScheduler(1);
        var release = new TaskCompletionSource();
        // The first operation fills the only slot and stays running until release completes, so
        // the second is still queued when it is cancelled.
        var first = scheduler.Enqueue(_ => release.Task);
        var ran = false;
        var second = scheduler.Enqueue(_ => { ran = true; return Task.CompletedTask; });

        second.Cancel();
        // ThrowsAnyAsync also accepts types derived from OperationCanceledException, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => second.Completion);
        release.SetResult();
        await first.Completion;
        Assert.False(ran);
    }

    [Fact]
    public async Task StopCancelsRunningWorkAndRefusesMore()
    {
        var scheduler = new DownloadScheduler(1);
        var started = new TaskCompletionSource();
        // An infinite delay tied to the token can only end through cancellation, so a canceled
        // Completion shows that StopAsync cancelled the token.
        var running = scheduler.Enqueue(async ct => { started.SetResult(); await Task.Delay(Timeout.Infinite, ct); });
        var waiting = scheduler.Enqueue(_ => Task.CompletedTask);
        await started.Task.WaitAsync(TimeSpan.FromSeconds(10));

        await scheduler.StopAsync();
        Assert.True(running.Completion.IsCanceled);
        Assert.True(waiting.Completion.IsCanceled);
        Assert.Throws<InvalidOperationException>(() => scheduler.Enqueue(_ => Task.CompletedTask));
    }
}

public class DownloadProgressTests
{
    [Fact]
    public void ParseReadsAProgressLine()
    {
        var progress = DownloadProgress.Parse("""CLIPDOCK_PROGRESS {"status":"downloading","downloaded_bytes":50,"total_bytes":200,"speed":1024,"eta":3,"filename":"a.mp4"}""");
        Assert.Equal(new DownloadProgress(25, 1024, 3, false, "a.mp4"), progress);
        // With total_bytes null the percentage comes from total_bytes_estimate: 50 of 100 gives
        // 50.
        Assert.Equal(50, DownloadProgress.Parse("""CLIPDOCK_PROGRESS {"downloaded_bytes":50,"total_bytes":null,"total_bytes_estimate":100}""")!.Percent);
    }

    [Theory]
    [InlineData("[download]  50.0% of 10MiB")]
    [InlineData("CLIPDOCK_PROGRESS {\"downloaded_bytes\":")]
    public void ParseIgnoresOtherLines(string line) => Assert.Null(DownloadProgress.Parse(line));

    [Fact]
    public void TrackerRisesOnlyStaysUnder95AndFinishesWithTheLastPart()
    {
        var tracker = new DownloadProgressTracker();
        // Two parts, so the expected values fit each part counting for half and the total scaled
        // to 95: 80% of the first part gives 40 × 0.95 = 38.
        tracker.SetParts("""["137","140"]""");
        DownloadProgress Step(string file, double percent, bool finished = false) =>
            tracker.Apply(new DownloadProgress(percent, 0, 5, finished, file));

        Assert.Equal(38, Step("video", 80).Percent);
        // A lower report for the same part leaves the overall value at 38, because the tracker
        // only rises.
        Assert.Equal(38, Step("video", 40).Percent);
        var firstDone = Step("video", 100, true);
        // The first part finishing gives 50 × 0.95 = 47.5 but not Finished, as one part is still
        // to come.
        Assert.Equal((47.5, false), (firstDone.Percent, firstDone.Finished));
        Assert.Equal(47.5, Step("audio", 0).Percent);
        var allDone = Step("audio", 100, true);
        // Only the last part finishing yields 95 with Finished set, and the remaining-seconds
        // estimate is cleared.
        Assert.Equal((95, true, (double?)null), (allDone.Percent, allDone.Finished, allDone.SecondsRemaining));
    }
}
