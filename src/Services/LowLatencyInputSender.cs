/*
 * Moves operator input and clipboard actions from the caller's thread to one background worker,
 * which calls a send delegate, so the caller never waits on the network. Each enqueue stamps the
 * action with a rising sequence number under a shared lock. Pointer moves go into a single slot
 * that each newer move overwrites, and other actions go into a bounded FIFO whose tail may absorb
 * a newer clipboard action, text replacement or wheel step. A one-permit semaphore wakes the
 * worker, which drains both stores in sequence order, one event at a time or in batches of up to
 * 32, depending on the constructor used. Queue overflow, a send failure or disposal stops
 * acceptance and clears both stores; the first two also report through Failed.
 */
using System.Globalization;

namespace RemoteSupport.App.Services;

/// <summary>
/// Keeps the viewer input thread non-blocking while preserving click/key state ordering.
/// Stale pointer positions are coalesced; reliable discrete events still remain ordered.
/// </summary>
public sealed class LowLatencyInputSender : IAsyncDisposable
{
    /// <summary>Caps retained discrete input so a stalled network cannot grow memory without bound.</summary>
    public const int DefaultMaxReliableEvents = 4096;
    /// <summary>
    /// Upper bound on the absolute value of a summed wheel delta. Two steps whose sum would pass it
    /// stay as separate queued events.
    /// </summary>
    public const int MaxCoalescedWheelDelta = 1200;
    /// <summary>
    /// Largest difference in normalized X or Y that still lets two wheel steps merge.
    /// </summary>
    private const double MaxWheelCoalesceCoordinateDelta = 0.002;
    /// <summary>
    /// How long the worker waits before sending a lone pending text replacement, so a fast
    /// correction can merge into it first.
    /// </summary>
    internal static readonly TimeSpan TextReplacementCoalescingWindow = TimeSpan.FromMilliseconds(2);

    /// <summary>
    /// Exactly one of these three delegates is non-null, set by whichever constructor ran. RunAsync
    /// picks its send mode from which one that is.
    /// </summary>
    private readonly Func<RemoteInputEvent, CancellationToken, Task> _sendAsync;
    private readonly Func<IReadOnlyList<RemoteInputEvent>, CancellationToken, Task>? _sendBatchAsync;
    private readonly Func<IReadOnlyList<OutboundOperatorAction>, CancellationToken, Task>? _sendActionBatchAsync;
    public const int DefaultMaxBatchEvents = 32;
    /// <summary>
    /// Guards the FIFO, the move slot, the sequence counter and the flags. The worker and the
    /// enqueuing threads both touch these.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A linked list lets the tail node's value be replaced in place when a clipboard, text or
    /// wheel action merges into it.
    /// </summary>
    private readonly LinkedList<QueuedItem> _reliableEvents = new();
    /// <summary>
    /// Holds at most one permit. `_signalPending` keeps enqueues from releasing twice, which would
    /// throw once the semaphore is full.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    private readonly CancellationTokenSource _cancellation = new();
    private readonly int _maxReliableEvents;
    private readonly Task _worker;

    /// <summary>
    /// Only the newest pointer move is kept. Its sequence number acts as a watermark: queued
    /// actions with lower numbers go out before it, and higher ones after it.
    /// </summary>
    private QueuedItem? _latestMouseMove;
    private long _nextSequence;
    private bool _signalPending;
    private bool _accepting = true;
    private bool _disposed;

    public LowLatencyInputSender(
        Func<RemoteInputEvent, CancellationToken, Task> sendAsync,
        int maxReliableEvents = DefaultMaxReliableEvents)
    {
        // The delegate must be assigned before RunAsync starts, because RunAsync reads it
        // synchronously to choose its send mode.
        _sendAsync = sendAsync ?? throw new ArgumentNullException(nameof(sendAsync));
        // Capacities below 16 are rejected. The same check appears in every constructor.
        if (maxReliableEvents < 16) throw new ArgumentOutOfRangeException(nameof(maxReliableEvents));
        _maxReliableEvents = maxReliableEvents;
        // The worker starts right away and parks on the semaphore until the first enqueue signals
        // it.
        _worker = RunAsync(_cancellation.Token);
    }

