/*
 * Keeps a generation counter that starts at zero, rises one step at a time and lets callers await
 * the next change. Advancing swaps in a fresh completion source under the lock and completes the
 * old one outside it.
 */
namespace RemoteSupport.App.Services;

internal sealed class AsyncGenerationSignal
{
    private readonly object _gate = new();
    private TaskCompletionSource _changed = CreateCompletionSource();
    private long _current;

    public long Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public bool TryAdvance(long nextGeneration)
    {
        TaskCompletionSource changed;
        lock (_gate)
        {
            // Rejects skipped or repeated values and overflow, so from 3 only 4 is accepted.
            if (_current == long.MaxValue || nextGeneration != _current + 1)
            {
                return false;
            }

            _current = nextGeneration;
            changed = _changed;
            _changed = CreateCompletionSource();
        }

        changed.TrySetResult();
        return true;
    }

    public Task WaitForChangeAsync(
        long observedGeneration,
        CancellationToken cancellationToken = default)
    {
        Task changed;
        lock (_gate)
        {
            // A stale observed value returns at once, so a change between reading Current and
            // waiting is not missed.
            if (observedGeneration != _current)
            {
                return Task.CompletedTask;
            }

            changed = _changed.Task;
        }

        return cancellationToken.CanBeCanceled ? changed.WaitAsync(cancellationToken) : changed;
    }

    private static TaskCompletionSource CreateCompletionSource()
    {
        return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
