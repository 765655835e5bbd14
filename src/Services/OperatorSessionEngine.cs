using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteSupport.App.Services;

/// <summary>
/// The supporter's side of one session: connects to a host, hands its screen frames, clipboard and
/// monitor changes to the window, and sends input, clipboard, files and control requests back.
/// Frames are passed on as received; only deflated BGR24 tile patches are inflated here, because
/// the window reads their pixels directly.
/// </summary>
public sealed class OperatorSessionEngine : IAsyncDisposable
{
    /// <summary>
    /// 256 KiB of file data is about 350 KB as Base64, well under the 1 MiB JSON frame limit.
    /// </summary>
    private const int FileChunkBytes = 256 * 1024;

    /// <summary>
    /// The window offers at most 100 MB per file.
    /// </summary>
    private const long MaxFileBytes = 100L * 1024 * 1024;

    private readonly LengthPrefixedMessageProtocol _protocol;
    private readonly TimeProvider _timeProvider;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly SemaphoreSlim _inputSendGate = new(1, 1);
    private readonly object _gate = new();
    private readonly object _presentGate = new();
    private readonly SessionLatencyTelemetry _latency = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RemoteFileTransferAckEventArgs>> _pendingTransfers = new(StringComparer.Ordinal);

    private RemoteSessionState _state = RemoteSessionState.Idle;
    private Stream? _stream;
    private Stream? _inputStream;
    private UdpSessionChannel? _udpChannel;
    private OperatorConnectionOptions? _options;
    private IPEndPoint? _hostEndPoint;
    private CancellationTokenSource? _sessionCancellation;
    private CancellationTokenSource? _connectCancellation;
    private Task? _receiveTask;
    private ControlMessage? _negotiated;
    private Guid _sessionId;
    private SessionPermissions _grantedPermissions;
    private IReadOnlyList<RemoteMonitorInfo> _monitors = [];
    private int _selectedMonitorIndex = -1;
    private long _lastPresentedFrameSequence;
    private long _nextInputSequence;
    private string? _pendingCursorShape;
    private string? _localEndReason;
    private bool _disposed;

    public OperatorSessionEngine(int maxFrameBytes = 32 * 1024 * 1024, TimeProvider? timeProvider = null)
    {
        _protocol = new LengthPrefixedMessageProtocol(maxFrameBytes);
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public event EventHandler<ScreenFrameReceivedEventArgs>? FrameReceived;

    public event EventHandler<RemoteClipboardReceivedEventArgs>? ClipboardReceived;

    public event EventHandler<RemoteClipboardImageReceivedEventArgs>? ClipboardImageReceived;

    public event EventHandler? MonitorsChanged;

    public event EventHandler<RemoteSessionStateChangedEventArgs>? StateChanged;

    public event EventHandler? PermissionsChanged;

    public event EventHandler<RemoteSessionEndedEventArgs>? SessionEnded;

    public RemoteSessionState State
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    public Guid SessionId
    {
        get
        {
            lock (_gate)
            {
                return _sessionId;
            }
        }
    }

    public SessionPermissions GrantedPermissions
    {
        get
        {
            lock (_gate)
            {
                return _grantedPermissions;
            }
        }
    }

    public SessionTransportKind TransportKind
    {
        get
        {
            lock (_gate)
            {
                return _options?.TransportKind ?? default;
            }
        }
    }

    public IReadOnlyList<RemoteMonitorInfo> Monitors
    {
        get
        {
            lock (_gate)
            {
                return _monitors;
            }
        }
    }

    /// <summary>
    /// -1 means all monitors.
    /// </summary>
    public int SelectedMonitorIndex
    {
        get
        {
            lock (_gate)
            {
                return _selectedMonitorIndex;
            }
        }
    }

    public long LastPresentedFrameSequence => Interlocked.Read(ref _lastPresentedFrameSequence);

    public ScreenTransferMode ScreenTransferMode => Negotiated?.ScreenTransferMode ?? ScreenTransferMode.FullFrameJpeg;

    public bool IncrementalTileDeltaV2Enabled => Negotiated?.IncrementalTileDeltaV2Enabled == true;

    public bool JpegTileDeltaV3Enabled => Negotiated?.JpegTileDeltaV3Enabled == true;

    public bool JpegTileMotionHalfScaleV1Enabled => Negotiated?.JpegTileMotionHalfScaleV1Enabled == true;

    public bool DesktopCopyRectV1Enabled => Negotiated?.DesktopCopyRectV1Enabled == true;

    public bool H264HybridStreamV1Enabled => Negotiated?.H264HybridStreamV1Enabled == true;

    public bool WebRtcTransportV1Enabled => Negotiated?.WebRtcTransportV1Enabled == true;

    public bool ClipboardSyncV1Enabled => Negotiated?.ClipboardSyncV1Enabled == true;

    public bool ClipboardImageV1Enabled => Negotiated?.ClipboardImageV1Enabled == true;

    public bool MultiMonitorV1Enabled => Negotiated?.MultiMonitorV1Enabled == true;

    public bool FileTransferV1Enabled => Negotiated?.FileTransferV1Enabled == true;

    /// <summary>
    /// True once this engine has bound the UDP channel the host offered.
    /// </summary>
    public bool IsUdpMediaTransportActive
    {
        get
        {
            lock (_gate)
            {
                return _udpChannel is not null;
            }
        }
    }

    /// <summary>
    /// True once the second connection the host offered is authenticated; input and clipboard
    /// then go over it.
    /// </summary>
    public bool IsDedicatedInputChannelActive
    {
        get
        {
            lock (_gate)
            {
                return _inputStream is not null;
            }
        }
    }

    private ControlMessage? Negotiated
    {
        get
        {
            lock (_gate)
            {
                return _negotiated;
            }
        }
    }

    public async Task<OperatorConnectionResult> ConnectAsync(OperatorConnectionOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        using var connectCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_state is not (RemoteSessionState.Idle or RemoteSessionState.Ended or RemoteSessionState.Stopped or RemoteSessionState.Faulted))
            {
                throw new InvalidOperationException("A support session is already active.");
            }

            _connectCancellation = connectCancellation;
            _negotiated = null;
            _sessionId = Guid.Empty;
            _grantedPermissions = SessionPermissions.None;
            _options = options;
            _monitors = [];
            _selectedMonitorIndex = -1;
            _pendingCursorShape = null;
            _localEndReason = null;
        }

