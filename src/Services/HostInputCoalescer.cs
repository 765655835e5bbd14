using System.Collections.Generic;

namespace RemoteSupport.App.Services;

/// <summary>
/// Single ordered mailbox between network receivers and one drain loop. Producers may call from any
/// thread; all queue state is touched only under _queueGate, and waiters are completed outside it.
/// </summary>
internal sealed class HostInputCoalescer : IDisposable
{
    private const int MaxBufferedEarlyUdpWheelInputs = 64;
    private readonly object _queueGate = new();
    private readonly List<QueuedHostAction> _queue = new(64);
    /// <summary>
    /// Wheels that arrived over UDP ahead of a reliable gap, keyed by their sequence; when added,
    /// an entry is never more than MaxBufferedEarlyUdpWheelInputs ahead of _nextLogicalSequence.
    /// </summary>
    private readonly SortedDictionary<long, (RemoteInputEvent Input, long ReliableFence)> _earlyUdpWheels = new();
    private readonly List<TaskCompletionSource> _idleWaiters = [];
    private readonly SemaphoreSlim _signal = new(0);
    private int _head;
    /// <summary>
    /// Next sequence expected on the reliable stream. _nextLogicalSequence can run ahead of it when
    /// UDP wheels claim sequences first.
    /// </summary>
    private long _expectedNextTcpSequence = 1L;
    private long _nextLogicalSequence = 1L;
    private bool _wakeSignaled;
    private bool _applying;
    private long _coalescedMouseMoveCount;
    private long _coalescedMouseWheelCount;
    private long _fastUdpWheelAppliedCount;
    private long _deduplicatedTcpWheelCount;
    private (RemoteInputEvent Input, long ReliableFence)? _pendingFutureUdpMove;

    public long CoalescedMouseMoveCount => Volatile.Read(ref _coalescedMouseMoveCount);

    public long CoalescedMouseWheelCount => Volatile.Read(ref _coalescedMouseWheelCount);

    public long FastUdpWheelAppliedCount => Volatile.Read(ref _fastUdpWheelAppliedCount);

    public long DeduplicatedTcpWheelCount => Volatile.Read(ref _deduplicatedTcpWheelCount);

    public void EnqueueInput(RemoteInputEvent input, long inputSequence, bool allowFallbackGap = false)
    {
        ArgumentNullException.ThrowIfNull(input);
        WindowsRemoteInputService.Validate(input);
        // Only mouse moves are unsequenced; every other kind, wheel included, carries the reliable
        // stream's sequence.
        var isReliable = input.Kind is not RemoteInputKind.MouseMove;
        var shouldSignal = false;

        lock (_queueGate)
        {
            // Moves must carry 0. Reliable input must match the expected sequence exactly, unless
            // allowFallbackGap, which accepts any positive value so gaps and repeats are
            // tolerated.
            if ((!isReliable && inputSequence != 0) ||
                (isReliable && !allowFallbackGap && inputSequence != _expectedNextTcpSequence) ||
                (isReliable && allowFallbackGap && inputSequence <= 0))
            {
                throw new RemoteProtocolException("The remote input sequence is invalid.");
            }

            if (isReliable)
            {
                // Reachable only with allowFallbackGap: a repeated sequence is dropped.
                if (inputSequence < _expectedNextTcpSequence)
                {
                    Interlocked.Increment(ref _deduplicatedTcpWheelCount);
                    return;
                }

                // checked: a sequence of long.MaxValue throws instead of wrapping the expectation
                // to a negative value.
                _expectedNextTcpSequence = checked(inputSequence + 1L);
                if (inputSequence < _nextLogicalSequence)
                {
                    // A fast wheel delivery already claimed this sequence; the
                    // reliable copy is dropped so scrolling is not doubled.
                    if (!allowFallbackGap && input.Kind is not RemoteInputKind.MouseWheel)
                    {
                        throw new RemoteProtocolException("The remote input sequence conflicted with an out-of-band wheel input.");
                    }

                    Interlocked.Increment(ref _deduplicatedTcpWheelCount);
                    return;
                }

                EnqueueLogicalReliableLocked(input, inputSequence, allowFallbackGap);
                // This arrival may close the gap in front of buffered UDP wheels.
                DrainReadyEarlyUdpWheelsLocked();
            }
            else if (_queue.Count > _head &&
                _queue[^1].Kind is QueuedHostActionKind.Input &&
                _queue[^1].Input.Kind is RemoteInputKind.MouseMove)
            {
                // Only the newest position matters, so an unapplied trailing move is overwritten.
                // No signal is needed here: the replaced entry is still pending, and the drain
                // that was signaled for it, or is already running, will take it.
                _queue[^1] = QueuedHostAction.CreateInput(input);
                Interlocked.Increment(ref _coalescedMouseMoveCount);
                return;
            }
            else
            {
                _queue.Add(QueuedHostAction.CreateInput(input));
            }

            // At most one semaphore release is outstanding per wake cycle, so the count does not
            // grow with the number of enqueues; the release itself happens after the lock is left.
            if (!_wakeSignaled)
            {
                _wakeSignaled = true;
                shouldSignal = true;
            }
        }

        if (shouldSignal)
        {
            _signal.Release();
        }
    }

