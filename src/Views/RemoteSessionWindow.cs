/*
 * Runs one operator-side remote support session in a window. The constructor hooks
 * text-composition handlers on the keyboard sink, creates the UI timers and subscribes to the
 * session engine's events. A session starts on one of two paths. The managed path first obtains a
 * relay grant from a provider and builds connection options from it. The direct path receives
 * ready-made options. Both paths set _connecting, publish their cancellation source in
 * _connectCancellation, and end in either the connected state or a failure screen. Every close
 * goes through RequestGracefulCloseAsync: it stops timers and records history, then either closes
 * at once or hides the window while a single shared teardown task ends and disposes the engine
 * under timeouts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RemoteSupport.App.Models;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Views;

public partial class RemoteSessionWindow : Window
{
    private const int MaxRenderedFrameDimension = 4096;
    private const double HoverMouseMoveJitterThreshold = 0.00035d;
    private readonly DispatcherTimer _healthTimer;
    private readonly DispatcherTimer _toastTimer;
    private readonly DispatcherTimer _remoteSharpnessTimer;
    private readonly DispatcherTimer _trailingMouseMoveTimer;
    private readonly DispatcherTimer _operatorClipboardSyncTimer;
    /// <summary>
    /// The clipboard service is a shared static instance, not one owned by this window.
    /// </summary>
    private readonly IRemoteClipboardService _clipboardService = WindowsRemoteClipboardService.Shared;
    private readonly OperatorSessionEngine _operator = new(33554432, null);
    private readonly LatestFramePresentationPolicy _framePresentationPolicy = new();
    /// <summary>
    /// These are three separate lock objects, so holding the frame-queue lock does not block H.264
    /// decoding or presenting, and the reverse.
    /// </summary>
    private readonly object _remoteFrameGate = new();
    private readonly object _remoteH264DecodeGate = new();
    private readonly object _remoteH264PresentGate = new();
    private readonly List<ScreenFrameReceivedEventArgs> _pendingRemoteFrames = [];
    private readonly HashSet<int> _forwardedRemoteKeys = [];
    private readonly HashSet<int> _forwardedPhysicalTextKeys = [];
    private readonly HashSet<Key> _localTextKeys = [];
    private readonly HashSet<RemoteMouseButton> _forwardedRemoteMouseButtons = [];
    /// <summary>
    /// Awaited with a one-second limit at the end of graceful teardown.
    /// RunContinuationsAsynchronously keeps that awaiting code from running inline on the thread
    /// that completes this source.
    /// </summary>
    private readonly TaskCompletionSource _windowClosedCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private string _peerDisplayName;
    private ManagedDevice? _managedDevice;
    /// <summary>
    /// Non-null only on the managed path. Without it, ConnectManagedCoreAsync returns without
    /// connecting.
    /// </summary>
    private Func<CancellationToken, Task<ManagedSessionConnectionGrant>>? _managedGrantProvider;
    /// <summary>
    /// Set by StartDirectSessionAsync and cleared by StartManagedSessionAsync, so at most one
    /// connection mode is recorded at a time.
    /// </summary>
    private OperatorConnectionOptions? _directConnectionOptions;
    private DateTimeOffset? _operatorSessionStartedAt;
    private SessionPermissions _operatorSessionPermissions;
    private bool _operatorHistoryRecorded;
    /// <summary>
    /// Only a request. Control permission is added only when the grant also reports ControlGranted.
    /// </summary>
    private bool _managedRequestControl = true;
    private string _supporterName = "원격 지원 담당자";
    private string _deviceFingerprint = string.Empty;
    private bool _connecting;
    private bool _operatorEnding;
    private bool _operatorAutoReconnecting;
    private bool _closing;
    /// <summary>
    /// Set to true immediately before each Close() call in the shown teardown paths.
    /// </summary>
    private bool _allowClose;
    private bool _closed;
    /// <summary>
    /// Set by graceful close. The connect cancellation handlers check it so that a cancellation
    /// caused by closing does not request a second close.
    /// </summary>
    private bool _suppressDisconnectPromptOnClose;
    private bool _applyingScaleSelection;
    private bool _suppressRemoteMonitorSelectionChanged;
    private bool _fileTransferInProgress;
    private bool _inputMethodSubscribed;
    /// <summary>
    /// Holds the source of the connect attempt in flight. Each attempt clears it in its finally
    /// block only if it still points to that attempt's own source.
    /// </summary>
    private CancellationTokenSource? _connectCancellation;
    private CancellationTokenSource? _operatorAutoReconnectCancellation;
    /// <summary>
    /// Memoizes the teardown, so repeated close requests share one lifecycle task instead of
    /// starting several.
    /// </summary>
    private Task? _closeLifecycleTask;
    private LowLatencyInputSender? _remoteInputSender;
    private WriteableBitmap? _remoteTileBitmap;
    private byte[]? _remoteTileKeyFramePixels;
    private long _remoteTileBaseFrameSequence;
    private long[]? _remoteTileLastSequence;
    private int _remoteTileLastSequenceTileSize;
    private HashSet<int> _remoteTileDirtyIndices = [];
    private HashSet<int> _remoteTileNextDirtyIndices = [];
    private int _displayedRemoteFrameWidth;
    private int _displayedRemoteFrameHeight;
    private bool _remoteFrameLoopRunning;
    private MediaFoundationH264Decoder? _remoteH264Decoder;
    private byte[]? _remoteH264DecodeScratchBgr24;
    private byte[]? _remoteH264PresentScratchBgr24;
    private long _lastH264OnlyResyncTimestamp;
    private int _consecutiveH264OnlyResyncFailures;
    private bool _isTextCompositionActive;
    private TextComposition? _activeTextComposition;
    private long _textCompositionGeneration;
    private bool _suppressRemoteKeyboardTextChanged;
    private bool _remoteKeyboardTextSnapshotQueued;
    private string? _pendingRemoteKeyboardTextSnapshot;
    private string _mirroredRemoteKeyboardText = string.Empty;
    private string? _lastImeCompositionSnapshot;
    private double _lastRemotePointerX = 0.5d;
    private double _lastRemotePointerY = 0.5d;
    private double _lastSentHoverPointerX = -1d;
    private double _lastSentHoverPointerY = -1d;
    private long _lastMouseMoveSentTimestamp;
    private bool _hasPendingTrailingMouseMove;
    private string? _operatorLocalEndCompletionMessage;
    private RemoteViewScaleMode _remoteViewScaleMode;
    private bool _remoteFullScreenActive;
    private bool _localFullScreenShortcutPressed;
    private WindowState _windowStateBeforeRemoteFullScreen;
    private WindowStyle _windowStyleBeforeRemoteFullScreen;
    private ResizeMode _resizeModeBeforeRemoteFullScreen;
    private bool _remoteMotionScalingActive;
    private string _currentRemoteCursorShape = "Arrow";
    private string _currentHealthSegment = "대기";
    private Brush _currentHealthBrush = MutedTelemetryBrush;
    private long _lastRemoteFrameReceivedUtcTicks;
    private int _presentedFramesInWindow;
    private long _lastFpsWindowUtcTicks;
    private int _displayedRemoteFps;
    private string? _currentLatencyTooltip;
    private uint _lastObservedOperatorClipboardSeq;
    private string? _lastSentOperatorClipboardText;
    private string? _lastAppliedRemoteClipboardText;
    private string? _lastSentOperatorClipboardImageSha256;
    private string? _lastAppliedRemoteClipboardImageSha256;
    private bool _hasSyncedOperatorClipboardInSession;
    private DateTimeOffset _lastRemoteClipboardToastUtc = DateTimeOffset.MinValue;

    public RemoteSessionWindow(
        string peerDisplayName,
        RemoteViewPreference initialViewPreference = RemoteViewPreference.Fit,
        string? managedDeviceId = null)
    {
        // A null or whitespace name falls back to a fixed default label. Any other name is
        // trimmed.
        _peerDisplayName = string.IsNullOrWhiteSpace(peerDisplayName)
            ? "원격 설비"
            : peerDisplayName.Trim();
        ManagedDeviceId = managedDeviceId;
        // Named XAML elements such as RemoteKeyboardSink are assigned here, so the handler
        // registrations below must come after this call.
        InitializeComponent();
        UpdateWindowTitleAndHeader();
        ApplyViewPreference(initialViewPreference);

        // Passing true for handledEventsToo makes these composition handlers run even after
        // another element has marked the routed event handled.
        RemoteKeyboardSink.AddHandler(
            TextCompositionManager.PreviewTextInputStartEvent,
            new TextCompositionEventHandler(RemoteKeyboard_TextInputStart),
            true);
        RemoteKeyboardSink.AddHandler(
            TextCompositionManager.PreviewTextInputUpdateEvent,
            new TextCompositionEventHandler(RemoteKeyboard_TextInputUpdate),
            true);
        RemoteKeyboardSink.AddHandler(
            TextCompositionManager.PreviewTextInputEvent,
            new TextCompositionEventHandler(RemoteKeyboard_PreviewTextInput),
            true);
        RemoteKeyboardSink.AddHandler(
            TextCompositionManager.TextInputEvent,
            new TextCompositionEventHandler(RemoteKeyboard_TextInput),
            true);

        // Created but not started here. Once running, it refreshes connection health every second.
        _healthTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _healthTimer.Tick += (_, _) => UpdateOperatorConnectionHealth();

        _toastTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2.6)
        };
        // Acts as a one-shot hide: each tick stops the timer and collapses the toast 2.6 s after
        // it was started.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            ToastBorder.Visibility = Visibility.Collapsed;
        };

        _remoteSharpnessTimer = new DispatcherTimer
        {
            Interval = RemoteSharpnessSettleDelay
        };
        // One-shot as well. It always clears the motion-scaling flag, but it restores HighQuality
        // scaling only when the window is not closing and an image is shown.
        _remoteSharpnessTimer.Tick += (_, _) =>
        {
            _remoteSharpnessTimer.Stop();
            _remoteMotionScalingActive = false;
            if (_closing || RemoteScreenImage.Source is null)
                return;

            RenderOptions.SetBitmapScalingMode(
                RemoteScreenImage,
                BitmapScalingMode.HighQuality);
        };
        // Created at Input priority, so the trailing mouse-move flush is scheduled ahead of
        // lower-priority dispatcher work.
        _trailingMouseMoveTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TileModeHoverMouseMoveInterval
        };
        _trailingMouseMoveTimer.Tick += (_, _) => FlushTrailingRemoteMouseMove();
        _operatorClipboardSyncTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(220)
        };
        // Polls the local clipboard every 220 ms at Background priority, and only while this
        // window is the active one.
        _operatorClipboardSyncTimer.Tick += (_, _) =>
        {
            if (IsActive)
                PollLocalClipboardForRemoteSync(false);
        };

        _operator.FrameReceived += Operator_FrameReceived;
        _operator.ClipboardReceived += Operator_ClipboardReceived;
        _operator.ClipboardImageReceived += Operator_ClipboardImageReceived;
        _operator.MonitorsChanged += Operator_MonitorsChanged;
        _operator.StateChanged += Operator_StateChanged;
        _operator.PermissionsChanged += Operator_PermissionsChanged;
        _operator.SessionEnded += Operator_SessionEnded;
    }

    public string? ManagedDeviceId { get; }

    public string PeerDisplayName => _peerDisplayName;

    public bool IsClosed => _closed;

    public bool IsClosingOrClosed => _closing || _closed;

    /// <summary>연결 중이거나 세션이 실제로 진행 중일 때만 true (닫기 직전 상태 포함).</summary>
    public bool IsSessionActiveOrConnecting
    {
        // Returns false once closing has begun, even if the engine is still in Ending. This is how
        // it differs from HasActiveEngineToTearDown.
        get
        {
            if (_closing || _closed)
                return false;

            if (_connecting || _operatorAutoReconnecting)
                return true;

            var state = _operator.State;
            return state is RemoteSessionState.Starting
                or RemoteSessionState.Connected
                or RemoteSessionState.Reconnecting
                or RemoteSessionState.Ending;
        }
    }

    internal double TopToolbarHeight => TopToolbarBorder.ActualHeight;

    internal Stretch EffectiveRemoteImageStretch => RemoteScreenImage.Stretch;

    internal FrameworkElement RemoteViewportElement => RemoteScreenViewport;

    internal Image RemoteImageElement => RemoteScreenImage;

    public event EventHandler<MainWindow.HistoryRow>? HistoryRecorded;

    public event EventHandler<RemoteViewPreference>? PreferredViewChanged;

    public event EventHandler? SessionActivityChanged;

    private static SolidColorBrush CreateFrozenBrush(byte red, byte green, byte blue)
    {
        // Freezing makes the brush immutable, so it can be shared from static fields and used
        // across threads.
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    public void UpdatePeerDisplayName(string? peerDisplayName)
    {
        // A blank name is ignored, so the current name and title stay as they are.
        if (string.IsNullOrWhiteSpace(peerDisplayName))
            return;

        _peerDisplayName = peerDisplayName.Trim();
        UpdateWindowTitleAndHeader();
    }

    public void BringToFront()
    {
        if (_closed || _closing)
            return;

        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost true and then false lifts the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
        QueueRemoteViewportRefresh(focusRemoteKeyboard: true);
    }

    internal void SetSyntheticFrameForTesting(
        BitmapSource bitmap,
        int logicalWidth = 0,
        int logicalHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        // A logical size of zero or less falls back to the bitmap's pixel size. For example, a
        // 1920x1080 bitmap with no sizes given records 1920x1080.
        _displayedRemoteFrameWidth = logicalWidth > 0 ? logicalWidth : bitmap.PixelWidth;
        _displayedRemoteFrameHeight = logicalHeight > 0 ? logicalHeight : bitmap.PixelHeight;
        RemoteScreenImage.Source = bitmap;
        RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
        UpdateRemoteScreenViewport();
    }

    internal bool TryNormalizePointerForTesting(Point pointOnImage, out double x, out double y)
        => TryGetNormalizedPointer(pointOnImage, out x, out y);

    public async Task StartManagedSessionAsync(
        ManagedDevice device,
        bool requestControl,
        Func<CancellationToken, Task<ManagedSessionConnectionGrant>> grantProvider,
        string supporterName,
        string deviceFingerprint)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(grantProvider);
        // Replaces any direct-mode options, so a later retry uses the managed grant path.
        _managedDevice = device;
        _managedRequestControl = requestControl;
        _managedGrantProvider = grantProvider;
        _supporterName = supporterName;
        _deviceFingerprint = deviceFingerprint;
        _directConnectionOptions = null;
        await ConnectManagedCoreAsync();
    }

    public async Task StartDirectSessionAsync(OperatorConnectionOptions connectionOptions, string? peerDisplayName)
    {
        ArgumentNullException.ThrowIfNull(connectionOptions);
        // Clears managed state before connecting, so the managed connect guard cannot fire for
        // this window.
        _managedDevice = null;
        _managedGrantProvider = null;
        _directConnectionOptions = connectionOptions;
        UpdatePeerDisplayName(peerDisplayName);
        await ConnectDirectCoreAsync(connectionOptions);
    }

    /// <summary>
    /// Shutdown reuses the normal graceful close, using a different history status.
    /// </summary>
    public Task CloseFromApplicationShutdownAsync(string reason)
        => RequestGracefulCloseAsync(reason, "종료");

    private bool HasActiveEngineToTearDown()
    {
        // An in-flight connect or auto-reconnect counts as active even before the engine reports a
        // state.
        if (_connecting || _operatorAutoReconnecting)
            return true;

        var state = _operator.State;
        return state is RemoteSessionState.Starting
            or RemoteSessionState.Connected
            or RemoteSessionState.Reconnecting
            or RemoteSessionState.Ending;
    }

    /// <summary>
    /// Clearing the pending-move flag together with stopping its timer keeps a later restart from
    /// flushing a stale move. Cancelling the connect and reconnect sources makes their awaits throw
    /// OperationCanceledException.
    /// </summary>
    private void StopLocalSessionTimersAndCancelPending()
    {
        _healthTimer.Stop();
        _toastTimer.Stop();
        _remoteSharpnessTimer.Stop();
        _trailingMouseMoveTimer.Stop();
        _operatorClipboardSyncTimer.Stop();
        _hasPendingTrailingMouseMove = false;
        TryUnsubscribeInputMethodStateChanged();
        CancelQuietly(_connectCancellation);
        CancelQuietly(_operatorAutoReconnectCancellation);
    }

    public Task RequestGracefulCloseAsync(string reason, string historyStatus = "완료", bool calledFromWindowClosing = false)
    {
        // Once the window is closed, further requests complete immediately. While a teardown is
        // running, callers share its task.
        if (_closed)
            return Task.CompletedTask;

        if (_closeLifecycleTask is not null)
            return _closeLifecycleTask;

        // Captured before the pending connect is cancelled, so an attempt still in flight counts
        // as an engine that needs teardown.
        var hadEngine = HasActiveEngineToTearDown();
        _closing = true;
        _suppressDisconnectPromptOnClose = true;
        // The first close reason is kept. Later calls cannot overwrite a reason set earlier.
        _operatorLocalEndCompletionMessage ??= reason;
        StopLocalSessionTimersAndCancelPending();
        // 종료 직후에도 사이드바가 '원격지원 중'에 머물지 않도록 즉시 알린다 (사후 정리와 병행).
        RecordOperatorHistory(historyStatus);
        NotifyActivityChanged();

        // Fast path when no engine is active and the call did not come from Closing: teardown runs
        // synchronously, disposal is fire-and-forget, and no lifecycle task is stored.
        if (!hadEngine && !calledFromWindowClosing)
        {
            StopRemoteInputSender();
            ExitRemoteFullScreen(restoreWindowState: false);
            DrainPendingFramesForShutdown();
            ResetRemoteTileSurface();
            _ = _operator.DisposeAsync();
            _allowClose = true;
            Close();
            return Task.CompletedTask;
        }

        // When called from Closing, hiding and leaving full screen are deferred to the core
        // method, after a dispatcher yield.
        if (!calledFromWindowClosing)
        {
            ExitRemoteFullScreen(restoreWindowState: false);
            if (IsVisible)
            {
                // Hide can throw InvalidOperationException in some window lifecycle states. The
                // close continues regardless.
                try
                {
                    Hide();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        _closeLifecycleTask = CompleteGracefulCloseCoreAsync(reason, calledFromWindowClosing);
        return _closeLifecycleTask;
    }

    private async Task CompleteGracefulCloseCoreAsync(string reason, bool calledFromWindowClosing)
    {
        if (calledFromWindowClosing)
        {
            // WPF can run Closing before inactive top-level visuals finish mounting.
            // Give the window one dispatcher checkpoint before any hide/full-screen visual work.
            await Dispatcher.Yield(DispatcherPriority.Send);
            // The window may have closed during the yield. In that case nothing remains to tear
            // down.
            if (_closed)
                return;

            ExitRemoteFullScreen(restoreWindowState: false);
            if (IsVisible)
            {
                try
                {
                    Hide();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        try
        {
            // Releasing held keys and buttons is limited to 120 ms. A TimeoutException from
            // WaitAsync is swallowed, and the release task itself is not cancelled.
            await ReleaseForwardedRemoteInputsAsync().WaitAsync(TimeSpan.FromMilliseconds(120));
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
        }

        StopRemoteInputSender();

        try
        {
            // EndAsync is skipped when the engine is already Ended or Idle. _operatorEnding is
            // reset in finally, including after the 1.5 s timeout.
            if (_operator.State is not (RemoteSessionState.Ended or RemoteSessionState.Idle))
            {
                _operatorEnding = true;
                await _operator.EndAsync(reason).WaitAsync(TimeSpan.FromSeconds(1.5));
            }
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
        }
        finally
        {
            _operatorEnding = false;
        }

        // Queued frames and the tile surface are cleared only after the end request, just before
        // the engine is disposed.
        DrainPendingFramesForShutdown();
        ResetRemoteTileSurface();

        try
        {
            await _operator.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(1));
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
        }

        // _allowClose is set before Close runs. The close is queued on the dispatcher and skipped
        // once dispatcher shutdown has started.
        _allowClose = true;
        if (!_closed && !Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                if (!_closed)
                {
                    try
                    {
                        Close();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            });

            try
            {
                // Waits up to one second for the closed signal. A timeout is swallowed, so the
                // lifecycle task still completes.
                await _windowClosedCompletion.Task.WaitAsync(TimeSpan.FromSeconds(1));
            }
            catch (TimeoutException)
            {
            }
        }
    }

    private async Task ConnectManagedCoreAsync()
    {
        // Guards against re-entry: a second call while connecting, closing, or without managed
        // state does nothing.
        if (_closing || _closed || _connecting || _managedDevice is null || _managedGrantProvider is null)
            return;

        _connecting = true;
        NotifyActivityChanged();
        ShowConnectingState(
            $"{_peerDisplayName} 연결 중…",
            "관리 서버 보안 토큰을 발급받고 설비 화면을 연결하고 있습니다.");
        // Disposed when the method exits. The finally block below detaches it from
        // _connectCancellation only if no newer attempt has replaced it.
        using var connectCancellation = new CancellationTokenSource();

        try
        {
            _connectCancellation = connectCancellation;
            var grant = await _managedGrantProvider(connectCancellation.Token);
            // The window may have started closing while the grant was awaited. Continuing would
            // then open a session that nobody will present.
            if (_closing || connectCancellation.IsCancellationRequested)
                return;

            PlaceholderDetailText.Text = $"{_peerDisplayName} 실시간 화면 스트림을 연결하는 중…";
            var options = MainWindow.CreateOperatorConnectionOptions(
                SessionTransportKind.InternetRelay,
                grant.RelayUri.Host,
                grant.RelayUri.IsDefaultPort
                    ? (string.Equals(grant.RelayUri.Scheme, "wss", StringComparison.OrdinalIgnoreCase) ? 443 : 80)
                    : grant.RelayUri.Port,
                grant.RelayUri,
                grant.RouteId,
                grant.AccessCode,
                new OperatorIdentity(_supporterName, _deviceFingerprint),
                SessionPermissions.ViewScreen | (_managedRequestControl && grant.ControlGranted ? SessionPermissions.ControlInput : SessionPermissions.None));
            var result = await _operator.ConnectAsync(options, connectCancellation.Token);

            if (!result.Approved)
            {
                // A rejected managed connection offers a retry, because the grant provider can
                // issue a new grant.
                ShowConnectionFailedState("연결이 승인되지 않았습니다", result.Reason ?? "대상 설비에서 연결 요청을 거절했습니다.", canRetry: true);
                return;
            }

            // Approval alone is not enough: if the engine already left Connected, the session is
            // reported as closed immediately.
            if (_operator.State != RemoteSessionState.Connected)
            {
                ShowConnectionFailedState("연결이 즉시 종료되었습니다", "연결 직후 세션이 닫혔습니다. 다시 연결을 눌러 재시도해 주세요.", canRetry: true);
                return;
            }

            ActivateConnectedSession(result);
        }
        catch (OperationCanceledException) when (connectCancellation.IsCancellationRequested)
        {
            // This handler runs only when this attempt's own source was cancelled; other
            // cancellations reach the general catch. When the cancellation came from a close
            // already underway, nothing more is done.
            if (!_closing && !_suppressDisconnectPromptOnClose)
                _ = RequestGracefulCloseAsync("연결 요청을 취소했습니다.", "취소");
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            // Errors that arrive during closing are dropped instead of showing a failure screen on
            // a closing window.
            if (!_closing)
                ShowConnectionFailedState("설비에 연결하지 못했습니다", MainWindow.FormatManagedConnectError(ex), canRetry: true);
        }
        finally
        {
            _connecting = false;
            if (ReferenceEquals(_connectCancellation, connectCancellation))
                _connectCancellation = null;
            NotifyActivityChanged();
        }
    }

    private async Task ConnectDirectCoreAsync(OperatorConnectionOptions options)
    {
        // The direct path has the same re-entry guard but needs no grant provider.
        if (_closing || _closed || _connecting)
            return;

        _connecting = true;
        NotifyActivityChanged();
        ShowConnectingState(
            $"{_peerDisplayName} 승인 대기 중…",
            "암호화 연결을 확인하고 상대방의 연결 승인을 기다리는 중입니다.");
        using var connectCancellation = new CancellationTokenSource();

        try
        {
            _connectCancellation = connectCancellation;
            var result = await _operator.ConnectAsync(options, connectCancellation.Token);

            if (!result.Approved)
            {
                // Direct failures never offer a retry. The message on the next failure path asks
                // for a new one-time code.
                ShowConnectionFailedState("연결 요청이 거절되었습니다", result.Reason ?? "상대방이 원격 지원 연결을 거절했습니다.", canRetry: false);
                return;
            }

            if (_operator.State != RemoteSessionState.Connected)
            {
                ShowConnectionFailedState("연결이 종료되었습니다", "승인 직후 세션이 종료됐습니다. 새 일회용 코드로 다시 시도하세요.", canRetry: false);
                return;
            }

            ActivateConnectedSession(result);
        }
        catch (OperationCanceledException) when (connectCancellation.IsCancellationRequested)
        {
            if (!_closing && !_suppressDisconnectPromptOnClose)
                _ = RequestGracefulCloseAsync("연결 요청을 취소했습니다.", "취소");
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            if (!_closing)
            {
                // The arms are tested from top to bottom and the first matching type wins. For
                // example, a SocketException produces the address, port and firewall hint, while
                // an unlisted exception includes its own message.
                var message = ex switch
                {
                    RelayConnectionException relayException => $"중계서버가 연결을 거부했습니다: {relayException.Message}",
                    System.Net.WebSockets.WebSocketException => "인터넷 중계서버에 연결할 수 없습니다.",
                    System.Net.Http.HttpRequestException => "중계서버 HTTPS 연결을 확인할 수 없습니다.",
                    System.Security.Authentication.AuthenticationException => "인증서와 일회용 코드가 일치하지 않습니다.",
                    System.Net.Sockets.SocketException => "상대 PC에 연결할 수 없습니다. 주소, 포트, 방화벽을 확인하세요.",
                    _ => $"연결하지 못했습니다: {ex.Message}"
                };

                ShowConnectionFailedState("연결하지 못했습니다", message, canRetry: false);
            }
        }
        finally
        {
            _connecting = false;
            if (ReferenceEquals(_connectCancellation, connectCancellation))
                _connectCancellation = null;
            NotifyActivityChanged();
        }
    }
}