        Interlocked.Exchange(ref _lastPresentedFrameSequence, 0);
        Interlocked.Exchange(ref _nextInputSequence, 0);
        _latency.Reset();
        TransitionTo(RemoteSessionState.Starting);

        Stream? stream = null;
        try
        {
            var token = connectCancellation.Token;
            stream = await OpenTransportAsync(options, token).ConfigureAwait(false);
            // A direct host's address is where its UDP channel is offered.
            var hostEndPoint = (stream as NetworkStream)?.Socket.RemoteEndPoint as IPEndPoint;
            TransitionTo(RemoteSessionState.Authenticating);
            // The host's certificate is pinned to the one-time code, so a wrong code fails here,
            // before the code itself is ever sent.
            stream = await SecureTransport.AuthenticatePinnedClientAsync(stream, options.Host, options.AccessCode, _timeProvider, token)
                .ConfigureAwait(false);

            await _protocol.WriteJsonAsync(stream, CreateHello(options), token).ConfigureAwait(false);
            ControlMessage reply;
            while (true)
            {
                reply = await ReadControlMessageAsync(stream, token).ConfigureAwait(false)
                    ?? throw new IOException("The host closed the connection before answering.");
                if (reply.Type == ControlMessageType.AwaitingApproval)
                {
                    TransitionTo(RemoteSessionState.AwaitingApproval);
                    continue;
                }

                if (reply.Type != ControlMessageType.HelloResult)
                {
                    throw new RemoteProtocolException($"Unexpected {reply.Type} message before the session was approved.");
                }

                break;
            }

            if (!reply.Accepted)
            {
                lock (_gate)
                {
                    _connectCancellation = null;
                }

                await stream.DisposeAsync().ConfigureAwait(false);
                TransitionTo(RemoteSessionState.Idle);
                return new OperatorConnectionResult(false, Guid.Empty, SessionPermissions.None, reply.Reason ?? "The host declined the connection.");
            }

            var sessionCancellation = new CancellationTokenSource();
            lock (_gate)
            {
                _negotiated = reply;
                _sessionId = reply.SessionId;
                _grantedPermissions = reply.Permissions;
                _stream = stream;
                _hostEndPoint = hostEndPoint;
                _sessionCancellation = sessionCancellation;
                _connectCancellation = null;
            }

            // Connected is published before the first frame can be read, so a frame handler that
            // checks State and SessionId accepts it.
            TransitionTo(RemoteSessionState.Connected);
            var receiveTask = Task.Run(() => ReceiveLoopAsync(stream, reply.SessionId, sessionCancellation.Token), CancellationToken.None);
            lock (_gate)
            {
                // A session that already finished has cleared its stream; its task is not kept.
                if (ReferenceEquals(_stream, stream))
                {
                    _receiveTask = receiveTask;
                }
            }

            return new OperatorConnectionResult(true, reply.SessionId, reply.Permissions, reply.Reason ?? string.Empty);
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                _connectCancellation = null;
            }

            if (stream is not null)
            {
                await stream.DisposeAsync().ConfigureAwait(false);
            }

