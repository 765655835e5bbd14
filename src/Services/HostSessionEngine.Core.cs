using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RemoteSupport.Server.Engine.Security;

namespace RemoteSupport.App.Services;

/// <summary>
/// The supported PC's side of a session: it issues a one-time code, listens for one supporter,
/// authenticates it over TLS pinned to the code, asks the local user for approval and then runs
/// the session channels (screen, input, clipboard, files) until either side ends it.
/// </summary>
public sealed partial class HostSessionEngine : IAsyncDisposable
{
    /// <summary>How long an address stays blocked after four failed connection attempts.</summary>
    private static readonly TimeSpan PreAuthenticationBlockDuration = TimeSpan.FromMinutes(1);
    /// <summary>TLS and the hello message must arrive within this time.</summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan FrameAcknowledgementTimeout = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan ScrollH264MotionWindow = TimeSpan.FromMilliseconds(320);
    private static readonly TimeSpan MotionPreviewRestoreDelay = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan DxgiInteractiveVSyncCaptureWait = TimeSpan.FromMilliseconds(17);
    private static readonly TimeSpan? MinimumUdpMotionFrameInterval = TimeSpan.FromMilliseconds(16);
    private static readonly TimeSpan? MinimumHalfScaleWanMotionFrameInterval = TimeSpan.FromMilliseconds(33);
    private static readonly TimeSpan? MinimumWanMotionFrameInterval = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan ClipboardPollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan DisplayTopologyPollInterval = TimeSpan.FromSeconds(2);
    /// <summary>A large wheel delta is applied in notches this far apart, like a physical wheel.</summary>
    private static readonly TimeSpan WheelStepInterval = TimeSpan.FromMilliseconds(8);
    private const int WheelNotchDelta = 120;
    private const int MotionPreviewMaxDimension = 1280;
    private const long MotionPreviewJpegQuality = 45;
    private const int V2KeyFramePromotionPatchBytesThreshold = 512 * 1024;
    private const int V2MotionPreviewPatchBytesThreshold = 96 * 1024;

    private readonly object _gate = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly TimeProvider _timeProvider;
    private readonly IScreenCaptureService _screenCaptureService;
    private readonly IRemoteClipboardService _remoteClipboardService;
    private readonly IRemoteInputService _remoteInputService;
    private readonly string _fileReceiveDirectory;
    private HostSessionOptions _options = new();
    private LengthPrefixedMessageProtocol _protocol = new();
    private RemoteFileReceiver? _activeFileReceiver;
    private EphemeralServerIdentity? _identity;
    private CancellationTokenSource? _lifetimeCancellation;
    private CancellationTokenSource? _activeSessionCancellation;
    private string? _requestedEndReason;
    private Task? _listenerTask;
    private IHostTransportListener? _listener;
    private SslStream? _activeStream;
    private SessionTransportConnection? _activeConnection;
    private PendingApproval? _pendingApproval;
    private SessionPermissions _grantedPermissions;
    private Guid _activeSessionId;
    private RemoteSessionState _state;
    private bool _disposed;

    public HostSessionEngine()
        : this(new WindowsScreenCaptureService(), WindowsRemoteClipboardService.Shared, new WindowsRemoteInputService(), DefaultFileReceiveDirectory)
    {
    }

    internal HostSessionEngine(
        IScreenCaptureService screenCaptureService,
        IRemoteClipboardService remoteClipboardService,
        IRemoteInputService remoteInputService,
        string fileReceiveDirectory,
        TimeProvider? timeProvider = null)
    {
        _screenCaptureService = screenCaptureService ?? throw new ArgumentNullException(nameof(screenCaptureService));
        _remoteClipboardService = remoteClipboardService ?? throw new ArgumentNullException(nameof(remoteClipboardService));
        _remoteInputService = remoteInputService ?? throw new ArgumentNullException(nameof(remoteInputService));
        ArgumentException.ThrowIfNullOrWhiteSpace(fileReceiveDirectory);
        _fileReceiveDirectory = fileReceiveDirectory;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Received files go to "FenveBex 원격수신" on the desktop, the folder the supporter is told about.</summary>
    internal static string DefaultFileReceiveDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        "FenveBex 원격수신");

    public event EventHandler<HostApprovalRequestedEventArgs>? ApprovalRequested;

    public event EventHandler<RemoteSessionStateChangedEventArgs>? StateChanged;

    public event EventHandler<RemoteSessionEndedEventArgs>? SessionEnded;

    public event EventHandler? PermissionsChanged;

    public event EventHandler<RemoteFileTransferReceivedEventArgs>? FileReceived;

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

    public HostInvitation? CurrentInvitation { get; private set; }

