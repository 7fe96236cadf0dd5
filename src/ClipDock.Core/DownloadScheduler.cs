/*
 * Runs queued download work on the thread pool with a limit of 1–4 at once, keeping a FIFO pending
 * list and a running set under one lock. Enqueue and each completion call StartPending, which
 * launches the next items up to the limit. Cancelling a pending operation removes and cancels it
 * at once, while cancelling a running one only signals its token. StopAsync refuses new work,
 * cancels every pending item, signals every running one and waits for them.
 */
namespace ClipDock.Core;

public sealed class DownloadScheduler
{
    public const int DefaultConcurrency = 2;
    public const int MaximumConcurrency = 4;

    private readonly LinkedList<DownloadOperation> pending = new();
    private readonly HashSet<DownloadOperation> running = new();
    private readonly object gate = new();
    private int concurrency;
    private bool stopped;

    public DownloadScheduler(int maxConcurrency = DefaultConcurrency)
        => concurrency = Validate(maxConcurrency);

    public int MaxConcurrency
    {
        get { lock (gate) return concurrency; }
        // Raising the limit starts waiting work immediately, while lowering it lets running work
        // finish.
        set { lock (gate) { concurrency = Validate(value); StartPending(); } }
    }

    public DownloadOperation Enqueue(Func<CancellationToken, Task> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (gate)
        {
            if (stopped) throw new InvalidOperationException("The download queue has stopped.");
            var operation = new DownloadOperation(this, work);
            // The node is kept so that Cancel can remove the item from the middle of the queue.
            operation.Node = pending.AddLast(operation);
            StartPending();
            return operation;
        }
    }

    private void StartPending()
    {
        while (!stopped && running.Count < concurrency && pending.First is { } first)
        {
            var operation = first.Value;
            pending.RemoveFirst();
            operation.Node = null;
            running.Add(operation);
            _ = Task.Run(() => ExecuteAsync(operation));
        }
    }

    private async Task ExecuteAsync(DownloadOperation operation)
    {
        Exception? error = null;
        try
        {
            // Work cancelled between launch and this point is skipped and recorded as cancelled.
            operation.Token.ThrowIfCancellationRequested();
            await operation.Work(operation.Token).ConfigureAwait(false);
        }
        catch (Exception exception) { error = exception; }

        lock (gate)
        {
            running.Remove(operation);
            // The operation leaves the running set before its result is set, and StartPending then
            // fills the freed slot.
            operation.Finish(error);
            StartPending();
        }
    }

    internal void Cancel(DownloadOperation operation)
    {
        lock (gate)
        {
            if (operation.Completion.IsCompleted) return;
            if (operation.Node is { } node)
            {
                pending.Remove(node);
                operation.Node = null;
                operation.Finish(new OperationCanceledException());
                return;
            }
        }
        // Cancellation is signalled outside the lock; the work itself must observe the token.
        operation.RequestCancellation();
    }

    public async Task StopAsync()
    {
        DownloadOperation[] activeOperations;
        lock (gate)
        {
            stopped = true;
            foreach (var operation in pending)
            {
                operation.Node = null;
                operation.Finish(new OperationCanceledException());
            }
            pending.Clear();
            activeOperations = running.ToArray();
        }

        foreach (var operation in activeOperations) operation.RequestCancellation();
        // Faults and cancellations from running work are ignored here, since callers observe them
        // through each Completion.
        try { await Task.WhenAll(activeOperations.Select(o => o.Completion)).ConfigureAwait(false); }
        catch (Exception) { }
    }

    private static int Validate(int value)
    {
        // Accepts only 1 to MaximumConcurrency (4).
        if (value is < 1 or > MaximumConcurrency)
            throw new ArgumentOutOfRangeException(nameof(value), $"Choose 1–{MaximumConcurrency} simultaneous downloads.");
        return value;
    }
}

public sealed class DownloadOperation
{
    private readonly DownloadScheduler owner;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Continuations run asynchronously, so awaiting code does not run inside the scheduler lock
    /// where Finish is called.
    /// </summary>
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal DownloadOperation(DownloadScheduler owner, Func<CancellationToken, Task> work)
    {
        this.owner = owner;
        Work = work;
        Token = cancellation.Token;
    }

    internal Func<CancellationToken, Task> Work { get; }
    internal CancellationToken Token { get; }
    internal LinkedListNode<DownloadOperation>? Node { get; set; }
    public Task Completion => completion.Task;

    public void Cancel() => owner.Cancel(this);

    internal void RequestCancellation()
    {
        // Finish disposes the source, so a cancel request after completion is ignored.
        try { cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    internal void Finish(Exception? error)
    {
        // An OperationCanceledException marks the task cancelled, any other error faults it, and
        // null completes it; TrySet makes repeated calls harmless.
        if (error is OperationCanceledException) completion.TrySetCanceled();
        else if (error is not null) completion.TrySetException(error);
        else completion.TrySetResult();
        cancellation.Dispose();
    }
}