            TransitionTo(exception is OperationCanceledException ? RemoteSessionState.Idle : RemoteSessionState.Faulted);
            throw;
        }
    }

    /// <summary>
    /// Opens the byte stream to the host that TLS then runs over.
    /// </summary>
    private static async Task<Stream> OpenTransportAsync(OperatorConnectionOptions options, CancellationToken cancellationToken)
    {
        if (options.TransportKind == SessionTransportKind.InternetRelay)
        {
            return await WebSocketRelayConnector.ConnectAsync(
                options.RelayUri!, options.RelayRouteId!, RelayProtocol.OperatorRole, cancellationToken).ConfigureAwait(false);
        }

        // A dual-mode socket reaches both IPv4 and IPv6 hosts, by address or by name.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(options.Host, options.Port, cancellationToken).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static ControlMessage CreateHello(OperatorConnectionOptions options) => new()
    {
        Type = ControlMessageType.Hello,
        AccessCode = options.AccessCode,
        Operator = options.Operator,
        Permissions = options.RequestedPermissions,
        ScreenCapabilities = ScreenTransferCapabilities.FullFrameJpeg | ScreenTransferCapabilities.TileDeltaBgr24V1,
        SupportsMotionPreviewJpegV1 = options.EnableMotionPreviewJpegV1,
        SupportsIncrementalTileDeltaV2 = options.EnableIncrementalTileDeltaV2,
        SupportsJpegTileDeltaV3 = options.EnableJpegTileDeltaV3,
        SupportsJpegTileMotionHalfScaleV1 = options.EnableJpegTileMotionHalfScaleV1,
        SupportsDesktopCopyRectV1 = options.EnableDesktopCopyRectV1,
        SupportsH264HybridStreamV1 = options.EnableH264HybridStreamV1,
        SupportsRemoteCursorV1 = options.EnableRemoteCursorV1,
        SupportsClipboardSyncV1 = options.EnableClipboardSyncV1,
        SupportsClipboardImageV1 = options.EnableClipboardImageV1,
        SupportsMultiMonitorV1 = options.EnableMultiMonitorV1,
        SupportsFileTransferV1 = options.EnableFileTransferV1,
        SupportsDedicatedInputChannelV1 = options.EnableDedicatedInputChannelV1,
        SupportsUdpMediaTransportV1 = options.EnableUdpMediaTransportV1,
        SupportsUdpLargeFrameV2 = options.EnableUdpMediaTransportV1,
        SupportsUdpWheelInputV1 = options.EnableUdpMediaTransportV1
    };

    private async Task ReceiveLoopAsync(Stream stream, Guid sessionId, CancellationToken cancellationToken)
    {
        string? remoteReason = null;
        Exception? error = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var message = await ReadControlMessageAsync(stream, cancellationToken).ConfigureAwait(false);
                if (message is null)
                {
                    remoteReason = "The host closed the connection.";
                    break;
                }

                if (message.Type == ControlMessageType.SessionEnd)
                {
                    remoteReason = message.Reason ?? "The host ended the session.";
                    break;
                }

                await HandleSessionMessageAsync(stream, sessionId, message, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            // The session was ended here; reading from the closed stream is expected to fail.
        }
        catch (Exception exception)
        {
            error = exception;
            remoteReason = "The connection to the host was lost.";
        }

        await FinishSessionAsync(remoteReason, error).ConfigureAwait(false);
    }

    private async Task HandleSessionMessageAsync(Stream stream, Guid sessionId, ControlMessage message, CancellationToken cancellationToken)
    {
        switch (message.Type)
        {
            case ControlMessageType.ScreenFrameInfo:
            {
                var image = await ReadCompanionFrameAsync(stream, message.ImageLength, cancellationToken).ConfigureAwait(false);
                if (image.Kind is not (WirePayloadKind.JpegImage or WirePayloadKind.PngImage or WirePayloadKind.H264AccessUnit))
                {
                    throw new RemoteProtocolException("A screen frame carried an unexpected payload.");
                }

                var isH264 = image.Kind == WirePayloadKind.H264AccessUnit;
                var frame = CreateFrame(message, image.Kind, image.Payload) with
                {
                    // A tile-delta key frame becomes the base for the patches after it, so in the
                    // first tile protocol the host waits until it is shown.
                    RequiresDisplayAcknowledgement = !isH264
                        && !message.IsMotionPreview
                        && ScreenTransferMode == ScreenTransferMode.TileDeltaBgr24V1
                        && !IncrementalTileDeltaV2Enabled,
                    H264Patch = isH264
                        ? new ScreenH264FramePatch(
                            message.H264StreamEpoch,
                            message.H264FrameIndex,
                            message.IsH264KeyFrame,
                            message.DirtyRects,
                            message.IsH264SilentReferenceSeed)
                        : null
                };
                RaiseFrame(sessionId, frame);
                break;
            }
            case ControlMessageType.ScreenTilePatchInfo:
            {
                var tileIndices = message.TileIndices ?? [];
                WirePayloadKind kind = WirePayloadKind.DeflateBgr24Tiles;
                byte[] payload = [];
                if (message.ImageLength > 0)
                {
                    var tiles = await ReadCompanionFrameAsync(stream, message.ImageLength, cancellationToken).ConfigureAwait(false);
                    kind = tiles.Kind;
                    payload = tiles.Payload;
                }

                if (kind == WirePayloadKind.DeflateBgr24Tiles)
                {
                    // The window copies BGR24 tiles straight from the payload, so it gets them
                    // inflated and checked against the declared tile geometry.
                    payload = Bgr24TileDeltaCodec.DecompressAndValidate(
                        payload,
                        message.PixelWidth,
                        message.PixelHeight,
                        message.TileSize,
                        tileIndices,
                        message.UncompressedLength,
                        IncrementalTileDeltaV2Enabled,
                        JpegTileDeltaV3Enabled);
                }
                else if (kind == WirePayloadKind.JpegTiles)
                {
                    if (Bgr24TileDeltaCodec.ValidateAndGetUncompressedLength(
                            message.PixelWidth,
                            message.PixelHeight,
                            message.TileSize,
                            tileIndices,
                            IncrementalTileDeltaV2Enabled,
                            allowJpegTileDeltaV3: true) != message.UncompressedLength)
                    {
                        throw new RemoteProtocolException("The tile payload length is invalid.");
                    }
                }
                else
                {
                    throw new RemoteProtocolException("A tile patch carried an unexpected payload.");
                }

                var frame = CreateFrame(message, kind, payload) with
                {
                    TilePatch = new ScreenTilePatch(
                        message.BaseFrameSequence,
                        message.TileSize,
                        tileIndices,
                        message.UncompressedLength,
                        message.IsIncrementalTilePatch,
                        message.CopyRects)
                };
                RaiseFrame(sessionId, frame);
                break;
            }
            case ControlMessageType.CursorShapeUpdated:
                // The window reads the shape from the frames it presents; the next one carries it.
                lock (_gate)
                {
                    _pendingCursorShape = message.CursorShape;
                }
                break;
            case ControlMessageType.ClipboardText:
                if (message.ClipboardText is not null)
                {
                    ClipboardReceived?.Invoke(this, new RemoteClipboardReceivedEventArgs(sessionId, message.ClipboardText));
                }
                break;
            case ControlMessageType.ClipboardImage:
            {
                var image = await ReadCompanionFrameAsync(stream, message.ImageLength, cancellationToken).ConfigureAwait(false);
                if (image.Kind != WirePayloadKind.PngImage)
                {
                    throw new RemoteProtocolException("A clipboard image carried an unexpected payload.");
                }

                ClipboardImageReceived?.Invoke(this, new RemoteClipboardImageReceivedEventArgs(sessionId, image.Payload));
                break;
            }
            case ControlMessageType.MonitorList:
                lock (_gate)
                {
                    _monitors = message.Monitors ?? [];
                    _selectedMonitorIndex = message.SelectedMonitorIndex ?? -1;
                }
                MonitorsChanged?.Invoke(this, EventArgs.Empty);
                break;
            case ControlMessageType.PermissionsChanged:
                lock (_gate)
                {
                    _grantedPermissions = message.Permissions;
                }
                PermissionsChanged?.Invoke(this, EventArgs.Empty);
                break;
            case ControlMessageType.FileTransferResult:
                if (message.TransferId is not null && _pendingTransfers.TryRemove(message.TransferId, out var pending))
                {
                    pending.TrySetResult(new RemoteFileTransferAckEventArgs(
                        message.TransferId,
                        message.TransferSucceeded == true,
                        message.SavedDisplayPath,
                        message.TransferSucceeded == true ? null : message.Reason));
                }
                break;
            case ControlMessageType.InputChannelOffer when message.InputRouteId is not null:
                _ = OpenInputChannelAsync(message, sessionId, cancellationToken);
                break;
            case ControlMessageType.UdpChannelOffer when message.UdpSessionSecretBase64 is not null && message.UdpBindTokenBase64 is not null:
                await OpenUdpChannelAsync(message, sessionId, cancellationToken).ConfigureAwait(false);
                break;
            default:
                // Offers for channels this engine never asked for are left unanswered.
                break;
        }
    }

    /// <summary>
    /// Opens the dedicated input channel: to the host's offered port on a direct session, or to
    /// the offered route on the same relay, with TLS pinned to the same code, and hands it the
    /// token. Until it is up, input stays on the session stream.
    /// </summary>
    private async Task OpenInputChannelAsync(ControlMessage offer, Guid sessionId, CancellationToken cancellationToken)
    {
        Stream? stream = null;
        try
        {
            OperatorConnectionOptions options;
            lock (_gate)
            {
                options = _options!;
            }

            stream = await OpenTransportAsync(
                options.TransportKind == SessionTransportKind.InternetRelay
                    ? options with { RelayRouteId = offer.InputRouteId }
                    : options with { Port = int.Parse(offer.InputRouteId!, CultureInfo.InvariantCulture) },
                cancellationToken).ConfigureAwait(false);
            stream = await SecureTransport.AuthenticatePinnedClientAsync(stream, options.Host, options.AccessCode, _timeProvider, cancellationToken)
                .ConfigureAwait(false);
            await _protocol.WriteJsonAsync(
                stream,
                new ControlMessage { Type = ControlMessageType.InputChannelHello, SessionId = sessionId, InputChannelToken = offer.InputChannelToken },
                cancellationToken).ConfigureAwait(false);

            // Taken under the session stream's gate, so input written there before has left first.
            await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                lock (_gate)
                {
                    if (_stream is not null && _sessionId == sessionId)
                    {
                        _inputStream = stream;
                        stream = null;
                    }
                }
            }
            finally
            {
                _sendGate.Release();
            }
        }
        catch (Exception exception)
        {
            // Input stays on the session stream; a session that ended meanwhile has nothing to log.
            if (!cancellationToken.IsCancellationRequested)
            {
                AgentDiagnosticsLog.WriteException("operator-input-channel", exception);
            }
        }
        finally
        {
            if (stream is not null)
            {
                await stream.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Binds the UDP channel the host offered on its own address and reads the frames it sends
    /// there, which take the same path as frames from the session stream.
    /// </summary>
    private async Task OpenUdpChannelAsync(ControlMessage offer, Guid sessionId, CancellationToken cancellationToken)
    {
        IPEndPoint? hostEndPoint;
        lock (_gate)
        {
            hostEndPoint = _hostEndPoint;
        }

        if (hostEndPoint is null)
        {
            return;
        }

        var channel = new UdpSessionChannel(
            UdpSessionChannel.BindSocket(),
            offer.UdpChannelId,
            Convert.FromBase64String(offer.UdpSessionSecretBase64!),
            new IPEndPoint(hostEndPoint.Address.MapToIPv6(), offer.UdpRelayPort));
        var taken = false;
        try
        {
            await channel.SendAsync(UdpSessionChannel.BindType, Convert.FromBase64String(offer.UdpBindTokenBase64!), cancellationToken)
                .ConfigureAwait(false);
            lock (_gate)
            {
                taken = _stream is not null && _sessionId == sessionId;
                if (taken)
                {
                    _udpChannel = channel;
                }
            }
        }
        catch (SocketException exception)
        {
            // Frames and input stay on the session stream.
            AgentDiagnosticsLog.WriteException("operator-udp-channel", exception);
        }

        if (!taken)
        {
            channel.Dispose();
            return;
        }

        _ = Task.Run(() => ReceiveUdpFramesAsync(channel, sessionId, cancellationToken), CancellationToken.None);
    }

    private async Task ReceiveUdpFramesAsync(UdpSessionChannel channel, Guid sessionId, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                using var frame = new MemoryStream(await channel.ReceiveFrameAsync(cancellationToken).ConfigureAwait(false), writable: false);
                try
                {
                    var message = await ReadControlMessageAsync(frame, cancellationToken).ConfigureAwait(false);
                    if (message is null || message.SessionId != sessionId)
                    {
                        continue;
                    }

                    // A key frame is acknowledged on the channel, so the host does not send it again.
                    if (message.IsH264KeyFrame)
                    {
                        var sequence = new byte[8];
                        BinaryPrimitives.WriteInt64BigEndian(sequence, message.FrameSequence);
                        await channel.SendAsync(UdpSessionChannel.KeyFrameAcknowledgementType, sequence, cancellationToken).ConfigureAwait(false);
                    }

                    await HandleSessionMessageAsync(frame, sessionId, message, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is RemoteProtocolException or JsonException or EndOfStreamException)
                {
                    // A frame that does not read is dropped like a lost one.
                }
            }
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested || exception is SocketException or ObjectDisposedException)
        {
            // The session ended and closed the channel.
        }
    }

    /// <summary>An input datagram's body: its big-endian header numbers, then the event's JSON.</summary>
    private static byte[] UdpInputBody(RemoteInputEvent input, params long[] header)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(input, UdpSessionChannel.JsonOptions);
        var body = new byte[header.Length * 8 + json.Length];
        for (var i = 0; i < header.Length; i++)
        {
            BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(i * 8), header[i]);
        }

        json.CopyTo(body, header.Length * 8);
        return body;
    }

    private CapturedScreenFrame CreateFrame(ControlMessage message, WirePayloadKind kind, byte[] payload)
    {
        if (message.FrameSequence <= 0 || message.PixelWidth <= 0 || message.PixelHeight <= 0)
        {
            throw new RemoteProtocolException("The screen frame header is invalid.");
        }

        // The host names the cursor only when it changes, and the window reads it from the frames
        // it presents (the last of a batch), so every frame carries the latest shape.
        string? cursorShape;
        lock (_gate)
        {
            cursorShape = message.CursorShape ?? _pendingCursorShape;
            _pendingCursorShape = cursorShape;
        }

        _latency.RecordOperatorFrameReceived(message.FrameSequence);
        return new CapturedScreenFrame(
            message.FrameSequence,
            DateTimeOffset.FromUnixTimeMilliseconds(message.CapturedAtUnixMilliseconds),
            message.PixelWidth,
            message.PixelHeight,
            kind,
            payload,
            message.ProcessedInputSequence,
            IsMotionPreview: message.IsMotionPreview,
            CursorShape: cursorShape);
    }

    private void RaiseFrame(Guid sessionId, CapturedScreenFrame frame)
    {
        var handler = FrameReceived;
        var args = new ScreenFrameReceivedEventArgs(sessionId, frame, () => _ = AcknowledgeFrameAsync(sessionId, frame.Sequence));
        if (handler is null)
        {
            // Nobody shows frames, but the host still waits for their acknowledgement.
            args.MarkAccepted();
            return;
        }

        handler(this, args);
    }

    private async Task AcknowledgeFrameAsync(Guid sessionId, long frameSequence)
    {
        try
        {
            await SendAsync(
                sessionId,
                (stream, token) => _protocol.WriteJsonAsync(
                    stream,
                    new ControlMessage { Type = ControlMessageType.FrameAcknowledgement, SessionId = sessionId, FrameSequence = frameSequence },
                    token),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or ObjectDisposedException or OperationCanceledException)
        {
            // An acknowledgement for a session that is gone has no one to reach.
        }
    }

    public async Task SendActionBatchAsync(IReadOnlyList<OutboundOperatorAction> actions, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actions);
        var sessionId = SessionId;
        var udp = UdpChannelOf(sessionId);
        var udpWheel = udp is not null && Negotiated?.UdpWheelInputV1Enabled == true;
        await SendAsync(sessionId, async (stream, token) =>
        {
            var batch = new List<ControlMessage>(actions.Count);
            var sentInputs = new List<long>(actions.Count);
            foreach (var action in actions)
            {
                if (action.Input is not null)
                {
                    // The host numbers only reliable input; a mouse move carries 0. Over UDP a
                    // move carries the last reliable sequence instead, so it never overtakes it.
                    if (action.Input.Kind == RemoteInputKind.MouseMove)
                    {
                        if (udp is not null)
                        {
                            await udp.SendAsync(UdpSessionChannel.MouseMoveType, UdpInputBody(action.Input, Interlocked.Read(ref _nextInputSequence)), token)
                                .ConfigureAwait(false);
                            continue;
                        }

                        batch.Add(new ControlMessage { Type = ControlMessageType.Input, SessionId = sessionId, Input = action.Input, InputSequence = 0 });
                        continue;
                    }

                    var sequence = Interlocked.Increment(ref _nextInputSequence);
                    // A wheel also goes ahead as a datagram; the host applies whichever copy comes
                    // first, and only right behind the reliable input before it.
                    if (udpWheel && action.Input.Kind == RemoteInputKind.MouseWheel)
                    {
                        await udp!.SendAsync(UdpSessionChannel.WheelInputType, UdpInputBody(action.Input, sequence, sequence - 1), token)
                            .ConfigureAwait(false);
                    }

                    batch.Add(new ControlMessage { Type = ControlMessageType.Input, SessionId = sessionId, Input = action.Input, InputSequence = sequence });
                    sentInputs.Add(sequence);
                }
                else if (action.ClipboardText is not null)
                {
                    batch.Add(new ControlMessage { Type = ControlMessageType.ClipboardText, SessionId = sessionId, ClipboardText = action.ClipboardText });
                }
                else if (action.ClipboardPngBytes is not null)
                {
                    // An image goes out as its own header and PNG frame, after the actions queued
                    // before it, so the order stays as queued.
                    await _protocol.WriteJsonBatchAsync(stream, batch, token).ConfigureAwait(false);
                    batch.Clear();
                    await _protocol.WriteJsonAndImageAsync(
                        stream,
                        new ControlMessage { Type = ControlMessageType.ClipboardImage, SessionId = sessionId, ImageLength = action.ClipboardPngBytes.Length },
                        WirePayloadKind.PngImage,
                        action.ClipboardPngBytes,
                        token).ConfigureAwait(false);
                }
            }

            await _protocol.WriteJsonBatchAsync(stream, batch, token).ConfigureAwait(false);
            foreach (var sequence in sentInputs)
            {
                _latency.RecordOperatorInputSent(sequence);
            }
        }, cancellationToken, input: true).ConfigureAwait(false);
    }

    public async Task<RemoteFileTransferAckEventArgs> SendFileAsync(
        string filePath,
        IProgress<RemoteFileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (!FileTransferV1Enabled)
        {
            throw new InvalidOperationException("The host does not accept files.");
        }

        var sessionId = SessionId;
        await using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, FileChunkBytes, useAsync: true);
        var totalBytes = file.Length;
        if (totalBytes > MaxFileBytes)
        {
            throw new IOException("The file is larger than 100 MB.");
        }

        var transferId = Guid.NewGuid().ToString("N");
        var totalChunks = (int)((totalBytes + FileChunkBytes - 1) / FileChunkBytes);
        string contentSha256;
        using (var sha = SHA256.Create())
        {
            contentSha256 = Convert.ToHexString(await sha.ComputeHashAsync(file, cancellationToken).ConfigureAwait(false));
        }

        file.Position = 0;
        var acknowledgement = new TaskCompletionSource<RemoteFileTransferAckEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingTransfers[transferId] = acknowledgement;
        try
        {
            await SendAsync(sessionId, (stream, token) => _protocol.WriteJsonAsync(
                stream,
                new ControlMessage
                {
                    Type = ControlMessageType.FileTransferStart,
                    SessionId = sessionId,
                    TransferId = transferId,
                    FileName = Path.GetFileName(filePath),
                    TotalBytes = totalBytes,
                    TotalChunks = totalChunks,
                    ContentSha256 = contentSha256
                },
                token), cancellationToken).ConfigureAwait(false);
            progress?.Report(new RemoteFileTransferProgress(0, totalBytes));

            var buffer = new byte[FileChunkBytes];
            long sent = 0;
            for (var chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
            {
                var read = await file.ReadAtLeastAsync(buffer, (int)Math.Min(FileChunkBytes, totalBytes - sent), throwOnEndOfStream: true, cancellationToken)
                    .ConfigureAwait(false);
                var chunk = Convert.ToBase64String(buffer, 0, read);
                var index = chunkIndex;
                // Each chunk takes the send gate on its own, so input and acknowledgements keep
                // flowing during a large transfer.
                await SendAsync(sessionId, (stream, token) => _protocol.WriteJsonAsync(
                    stream,
                    new ControlMessage
                    {
                        Type = ControlMessageType.FileTransferChunk,
                        SessionId = sessionId,
                        TransferId = transferId,
                        ChunkIndex = index,
                        ChunkDataBase64 = chunk
                    },
                    token), cancellationToken).ConfigureAwait(false);
                sent += read;
                progress?.Report(new RemoteFileTransferProgress(sent, totalBytes));
            }

            return await acknowledgement.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _pendingTransfers.TryRemove(transferId, out _);
        }
    }

    /// <summary>
    /// Shows one monitor, or all of them with -1. The host lists monitors only when they change,
    /// so the selection is kept here once it was sent.
    /// </summary>
    public async Task SelectMonitorAsync(int monitorIndex, CancellationToken cancellationToken = default)
    {
        var sessionId = SessionId;
        await SendAsync(sessionId, (stream, token) => _protocol.WriteJsonAsync(
            stream,
            new ControlMessage { Type = ControlMessageType.SelectMonitor, SessionId = sessionId, SelectedMonitorIndex = monitorIndex },
            token), cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            _selectedMonitorIndex = monitorIndex;
        }
    }

    /// <summary>
    /// Asks the host for a fresh key frame. With <paramref name="h264KeyFrameOnlyIfSupported"/>
    /// and the H.264 stream on, only a new H.264 key frame is asked for, not a full screen.
    /// </summary>
    public Task RequestScreenResyncAsync(CancellationToken cancellationToken = default, bool h264KeyFrameOnlyIfSupported = false)
    {
        var sessionId = SessionId;
        var h264Only = h264KeyFrameOnlyIfSupported && H264HybridStreamV1Enabled;
        return SendAsync(sessionId, (stream, token) => _protocol.WriteJsonAsync(
            stream,
            new ControlMessage { Type = ControlMessageType.ScreenResyncRequest, SessionId = sessionId, PreferH264KeyFrameOnly = h264Only },
            token), cancellationToken);
    }

    public void RecordFrameDecoded(long frameSequence) => _latency.RecordOperatorFrameDecoded(frameSequence);

    public void RecordFramePresented(CapturedScreenFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        _latency.RecordOperatorFramePresented(frame.Sequence, frame.ProcessedInputSequence);
    }

    /// <summary>
    /// Runs <paramref name="present"/> only while the frame's session is the connected one and no
    /// newer frame has been shown, so a late frame never paints over a newer picture.
    /// </summary>
    public bool TryPresentCurrentFrame(Guid sessionId, long frameSequence, Action present)
        => TryPresent(sessionId, frameSequence, present, allowSameSequence: true);

    /// <summary>
    /// Like <see cref="TryPresentCurrentFrame"/>, but a patch whose sequence was already shown is
    /// not applied a second time.
    /// </summary>
    public bool TryPresentIncrementalPatch(Guid sessionId, long frameSequence, Action present)
        => TryPresent(sessionId, frameSequence, present, allowSameSequence: false);

    private bool TryPresent(Guid sessionId, long frameSequence, Action present, bool allowSameSequence)
    {
        ArgumentNullException.ThrowIfNull(present);
        lock (_presentGate)
        {
            var last = Interlocked.Read(ref _lastPresentedFrameSequence);
            if (State != RemoteSessionState.Connected
                || sessionId != SessionId
                || frameSequence < last
                || frameSequence == last && !allowSameSequence)
            {
                return false;
            }

            present();
            Interlocked.Exchange(ref _lastPresentedFrameSequence, frameSequence);
            return true;
        }
    }

    internal SessionLatencySnapshot GetLatencySnapshot() => _latency.GetSnapshot();

    /// <summary>
    /// Tells the host the session ends, closes the connection and waits for the session to wind
    /// down. A connection still being set up is cancelled.
    /// </summary>
    public async Task EndAsync(string reason)
    {
        Stream? stream;
        Guid sessionId;
        CancellationTokenSource? sessionCancellation;
        Task? receiveTask;
        CancellationTokenSource? connectCancellation;
        bool connected;
        lock (_gate)
        {
            connectCancellation = _connectCancellation;
            connected = _state == RemoteSessionState.Connected;
            if (connected)
            {
                _localEndReason = reason;
            }

            stream = _stream;
            sessionId = _sessionId;
            sessionCancellation = _sessionCancellation;
            receiveTask = _receiveTask;
        }

        if (!connected)
        {
            try
            {
                connectCancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The connection attempt finished in the meantime.
            }

            return;
        }

        TransitionTo(RemoteSessionState.Ending);
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await _sendGate.WaitAsync(timeout.Token).ConfigureAwait(false);
            try
            {
                if (stream is not null)
                {
                    await _protocol.WriteJsonAsync(
                        stream,
                        new ControlMessage { Type = ControlMessageType.SessionEnd, SessionId = sessionId, Reason = reason },
                        timeout.Token).ConfigureAwait(false);
                }
            }
            finally
            {
                _sendGate.Release();
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The host may already be gone; the session ends here either way.
        }

        sessionCancellation?.Cancel();
        if (stream is not null)
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }

        if (receiveTask is not null)
        {
            await receiveTask.ConfigureAwait(false);
        }
    }

    private async Task FinishSessionAsync(string? remoteReason, Exception? error)
    {
        Stream? stream;
        Stream? inputStream;
        UdpSessionChannel? udpChannel;
        CancellationTokenSource? sessionCancellation;
        string reason;
        lock (_gate)
        {
            stream = _stream;
            _stream = null;
            inputStream = _inputStream;
            _inputStream = null;
            udpChannel = _udpChannel;
            _udpChannel = null;
            _hostEndPoint = null;
            sessionCancellation = _sessionCancellation;
            _sessionCancellation = null;
            _receiveTask = null;
            _negotiated = null;
            reason = _localEndReason ?? remoteReason ?? "The session ended.";
            if (_localEndReason is not null)
            {
                error = null;
            }
        }

        // The input and UDP channels close after the session stream, so the host reads the end
        // of the session there first.
        sessionCancellation?.Cancel();
        if (stream is not null)
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }

        if (inputStream is not null)
        {
            await inputStream.DisposeAsync().ConfigureAwait(false);
        }

        udpChannel?.Dispose();
        foreach (var transferId in _pendingTransfers.Keys)
        {
            if (_pendingTransfers.TryRemove(transferId, out var pending))
            {
                pending.TrySetResult(new RemoteFileTransferAckEventArgs(transferId, false, null, reason));
            }
        }

        TransitionTo(RemoteSessionState.Ended);
        SessionEnded?.Invoke(this, new RemoteSessionEndedEventArgs(reason, error));
    }

    /// <summary>
    /// Writes on the session stream under the send gate, so frames from different callers never
    /// interleave. Input and clipboard (<paramref name="input"/>) go over the dedicated input
    /// channel under its own gate once it is up, so they never wait behind acknowledgements or files.
    /// </summary>
    private async Task SendAsync(Guid sessionId, Func<Stream, CancellationToken, ValueTask> write, CancellationToken cancellationToken, bool input = false)
    {
        var gate = input && IsDedicatedInputChannelActive ? _inputSendGate : _sendGate;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Stream? stream;
            lock (_gate)
            {
                stream = gate == _inputSendGate ? _inputStream : _stream;
                if (_state != RemoteSessionState.Connected || _stream is null || stream is null || sessionId != _sessionId)
                {
                    throw new InvalidOperationException("No support session is connected.");
                }
            }

            await write(stream, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private UdpSessionChannel? UdpChannelOf(Guid sessionId)
    {
        lock (_gate)
        {
            return _sessionId == sessionId ? _udpChannel : null;
        }
    }

    private async Task<ControlMessage?> ReadControlMessageAsync(Stream stream, CancellationToken cancellationToken)
    {
        var frame = await _protocol.ReadFrameAsync(stream, cancellationToken).ConfigureAwait(false);
        if (frame is null)
        {
            return null;
        }

        return _protocol.DeserializeJson<ControlMessage>(frame);
    }

    private async Task<WireFrame> ReadCompanionFrameAsync(Stream stream, int declaredLength, CancellationToken cancellationToken)
    {
        var frame = await _protocol.ReadFrameAsync(stream, cancellationToken).ConfigureAwait(false)
            ?? throw new EndOfStreamException("The host closed the connection inside a message.");
        if (frame.Kind == WirePayloadKind.Json || declaredLength != frame.Payload.Length)
        {
            throw new RemoteProtocolException("The payload does not match its header.");
        }

        return frame;
    }

    private void TransitionTo(RemoteSessionState state)
    {
        RemoteSessionState previous;
        lock (_gate)
        {
            previous = _state;
            if (previous == state)
            {
                return;
            }

            _state = state;
        }

        StateChanged?.Invoke(this, new RemoteSessionStateChangedEventArgs(previous, state));
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        await EndAsync("The supporter closed the session.").ConfigureAwait(false);
    }
}
