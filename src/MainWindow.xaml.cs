/*
 * Main window of the remote-support app. It connects one host engine, which shares this machine,
 * and one operator engine, which views and controls a remote one, to the UI through event
 * subscriptions made once in the constructor. A set of dispatcher timers drives periodic work:
 * session duration, toast hiding, restoring sharp scaling, trailing hover moves, clipboard
 * polling, management inventory, update checks and quick-support queue polling. The many fields
 * hold session, input, frame and management state that the partial class's handlers share on the
 * UI thread. The constructor must run InitializeComponent before touching named elements, and
 * Window_Loaded then finishes runtime initialization.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RemoteSupport.App.Models;
using RemoteSupport.App.Services;
using RemoteSupport.App.Views;
using System.Windows.Controls.Primitives;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
    private const int DefaultPort = 47831;
    private const int MaxRenderedFrameDimension = 4096;
    /// <summary>
    /// Compared against pointer movement on the same scale as the pointer fields below, whose 0.5
    /// start sits at the middle of a 0 to 1 range; on a 1920-pixel axis it comes to about 0.67
    /// pixel, so sub-pixel hover jitter can be told apart from real movement.
    /// </summary>
    private const double HoverMouseMoveJitterThreshold = 0.00035d;
    private readonly HostSessionEngine _host = new();
    private readonly OperatorSessionEngine _operator = new();
    private readonly ObservableCollection<HistoryRow> _history = [];
    private readonly IRemoteClipboardService _clipboardService = WindowsRemoteClipboardService.Shared;
    private readonly AutoUpdateService _autoUpdateService = new();
    /// <summary>
    /// Each gate has a count of one, so at most one holder runs at a time: one update operation
    /// here and one management start or stop in the next.
    /// </summary>
    private readonly SemaphoreSlim _autoUpdateGate = new(1, 1);
    private readonly SemaphoreSlim _managementLifecycleGate = new(1, 1);
    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting window load from running inline on the
    /// thread that completes this source.
    /// </summary>
    private readonly TaskCompletionSource _windowLoadedCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _remoteFrameGate = new();
    private readonly HashSet<int> _forwardedRemoteKeys = [];
    private readonly HashSet<int> _forwardedPhysicalTextKeys = [];
    private readonly HashSet<Key> _localTextKeys = [];
    private readonly HashSet<RemoteMouseButton> _forwardedRemoteMouseButtons = [];
    /// <summary>
    /// Default peer name for the host side, in use until another value is assigned.
    /// </summary>
    private string _hostPeerName = "지원자";
    private string _operatorPeerAddress = string.Empty;
    private string _operatorConnectingPeerAddress = string.Empty;
    private HostUiState _hostState;
    private HostApprovalRequest? _pendingApproval;
    private DateTimeOffset? _hostSessionStartedAt;
    private DateTimeOffset? _operatorSessionStartedAt;
    private string? _hostRelayRouteId;
    private DateTimeOffset? _hostInvitationExpiresAt;
    private long _lastRemoteFrameReceivedUtcTicks;
    private SessionTransportKind _activeHostTransportKind;
    private bool _hostControlAllowed;
    private SessionPermissions _hostSessionPermissions;
    private SessionPermissions _operatorSessionPermissions;
    private readonly List<ScreenFrameReceivedEventArgs> _pendingRemoteFrames = [];
    private HashSet<int> _remoteTileDirtyIndices = [];
    private HashSet<int> _remoteTileNextDirtyIndices = [];
    private bool _hostHistoryRecorded;
    private bool _operatorHistoryRecorded;
    private bool _operatorConnecting;
    private bool _approvalBusy;
    private bool _hostEnding;
    private bool _operatorEnding;
    private bool _closing;
    private bool _allowClose;
    private CancellationTokenSource? _hostStartCancellation;
    private CancellationTokenSource? _operatorConnectCancellation;
    private CancellationTokenSource? _automaticHostRestartCancellation;
    private LowLatencyInputSender? _remoteInputSender;
    private WriteableBitmap? _remoteTileBitmap;
    private byte[]? _remoteTileKeyFramePixels;
    private long _remoteTileBaseFrameSequence;
    private long[]? _remoteTileLastSequence;
    private int _remoteTileLastSequenceTileSize;
    private int _displayedRemoteFrameWidth;
    private int _displayedRemoteFrameHeight;
    private bool _remoteFrameLoopRunning;
    private bool _isTextCompositionActive;
    private TextComposition? _activeTextComposition;
    private long _textCompositionGeneration;
    private string _mirroredRemoteKeyboardText = string.Empty;
    private bool _suppressRemoteKeyboardTextChanged;
    private bool _remoteKeyboardTextSnapshotQueued;
    private string? _pendingRemoteKeyboardTextSnapshot;
    private string? _lastImeCompositionSnapshot;
    private string? _hostLocalEndCompletionMessage;
    private string? _operatorLocalEndCompletionMessage;
    private long _lastMouseMoveSentTimestamp;
    private readonly DispatcherTimer _sessionTimer;
    private readonly DispatcherTimer _toastTimer;
    private readonly DispatcherTimer _remoteSharpnessTimer;
    private readonly DispatcherTimer _trailingMouseMoveTimer;
    private readonly DispatcherTimer _operatorClipboardSyncTimer;
    private readonly DispatcherTimer _managementInventoryTimer;
    private readonly DispatcherTimer _autoUpdateTimer;
    private bool _hasPendingTrailingMouseMove;
    /// <summary>
    /// The last pointer position starts at 0.5, 0.5, the middle of the range.
    /// </summary>
    private double _lastRemotePointerX = 0.5;
    private double _lastRemotePointerY = 0.5;
    /// <summary>
    /// -1 lies outside the 0 to 1 range, so the first hover position never matches the last sent
    /// one.
    /// </summary>
    private double _lastSentHoverPointerX = -1d;
    private double _lastSentHoverPointerY = -1d;
    private readonly AppLaunchOptions _launchOptions;
    private readonly UserSettingsStore _userSettingsStore;
    private readonly WindowsLoginStartupService _loginStartupService;
    private readonly ManagementSettingsStore _managementSettingsStore;
    /// <summary>
    /// Startup settings are treated as disabled until real values are applied.
    /// </summary>
    private UserStartupSettings _userStartupSettings = UserStartupSettings.Disabled;
    private bool _windowsSessionAvailable = true;
    private RemoteViewScaleMode _remoteViewScaleMode;
    private bool _remoteFullScreenActive;
    private bool _localFullScreenShortcutPressed;
    private WindowState _windowStateBeforeRemoteFullScreen;
    private WindowStyle _windowStyleBeforeRemoteFullScreen;
    private ResizeMode _resizeModeBeforeRemoteFullScreen;
    private bool _automaticHostModeActive;
    private bool _automaticHostSuppressedForCurrentRun;
    private bool _hostInvitationExpiredUi;
    private bool _renewInvitationAfterStop;
    private bool _applyingUserSettings;
    private bool _suppressInvitationTextChanged;
    private bool _applyingOperatorInvitation;
    private ManagementClientConfiguration? _managementConfiguration;
    private ManagementApiClient? _managementClient;
    private ManagedDevicePresenceService? _managedDevicePresence;
    /// <summary>
    /// Starts as an already completed task, so awaiting the refresh before any has been queued
    /// returns at once and never meets null.
    /// </summary>
    private Task _managementRefreshTask = Task.CompletedTask;
    private readonly SemaphoreSlim _unattendedHostGate = new(1, 1);
    /// <summary>
    /// Unlike the nullable token sources above, this one exists from construction, so the update
    /// path can always read its token.
    /// </summary>
    private CancellationTokenSource _autoUpdateCancellation = new();
    private CancellationTokenSource? _managementOperationCancellation;
    private bool _managementRefreshActive;
    private bool _managementServicesStopping;
    private bool _managementDeviceUnauthorized;
    private SystemTrayIcon? _trayIcon;
    private UnattendedHostGrantState? _activeUnattendedGrant;
    private string _currentRemoteCursorShape = "Arrow";
    private DateTimeOffset _lastRemoteClipboardToastUtc = DateTimeOffset.MinValue;
    private bool _runtimeInitialized;
    private bool _exitRequested;
    private bool _currentHostSessionIsUnattended;
    private bool _suppressHostEndUiOnce;
    private bool _operatorStartedFromManagedDevices;
    /// <summary>
    /// Defaults to requesting control for a managed-device connection until a choice is recorded.
    /// </summary>
    private bool _lastManagedRequestControl = true;
    private bool _inputMethodSubscribed;
    private bool _pendingDeferredUpdate;
    private string? _pendingDeferredUpdateVersion;
    private bool _remoteMotionScalingActive;
    private int _presentedFramesInWindow;
    private long _lastFpsWindowUtcTicks;
    private int _displayedRemoteFps;
    private uint _lastObservedOperatorClipboardSeq;
    private string? _lastSentOperatorClipboardText;
    private string? _lastAppliedRemoteClipboardText;
    private string? _lastSentOperatorClipboardImageSha256;
    private string? _lastAppliedRemoteClipboardImageSha256;
    private bool _hasSyncedOperatorClipboardInSession;
    private bool _suppressRemoteMonitorSelectionChanged;
    private bool _fileTransferInProgress;
    private ManagedDevice? _lastConnectedManagedDevice;
    private bool _operatorAutoReconnecting;
    private CancellationTokenSource? _operatorAutoReconnectCancellation;
    private readonly object _remoteH264DecodeGate = new();
    private readonly object _remoteH264PresentGate = new();
    private MediaFoundationH264Decoder? _remoteH264Decoder;
    private byte[]? _remoteH264DecodeScratchBgr24;
    private byte[]? _remoteH264PresentScratchBgr24;
    private long _lastH264OnlyResyncTimestamp;
    private int _consecutiveH264OnlyResyncFailures;
    private int _sessionWindowCascadeIndex;
    private readonly HashSet<RemoteSessionWindow> _remoteSessionWindows = [];
    /// <summary>
    /// Ordinal comparison matches keys by exact characters, case-sensitive and independent of
    /// culture.
    /// </summary>
    private readonly Dictionary<string, RemoteSessionWindow> _managedSessionWindows = new(StringComparer.Ordinal);
    private readonly QuickSupportClient _quickSupportClient = new();
    private readonly ObservableCollection<QuickSupportQueueItem> _quickSupportRequests = [];
    private readonly DispatcherTimer _quickSupportQueueTimer;
    private QuickSupportLocalLoopbackServer? _quickSupportLoopbackServer;
    private string? _hostQuickSupportPin;
    private string? _hostQuickSupportDisplayPin;
    private string? _hostAccessCodeRaw;
    private string? _pendingWebRequestId;
    private string? _pendingWebSecret;
    private QuickSupportQueueItem? _selectedQuickSupportRequest;
    private bool _quickSupportPollActive;
    private bool _quickSupportConnecting;

    /// <summary>
    /// GetCommandLineArgs puts the executable path first, so Skip(1) passes only the real arguments
    /// to the parser.
    /// </summary>
    public MainWindow() : this(AppLaunchOptions.Parse(Environment.GetCommandLineArgs().Skip(1)))
    {
    }

    public MainWindow(AppLaunchOptions launchOptions)
    {
        // Fails at once on null options, because the logon and enrollment checks below read them.
        _launchOptions = launchOptions ?? throw new ArgumentNullException(nameof(launchOptions));
        _userSettingsStore = new UserSettingsStore();
        _loginStartupService = WindowsLoginStartupService.CreateForCurrentProcess();
        _managementSettingsStore = new ManagementSettingsStore();
        // Must run before ApplyVersionPresentation and before any use of named XAML elements such
        // as RemoteKeyboardSink or ToastBorder, which are null until it has run.
        InitializeComponent();
        ApplyVersionPresentation();
        // Only the settings part of the load result is used, to decide the initial window state.
        var initialStartupSettings = _userSettingsStore.Load().Settings;
        // The window starts minimized only when all six hold: no device enrollment is configured
        // (a null configuration also counts), no background start, no enrollment request, a launch
        // at Windows logon, and both StartWithWindows and StartMinimized set. For example, a logon
        // launch with both settings on but an enrollment request present opens normally.
        if (_managementSettingsStore.Load().Configuration?.DeviceEnrollment is null &&
            !_launchOptions.StartInBackground &&
            !_launchOptions.HasEnrollmentRequest &&
            _launchOptions.StartedAtWindowsLogon &&
            initialStartupSettings.StartWithWindows &&
            initialStartupSettings.StartMinimized)
        {
            WindowState = WindowState.Minimized;
        }
        // The final true argument means these handlers still run when an inner element has already
        // marked the event handled. Four handlers together follow a composition from start through
        // updates and preview to the final text.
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
        // Ticks once a second to refresh the shown session duration.
        _sessionTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _sessionTimer.Tick += (_, _) => UpdateDuration();
        _toastTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2.8),
        };
        // The timer stops itself and hides the toast, so each start gives one 2.8-second display;
        // restarting it before it fires resets the countdown.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            ToastBorder.Visibility = Visibility.Collapsed;
        };
        _remoteSharpnessTimer = new DispatcherTimer
        {
            Interval = RemoteSharpnessSettleDelay,
        };
        // Stops itself after the settle delay and clears the motion-scaling flag, then restores
        // high-quality scaling only while the window is not closing and an image is shown.
        _remoteSharpnessTimer.Tick += (_, _) =>
        {
            _remoteSharpnessTimer.Stop();
            _remoteMotionScalingActive = false;
            if (!_closing && RemoteScreenImage.Source is not null)
            {
                RenderOptions.SetBitmapScalingMode(RemoteScreenImage, BitmapScalingMode.HighQuality);
            }
        };
        // Input priority lets the last held-back hover position go out with other input rather
        // than behind rendering work. It starts at the tile-mode hover send interval and is set
        // again before each start.
        _trailingMouseMoveTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TileModeHoverMouseMoveInterval,
        };
        _trailingMouseMoveTimer.Tick += (_, _) => FlushTrailingRemoteMouseMove();
        // Polls the local clipboard five times a second at Background priority, so input and
        // rendering run first.
        _operatorClipboardSyncTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        _operatorClipboardSyncTimer.Tick += (_, _) => PollLocalClipboardForRemoteSync();
        _managementInventoryTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(20),
        };
        // The presentation refreshes on every 20-second tick, but a server refresh is queued,
        // without feedback, only when the window and the managed-devices panel are both visible,
        // it is not closing, and an operator credential exists.
        _managementInventoryTimer.Tick += (_, _) =>
        {
            ManagedDevices.RefreshPresentation();
            if (!_closing &&
                IsVisible &&
                ManagedDevices.Visibility == Visibility.Visible &&
                _managementConfiguration?.OperatorCredential is not null)
            {
                QueueManagementRefresh(showFeedback: false);
            }
        };
        _autoUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(10),
        };
        // A 10-minute automatic check, marked non-manual, is queued unless the window is closing.
        _autoUpdateTimer.Tick += (_, _) =>
        {
            if (!_closing)
            {
                QueueAutoUpdateCheckAsync(manual: false);
            }
        };
        _quickSupportQueueTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3),
        };
        // Every 3 seconds the quick-support queue is refreshed if the window is visible and either
        // the assist page or the managed-devices panel is shown; the returned task is discarded,
        // so the tick does not wait for it.
        _quickSupportQueueTimer.Tick += (_, _) =>
        {
            if (!_closing && IsVisible && (PageAssist.Visibility == Visibility.Visible || ManagedDevices.Visibility == Visibility.Visible))
                _ = RefreshQuickSupportQueueAsync(false);
        };
        // Both engines live as long as the window, so their handlers are attached once here.
        _host.ApprovalRequested += Host_ApprovalRequested;
        _host.StateChanged += Host_StateChanged;
        _host.SessionEnded += Host_SessionEnded;
        _host.PermissionsChanged += Host_PermissionsChanged;
        _host.FileReceived += Host_FileReceived;
        _operator.FrameReceived += Operator_FrameReceived;
        _operator.ClipboardReceived += Operator_ClipboardReceived;
        _operator.ClipboardImageReceived += Operator_ClipboardImageReceived;
        _operator.MonitorsChanged += Operator_MonitorsChanged;
        _operator.StateChanged += Operator_StateChanged;
        _operator.PermissionsChanged += Operator_PermissionsChanged;
        _operator.SessionEnded += Operator_SessionEnded;
        ManagedDevices.RefreshRequested += ManagedDevices_RefreshRequested;
        ManagedDevices.RegisterDeviceRequested += ManagedDevices_RegisterDeviceRequested;
        ManagedDevices.ConfigureServerRequested += ManagedDevices_ConfigureServerRequested;
        ManagedDevices.ConnectRequested += ManagedDevices_ConnectRequested;
        ManagedDevices.EditRequested += ManagedDevices_EditRequested;
        ManagedDevices.DeleteRequested += ManagedDevices_DeleteRequested;
        ManagedDevices.QuickSupportBannerClicked += ManagedDevices_QuickSupportBannerClicked;
        // Attempted during construction and again in Window_Loaded.
        TrySubscribeInputMethodStateChanged();
        // SystemEvents.SessionSwitch is a static event, so this window stays reachable from it
        // until the handler is removed.
        Microsoft.Win32.SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
    }

    /// <summary>
    /// Runs after the window is loaded; it repeats the input-method subscription attempt before
    /// runtime initialization.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        TrySubscribeInputMethodStateChanged();
        // The _runtimeInitialized field is there to record whether this initialization has already
        // happened.
        EnsureRuntimeInitialized();
    }
}