    /// <summary>
    /// Schedules a wheel packet that bypassed the reliable TCP stream only
    /// when its immediately preceding reliable sequence has already arrived.
    /// A packet that arrives ahead of a gap is buffered until the gap closes,
    /// preventing a fast UDP wheel from skipping an earlier reliable event
    /// such as Alt or Ctrl before the wheel.
    /// </summary>
    public void EnqueueUdpWheelInput(
        RemoteInputEvent input,
        long inputSequence,
        long reliableFence)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Malformed UDP wheels are dropped silently. The fence must be exactly sequence - 1,
        // meaning the packet was sent right behind the preceding reliable event.
        if (input.Kind is not RemoteInputKind.MouseWheel ||
            input.WheelDelta == 0 ||
            inputSequence <= 0 ||
            reliableFence != inputSequence - 1)
        {
            return;
        }

        try
        {
            WindowsRemoteInputService.Validate(input);
        }
        catch (RemoteProtocolException)
        {
            return;
        }

        var shouldSignal = false;
        lock (_queueGate)
        {
            // Sequence already claimed by the reliable stream or by an earlier UDP copy.
            if (inputSequence < _nextLogicalSequence)
            {
                return;
            }

            if (inputSequence == _nextLogicalSequence)
            {
                // Claiming the sequence here sends the later TCP copy into the duplicate branch of
                // EnqueueInput.
                EnqueueLogicalReliableLocked(input, inputSequence);
                Interlocked.Increment(ref _fastUdpWheelAppliedCount);
                DrainReadyEarlyUdpWheelsLocked();

                if (!_wakeSignaled)
                {
                    _wakeSignaled = true;
                    shouldSignal = true;
                }
            }
            else if (inputSequence - _nextLogicalSequence <=
                MaxBufferedEarlyUdpWheelInputs)
            {
                _earlyUdpWheels.TryAdd(
                    inputSequence,
                    (input, reliableFence));
            }
        }