    public LowLatencyInputSender(
        Func<IReadOnlyList<RemoteInputEvent>, CancellationToken, Task> sendBatchAsync,
        int maxReliableEvents = DefaultMaxReliableEvents)
    {
        _sendBatchAsync = sendBatchAsync ?? throw new ArgumentNullException(nameof(sendBatchAsync));
        if (maxReliableEvents < 16) throw new ArgumentOutOfRangeException(nameof(maxReliableEvents));
        _maxReliableEvents = maxReliableEvents;
        _worker = RunAsync(_cancellation.Token);
    }

    public LowLatencyInputSender(
        Func<IReadOnlyList<OutboundOperatorAction>, CancellationToken, Task> sendActionBatchAsync,
        int maxReliableEvents = DefaultMaxReliableEvents)
    {
        _sendActionBatchAsync = sendActionBatchAsync ?? throw new ArgumentNullException(nameof(sendActionBatchAsync));
        if (maxReliableEvents < 16) throw new ArgumentOutOfRangeException(nameof(maxReliableEvents));
        _maxReliableEvents = maxReliableEvents;
        _worker = RunAsync(_cancellation.Token);
    }

    /// <summary>Raised when the single transmitter faults.  Stored input after the failure is discarded.</summary>
    public event EventHandler<InputSenderFailedEventArgs>? Failed;

    /// <summary>
    /// Enqueues input without awaiting network write.  Throws after the sender has already faulted
    /// or when the bounded reliable queue overflows.
    /// </summary>
    public void Enqueue(RemoteInputEvent input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Validation throws for malformed input before any lock is taken or any queue state
        // changes.
        WindowsRemoteInputService.Validate(input);
        EnqueueActionCore(OutboundOperatorAction.FromInput(input));
    }

    /// <summary>Enqueues an operator-initiated text clipboard transfer.</summary>
    public void EnqueueClipboardText(string clipboardText)
    {
        // Only the action-batch delegate can carry clipboard actions. The other two send modes
        // read `Action.Input`, which a clipboard action does not set.
        if (_sendActionBatchAsync is null) throw new InvalidOperationException("Clipboard actions require an action-batch LowLatencyInputSender.");
        EnqueueActionCore(OutboundOperatorAction.FromClipboard(clipboardText));
    }

    public void EnqueueClipboardImage(byte[] pngBytes)
    {
        if (_sendActionBatchAsync is null) throw new InvalidOperationException("Clipboard image actions require an action-batch LowLatencyInputSender.");
        EnqueueActionCore(OutboundOperatorAction.FromClipboardImage(pngBytes));
    }

    private void EnqueueActionCore(OutboundOperatorAction action)
    {
        Exception? queueOverflow = null;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_accepting) throw new InvalidOperationException("The remote input sender is not accepting events.");