    /// <summary>
    /// Issues a new one-time code, starts listening and returns the invitation to show. Throws
    /// SocketException when the TCP port is taken (callers then retry with port 0).
    /// </summary>
    public async Task<HostInvitation> StartAsync(HostSessionOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        var protocol = new LengthPrefixedMessageProtocol(options.MaxFrameBytes);
        RemoteSessionState previous;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A listener that has already ended its session may still be finishing (ListenLoopAsync
            // raises SessionEnded before it lets go of _listenerTask); a new start is allowed then.
            if (_state is > RemoteSessionState.Idle and < RemoteSessionState.Ended)
            {
                throw new InvalidOperationException("The host session is already running.");
            }

            previous = _state;
            _state = RemoteSessionState.Starting;
        }

        StateChanged?.Invoke(this, new RemoteSessionStateChangedEventArgs(previous, RemoteSessionState.Starting));
        EphemeralServerIdentity? identity = null;
        IHostTransportListener? listener = null;
        try
        {
            identity = EphemeralServerIdentity.Create(options.CodeLifetime, _timeProvider);
            (listener, int port, string? relayRouteId) = await CreateTransportListenerAsync(options, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var invitation = new HostInvitation(
                identity.AccessCode.Code,
                identity.AccessCode.DisplayCode,
                identity.AccessCode.ExpiresAt,
                port,
                relayRouteId is null ? GetLanAddresses() : [],
                identity.Certificate.Thumbprint)
            {
                TransportKind = options.TransportKind,
                RelayRouteId = relayRouteId
            };

            var lifetimeCancellation = new CancellationTokenSource();
            lock (_gate)
            {
                _options = options;
                _protocol = protocol;
                _identity = identity;
                _listener = listener;
                _lifetimeCancellation = lifetimeCancellation;
                _requestedEndReason = null;
                CurrentInvitation = invitation;
                // Waiting before the loop runs, so a supporter arriving at once moves on from here.
                _state = RemoteSessionState.WaitingForOperator;
                EphemeralServerIdentity startedIdentity = identity;
                IHostTransportListener startedListener = listener;
                _listenerTask = Task.Run(() => ListenLoopAsync(startedIdentity, startedListener, lifetimeCancellation.Token));
            }

            StateChanged?.Invoke(this, new RemoteSessionStateChangedEventArgs(RemoteSessionState.Starting, RemoteSessionState.WaitingForOperator));
            return invitation;
        }
        catch
        {
            if (listener is not null)
            {
                listener.Abort();
                await listener.DisposeAsync().ConfigureAwait(false);
            }
            identity?.Dispose();
            Transition(RemoteSessionState.Idle);
            throw;
        }
    }

    /// <summary>
    /// The direct listener, or for InternetRelay the relay listener on a new route id, the one
    /// the supporter dials.
    /// </summary>
    private static async Task<(IHostTransportListener Listener, int Port, string? RelayRouteId)> CreateTransportListenerAsync(
        HostSessionOptions options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (options.TransportKind == SessionTransportKind.InternetRelay)
        {
            RelayHostTransportListener relayListener = await RelayHostTransportListener.StartAsync(options.RelayUri!, cancellationToken)
                .ConfigureAwait(false);
            return (relayListener, 0, relayListener.RouteId);
        }

        TcpHostTransportListener tcpListener = TcpHostTransportListener.Start(options.Port);
        return (tcpListener, tcpListener.Port, null);
    }

    /// <summary>Up, non-loopback unicast addresses, IPv4 first, for the LAN invitation.</summary>
    internal static IReadOnlyList<IPAddress> GetLanAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                                  adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => !IPAddress.IsLoopback(address) && !address.IsIPv6LinkLocal &&
                                  address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                .OrderBy(address => address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .ToArray();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }

    public Task ApproveAsync(bool allowView, bool allowControl)
    {
        var granted = (allowView ? SessionPermissions.ViewScreen : SessionPermissions.None) |
                      (allowControl ? SessionPermissions.ControlInput : SessionPermissions.None);
        TakePendingApproval()?.Decision.TrySetResult(granted == SessionPermissions.None
            ? new ApprovalDecision(false, SessionPermissions.None, "The host did not allow any access.")
            : new ApprovalDecision(true, granted, null));
        return Task.CompletedTask;
    }

    public Task RejectAsync(string reason)
    {
        TakePendingApproval()?.Decision.TrySetResult(new ApprovalDecision(false, SessionPermissions.None, reason));
        return Task.CompletedTask;
    }

    private PendingApproval? TakePendingApproval()
    {
        lock (_gate)
        {
            PendingApproval? pending = _pendingApproval;
            _pendingApproval = null;
            return pending;
        }
    }

    /// <summary>Takes control back: input stops at once, keys and buttons held by the supporter are released.</summary>
    public async Task RevokeControlAsync()
    {
        SslStream? stream;
        Guid sessionId;
        SessionPermissions permissions;
        lock (_gate)
        {
            if ((_grantedPermissions & SessionPermissions.ControlInput) == 0)
            {
                return;
            }

            _grantedPermissions &= ~SessionPermissions.ControlInput;
            permissions = _grantedPermissions;
            stream = _activeStream;
            sessionId = _activeSessionId;
        }

        PermissionsChanged?.Invoke(this, EventArgs.Empty);
        await ReleaseInjectedInputsAsync().ConfigureAwait(false);
        if (stream is not null && sessionId != Guid.Empty)
        {
            await TrySendAsync(stream, new ControlMessage
            {
                Type = ControlMessageType.PermissionsChanged,
                SessionId = sessionId,
                Permissions = permissions
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ends the waiting or connected session: the supporter is told, the listener is closed, the
    /// state goes Ending → Ended and SessionEnded is raised with the reason.
    /// </summary>
    public async Task EndAsync(string reason, CancellationToken cancellationToken = default)
    {
        Task? listenerTask;
        SslStream? stream;
        Guid sessionId;
        CancellationTokenSource? sessionCancellation;
        CancellationTokenSource? lifetimeCancellation;
        IHostTransportListener? listener;
        RemoteSessionState previous;
        lock (_gate)
        {
            listenerTask = _listenerTask;
            if (listenerTask is null || _state == RemoteSessionState.Ending)
            {
                return;
            }

            _requestedEndReason ??= reason;
            previous = _state;
            _state = RemoteSessionState.Ending;
            stream = _activeStream;
            sessionId = _activeSessionId;
            sessionCancellation = _activeSessionCancellation;
            lifetimeCancellation = _lifetimeCancellation;
            listener = _listener;
        }

        StateChanged?.Invoke(this, new RemoteSessionStateChangedEventArgs(previous, RemoteSessionState.Ending));
        TakePendingApproval()?.Decision.TrySetResult(new ApprovalDecision(false, SessionPermissions.None, reason));
        if (stream is not null && sessionId != Guid.Empty)
        {
            await TrySendAsync(stream, new ControlMessage
            {
                Type = ControlMessageType.SessionEnd,
                SessionId = sessionId,
                Reason = reason
            }).ConfigureAwait(false);
        }

        TryCancel(sessionCancellation);
        TryCancel(lifetimeCancellation);
        listener?.Abort();
        // The engine reaches Ended when the listener has finished, even if this caller stops
        // waiting first.
        await CompleteEndingAsync(listenerTask, reason).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task CompleteEndingAsync(Task listenerTask, string reason)
    {
        try
        {
            await listenerTask.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            AgentDiagnosticsLog.WriteException("host-session-end", exception);
        }

        RemoteSessionState previous;
        lock (_gate)
        {
            previous = _state;
            _state = RemoteSessionState.Ended;
        }

        StateChanged?.Invoke(this, new RemoteSessionStateChangedEventArgs(previous, RemoteSessionState.Ended));
        RaiseEnded(reason, null);
    }

    /// <summary>Completes when the listener and every session task of the last start have finished.</summary>
    public async Task WaitForCleanupAsync(CancellationToken cancellationToken = default)
    {
        Task? listenerTask;
        lock (_gate)
        {
            listenerTask = _listenerTask;
        }

        if (listenerTask is not null)
        {
            try
            {
                await listenerTask.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
            }
        }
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

        await EndAsync("The host was closed.").ConfigureAwait(false);
        await WaitForCleanupAsync().ConfigureAwait(false);
    }

    private static void TryCancel(CancellationTokenSource? source)
    {
        try
        {
            source?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void Transition(RemoteSessionState next)
    {
        RemoteSessionState previous;
        lock (_gate)
        {
            previous = _state;
            if (previous == next)
            {
                return;
            }
            _state = next;
        }

        StateChanged?.Invoke(this, new RemoteSessionStateChangedEventArgs(previous, next));
    }

    /// <summary>Moves to the given state unless EndAsync has already taken the engine to Ending.</summary>
    private bool TryTransitionUnlessEnding(RemoteSessionState next)
    {
        RemoteSessionState previous;
        lock (_gate)
        {
            previous = _state;
            if (previous == RemoteSessionState.Ending)
            {
                return false;
            }
            _state = next;
        }

        if (previous != next)
        {
            StateChanged?.Invoke(this, new RemoteSessionStateChangedEventArgs(previous, next));
        }
        return true;
    }

    private void RaiseEnded(string reason, Exception? error)
    {
        SessionEnded?.Invoke(this, new RemoteSessionEndedEventArgs(reason, error));
    }

    /// <summary>Sends one control message under the send gate; a failed write is ignored (the session is ending).</summary>
    private async Task TrySendAsync(Stream stream, ControlMessage message)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await _sendGate.WaitAsync(timeout.Token).ConfigureAwait(false);
            try
            {
                await _protocol.WriteJsonAsync(stream, message, timeout.Token).ConfigureAwait(false);
            }
            finally
            {
                _sendGate.Release();
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException or NotSupportedException or InvalidOperationException)
        {
        }
    }

    private sealed record ApprovalDecision(bool Approved, SessionPermissions Granted, string? Reason);

    private sealed class PendingApproval
    {
        public TaskCompletionSource<ApprovalDecision> Decision { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Runs one accepted connection: TLS, hello and code check, approval, then the session.
    /// Returns true once a session has run (the code is then spent), false for a failed attempt.
    /// </summary>
    private async Task<bool> HandleClientAsync(
        SessionTransportConnection connection,
        EphemeralServerIdentity identity,
        CancellationToken cancellationToken)
    {
        SslStream? stream = null;
        bool codeAccepted = false;
        bool sessionStarted = false;
        CancellationTokenSource? sessionCancellation = null;
        TryTransitionUnlessEnding(RemoteSessionState.Authenticating);
        try
        {
            ControlMessage hello;
            using (var handshakeCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                handshakeCancellation.CancelAfter(HandshakeTimeout);
                stream = await SecureTransport.AuthenticateServerAsync(connection.Stream, identity.Certificate, handshakeCancellation.Token)
                    .ConfigureAwait(false);
                WireFrame? helloFrame = await _protocol.ReadFrameAsync(stream, handshakeCancellation.Token).ConfigureAwait(false);
                if (helloFrame is null || helloFrame.Kind != WirePayloadKind.Json)
                {
                    return false;
                }
                hello = _protocol.DeserializeJson<ControlMessage>(helloFrame);
            }

            if (hello.Type != ControlMessageType.Hello)
            {
                return false;
            }

            AccessCodeValidationResult codeResult = identity.CodeService.TryConsume(hello.AccessCode);
            if (codeResult != AccessCodeValidationResult.Accepted)
            {
                await _protocol.WriteJsonAsync(stream, new ControlMessage
                {
                    Type = ControlMessageType.HelloResult,
                    Accepted = false,
                    Reason = codeResult switch
                    {
                        AccessCodeValidationResult.Expired => "The one-time access code expired.",
                        AccessCodeValidationResult.Consumed => "The one-time access code was already used.",
                        _ => "The one-time access code is not correct."
                    }
                }, cancellationToken).ConfigureAwait(false);
                return false;
            }

            codeAccepted = true;
            var requestId = Guid.NewGuid();
            var pending = new PendingApproval();
            SessionPermissions requested = hello.Permissions & (SessionPermissions.ViewScreen | SessionPermissions.ControlInput);
            OperatorIdentity operatorIdentity = hello.Operator ?? new OperatorIdentity("Unknown", string.Empty);
            lock (_gate)
            {
                _pendingApproval = pending;
                _activeStream = stream;
                _activeConnection = connection;
            }

            if (!TryTransitionUnlessEnding(RemoteSessionState.AwaitingApproval))
            {
                return true;
            }

            await _protocol.WriteJsonAsync(stream, new ControlMessage
            {
                Type = ControlMessageType.AwaitingApproval,
                RequestId = requestId
            }, cancellationToken).ConfigureAwait(false);
            ApprovalRequested?.Invoke(this, new HostApprovalRequestedEventArgs(
                new HostApprovalRequest(requestId, operatorIdentity, requested, connection.RemoteEndPoint)));

            ApprovalDecision decision;
            try
            {
                decision = await pending.Decision.Task.WaitAsync(_options.ApprovalTimeout, _timeProvider, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                decision = new ApprovalDecision(false, SessionPermissions.None, "The host did not answer the request in time.");
            }
            finally
            {
                lock (_gate)
                {
                    if (ReferenceEquals(_pendingApproval, pending))
                    {
                        _pendingApproval = null;
                    }
                }
            }

            SessionPermissions granted = decision.Granted & requested;
            if (!decision.Approved || granted == SessionPermissions.None)
            {
                string reason = decision.Reason ?? "The host did not allow the requested access.";
                lock (_gate)
                {
                    _requestedEndReason ??= reason;
                }
                await _protocol.WriteJsonAsync(stream, new ControlMessage
                {
                    Type = ControlMessageType.HelloResult,
                    RequestId = requestId,
                    Accepted = false,
                    Reason = reason
                }, cancellationToken).ConfigureAwait(false);
                return true;
            }

            var sessionId = Guid.NewGuid();
            bool tileMode = hello.ScreenCapabilities.HasFlag(ScreenTransferCapabilities.TileDeltaBgr24V1) &&
                            _screenCaptureService is IBgr24ScreenCaptureService;
            ScreenTransferMode screenTransferMode = tileMode ? ScreenTransferMode.TileDeltaBgr24V1 : ScreenTransferMode.FullFrameJpeg;
            // Each feature is on when the supporter's hello asks for it. UDP media runs on direct
            // sessions only: over the relay the host's address is unknown and there is no UDP
            // relay. WebRTC stays unoffered: the project has no WebRTC stack.
            bool incrementalTileDeltaV2 = tileMode && hello.SupportsIncrementalTileDeltaV2;
            bool jpegTileDeltaV3 = incrementalTileDeltaV2 && hello.SupportsJpegTileDeltaV3;
            bool motionPreviewJpegV1 = tileMode && hello.SupportsMotionPreviewJpegV1;
            bool jpegTileMotionHalfScaleV1 = jpegTileDeltaV3 && hello.SupportsJpegTileMotionHalfScaleV1;
            bool desktopCopyRectV1 = incrementalTileDeltaV2 && hello.SupportsDesktopCopyRectV1 && _screenCaptureService is IDesktopChangeCaptureFactory;
            bool h264HybridStreamV1 = incrementalTileDeltaV2 && hello.SupportsH264HybridStreamV1;
            bool remoteCursorV1 = hello.SupportsRemoteCursorV1;
            bool clipboardSyncV1 = hello.SupportsClipboardSyncV1;
            bool clipboardImageV1 = clipboardSyncV1 && hello.SupportsClipboardImageV1;
            bool multiMonitorV1 = hello.SupportsMultiMonitorV1;
            bool fileTransferV1 = hello.SupportsFileTransferV1;
            bool dedicatedInputChannelV1 = hello.SupportsDedicatedInputChannelV1;
            bool udpMediaTransportV1 = hello.SupportsUdpMediaTransportV1 && _options.TransportKind != SessionTransportKind.InternetRelay;
            bool udpLargeFrameV2 = udpMediaTransportV1 && hello.SupportsUdpLargeFrameV2;
            bool udpWheelInputV1 = udpMediaTransportV1 && hello.SupportsUdpWheelInputV1;
            const bool webRtcTransportV1 = false;

            sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            lock (_gate)
            {
                _grantedPermissions = granted;
                _activeSessionId = sessionId;
                _activeSessionCancellation = sessionCancellation;
            }

            // Connected before the supporter learns it was accepted, so nothing it sends next
            // finds the host still awaiting approval.
            if (!TryTransitionUnlessEnding(RemoteSessionState.Connected))
            {
                return true;
            }

            await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await _protocol.WriteJsonAsync(stream, new ControlMessage
                {
                    Type = ControlMessageType.HelloResult,
                    RequestId = requestId,
                    SessionId = sessionId,
                    Accepted = true,
                    Permissions = granted,
                    ScreenTransferMode = screenTransferMode,
                    MotionPreviewJpegV1Enabled = motionPreviewJpegV1,
                    IncrementalTileDeltaV2Enabled = incrementalTileDeltaV2,
                    JpegTileDeltaV3Enabled = jpegTileDeltaV3,
                    JpegTileMotionHalfScaleV1Enabled = jpegTileMotionHalfScaleV1,
                    DesktopCopyRectV1Enabled = desktopCopyRectV1,
                    DedicatedInputChannelV1Enabled = dedicatedInputChannelV1,
                    H264HybridStreamV1Enabled = h264HybridStreamV1,
                    UdpMediaTransportV1Enabled = udpMediaTransportV1,
                    UdpLargeFrameV2Enabled = udpLargeFrameV2,
                    UdpWheelInputV1Enabled = udpWheelInputV1,
                    WebRtcTransportV1Enabled = webRtcTransportV1,
                    RemoteCursorV1Enabled = remoteCursorV1,
                    ClipboardSyncV1Enabled = clipboardSyncV1,
                    ClipboardImageV1Enabled = clipboardImageV1,
                    MultiMonitorV1Enabled = multiMonitorV1,
                    FileTransferV1Enabled = fileTransferV1
                }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _sendGate.Release();
            }

            sessionStarted = true;
            PermissionsChanged?.Invoke(this, EventArgs.Empty);
            await RunSessionChannelsAsync(
                stream,
                identity,
                sessionId,
                screenTransferMode,
                dedicatedInputChannelV1,
                udpMediaTransportV1,
                udpLargeFrameV2,
                udpWheelInputV1,
                webRtcTransportV1,
                h264HybridStreamV1,
                motionPreviewJpegV1,
                incrementalTileDeltaV2,
                jpegTileDeltaV3,
                jpegTileMotionHalfScaleV1,
                desktopCopyRectV1,
                remoteCursorV1,
                clipboardSyncV1,
                clipboardImageV1,
                fileTransferV1,
                multiMonitorV1,
                new SessionMonitorSelectionState(),
                sessionCancellation).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (exception is AuthenticationException or IOException or RemoteProtocolException
                                              or JsonException or OperationCanceledException or ObjectDisposedException
                                              or SocketException or InvalidOperationException)
        {
            if (sessionStarted || codeAccepted)
            {
                lock (_gate)
                {
                    _requestedEndReason ??= sessionStarted
                        ? "The remote support connection was lost."
                        : "The supporter left before the session started.";
                }
                AgentDiagnosticsLog.WriteException("host-session", exception);
                return true;
            }

            return false;
        }
        finally
        {
            bool hadPermissions;
            lock (_gate)
            {
                if (ReferenceEquals(_activeStream, stream))
                {
                    _activeStream = null;
                    _activeConnection = null;
                }
                if (ReferenceEquals(_activeSessionCancellation, sessionCancellation))
                {
                    _activeSessionCancellation = null;
                }
                hadPermissions = _grantedPermissions != SessionPermissions.None;
                _grantedPermissions = SessionPermissions.None;
                _activeSessionId = Guid.Empty;
            }

            if (hadPermissions)
            {
                PermissionsChanged?.Invoke(this, EventArgs.Empty);
            }
            sessionCancellation?.Dispose();
            if (stream is not null)
            {
                await stream.DisposeAsync().ConfigureAwait(false);
            }
            await connection.DisposeAsync().ConfigureAwait(false);
            if (!codeAccepted && !cancellationToken.IsCancellationRequested)
            {
                TryTransitionUnlessEnding(RemoteSessionState.WaitingForOperator);
            }
        }
    }

    /// <summary>
    /// Reads the supporter's messages until it ends the session or closes the stream: frame
    /// acknowledgements, input, clipboard, monitor selection, resync requests and files.
    /// </summary>
    private async Task ReceiveControlLoopAsync(
        SslStream stream,
        Guid sessionId,
        FrameAcknowledgementTracker frameAcknowledgements,
        ProcessedInputTracker processedInputs,
        ScreenResyncSignal resyncSignal,
        HostInputCoalescer inputCoalescer,
        bool dedicatedInputChannelV1Enabled,
        bool udpMediaTransportV1Enabled,
        TaskCompletionSource udpReady,
        bool clipboardSyncV1Enabled,
        bool clipboardImageV1Enabled,
        bool multiMonitorV1Enabled,
        bool fileTransferV1Enabled,
        SessionMonitorSelectionState monitorSelection,
        RemoteFileReceiver fileReceiver,
        CancellationToken cancellationToken)
    {
        // Without UDP there is nothing to wait for before the dedicated input channel is offered.
        if (!udpMediaTransportV1Enabled)
        {
            udpReady.TrySetResult();
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            WireFrame? frame = await _protocol.ReadFrameAsync(stream, cancellationToken).ConfigureAwait(false);
            if (frame is null)
            {
                lock (_gate)
                {
                    _requestedEndReason ??= "The supporter disconnected.";
                }
                return;
            }

            if (frame.Kind != WirePayloadKind.Json)
            {
                throw new RemoteProtocolException("The supporter sent an unexpected binary frame.");
            }

            ControlMessage message = _protocol.DeserializeJson<ControlMessage>(frame);
            if (message.SessionId != sessionId)
            {
                throw new RemoteProtocolException("The message belongs to another session.");
            }

            bool controlAllowed = (GrantedPermissions & SessionPermissions.ControlInput) != 0;
            switch (message.Type)
            {
                case ControlMessageType.FrameAcknowledgement:
                    frameAcknowledgements.TryAcknowledge(message.FrameSequence);
                    // The first presented frame shows the supporter has taken up the session
                    // (and the UDP offer sent before it); the dedicated input channel follows.
                    udpReady.TrySetResult();
                    break;
                case ControlMessageType.Input:
                    if (message.Input is null)
                    {
                        throw new RemoteProtocolException("The input message has no input.");
                    }
                    // Without ControlInput the input is refused: it is never queued or injected.
                    if (controlAllowed)
                    {
                        // With a dedicated input channel, input here is the fallback copy.
                        inputCoalescer.EnqueueInput(message.Input, message.InputSequence, dedicatedInputChannelV1Enabled);
                    }
                    break;
                case ControlMessageType.ClipboardText:
                    if (message.ClipboardText is null)
                    {
                        throw new RemoteProtocolException("The clipboard message has no text.");
                    }
                    if (clipboardSyncV1Enabled && controlAllowed)
                    {
                        inputCoalescer.EnqueueClipboardText(message.ClipboardText);
                    }
                    break;
                case ControlMessageType.ClipboardImage:
                    await ReceiveClipboardImageAsync(stream, clipboardImageV1Enabled && controlAllowed, inputCoalescer, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case ControlMessageType.SelectMonitor:
                    if (multiMonitorV1Enabled && message.SelectedMonitorIndex is int selected &&
                        selected >= -1 && selected < _remoteInputService.GetMonitors().Count &&
                        selected != monitorSelection.SelectedMonitorIndex)
                    {
                        monitorSelection.SelectedMonitorIndex = selected;
                        resyncSignal.Request();
                        processedInputs.RequestCaptureWake();
                    }
                    break;
                case ControlMessageType.ScreenResyncRequest:
                    if (message.PreferH264KeyFrameOnly)
                    {
                        resyncSignal.RequestH264KeyFrameOnly();
                    }
                    else
                    {
                        resyncSignal.Request();
                    }
                    processedInputs.RequestCaptureWake();
                    break;
                case ControlMessageType.FileTransferStart:
                case ControlMessageType.FileTransferChunk:
                    await ReceiveFileMessageAsync(stream, sessionId, message, fileTransferV1Enabled && controlAllowed, fileReceiver, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case ControlMessageType.SessionEnd:
                    lock (_gate)
                    {
                        _requestedEndReason ??= string.IsNullOrWhiteSpace(message.Reason)
                            ? "The supporter ended the session."
                            : message.Reason;
                    }
                    return;
                default:
                    throw new RemoteProtocolException($"The supporter sent an unexpected {message.Type} message.");
            }
        }
    }

    /// <summary>
    /// Reads the PNG frame that follows a ClipboardImage message; it is checked and queued only
    /// when accepted, else dropped.
    /// </summary>
    private async Task ReceiveClipboardImageAsync(
        SslStream stream,
        bool accepted,
        HostInputCoalescer inputCoalescer,
        CancellationToken cancellationToken)
    {
        WireFrame? imageFrame = await _protocol.ReadFrameAsync(stream, cancellationToken).ConfigureAwait(false);
        if (imageFrame is null || imageFrame.Kind != WirePayloadKind.PngImage)
        {
            throw new RemoteProtocolException("The clipboard image frame is missing.");
        }
        if (accepted)
        {
            RemoteClipboardImageValidator.ValidatePngOrThrow(imageFrame.Payload);
            inputCoalescer.EnqueueClipboardImage(imageFrame.Payload);
        }
    }

    /// <summary>
    /// Stores one file message. A refused or broken transfer is answered with a failed
    /// FileTransferResult and does not end the session.
    /// </summary>
    private async Task ReceiveFileMessageAsync(
        SslStream stream,
        Guid sessionId,
        ControlMessage message,
        bool allowed,
        RemoteFileReceiver fileReceiver,
        CancellationToken cancellationToken)
    {
        RemoteFileReceiveResult? completed = null;
        string? failure = null;
        if (!allowed)
        {
            failure = "The host does not accept files in this session.";
        }
        else
        {
            try
            {
                if (message.Type == ControlMessageType.FileTransferStart)
                {
                    fileReceiver.Start(message.TransferId, message.FileName, message.TotalBytes, message.TotalChunks, message.ContentSha256);
                    completed = fileReceiver.TryCompleteEmpty(message.TransferId!);
                }
                else
                {
                    completed = fileReceiver.AcceptChunk(message.TransferId, message.ChunkIndex, message.ChunkDataBase64);
                }
            }
            catch (Exception exception) when (exception is RemoteProtocolException or IOException or UnauthorizedAccessException)
            {
                failure = exception is RemoteProtocolException ? exception.Message : "The host could not save the file.";
                AgentDiagnosticsLog.WriteException("host-file-receive", exception);
            }
        }

        if (failure is null && completed is null)
        {
            return;
        }

        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _protocol.WriteJsonAsync(stream, new ControlMessage
            {
                Type = ControlMessageType.FileTransferResult,
                SessionId = sessionId,
                TransferId = message.TransferId,
                TransferSucceeded = failure is null,
                SavedDisplayPath = completed?.SavedDisplayPath,
                Reason = failure
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }

        if (completed is not null)
        {
            FileReceived?.Invoke(this, new RemoteFileTransferReceivedEventArgs(sessionId, completed.SavedPath, completed.SavedDisplayPath, completed.TotalBytes));
        }
    }

    /// <summary>
    /// The mailbox's consumer: injects input (only while ControlInput is still granted), marks it
    /// processed for the capture loops, and writes clipboard content from the supporter.
    /// </summary>
    private async ValueTask ExecuteQueuedHostActionAsync(
        QueuedHostAction action,
        HostInputCoalescer inputCoalescer,
        ProcessedInputTracker processedInputs,
        SessionClipboardSyncState clipboardSyncState,
        bool multiMonitorV1Enabled,
        SessionMonitorSelectionState monitorSelection,
        CancellationToken cancellationToken)
    {
        bool controlAllowed = (GrantedPermissions & SessionPermissions.ControlInput) != 0;
        switch (action.Kind)
        {
            case QueuedHostActionKind.Input:
                RemoteInputEvent input = action.Input;
                if (controlAllowed)
                {
                    RemoteMonitorInfo? target = null;
                    if (multiMonitorV1Enabled)
                    {
                        IReadOnlyList<RemoteMonitorInfo> monitors = _remoteInputService.GetMonitors();
                        int index = monitorSelection.SelectedMonitorIndex;
                        target = index >= 0 && index < monitors.Count ? monitors[index] : null;
                    }

                    if (input.Kind == RemoteInputKind.MouseWheel && Math.Abs(input.WheelDelta) > WheelNotchDelta)
                    {
                        await ApplyPacedWheelAsync(input, target, inputCoalescer, processedInputs, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        _remoteInputService.Apply(input, target);
                    }
                }

                // Refused input still advances the reliable sequence, so the capture loops and
                // later input stay in step.
                if (input.Kind == RemoteInputKind.MouseMove)
                {
                    processedInputs.MarkProcessed(input, 0);
                }
                else
                {
                    long first = action.EffectiveFirstSequence > 0 ? action.EffectiveFirstSequence : action.InputSequence;
                    for (long sequence = first; sequence <= action.InputSequence; sequence++)
                    {
                        processedInputs.MarkProcessed(input, sequence);
                    }
                }
                break;
            case QueuedHostActionKind.ClipboardText:
                if (controlAllowed && _remoteClipboardService.TrySetUnicodeText(action.ClipboardText!, out uint textSequence))
                {
                    clipboardSyncState.MarkAppliedFromRemote(textSequence);
                }
                break;
            case QueuedHostActionKind.ClipboardImage:
                if (controlAllowed && _remoteClipboardService.TrySetPngImage(action.ClipboardPngBytes!, out uint imageSequence))
                {
                    clipboardSyncState.MarkAppliedFromRemote(imageSequence);
                }
                break;
        }
    }

    /// <summary>
    /// Applies a merged wheel delta one notch at a time. Input queued behind it either flushes the
    /// rest at once (so it lands after the whole scroll) or, when it scrolls the other way,
    /// cancels the remaining momentum.
    /// </summary>
    private async Task ApplyPacedWheelAsync(
        RemoteInputEvent input,
        RemoteMonitorInfo? target,
        HostInputCoalescer inputCoalescer,
        ProcessedInputTracker processedInputs,
        CancellationToken cancellationToken)
    {
        int sign = Math.Sign(input.WheelDelta);
        int remaining = input.WheelDelta;
        while (remaining != 0)
        {
            int step = Math.Abs(remaining) > WheelNotchDelta ? sign * WheelNotchDelta : remaining;
            _remoteInputService.Apply(RemoteInputEvent.MouseWheel(input.NormalizedX, input.NormalizedY, step), target);
            remaining -= step;
            if (remaining == 0)
            {
                return;
            }

            processedInputs.NotifyIntermediateWheelStep();
            switch (inputCoalescer.InspectPendingWheelContinuation(sign))
            {
                case PendingWheelContinuation.FlushImmediatelyBeforeFence:
                    _remoteInputService.Apply(RemoteInputEvent.MouseWheel(input.NormalizedX, input.NormalizedY, remaining), target);
                    return;
                case PendingWheelContinuation.CancelReversedMomentum:
                    return;
                default:
                    await Task.Delay(WheelStepInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
                    break;
            }
        }
    }

    private Task ReleaseInjectedInputsAsync()
    {
        try
        {
            _remoteInputService.ReleaseAll();
        }
        catch (Exception exception) when (exception is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            AgentDiagnosticsLog.WriteException("host-input-release", exception);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the host clipboard to the supporter whenever it changes on the host, checking at
    /// once after processed input (a remote Ctrl+C) and otherwise every ClipboardPollInterval.
    /// </summary>
    private async Task MonitorHostClipboardLoopAsync(
        SslStream stream,
        Guid sessionId,
        bool clipboardImageV1Enabled,
        SessionClipboardSyncState clipboardSyncState,
        ProcessedInputTracker processedInputs,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            long observedInput = processedInputs.Current;
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                await Task.WhenAny(
                    Task.Delay(ClipboardPollInterval, _timeProvider, wait.Token),
                    processedInputs.WaitForChangeAsync(observedInput, wait.Token)).ConfigureAwait(false);
                wait.Cancel();
            }
            cancellationToken.ThrowIfCancellationRequested();

            if ((GrantedPermissions & SessionPermissions.ControlInput) == 0 ||
                !clipboardSyncState.TryObserveHostChange(_remoteClipboardService.GetSequenceNumber()))
            {
                continue;
            }

            if (_remoteClipboardService.TryGetUnicodeText(out string text) && text.Length > 0)
            {
                string outgoing = RemoteClipboardTextValidator.SanitizeOutgoing(text);
                await SendSessionMessageAsync(stream, new ControlMessage
                {
                    Type = ControlMessageType.ClipboardText,
                    SessionId = sessionId,
                    ClipboardText = outgoing
                }, null, cancellationToken).ConfigureAwait(false);
            }
            else if (clipboardImageV1Enabled && _remoteClipboardService.HasImage() &&
                     _remoteClipboardService.TryGetPngImage(out byte[]? png) && png is not null &&
                     RemoteClipboardImageValidator.TryValidatePng(png, out _, out _))
            {
                await SendSessionMessageAsync(stream, new ControlMessage
                {
                    Type = ControlMessageType.ClipboardImage,
                    SessionId = sessionId,
                    ImageLength = png.Length
                }, png, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Writes a message (and a PNG frame after it) while the session is still connected.</summary>
    private async Task SendSessionMessageAsync(SslStream stream, ControlMessage message, byte[]? pngBytes, CancellationToken cancellationToken)
    {
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (State != RemoteSessionState.Connected)
            {
                return;
            }

            if (pngBytes is null)
            {
                await _protocol.WriteJsonAsync(stream, message, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _protocol.WriteJsonAndImageAsync(stream, message, WirePayloadKind.PngImage, pngBytes, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Sends the monitor list at the start and again whenever the displays change. A selection that
    /// no longer exists falls back to the whole desktop (-1), with a full resync.
    /// </summary>
    private async Task MonitorDisplayTopologyLoopAsync(
        SslStream stream,
        Guid sessionId,
        SessionMonitorSelectionState monitorSelection,
        ScreenResyncSignal resyncSignal,
        ProcessedInputTracker processedInputs,
        CancellationToken cancellationToken)
    {
        RemoteMonitorInfo[]? lastSent = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            RemoteMonitorInfo[] monitors = [.. _remoteInputService.GetMonitors()];
            if (lastSent is null || !monitors.SequenceEqual(lastSent))
            {
                if (monitorSelection.SelectedMonitorIndex >= monitors.Length)
                {
                    monitorSelection.SelectedMonitorIndex = -1;
                    resyncSignal.Request();
                    processedInputs.RequestCaptureWake();
                }

                await SendSessionMessageAsync(stream, new ControlMessage
                {
                    Type = ControlMessageType.MonitorList,
                    SessionId = sessionId,
                    Monitors = monitors,
                    SelectedMonitorIndex = monitorSelection.SelectedMonitorIndex
                }, null, cancellationToken).ConfigureAwait(false);
                lastSent = monitors;
            }

            await Task.Delay(DisplayTopologyPollInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Offers a second authenticated connection that carries only input (and clipboard), so input
    /// never waits behind screen frames. The host listens on a fresh port (its number is the
    /// InputRouteId), or on a relayed session waits on a fresh route of the same relay (its ID is
    /// the InputRouteId); the supporter connects, runs TLS against the same certificate and sends
    /// InputChannelHello with the session id and InputChannelToken.
    /// </summary>
    private async Task RunDedicatedInputChannelAsync(
        SslStream stream,
        EphemeralServerIdentity identity,
        Guid sessionId,
        HostInputCoalescer inputCoalescer,
        TaskCompletionSource udpReady,
        bool clipboardSyncV1Enabled,
        bool clipboardImageV1Enabled,
        CancellationToken cancellationToken)
    {
        // The UDP offer, when there is one, goes out and is taken up first.
        await udpReady.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        var created = await CreateTransportListenerAsync(_options with { Port = 0 }, cancellationToken).ConfigureAwait(false);
        await using IHostTransportListener listener = created.Listener;
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        await SendSessionMessageAsync(stream, new ControlMessage
        {
            Type = ControlMessageType.InputChannelOffer,
            SessionId = sessionId,
            InputRouteId = created.RelayRouteId ?? created.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            InputChannelToken = token
        }, null, cancellationToken).ConfigureAwait(false);

        SessionTransportConnection connection;
        using (var acceptCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            acceptCancellation.CancelAfter(HandshakeTimeout);
            connection = await listener.AcceptAsync(acceptCancellation.Token).ConfigureAwait(false);
        }
        listener.Abort();

        await using (connection.ConfigureAwait(false))
        {
            SslStream inputStream;
            using (var handshakeCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                handshakeCancellation.CancelAfter(HandshakeTimeout);
                inputStream = await SecureTransport.AuthenticateServerAsync(connection.Stream, identity.Certificate, handshakeCancellation.Token)
                    .ConfigureAwait(false);
                WireFrame? helloFrame = await _protocol.ReadFrameAsync(inputStream, handshakeCancellation.Token).ConfigureAwait(false);
                ControlMessage? hello = helloFrame is { Kind: WirePayloadKind.Json } ? _protocol.DeserializeJson<ControlMessage>(helloFrame) : null;
                if (hello is null || hello.Type != ControlMessageType.InputChannelHello || hello.SessionId != sessionId ||
                    !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(hello.InputChannelToken ?? string.Empty), Encoding.UTF8.GetBytes(token)))
                {
                    await inputStream.DisposeAsync().ConfigureAwait(false);
                    throw new RemoteProtocolException("The dedicated input channel did not authenticate.");
                }
            }

            await using (inputStream.ConfigureAwait(false))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    WireFrame? frame = await _protocol.ReadFrameAsync(inputStream, cancellationToken).ConfigureAwait(false);
                    if (frame is null)
                    {
                        return;
                    }
                    if (frame.Kind != WirePayloadKind.Json)
                    {
                        throw new RemoteProtocolException("The input channel sent an unexpected binary frame.");
                    }

                    ControlMessage message = _protocol.DeserializeJson<ControlMessage>(frame);
                    if (message.SessionId != sessionId)
                    {
                        throw new RemoteProtocolException("The message belongs to another session.");
                    }

                    bool controlAllowed = (GrantedPermissions & SessionPermissions.ControlInput) != 0;
                    switch (message.Type)
                    {
                        case ControlMessageType.Input when message.Input is not null:
                            if (controlAllowed)
                            {
                                // Input may also arrive on the control stream as a fallback, so
                                // repeats and gaps are tolerated here.
                                inputCoalescer.EnqueueInput(message.Input, message.InputSequence, allowFallbackGap: true);
                            }
                            break;
                        case ControlMessageType.ClipboardText when message.ClipboardText is not null:
                            if (clipboardSyncV1Enabled && controlAllowed)
                            {
                                inputCoalescer.EnqueueClipboardText(message.ClipboardText);
                            }
                            break;
                        case ControlMessageType.ClipboardImage:
                            await ReceiveClipboardImageAsync(inputStream, clipboardImageV1Enabled && controlAllowed, inputCoalescer, cancellationToken)
                                .ConfigureAwait(false);
                            break;
                        default:
                            throw new RemoteProtocolException($"The input channel sent an unexpected {message.Type} message.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Opens the UDP media channel on a fresh port and offers it (UdpChannelOffer: port, channel
    /// id, bind token and session secret; a null UdpRelayHost means the host's own address). Once the
    /// supporter binds, H.264 frames may go over it, and its wheel and pointer datagrams are queued
    /// behind the reliable input they follow.
    /// </summary>
    private async Task RunUdpMediaChannelAsync(
        SslStream stream,
        Guid sessionId,
        ProcessedInputTracker processedInputs,
        HostInputCoalescer inputCoalescer,
        SessionUdpMediaState udpMediaState,
        bool udpLargeFrameV2Enabled,
        bool udpWheelInputV1Enabled,
        bool webRtcTransportV1Enabled,
        CancellationToken cancellationToken)
    {
        Socket socket = UdpSessionChannel.BindSocket();
        byte[] secret = RandomNumberGenerator.GetBytes(32);
        byte[] bindToken = RandomNumberGenerator.GetBytes(16);
        ulong channelId = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
        using var channel = new UdpSessionChannel(socket, channelId, secret, bindToken, udpLargeFrameV2Enabled, _timeProvider);
        await SendSessionMessageAsync(stream, new ControlMessage
        {
            Type = ControlMessageType.UdpChannelOffer,
            SessionId = sessionId,
            UdpRelayPort = ((IPEndPoint)socket.LocalEndPoint!).Port,
            UdpChannelId = channelId,
            UdpBindTokenBase64 = Convert.ToBase64String(bindToken),
            UdpSessionSecretBase64 = Convert.ToBase64String(secret)
        }, null, cancellationToken).ConfigureAwait(false);

        // With WebRTC carrying the media, this channel carries input only.
        if (!webRtcTransportV1Enabled)
        {
            udpMediaState.Channel = channel;
        }

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                (byte type, byte[] body) = await channel.ReceiveInputAsync(cancellationToken).ConfigureAwait(false);
                if ((GrantedPermissions & SessionPermissions.ControlInput) == 0)
                {
                    continue;
                }

                try
                {
                    if (type == UdpSessionChannel.WheelInputType && udpWheelInputV1Enabled && body.Length > 16)
                    {
                        long inputSequence = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(body);
                        long reliableFence = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(body.AsSpan(8));
                        RemoteInputEvent? wheel = JsonSerializer.Deserialize<RemoteInputEvent>(body.AsSpan(16), UdpSessionChannel.JsonOptions);
                        if (wheel is not null)
                        {
                            inputCoalescer.EnqueueUdpWheelInput(wheel, inputSequence, reliableFence);
                        }
                    }
                    else if (type == UdpSessionChannel.MouseMoveType && body.Length > 8)
                    {
                        long reliableFence = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(body);
                        RemoteInputEvent? move = JsonSerializer.Deserialize<RemoteInputEvent>(body.AsSpan(8), UdpSessionChannel.JsonOptions);
                        if (move is not null)
                        {
                            inputCoalescer.EnqueueUdpMouseMove(move, reliableFence);
                            processedInputs.RequestCaptureWake();
                        }
                    }
                }
                catch (JsonException)
                {
                    // A datagram that does not parse is dropped like a lost one.
                }
            }
        }
        finally
        {
            udpMediaState.Channel = null!;
        }
    }

    /// <summary>Waits until the settle policy lets a capture start, and returns what it reflects.</summary>
    private async ValueTask<ProcessedInputCaptureSnapshot> PrepareInputCaptureAsync(
        ProcessedInputTracker processedInputs,
        CancellationToken cancellationToken,
        bool dxgiBackend = false)
    {
        while (true)
        {
            // DXGI frames wait for the next present anyway, so only text replacements (IME) hold
            // the capture back there.
            if (processedInputs.TryGetSettledCaptureSnapshot(out ProcessedInputCaptureSnapshot snapshot, out TimeSpan settleDelay, dxgiBackend))
            {
                return snapshot;
            }

            await Task.Delay(settleDelay, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The pause before recapturing a frame that input overtook: the drag settle, or the reliable-input settle.</summary>
    private Task DelayForInputSettleAsync(
        ProcessedInputTracker processedInputs,
        CancellationToken cancellationToken,
        bool dxgiBackend = false)
    {
        TimeSpan delay = processedInputs.GetDragSettleDelay();
        if (delay <= TimeSpan.Zero)
        {
            delay = RemoteInputVisualSettlePolicy.ReliableInputSettleDelay;
        }
        if (dxgiBackend && delay > DxgiInteractiveVSyncCaptureWait)
        {
            delay = DxgiInteractiveVSyncCaptureWait;
        }

        return Task.Delay(delay, _timeProvider, cancellationToken);
    }

    /// <summary>
    /// Waits out the rest of the frame interval (at least minimumFrameInterval) measured from the
    /// loop start, or only until a pending refinement is due. With allowInputUrgentBypass, newly
    /// processed input or a capture hint ends the wait early and the result is true.
    /// </summary>
    private async Task<bool> DelayForFrameCadenceAsync(
        long loopStartTimestamp,
        ProcessedInputTracker processedInputs,
        long observedInputSequence,
        long observedCaptureHint,
        CancellationToken cancellationToken,
        bool allowInputUrgentBypass = true,
        TimeSpan? refinementDelay = null,
        TimeSpan? minimumFrameInterval = null)
    {
        TimeSpan interval = _options.FrameInterval;
        if (minimumFrameInterval is { } minimum && minimum > interval)
        {
            interval = minimum;
        }

        TimeSpan remaining = interval - _timeProvider.GetElapsedTime(loopStartTimestamp);
        if (refinementDelay is { } refinement && refinement > TimeSpan.Zero && refinement < remaining)
        {
            remaining = refinement;
        }

        if (remaining <= TimeSpan.Zero)
        {
            return false;
        }

        if (!allowInputUrgentBypass)
        {
            await Task.Delay(remaining, _timeProvider, cancellationToken).ConfigureAwait(false);
            return false;
        }

        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task delay = Task.Delay(remaining, _timeProvider, wait.Token);
        Task first = await Task.WhenAny(
            delay,
            processedInputs.WaitForChangeAsync(observedInputSequence, wait.Token),
            processedInputs.WaitForCaptureHintAsync(observedCaptureHint, wait.Token)).ConfigureAwait(false);
        wait.Cancel();
        cancellationToken.ThrowIfCancellationRequested();
        return first != delay;
    }

    /// <summary>The refinement hold of the tile encoder, or zero when nothing waits for refinement.</summary>
    private static TimeSpan ComputeEffectiveRefinementDelay(
        Bgr24TileDeltaEncoder encoder,
        ProcessedInputTracker processedInputs,
        bool preferCompactWan)
    {
        TimeSpan? remaining = encoder.GetRemainingRefinementDelay(preferCompactWan);
        if (remaining is null)
        {
            return TimeSpan.Zero;
        }

        // While a drag goes on, refinement waits for the drag to settle too.
        TimeSpan dragSettle = processedInputs.GetDragSettleDelay();
        return dragSettle > remaining.Value ? dragSettle : remaining.Value;
    }

    /// <summary>Wire sequences rise strictly: the capture sequence, or one past the last sent when that is higher.</summary>
    private static long NextWireSequence(long captureSequence, ref long lastWireFrameSequence)
    {
        long next = Math.Max(checked(lastWireFrameSequence + 1), captureSequence);
        lastWireFrameSequence = next;
        return next;
    }

    /// <summary>Waits until a frame may be sent without passing the hard in-flight limit.</summary>
    private async Task ReserveKeyFrameCreditAsync(FrameAcknowledgementTracker frameAcknowledgements, CancellationToken cancellationToken)
    {
        frameAcknowledgements.DrainAcknowledged();
        while (!frameAcknowledgements.HasHardCredit)
        {
            await WaitForNextFrameAcknowledgementAsync(frameAcknowledgements, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Completes the oldest outstanding frame once the supporter acknowledges it.</summary>
    private async Task<long> WaitForNextFrameAcknowledgementAsync(FrameAcknowledgementTracker frameAcknowledgements, CancellationToken cancellationToken)
    {
        long acknowledged;
        try
        {
            acknowledged = await frameAcknowledgements.ReadAsync(cancellationToken).AsTask()
                .WaitAsync(FrameAcknowledgementTimeout, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException exception)
        {
            throw new RemoteProtocolException($"The operator did not accept a screen frame in time: {exception.Message}");
        }

        frameAcknowledgements.CompleteExpected(acknowledged);
        return acknowledged;
    }

    /// <summary>Completes outstanding frames in order up to and including the given one.</summary>
    private async Task WaitForFrameAcknowledgementAsync(FrameAcknowledgementTracker frameAcknowledgements, long frameSequence, CancellationToken cancellationToken)
    {
        while (await WaitForNextFrameAcknowledgementAsync(frameAcknowledgements, cancellationToken).ConfigureAwait(false) != frameSequence)
        {
        }
    }

    /// <summary>Fits the H.264 bitrate to the path the acknowledgements show: lower under queueing and high latency.</summary>
    private static void AdjustH264BitrateForTransport(
        MediaFoundationH264Encoder h264Encoder,
        SessionUdpMediaState udpMediaState,
        FrameAcknowledgementTracker frameAcknowledgements)
    {
        uint targetBitrate = frameAcknowledgements.HasSevereStandingQueue
            ? 2_000_000u
            : frameAcknowledgements.HasStandingQueue
                ? 4_000_000u
                : frameAcknowledgements.IsHighLatencyWan
                    ? 6_000_000u
                    : udpMediaState.Channel is { IsActive: true }
                        ? 16_000_000u
                        : 12_000_000u;
        h264Encoder.TryAdjustBitrate(targetBitrate);
    }

    /// <summary>
    /// Sends one H.264 access unit as a ScreenFrameInfo with an H264AccessUnit frame, over the
    /// UDP media channel when it is up and the frame fits, else over the session stream.
    /// Returns sent=false when the session lost Connected or ViewScreen.
    /// </summary>
    private async Task<(bool sent, bool h264KeyLaneDelivered)> SendH264FrameAsync(
        SslStream stream,
        Guid sessionId,
        long wireSequence,
        DateTimeOffset capturedAt,
        int pixelWidth,
        int pixelHeight,
        EncodedH264AccessUnit accessUnit,
        long processedInputSequence,
        FrameAcknowledgementTracker frameAcknowledgements,
        SessionUdpMediaState udpMediaState,
        bool remoteCursorV1Enabled,
        CursorSyncState cursorSync,
        CancellationToken cancellationToken,
        bool includeRollingCopyRects)
    {
        await ReserveKeyFrameCreditAsync(frameAcknowledgements, cancellationToken).ConfigureAwait(false);
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (State != RemoteSessionState.Connected || (GrantedPermissions & SessionPermissions.ViewScreen) == 0)
            {
                return (false, false);
            }

            string? cursorShape = SampleCursorShapeDelta(remoteCursorV1Enabled, cursorSync.LastSentShape, out string? nextCursorShape);
            var message = new ControlMessage
            {
                Type = ControlMessageType.ScreenFrameInfo,
                SessionId = sessionId,
                FrameSequence = wireSequence,
                ProcessedInputSequence = processedInputSequence,
                CapturedAtUnixMilliseconds = capturedAt.ToUnixTimeMilliseconds(),
                PixelWidth = pixelWidth,
                PixelHeight = pixelHeight,
                ImageLength = accessUnit.AnnexBBytes.Length,
                H264StreamEpoch = accessUnit.StreamEpoch,
                H264FrameIndex = accessUnit.FrameIndex,
                IsH264KeyFrame = accessUnit.IsKeyFrame,
                IsH264SilentReferenceSeed = accessUnit.IsSilentReferenceSeed,
                DirtyRects = accessUnit.DirtyRects.Length > 0 ? accessUnit.DirtyRects : null,
                CursorShape = cursorShape
            };
            // Key frames and recovery frames are barriers: later frames decode on top of them.
            frameAcknowledgements.Expect(
                wireSequence,
                accessUnit.AnnexBBytes.Length,
                isBarrier: accessUnit.IsKeyFrame || includeRollingCopyRects);
            bool deliveredOverUdp = false;
            if (udpMediaState.Channel is { IsActive: true } channel)
            {
                // The datagrams carry the same frames as the stream, so the supporter reads them
                // with the same protocol.
                using var wireBytes = new MemoryStream();
                await _protocol.WriteJsonAndImageAsync(wireBytes, message, WirePayloadKind.H264AccessUnit, accessUnit.AnnexBBytes, cancellationToken)
                    .ConfigureAwait(false);
                deliveredOverUdp = await channel.TrySendFrameAsync(
                    wireBytes.GetBuffer().AsMemory(0, (int)wireBytes.Length),
                    wireSequence,
                    accessUnit.IsKeyFrame,
                    cancellationToken).ConfigureAwait(false);
            }
            if (!deliveredOverUdp)
            {
                await _protocol.WriteJsonAndImageAsync(stream, message, WirePayloadKind.H264AccessUnit, accessUnit.AnnexBBytes, cancellationToken)
                    .ConfigureAwait(false);
            }
            cursorSync.LastSentShape = nextCursorShape;
            return (true, deliveredOverUdp);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// A tile patch with no tiles that only carries a new cursor shape. Returns false when the
    /// session lost Connected or ViewScreen.
    /// </summary>
    private async Task<bool> TrySendCursorOnlyTilePatchAsync(
        SslStream stream,
        Guid sessionId,
        long wireSequence,
        long baseFrameSequence,
        DateTimeOffset capturedAt,
        int pixelWidth,
        int pixelHeight,
        int tileSize,
        long processedInputSequence,
        FrameAcknowledgementTracker frameAcknowledgements,
        bool remoteCursorV1Enabled,
        CursorSyncState cursorSync,
        CancellationToken cancellationToken)
    {
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (State != RemoteSessionState.Connected || (GrantedPermissions & SessionPermissions.ViewScreen) == 0)
            {
                return false;
            }

            string? cursorShape = SampleCursorShapeDelta(remoteCursorV1Enabled, cursorSync.LastSentShape, out string? nextCursorShape);
            if (cursorShape is null)
            {
                return true;
            }

            frameAcknowledgements.Expect(wireSequence, 0, isBarrier: false);
            await _protocol.WriteJsonAsync(stream, new ControlMessage
            {
                Type = ControlMessageType.ScreenTilePatchInfo,
                SessionId = sessionId,
                FrameSequence = wireSequence,
                BaseFrameSequence = baseFrameSequence,
                ProcessedInputSequence = processedInputSequence,
                CapturedAtUnixMilliseconds = capturedAt.ToUnixTimeMilliseconds(),
                PixelWidth = pixelWidth,
                PixelHeight = pixelHeight,
                TileSize = tileSize,
                TileIndices = [],
                IsIncrementalTilePatch = true,
                CursorShape = cursorShape
            }, cancellationToken).ConfigureAwait(false);
            cursorSync.LastSentShape = nextCursorShape;
            return true;
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// The cursor shape to send with the next frame, or null when it has not changed since the
    /// last one sent (or the feature is off). The shape travels as its name, as the viewer
    /// reads it (RemoteCursorShapeDetector): WPF's Cursors names such as "Arrow" or "IBeam", or
    /// "None" while the cursor is hidden.
    /// </summary>
    private static string? SampleCursorShapeDelta(bool enabled, string? lastSentShape, out string? nextShape)
    {
        nextShape = lastSentShape;
        if (!enabled)
        {
            return null;
        }

        string? shapeName = HostCursorShape.GetCurrentShapeName();
        if (shapeName is null)
        {
            return null;
        }

        if (string.Equals(shapeName, lastSentShape, StringComparison.Ordinal))
        {
            return null;
        }

        nextShape = shapeName;
        return shapeName;
    }

    /// <summary>Names the host's current system cursor by comparing it with the standard cursors.</summary>
    private static class HostCursorShape
    {
        private static readonly (int Id, string Name)[] StandardCursors =
        [
            (32512, "Arrow"), (32513, "IBeam"), (32514, "Wait"), (32515, "Cross"), (32516, "UpArrow"),
            (32642, "SizeNWSE"), (32643, "SizeNESW"), (32644, "SizeWE"), (32645, "SizeNS"), (32646, "SizeAll"),
            (32648, "No"), (32649, "Hand"), (32650, "AppStarting"), (32651, "Help"),
        ];

        private static Dictionary<nint, string>? _handles;

        public static string? GetCurrentShapeName()
        {
            var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(ref info))
            {
                return null;
            }
            if ((info.flags & 1) == 0)
            {
                return "None";
            }

            _handles ??= StandardCursors.ToDictionary(cursor => LoadCursorW(nint.Zero, cursor.Id), cursor => cursor.Name);
            return _handles.TryGetValue(info.hCursor, out string? name) ? name : "Arrow";
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public nint hCursor;
            public int x;
            public int y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(ref CURSORINFO info);

        [DllImport("user32.dll")]
        private static extern nint LoadCursorW(nint instance, nint cursorName);
    }

    internal sealed partial class ProcessedInputTracker
    {
        /// <summary>Any pointer, drag or wheel input inside the window.</summary>
        public bool HasRecentInteractiveInput(TimeSpan window)
        {
            long latest = Math.Max(
                Volatile.Read(ref _lastHoverHintTimestamp),
                Math.Max(Volatile.Read(ref _lastDragInputTimestamp), Volatile.Read(ref _lastWheelInputTimestamp)));
            return latest != 0 && _timeProvider.GetElapsedTime(latest) < window;
        }
    }

    internal sealed partial class SessionUdpMediaState
    {
        private UdpSessionChannel _channel = null!;
    }
}