        if (shouldSignal)
        {
            _signal.Release();
        }
    }

    /// <summary>
    /// Caller holds _queueGate. Claims inputSequence and, with allowFallbackGap, every skipped
    /// sequence before it. With next at 5 and input 8, the entry covers 5..8, next becomes 9, and
    /// any buffered UDP wheels 5..8 are discarded.
    /// </summary>
    private void EnqueueLogicalReliableLocked(
        RemoteInputEvent input,
        long inputSequence,
        bool allowFallbackGap = false)
    {
        if ((!allowFallbackGap && inputSequence != _nextLogicalSequence) ||
            (allowFallbackGap && inputSequence < _nextLogicalSequence))
        {
            throw new RemoteProtocolException("The logical remote input sequence is invalid.");
        }

        var firstGeneratedSequence = _nextLogicalSequence;
        _nextLogicalSequence = checked(inputSequence + 1L);
        for (var covered = firstGeneratedSequence;
             covered <= inputSequence;
             covered++)
        {
            _earlyUdpWheels.Remove(covered);
        }

        // A pending UDP movement whose fence is this sequence is placed right
        // after the event it was sent behind; movements with an older fence
        // are discarded.
        var deferFutureMove = false;
        var deferredFutureMove = default((RemoteInputEvent Input, long ReliableFence));
        if (_pendingFutureUdpMove is { } pendingMove)
        {
            if (inputSequence >= pendingMove.ReliableFence)
            {
                _pendingFutureUdpMove = null;
                if (inputSequence == pendingMove.ReliableFence)
                {
                    deferFutureMove = true;
                    deferredFutureMove = pendingMove;
                }
            }
        }

        // A deferred move blocks merging, because the merge path returns before the move would be
        // queued behind this event.
        if (!deferFutureMove &&
            firstGeneratedSequence == inputSequence &&
            input.Kind is RemoteInputKind.MouseWheel &&
            _queue.Count > _head &&
            _queue[^1].Kind is QueuedHostActionKind.Input &&
            LowLatencyInputSender.TryMergeAdjacentMouseWheel(
                _queue[^1].Input,
                input,
                out var mergedInput))
        {
            // Coalesce only events generated by consecutive wire sequence
            // numbers.
            var previous = _queue[^1];
            // The merged entry spans from the earlier entry's first sequence up to this one.
            _queue[^1] = QueuedHostAction.CreateInput(
                mergedInput,
                inputSequence,
                previous.EffectiveFirstSequence);
            Interlocked.Increment(ref _coalescedMouseWheelCount);
            return;
        }

        _queue.Add(QueuedHostAction.CreateInput(
            input,
            inputSequence,
            firstGeneratedSequence));
        if (deferFutureMove)
        {
            _queue.Add(QueuedHostAction.CreateInput(deferredFutureMove.Input));
        }
    }

    private void DrainReadyEarlyUdpWheelsLocked()
    {
        // Each enqueue advances _nextLogicalSequence, so a run of consecutive buffered wheels
        // drains in one call.
        while (_earlyUdpWheels.TryGetValue(_nextLogicalSequence, out var ready))
        {
            _earlyUdpWheels.Remove(_nextLogicalSequence);
            if (ready.ReliableFence != _nextLogicalSequence - 1)
            {
                continue;
            }

            EnqueueLogicalReliableLocked(
                ready.Input,
                _nextLogicalSequence);
            Interlocked.Increment(ref _fastUdpWheelAppliedCount);
        }
    }

    /// <summary>
    /// Inspects the actions still waiting to be applied and decides how a
    /// wheel continuation in the given direction should proceed: any
    /// non-input or non-wheel, non-move action requires a flush, a pending
    /// opposite-direction wheel cancels the momentum, and otherwise pacing
    /// continues.
    /// </summary>
    public PendingWheelContinuation InspectPendingWheelContinuation(
        int wheelSign)
    {
        lock (_queueGate)
        {
            for (var index = _head; index < _queue.Count; index++)
            {
                var action = _queue[index];
                if (action.Kind is not QueuedHostActionKind.Input)
                {
                    return PendingWheelContinuation.FlushImmediatelyBeforeFence;
                }

                var pending = action.Input;
                if (pending.Kind is RemoteInputKind.MouseMove)
                {
                    continue;
                }

                if (pending.Kind is not RemoteInputKind.MouseWheel)
                {
                    return PendingWheelContinuation.FlushImmediatelyBeforeFence;
                }

                // Same-direction wheel events do not interrupt the
                // continuation; only an opposite-direction event does.
                if (Math.Sign(pending.WheelDelta) == 0 ||
                    Math.Sign(pending.WheelDelta) == wheelSign)
                {
                    continue;
                }

                return PendingWheelContinuation.CancelReversedMomentum;
            }

            return PendingWheelContinuation.ContinuePaced;
        }
    }

    /// <summary>
    /// Queues a UDP move behind the reliable event it was sent after (its fence). A move whose
    /// fence is behind the claimed sequence is dropped; one whose fence is ahead is held until that
    /// sequence is claimed.
    /// </summary>
    public void EnqueueUdpMouseMove(
        RemoteInputEvent input,
        long sentAtReliableSequence)
    {
        ArgumentNullException.ThrowIfNull(input);

        if (input.Kind is not RemoteInputKind.MouseMove ||
            sentAtReliableSequence < 0)
        {
            return;
        }

        WindowsRemoteInputService.Validate(input);
        var shouldSignal = false;

        lock (_queueGate)
        {
            // UDP movement is a transient transport, not a sequenced command.
            // The fence remains useful: movement sent after a reliable event
            // must not be allowed to overtake that event.
            var appliedReliableSequence = _nextLogicalSequence - 1;
            if (sentAtReliableSequence < appliedReliableSequence)
            {
                return;
            }

            if (sentAtReliableSequence > appliedReliableSequence)
            {
                // Retain the newest movement whose sequence fence has not yet
                // been reached.
                if (_pendingFutureUdpMove is null ||
                    sentAtReliableSequence >=
                    _pendingFutureUdpMove.Value.ReliableFence)
                {
                    if (_pendingFutureUdpMove
                        is { ReliableFence: var replacedFence } &&
                        replacedFence == sentAtReliableSequence)
                    {
                        Interlocked.Increment(ref _coalescedMouseMoveCount);
                    }

                    _pendingFutureUdpMove =
                        (input, sentAtReliableSequence);
                }

                return;
            }

            // Same tail replacement as for unsequenced moves in EnqueueInput.
            if (_queue.Count > _head &&
                _queue[^1].Kind is QueuedHostActionKind.Input &&
                _queue[^1].Input.Kind is RemoteInputKind.MouseMove)
            {
                _queue[^1] = QueuedHostAction.CreateInput(input);
                Interlocked.Increment(ref _coalescedMouseMoveCount);
            }
            else
            {
                _queue.Add(QueuedHostAction.CreateInput(input));
                if (!_wakeSignaled)
                {
                    _wakeSignaled = true;
                    shouldSignal = true;
                }
            }
        }

        if (shouldSignal)
        {
            _signal.Release();
        }
    }

    public void EnqueueClipboardText(string clipboardText)
    {
        RemoteClipboardTextValidator.Validate(clipboardText);
        var shouldSignal = false;
        lock (_queueGate)
        {
            // Queued behind earlier input for the same ordering reason as clipboard images.
            _queue.Add(QueuedHostAction.CreateClipboardText(clipboardText));
            if (!_wakeSignaled)
            {
                _wakeSignaled = true;
                shouldSignal = true;
            }
        }

        if (shouldSignal)
        {
            _signal.Release();
        }
    }

    public void EnqueueClipboardImage(byte[] pngBytes)
    {
        ArgumentNullException.ThrowIfNull(pngBytes);
        var shouldSignal = false;

        // The image is queued behind preceding keyboard/mouse actions:
        // Ctrl+V must observe the image that the sender had in its local
        // clipboard before pressing paste.
        lock (_queueGate)
        {
            _queue.Add(QueuedHostAction.CreateClipboardImage(pngBytes));
            if (!_wakeSignaled)
            {
                _wakeSignaled = true;
                shouldSignal = true;
            }
        }

        if (shouldSignal)
        {
            _signal.Release();
        }
    }

    /// <summary>
    /// Sole consumer; actions are applied one at a time in queue order. CompleteApplyStep runs even
    /// when apply throws, so flush waiters are still released before the exception ends the loop.
    /// </summary>
    public async Task DrainLoopAsync(
        Func<QueuedHostAction, CancellationToken, ValueTask> applyActionAsync,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(applyActionAsync);

        while (!cancellationToken.IsCancellationRequested)
        {
            while (TryDequeueNext(out var action))
            {
                try
                {
                    await applyActionAsync(action, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    CompleteApplyStep();
                }
            }

            await _signal.WaitAsync(cancellationToken).ConfigureAwait(false);
            // The flag is cleared after waking and before draining. A producer that found it set
            // is covered by the drain that follows, and one that finds it clear releases again.
            lock (_queueGate)
            {
                _wakeSignaled = false;
            }
        }
    }

    /// <summary>
    /// Completes once the queue is empty and no action is mid-apply. Cancelling only abandons this
    /// wait; the waiter stays listed until the queue goes idle or Dispose cancels it.
    /// </summary>
    public Task FlushPendingAsync(CancellationToken cancellationToken)
    {
        lock (_queueGate)
        {
            if (_head >= _queue.Count && !_applying)
            {
                return Task.CompletedTask;
            }

            var waiter = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _idleWaiters.Add(waiter);
            return waiter.Task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns false and releases flush waiters when nothing is pending. A run of consecutive moves
    /// collapses into its last one, and adjacent wheels merge for as long as
    /// TryMergeAdjacentMouseWheel accepts.
    /// </summary>
    private bool TryDequeueNext(out QueuedHostAction action)
    {
        List<TaskCompletionSource>? completeWaiters = null;
        lock (_queueGate)
        {
            if (_head >= _queue.Count)
            {
                _head = 0;
                _queue.Clear();
                _applying = false;
                if (_idleWaiters.Count > 0)
                {
                    completeWaiters = [.. _idleWaiters];
                    _idleWaiters.Clear();
                }

                action = default;
            }
            else
            {
                action = _queue[_head++];
                if (action.Kind is QueuedHostActionKind.Input &&
                    action.Input.Kind is RemoteInputKind.MouseMove)
                {
                    while (_head < _queue.Count &&
                        _queue[_head].Kind is QueuedHostActionKind.Input &&
                        _queue[_head].Input.Kind is RemoteInputKind.MouseMove)
                    {
                        action = _queue[_head++];
                        Interlocked.Increment(ref _coalescedMouseMoveCount);
                    }
                }
                else if (action.Kind is QueuedHostActionKind.Input &&
                    action.Input.Kind is RemoteInputKind.MouseWheel)
                {
                    // Merge only contiguous wheel deltas already present in
                    // this local mailbox.
                    while (_head < _queue.Count &&
                        _queue[_head].Kind is QueuedHostActionKind.Input &&
                        LowLatencyInputSender.TryMergeAdjacentMouseWheel(
                            action.Input,
                            _queue[_head].Input,
                            out var mergedInput))
                    {
                        var previous = _queue[_head++];
                        // The merged entry takes the absorbed entry's sequence and keeps the first
                        // sequence of the run.
                        action = QueuedHostAction.CreateInput(
                            mergedInput,
                            previous.InputSequence,
                            action.EffectiveFirstSequence);
                        Interlocked.Increment(ref _coalescedMouseWheelCount);
                    }
                }

                if (_head >= _queue.Count)
                {
                    _head = 0;
                    _queue.Clear();
                }
                else if (_head >= MaxBufferedEarlyUdpWheelInputs &&
                    _head * 2 >= _queue.Count)
                {
                    _queue.RemoveRange(0, _head);
                    _head = 0;
                }

                _applying = true;
            }
        }

        if (completeWaiters is not null)
        {
            foreach (var waiter in completeWaiters)
            {
                waiter.TrySetResult();
            }

            return false;
        }

        return _applying;
    }

    /// <summary>
    /// Called after every apply. The mailbox is marked idle and flush waiters are released only if
    /// nothing was queued in the meantime.
    /// </summary>
    private void CompleteApplyStep()
    {
        List<TaskCompletionSource>? completeWaiters = null;
        lock (_queueGate)
        {
            if (_head >= _queue.Count)
            {
                _applying = false;
                if (_idleWaiters.Count > 0)
                {
                    completeWaiters = [.. _idleWaiters];
                    _idleWaiters.Clear();
                }
            }
        }

        if (completeWaiters is not null)
        {
            foreach (var waiter in completeWaiters)
            {
                waiter.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Pending actions are discarded, and flush waiters are cancelled rather than completed because
    /// their actions will never be applied.
    /// </summary>
    public void Dispose()
    {
        List<TaskCompletionSource>? canceledWaiters = null;
        lock (_queueGate)
        {
            _queue.Clear();
            _earlyUdpWheels.Clear();
            _head = 0;
            _applying = false;
            _pendingFutureUdpMove = null;
            if (_idleWaiters.Count > 0)
            {
                canceledWaiters = [.. _idleWaiters];
                _idleWaiters.Clear();
            }
        }

        if (canceledWaiters is not null)
        {
            foreach (var waiter in canceledWaiters)
            {
                waiter.TrySetCanceled();
            }
        }
    }
}