            // `checked` makes the counter throw on overflow instead of wrapping, because a wrapped
            // number would invert the sequence comparisons used when dequeuing.
            var item = new QueuedItem(checked(++_nextSequence), action);
            if (action.Input?.Kind == RemoteInputKind.MouseMove)
            {
                // Existing state events stay ahead of pointer updates so a click cannot press the wrong target.
                _latestMouseMove = item;
            }
            else
            {
                // Replacing the last queued clipboard action avoids stacking clipboard writes behind the
                // reliable input queue.
                bool replacedClipboard = false;
                // A new clipboard action replaces a queued clipboard tail only when no pending
                // move is newer than that tail. Because the replacement takes the new, higher
                // sequence number, it still ends up after the move that the tail preceded.
                if ((action.ClipboardText is not null || action.ClipboardPngBytes is not null)
                    && _reliableEvents.Last is { } lastClipboardNode
                    && (lastClipboardNode.Value.Action.ClipboardText is not null
                        || lastClipboardNode.Value.Action.ClipboardPngBytes is not null)
                    && (_latestMouseMove is null || _latestMouseMove.Value.Sequence < lastClipboardNode.Value.Sequence))
                {
                    lastClipboardNode.Value = item;
                    replacedClipboard = true;
                }

                // Merges are tried in this order: clipboard replacement, then text replacement,
                // then wheel step. Only an action that merges nowhere uses a new FIFO slot and
                // counts toward the capacity.
                if (!replacedClipboard && !TryCoalescePendingKoreanText(item) && !TryCoalescePendingMouseWheel(item))
                {
                    if (_reliableEvents.Count >= _maxReliableEvents)
                    {
                        // A lost discrete event desynchronizes remote key/button state. Fail closed and
                        // ask the caller to rebuild an explicitly reconciled tunnel session.
                        queueOverflow = new InvalidOperationException("The reliable remote input queue exceeded its safety limit.");
                        // After overflow, every later enqueue throws. The FIFO and the move slot
                        // are emptied so the worker has nothing left to send.
                        _accepting = false;
                        _reliableEvents.Clear();
                        _latestMouseMove = null;
                    }
                    else
                    {
                        _reliableEvents.AddLast(item);
                    }
                }
            }

