/*
 * Defines the data passed between the remote session host and its consumers. It covers captured
 * screen frames, which may carry a tile patch or an H.264 patch, and event-argument types for
 * state changes, approval requests, received frames and session end. It also defines the options
 * record that configures a hosted session. A received-frame event carries a one-shot callback that
 * handlers call to confirm they accepted the frame.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteSupport.App.Services;

public sealed record ScreenTilePatch(
    long BaseFrameSequence,
    int TileSize,
    IReadOnlyList<int> TileIndices,
    int UncompressedLength,
    bool IsIncremental = false,
    IReadOnlyList<DesktopCopyRect>? CopyRects = null);

public sealed record CapturedScreenFrame(
    long Sequence,
    DateTimeOffset CapturedAt,
    int PixelWidth,
    int PixelHeight,
    WirePayloadKind ImageFormat,
    byte[] ImageBytes,
    long ProcessedInputSequence = 0,
    ScreenTilePatch? TilePatch = null,
    bool RequiresDisplayAcknowledgement = false,
    bool IsMotionPreview = false,
    string? CursorShape = null,
    ScreenH264FramePatch? H264Patch = null);

public sealed class RemoteSessionStateChangedEventArgs(
    RemoteSessionState previousState,
    RemoteSessionState currentState) : EventArgs
{
    public RemoteSessionState PreviousState { get; } = previousState;

    public RemoteSessionState CurrentState { get; } = currentState;
}

public sealed class HostApprovalRequestedEventArgs(HostApprovalRequest request) : EventArgs
{
    public HostApprovalRequest Request { get; } = request;
}

public sealed class ScreenFrameReceivedEventArgs : EventArgs
{
    /// <summary>
    /// Holds the acceptance callback until it is claimed, so it can be invoked at most once.
    /// </summary>
    private Action? _markAccepted;

    /// <summary>
    /// Frames raised through this constructor carry an empty session id and a no-op callback, so
    /// calling MarkAccepted on them has no effect.
    /// </summary>
    public ScreenFrameReceivedEventArgs(CapturedScreenFrame frame)
        : this(Guid.Empty, frame, static () => { })
    {
    }

    internal ScreenFrameReceivedEventArgs(Guid sessionId, CapturedScreenFrame frame, Action markAccepted)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(markAccepted);

        SessionId = sessionId;
        Frame = frame;
        _markAccepted = markAccepted;
    }

    public Guid SessionId { get; }

    public CapturedScreenFrame Frame { get; }

    public void MarkAccepted()
    {
        // Atomically swapping the field to null lets only the first caller, on any thread, obtain
        // and invoke the callback; every later call sees null and does nothing.
        Interlocked.Exchange(ref _markAccepted, null)?.Invoke();
    }
}

public sealed class RemoteSessionEndedEventArgs(string reason, Exception? error = null) : EventArgs
{
    public string Reason { get; } = reason;

    public Exception? Error { get; } = error;
}

public sealed record HostSessionOptions
{
    public SessionTransportKind TransportKind { get; init; } = SessionTransportKind.DirectIpv6;

    public int Port { get; init; }

    public Uri? RelayUri { get; init; }

    public TimeSpan CodeLifetime { get; init; } = TimeSpan.FromMinutes(5);

    public TimeSpan ApprovalTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// A 50 ms interval corresponds to 20 frames per second.
    /// </summary>
    public TimeSpan FrameInterval { get; init; } = TimeSpan.FromMilliseconds(50);

    public ScreenCaptureSettings ScreenCapture { get; init; } = new();

    public ScreenCaptureSettings? TileDeltaScreenCapture { get; init; }

    /// <summary>
    /// 32 * 1024 * 1024 = 33,554,432 bytes.
    /// </summary>
    public int MaxFrameBytes { get; init; } = 32 * 1024 * 1024;
}
