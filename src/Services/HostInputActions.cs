namespace RemoteSupport.App.Services;

internal enum QueuedHostActionKind
{
    Input,
    ClipboardText,
    ClipboardImage,
}

/// <summary>
/// One entry of the host's ordered mailbox (HostInputCoalescer): an input event with its reliable
/// sequence, or a clipboard write that must land between the inputs around it.
/// EffectiveFirstSequence is the first sequence of a merged wheel run; moves carry 0.
/// </summary>
internal readonly record struct QueuedHostAction(
    QueuedHostActionKind Kind,
    RemoteInputEvent Input,
    long InputSequence,
    long EffectiveFirstSequence,
    string? ClipboardText,
    byte[]? ClipboardPngBytes)
{
    public static QueuedHostAction CreateInput(RemoteInputEvent input)
        => CreateInput(input, 0, 0);

    public static QueuedHostAction CreateInput(RemoteInputEvent input, long inputSequence, long effectiveFirstSequence)
        => new(QueuedHostActionKind.Input, input, inputSequence, effectiveFirstSequence, null, null);

    public static QueuedHostAction CreateClipboardText(string clipboardText)
        => new(QueuedHostActionKind.ClipboardText, null!, 0, 0, clipboardText, null);

    public static QueuedHostAction CreateClipboardImage(byte[] pngBytes)
        => new(QueuedHostActionKind.ClipboardImage, null!, 0, 0, null, pngBytes);
}

/// <summary>How a paced wheel continuation goes on, given what is queued behind it.</summary>
internal enum PendingWheelContinuation
{
    ContinuePaced,
    FlushImmediatelyBeforeFence,
    CancelReversedMomentum,
}

/// <summary>
/// Holds a capture back briefly after reliable input (click, key, text) so the frame shows the
/// application's response rather than the screen before it, and asks for short visual retries
/// afterwards. A frame already sent for the latest input ends the hold.
/// </summary>
internal sealed class RemoteInputVisualSettlePolicy
{
    internal static readonly TimeSpan ReliableInputSettleDelay = TimeSpan.FromMilliseconds(12);
    internal static readonly TimeSpan VisualRetryInterval = TimeSpan.FromMilliseconds(16);
    internal static readonly TimeSpan ReliableVisualRetryWindow = TimeSpan.FromMilliseconds(200);

    private readonly TimeProvider _timeProvider;
    private long _lastSequence;
    private long _lastTimestamp;
    private bool _lastWasReplacement;

    public RemoteInputVisualSettlePolicy(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public void MarkProcessed(RemoteInputEvent input, long sequence)
    {
        _lastWasReplacement = input.Kind == RemoteInputKind.ReplaceUnicodeText;
        Volatile.Write(ref _lastSequence, sequence);
        Volatile.Write(ref _lastTimestamp, _timeProvider.GetTimestamp());
    }

    /// <summary>
    /// Zero when no reliable input is waiting for its frame, when a frame already answered it, or
    /// (with skipNonReplacementSettle) when it was not a text replacement.
    /// </summary>
    public TimeSpan GetSettleDelay(long reliableInput, long visualResponseSequence, bool skipNonReplacementSettle)
    {
        long timestamp = Volatile.Read(ref _lastTimestamp);
        if (timestamp == 0 || reliableInput <= 0 || visualResponseSequence >= reliableInput)
        {
            return TimeSpan.Zero;
        }

        if (skipNonReplacementSettle && !_lastWasReplacement)
        {
            return TimeSpan.Zero;
        }

        TimeSpan elapsed = _timeProvider.GetElapsedTime(timestamp);
        return elapsed >= ReliableInputSettleDelay ? TimeSpan.Zero : ReliableInputSettleDelay - elapsed;
    }

    /// <summary>Time to the next visual retry after the latest reliable input, or null once its window is over.</summary>
    public TimeSpan? GetVisualResponseRetryDelay()
    {
        long timestamp = Volatile.Read(ref _lastTimestamp);
        if (timestamp == 0)
        {
            return null;
        }

        TimeSpan remaining = ReliableVisualRetryWindow - _timeProvider.GetElapsedTime(timestamp);
        if (remaining <= TimeSpan.Zero)
        {
            return null;
        }

        return remaining < VisualRetryInterval ? remaining : VisualRetryInterval;
    }
}