            // Merged actions also signal the worker, because the tail they changed may still be
            // waiting to be sent.
            if (queueOverflow is null && !_signalPending)
            {
                _signalPending = true;
                _signal.Release();
            }
        }

        // The failure is raised and thrown outside the lock, so subscribers cannot deadlock
        // against `_gate`. Cancelling the worker first means its shutdown catch exits quietly and
        // does not raise Failed a second time.
        if (queueOverflow is not null)
        {
            TryCancel();
            RaiseFailed(queueOverflow);
            throw queueOverflow;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does any work. Clearing the stores under the lock means the worker
        // finds nothing more to send.
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _accepting = false;
            _reliableEvents.Clear();
            _latestMouseMove = null;
        }

        TryCancel();
        // The CTS and semaphore are disposed only after the worker has ended, so the worker never
        // touches a disposed object. Cancellation exceptions from the wait are the expected way it
        // ends.
        try { await _worker.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _cancellation.Dispose();
        _signal.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // These lists are reused for every batch and cleared before each refill. A send delegate
        // should not hold on to the list after its returned task completes.
        var actionBatch = _sendActionBatchAsync is null ? null : new List<OutboundOperatorAction>(DefaultMaxBatchEvents);
        var batch = _sendBatchAsync is null ? null : new List<RemoteInputEvent>(DefaultMaxBatchEvents);
        try
        {
            while (true)
            {
                await _signal.WaitAsync(cancellationToken).ConfigureAwait(false);
                // The flag is reset before draining starts. An enqueue that arrives mid-drain
                // therefore releases the semaphore again, so nothing is left behind when the inner
                // loop breaks.
                lock (_gate) _signalPending = false;
                while (true)
                {
                    // The wait happens before dequeuing. Enqueues during the delay can still merge
                    // into the pending replacement at the FIFO tail.
                    if (IsNextItemReplaceableText())
                    {
                        // A short wait lets fast intermediate replacements merge into a single
                        // ordered release when Delay completes.
                        await Task.Delay(TextReplacementCoalescingWindow, cancellationToken).ConfigureAwait(false);
                    }

                    if (actionBatch is not null)
                    {
                        // A false return means both stores are empty. The worker then goes back to
                        // waiting on the semaphore.
                        if (!TryDequeueActionBatch(actionBatch, DefaultMaxBatchEvents)) break;
                        await _sendActionBatchAsync!(actionBatch, cancellationToken).ConfigureAwait(false);
                    }
                    else if (batch is not null)
                    {
                        if (!TryDequeueBatch(batch, DefaultMaxBatchEvents)) break;
                        await _sendBatchAsync!(batch, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        if (!TryDequeue(out var input)) break;
                        await _sendAsync(input, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Shutdown path: pending input is intentionally discarded.
        }
        catch (Exception ex)
        {
            // Only failures that did not come from this sender's own cancellation reach here. That
            // includes a cancellation exception thrown by the delegate itself. Acceptance stops,
            // the stores are dropped, and subscribers are told.
            lock (_gate)
            {
                _accepting = false;
                _reliableEvents.Clear();
                _latestMouseMove = null;
            }
            RaiseFailed(ex);
        }
    }

    private bool TryDequeueActionBatch(List<OutboundOperatorAction> batch, int maxBatchSize)
    {
        batch.Clear();
        lock (_gate)
        {
            while (batch.Count < maxBatchSize)
            {
                var reliable = _reliableEvents.Count == 0 ? (QueuedItem?)null : _reliableEvents.First!.Value;
                if (reliable is null && _latestMouseMove is null) break;

                // Actions are taken in sequence order. For example, click 5, move 9, key 7 are
                // sent as click, key, move, because key 7 is older than move 9.
                if (reliable is not null && (_latestMouseMove is null || reliable.Value.Sequence < _latestMouseMove.Value.Sequence))
                {
                    // Trace: with a key and then a replacement queued, the first batch holds only
                    // the key. The loop then breaks, and on the next pass
                    // IsNextItemReplaceableText is true, so the replacement gets its delay.
                    if (batch.Count > 0 && _reliableEvents.Count == 1 && _latestMouseMove is null
                        && reliable.Value.Action.Input?.Kind == RemoteInputKind.ReplaceUnicodeText)
                    {
                        // A standalone replacement is intentionally a size-1 batch so its bounded dwell can
                        // wait for a fast correction. Another ready action must not be delayed behind it.
                        break;
                    }
                    batch.Add(reliable.Value.Action);
                    _reliableEvents.RemoveFirst();
                }
                else
                {
                    // Older motion endpoints contain no user-level intent once a newer endpoint exists.
                    batch.Add(_latestMouseMove!.Value.Action);
                    // Emptying the slot lets later FIFO items pass the watermark on the next
                    // iteration.
                    _latestMouseMove = null;
                }
            }
        }
        return batch.Count > 0;
    }

    private bool TryDequeueBatch(List<RemoteInputEvent> batch, int maxBatchSize)
    {
        batch.Clear();
        lock (_gate)
        {
            while (batch.Count < maxBatchSize)
            {
                var reliable = _reliableEvents.Count == 0 ? (QueuedItem?)null : _reliableEvents.First!.Value;
                if (reliable is null && _latestMouseMove is null) break;

                if (reliable is not null && (_latestMouseMove is null || reliable.Value.Sequence < _latestMouseMove.Value.Sequence))
                {
                    // Same rule as the action-batch dequeue: a lone trailing text replacement is
                    // left for its own delayed pass.
                    if (batch.Count > 0 && _reliableEvents.Count == 1 && _latestMouseMove is null
                        && reliable.Value.Action.Input?.Kind == RemoteInputKind.ReplaceUnicodeText)
                    {
                        // A standalone replacement is intentionally a size-1 batch so its bounded dwell can
                        // wait for a fast correction. Another ready action must not be delayed behind it.
                        break;
                    }
                    // `Input` is present in this mode because only RemoteInputEvent enqueues are
                    // allowed without an action-batch delegate.
                    batch.Add(reliable.Value.Action.Input!);
                    _reliableEvents.RemoveFirst();
                }
                else
                {
                    // Older motion endpoints contain no user-level intent once a newer endpoint exists.
                    batch.Add(_latestMouseMove!.Value.Action.Input!);
                    _latestMouseMove = null;
                }
            }
        }
        return batch.Count > 0;
    }

    /// <summary>
    /// The per-event mode uses the same ordering as the batch dequeues, one item at a time. No
    /// replacement check is needed here, since every send already holds a single event.
    /// </summary>
    private bool TryDequeue(out RemoteInputEvent input)
    {
        lock (_gate)
        {
            var reliable = _reliableEvents.Count == 0 ? (QueuedItem?)null : _reliableEvents.First!.Value;
            if (reliable is null && _latestMouseMove is null)
            {
                input = null!;
                return false;
            }

            if (reliable is not null && (_latestMouseMove is null || reliable.Value.Sequence < _latestMouseMove.Value.Sequence))
            {
                input = reliable.Value.Action.Input!;
                _reliableEvents.RemoveFirst();
                return true;
            }

            // Older motion endpoints contain no user-level intent once a newer endpoint exists.
            input = _latestMouseMove!.Value.Action.Input!;
            _latestMouseMove = null;
            return true;
        }
    }

    private bool IsNextItemReplaceableText()
    {
        lock (_gate)
        {
            // True only when the whole backlog is one replacement with no pending move. Any other
            // pending work is sent without delay.
            if (_reliableEvents.Count != 1 || _latestMouseMove is not null) return false;
            var head = _reliableEvents.First!.Value;
            return head.Action.Input?.Kind == RemoteInputKind.ReplaceUnicodeText;
        }
    }

    private void RaiseFailed(Exception exception)
    {
        // Copying the delegate to a local means subscribers who unsubscribe concurrently cannot
        // cause a null call.
        var subscribers = Failed;
        if (subscribers is null) return;

        // Timer/transport callback should never crash because the observing UI was already torn down.
        var args = new InputSenderFailedEventArgs(exception);
        // Each handler runs on its own. A non-fatal exception from one is swallowed, so it cannot
        // stop the others or escape into the worker or the enqueue path. This can run on the
        // worker's thread or on the thread that triggered overflow.
        foreach (var subscriber in subscribers.GetInvocationList().Cast<EventHandler<InputSenderFailedEventArgs>>())
        {
            try { subscriber(this, args); }
            catch (Exception subscriberException) when (!IsFatalException(subscriberException)) { }
        }
    }

    private void TryCancel()
    {
        // An overflow in Enqueue can race with DisposeAsync disposing the CTS. A cancel that comes
        // too late is ignored.
        try { _cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private static bool IsFatalException(Exception exception) =>
        exception is OutOfMemoryException or AccessViolationException or StackOverflowException;

    /// <summary>
    /// Merges an adjacent Korean IME correction into the pending queue tail instead of appending it.
    /// Sending every intermediate composition creates a visible replace -&gt; delete -&gt; replace burst
    /// on the remote edit control even when the final composite is correct.
    /// Only the current reliable-queue tail is rewritten, preserving the stale-motion coalescing watermark.
    /// </summary>
    private bool TryCoalescePendingKoreanText(QueuedItem newer)
    {
        var last = _reliableEvents.Last;
        // Merging requires both the tail and the new event to be text replacements, with no
        // pending move newer than the tail. Otherwise rewriting the tail would reorder the text
        // against that move.
        if (newer.Action.Input is not { Kind: RemoteInputKind.ReplaceUnicodeText } newerText
            || last?.Value.Action.Input is not { Kind: RemoteInputKind.ReplaceUnicodeText } lastText
            || (_latestMouseMove is not null && _latestMouseMove.Value.Sequence > last.Value.Sequence)
            || !TryMergeSafeTextReplacement(lastText, newerText, out var merged))
            return false;

        // The merged tail takes the newer sequence number, so the watermark comparison still
        // places it after any older move.
        last.Value = new QueuedItem(newer.Sequence, OutboundOperatorAction.FromInput(merged));
        return true;
    }

    private bool TryCoalescePendingMouseWheel(QueuedItem newer)
    {
        var last = _reliableEvents.Last;
        // This uses the same tail and watermark rules as text merging, applied to wheel events.
        if (newer.Action.Input is not { Kind: RemoteInputKind.MouseWheel } newerWheel
            || last?.Value.Action.Input is not { Kind: RemoteInputKind.MouseWheel } lastWheel
            || (_latestMouseMove is not null && _latestMouseMove.Value.Sequence > last.Value.Sequence)
            || !TryMergeAdjacentMouseWheel(lastWheel, newerWheel, out var merged))
            return false;

        last.Value = new QueuedItem(newer.Sequence, OutboundOperatorAction.FromInput(merged));
        return true;
    }

    internal static bool TryMergeAdjacentMouseWheel(RemoteInputEvent first, RemoteInputEvent second, out RemoteInputEvent merged)
    {
        merged = null!;
        if (first.Kind != RemoteInputKind.MouseWheel || second.Kind != RemoteInputKind.MouseWheel
            || first.WheelDelta == 0
            || second.WheelDelta == 0
            || Math.Sign(first.WheelDelta) != Math.Sign(second.WheelDelta)
            || Math.Abs(first.NormalizedX - second.NormalizedX) > MaxWheelCoalesceCoordinateDelta
            || Math.Abs(first.NormalizedY - second.NormalizedY) > MaxWheelCoalesceCoordinateDelta)
        {
            return false;
        }

        // Adjacent same-direction deltas at nearly the same position are summed into one bounded wheel step.
        long nativeDelta = (long)first.WheelDelta + second.WheelDelta;
        if (Math.Abs(nativeDelta) > MaxCoalescedWheelDelta) return false;

        merged = RemoteInputEvent.MouseWheel(second.NormalizedX, second.NormalizedY, (int)nativeDelta);
        return true;
    }

    internal static bool TryMergeSafeTextReplacement(
        RemoteInputEvent first,
        RemoteInputEvent second,
        out RemoteInputEvent merged)
    {
        merged = null!;
        if (first.Kind != RemoteInputKind.ReplaceUnicodeText || second.Kind != RemoteInputKind.ReplaceUnicodeText)
            return false;
        // Text outside the allowed character set is never merged and is queued as its own event.
        if (!IsSafeStandaloneText(first.Text) || !IsSafeStandaloneText(second.Text)) return false;

        // Merge at grapheme boundaries, matching the controller's deletion semantics. Deletions reaching
        // past the pending text are carried into the merged delete count.
        var firstElements = StringInfo.ParseCombiningCharacters(first.Text);
        int secondDelete = second.DeleteTextElements;
        int survivingFirstCount = Math.Max(0, firstElements.Length - secondDelete);
        int survivingUtf16 = survivingFirstCount == firstElements.Length
            ? first.Text.Length
            : survivingFirstCount == 0
                ? 0
                : firstElements[survivingFirstCount];
        int combinedDelete = checked(first.DeleteTextElements + Math.Max(0, secondDelete - firstElements.Length));
        string combinedText = string.Concat(first.Text.AsSpan(0, survivingUtf16), second.Text.AsSpan());
        // The merge is refused if the merged delete count or text length would pass the service's
        // text limit. Both events then stay queued separately.
        if (combinedDelete > WindowsRemoteInputService.MaxTextLength || combinedText.Length > WindowsRemoteInputService.MaxTextLength) return false;

        merged = RemoteInputEvent.ReplaceUnicodeText(combinedDelete, combinedText);
        return true;
    }

    private static bool IsSafeStandaloneText(string text)
    {
        foreach (char c in text)
        {
            // Printable ASCII from space through tilde passes, plus the two character ranges the
            // variables name. Empty text passes.
            if (c is < ' ' or > '~')
            {
                bool compatibilityJamo = c is >= '㄰' and <= '㆏';
                bool composedKorean = c is >= '가' and <= '힣';
                if (!compatibilityJamo && !composedKorean) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The sequence number orders FIFO items against the single move slot. The action is the
    /// payload that gets sent.
    /// </summary>
    private readonly record struct QueuedItem(long Sequence, OutboundOperatorAction Action);
}
