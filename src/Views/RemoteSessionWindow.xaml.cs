/*
 * Drives the operator's remote-control window. It moves the status dot, badges, end button and
 * screen placeholder between the connecting, connected, failed and ended states. It also handles
 * window lifecycle and keyboard events and lays out the remote frame for the chosen scale mode.
 * Operator engine callbacks are marshalled onto the UI thread with Dispatcher.BeginInvoke before
 * they touch controls. The _closing and _closed flags stop most handlers from acting on a window
 * that is being torn down. Closing either tears down locally at once or is cancelled and routed
 * through RequestGracefulCloseAsync, which finishes asynchronously.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RemoteSupport.App.Models;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Views;

public partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Resets all per-session state so that a reconnect starts from a clean slate. Clearing
    /// _operatorHistoryRecorded lets the new session record history again. Clearing _operatorEnding
    /// and the local end message keeps a later SessionEnded from being treated as a locally
    /// requested end. The placeholder stays visible with a progress bar until the first frame
    /// arrives.
    /// </summary>
    private void ActivateConnectedSession(OperatorConnectionResult result)
    {
        _operatorSessionStartedAt = DateTimeOffset.Now;
        _operatorSessionPermissions = result.GrantedPermissions;
        _operatorHistoryRecorded = false;
        _operatorEnding = false;
        _operatorLocalEndCompletionMessage = null;
        SessionStatusDot.Fill = ConnectedDotBrush;
        OperatorEndSessionButton.IsEnabled = true;
        OperatorEndSessionButton.Content = "■ 종료";
        OperatorEndingOverlay.Visibility = Visibility.Collapsed;
        OverlayActionPanel.Visibility = Visibility.Collapsed;
        PlaceholderActionPanel.Visibility = Visibility.Collapsed;
        PlaceholderProgressBar.Visibility = Visibility.Visible;
        PlaceholderTitleText.Text = "보안 연결 완료";
        PlaceholderDetailText.Text = "첫 화면 프레임을 수신하고 있습니다…";
        RemoteScreenImage.Source = null;
        RemoteScreenPlaceholder.Visibility = Visibility.Visible;
        // Frame timing and FPS counters restart from zero so the health display does not carry
        // over figures from an earlier session. The two shared counters are cleared with
        // Interlocked so that each write is atomic.
        Interlocked.Exchange(ref _lastRemoteFrameReceivedUtcTicks, 0L);
        Interlocked.Exchange(ref _presentedFramesInWindow, 0);
        _lastFpsWindowUtcTicks = 0L;
        _displayedRemoteFps = 0;
        _currentHealthSegment = "수신 대기";
        _currentHealthBrush = MutedTelemetryBrush;
        // The input sender starts with the permissions this session actually granted. The
        // permission, monitor and transfer-mode displays are refreshed afterwards so they reflect
        // the new session.
        StartRemoteInputSender(result.SessionId, result.GrantedPermissions);
        SetOperatorPermissionDisplay();
        UpdateRemoteMonitorSelector();
        UpdateOperatorTransferModeDisplay();
        ResetRemoteKeyboardState();
        UpdateRemoteScreenViewport();
        // Lays out the viewport now and again after the next render pass, once sizes have settled.
        // The true argument also moves keyboard focus to the remote surface.
        QueueRemoteViewportRefresh(true);
        // The health timer starts only after all telemetry fields above are reset, so its first
        // tick sees the "waiting" segment.
        _healthTimer.Start();
        NotifyActivityChanged();
    }

    /// <summary>
    /// The end button stays enabled and reads as cancel while a connection is pending.
    /// EndOperatorSession_Click checks _connecting to send the matching cancel message.
    /// </summary>
    private void ShowConnectingState(string title, string detail)
    {
        SessionStatusDot.Fill = PendingDotBrush;
        OperatorTransferModeBadge.Background = PendingBadgeBackgroundBrush;
        OperatorTransferModeText.Text = "연결 중";
        OperatorTransferModeText.Foreground = PendingBadgeForegroundBrush;
        SessionTelemetryText.Text = "연결 요청 중…";
        SessionTelemetryText.Foreground = MutedTelemetryBrush;
        OperatorEndSessionButton.IsEnabled = true;
        OperatorEndSessionButton.Content = "■ 취소";
        OperatorEndingOverlay.Visibility = Visibility.Collapsed;
        OverlayActionPanel.Visibility = Visibility.Collapsed;
        RemoteScreenPlaceholder.Visibility = Visibility.Visible;
        PlaceholderTitleText.Text = title;
        PlaceholderDetailText.Text = detail;
        PlaceholderProgressBar.Visibility = Visibility.Visible;
        PlaceholderActionPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Failure hides the progress bar and shows the action panel. The retry button appears only
    /// when the caller says a retry is possible. The end button becomes a close button.
    /// </summary>
    private void ShowConnectionFailedState(string title, string detail, bool canRetry)
    {
        SessionStatusDot.Fill = DangerDotBrush;
        OperatorTransferModeBadge.Background = CompatBadgeBackgroundBrush;
        OperatorTransferModeText.Text = "연결 실패";
        OperatorTransferModeText.Foreground = CompatBadgeForegroundBrush;
        SessionTelemetryText.Text = "연결 실패";
        SessionTelemetryText.Foreground = ErrorTelemetryBrush;
        OperatorEndSessionButton.IsEnabled = true;
        OperatorEndSessionButton.Content = "✕ 닫기";
        RemoteScreenPlaceholder.Visibility = Visibility.Visible;
        PlaceholderTitleText.Text = title;
        PlaceholderDetailText.Text = detail;
        PlaceholderProgressBar.Visibility = Visibility.Collapsed;
        RetryConnectButton.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
        PlaceholderActionPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds the window title from the peer name and the display version. The null check lets this
    /// run even when the header text element does not exist yet.
    /// </summary>
    private void UpdateWindowTitleAndHeader()
    {
        string displayVersion = MainWindow.GetDisplayVersion();
        Title = _peerDisplayName + " — FenveBex 원격 제어 · " + displayVersion;
        if (PeerTitleText != null)
        {
            PeerTitleText.Text = _peerDisplayName;
            PeerTitleText.ToolTip = _peerDisplayName + " (" + displayVersion + ")";
        }
    }

    /// <summary>
    /// Raising _applyingScaleSelection while SelectedIndex is set stops
    /// RemoteScaleModeCombo_SelectionChanged from firing PreferredViewChanged. A stored preference
    /// that is applied therefore does not echo back as a user change. The finally block resets the
    /// flag even if the selection handler throws.
    /// </summary>
    private void ApplyViewPreference(RemoteViewPreference preference)
    {
        _applyingScaleSelection = true;
        try
        {
            _remoteViewScaleMode = preference switch
            {
                RemoteViewPreference.Fill => RemoteViewScaleMode.Fill,
                RemoteViewPreference.Uniform => RemoteViewScaleMode.Uniform,
                RemoteViewPreference.Actual => RemoteViewScaleMode.Actual,
                RemoteViewPreference.Zoom150 => RemoteViewScaleMode.Zoom150,
                RemoteViewPreference.Zoom200 => RemoteViewScaleMode.Zoom200,
                _ => RemoteViewScaleMode.Fit,
            };
            // These indices must match the item order of the combo box: Fit 0, Fill 1, Uniform 2,
            // Actual 3, Zoom150 4, Zoom200 5. Any preference without a match falls back to Fit at
            // index 0.
            RemoteScaleModeCombo.SelectedIndex = _remoteViewScaleMode switch
            {
                RemoteViewScaleMode.Fill => 1,
                RemoteViewScaleMode.Uniform => 2,
                RemoteViewScaleMode.Actual => 3,
                RemoteViewScaleMode.Zoom150 => 4,
                RemoteViewScaleMode.Zoom200 => 5,
                _ => 0,
            };
        }
        finally
        {
            _applyingScaleSelection = false;
        }
    }

    /// <summary>
    /// Does the reverse of the preference-to-mode mapping in ApplyViewPreference. Any mode not
    /// listed is reported as Fit.
    /// </summary>
    private static RemoteViewPreference ToRemoteViewPreference(RemoteViewScaleMode mode) => mode switch
    {
        RemoteViewScaleMode.Fill => RemoteViewPreference.Fill,
        RemoteViewScaleMode.Uniform => RemoteViewPreference.Uniform,
        RemoteViewScaleMode.Actual => RemoteViewPreference.Actual,
        RemoteViewScaleMode.Zoom150 => RemoteViewPreference.Zoom150,
        RemoteViewScaleMode.Zoom200 => RemoteViewPreference.Zoom200,
        _ => RemoteViewPreference.Fit,
    };

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        TrySubscribeInputMethodStateChanged();
        UpdateRemoteScreenViewport();
    }

    /// <summary>
    /// When input forwarding is active and clipboard sync is enabled, reactivation checks the local
    /// clipboard for changes made while the window was in the background.
    /// </summary>
    private void Window_Activated(object sender, EventArgs e)
    {
        if (_closing || _closed)
        {
            return;
        }

        if (CanSendRemoteInput() && _operator.ClipboardSyncV1Enabled)
        {
            PollLocalClipboardForRemoteSync(false);
        }
    }

    /// <summary>
    /// Releases any inputs forwarded to the remote side when the window loses activation. This is
    /// async void because it is an event handler.
    /// </summary>
    private async void Window_Deactivated(object sender, EventArgs e)
    {
        await ReleaseForwardedRemoteInputsAsync();
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        if (_closing || _closed)
        {
            return;
        }
        UpdateRemoteScreenViewport();
        QueueRemoteViewportRefresh(focusRemoteKeyboard: false);
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_closing || _closed)
        {
            return;
        }
        UpdateRemoteScreenViewport();
    }

    /// <summary>
    /// There are three paths. If _allowClose is set, the close proceeds. If there is no engine to
    /// tear down, local teardown runs synchronously and the close is allowed. Otherwise the close
    /// is cancelled and a graceful close is started, unless one is already running.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        if (!_closing && !HasActiveEngineToTearDown())
        {
            // Timers and the input sender stop before history is recorded and frames are drained.
            // This keeps new input or frames from arriving during teardown. DisposeAsync is not
            // awaited because the Closing event cannot wait.
            _closing = true;
            _suppressDisconnectPromptOnClose = true;
            StopLocalSessionTimersAndCancelPending();
            StopRemoteInputSender();
            ExitRemoteFullScreen(restoreWindowState: false);
            RecordOperatorHistory("완료");
            DrainPendingFramesForShutdown();
            ResetRemoteTileSurface();
            _ = _operator.DisposeAsync();
            _allowClose = true;
            NotifyActivityChanged();
            return;
        }

        // The cancelled close is expected to be repeated later once the graceful path sets
        // _allowClose. If _closing is already set, a teardown is in progress and nothing more is
        // started.
        e.Cancel = true;
        if (_closing)
        {
            return;
        }

        _ = RequestGracefulCloseAsync("지원자가 원격 제어 창을 닫았습니다.", "완료", true);
    }

    /// <summary>
    /// TrySetResult lets anything awaiting the window's closure continue, and it tolerates being
    /// called more than once.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        _closed = true;
        _windowClosedCompletion.TrySetResult();
        NotifyActivityChanged();
    }

    /// <summary>
    /// Frames are copied out and cleared under _remoteFrameGate. Their payloads are released and
    /// each frame is marked accepted outside the lock, so no queued frame is left pending and the
    /// lock is held only briefly.
    /// </summary>
    private void DrainPendingFramesForShutdown()
    {
        List<ScreenFrameReceivedEventArgs> drained = null;
        lock (_remoteFrameGate)
        {
            if (_pendingRemoteFrames.Count > 0)
            {
                drained = _pendingRemoteFrames.ToList();
                _pendingRemoteFrames.Clear();
            }
        }

        if (drained == null)
        {
            return;
        }

        foreach (ScreenFrameReceivedEventArgs item in drained)
        {
            ClearFramePayload(item.Frame);
            item.MarkAccepted();
        }
    }

    /// <summary>
    /// F11 toggles full screen locally and is not forwarded. The pressed flag makes the matching
    /// key-up get swallowed too. Auto-repeat events are handled but do not toggle, so holding F11
    /// switches only once.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (ResolveKey(e) == System.Windows.Input.Key.F11 && !_closing && !_operatorEnding)
        {
            e.Handled = true;
            _localFullScreenShortcutPressed = true;
            if (!e.IsRepeat)
            {
                ToggleRemoteFullScreen();
            }
        }
    }

    private void Window_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only an F11 release whose press was handled here is consumed. A release that began
        // elsewhere passes through.
        if (ResolveKey(e) == System.Windows.Input.Key.F11 && _localFullScreenShortcutPressed)
        {
            e.Handled = true;
            _localFullScreenShortcutPressed = false;
        }
    }

    private void RemoteFullScreen_Click(object sender, RoutedEventArgs e)
    {
        ToggleRemoteFullScreen();
    }

    /// <summary>
    /// Forwarded inputs are released before the layout changes. Leaving full screen is allowed even
    /// while closing or ending, but entering it is not.
    /// </summary>
    private void ToggleRemoteFullScreen()
    {
        _ = ReleaseForwardedRemoteInputsAsync();
        if (_remoteFullScreenActive)
        {
            ExitRemoteFullScreen();
            return;
        }

        if (_closing || _operatorEnding)
        {
            return;
        }

        // The current state, style and resize mode are saved so ExitRemoteFullScreen can restore
        // them.
        _windowStateBeforeRemoteFullScreen = WindowState;
        _windowStyleBeforeRemoteFullScreen = WindowStyle;
        _resizeModeBeforeRemoteFullScreen = ResizeMode;
        _remoteFullScreenActive = true;
        RemoteFullScreenButton.Content = "⛶ 창모드";
        // The window drops to Normal before the chrome is removed and is then maximized again.
        // This makes the borderless window re-maximize to cover the screen instead of keeping the
        // bounds of the framed maximized window.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        UpdateRemoteScreenViewport();
        QueueRemoteViewportRefresh(focusRemoteKeyboard: true);
    }

    /// <summary>
    /// The closing path passes false so the window is not re-framed while it closes. Keyboard focus
    /// is restored only when the window state is restored.
    /// </summary>
    private void ExitRemoteFullScreen(bool restoreWindowState = true)
    {
        if (!_remoteFullScreenActive)
        {
            return;
        }
        _remoteFullScreenActive = false;
        RemoteFullScreenButton.Content = "⛶ 전체화면";
        if (restoreWindowState)
        {
            WindowState = WindowState.Normal;
            WindowStyle = _windowStyleBeforeRemoteFullScreen;
            ResizeMode = _resizeModeBeforeRemoteFullScreen;
            // A saved Minimized state is restored as Normal so that leaving full screen does not
            // hide the window.
            WindowState = _windowStateBeforeRemoteFullScreen == WindowState.Minimized
                ? WindowState.Normal
                : _windowStateBeforeRemoteFullScreen;
        }
        UpdateRemoteScreenViewport();
        QueueRemoteViewportRefresh(focusRemoteKeyboard: restoreWindowState);
    }

    private void RemoteScaleModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        string tag = (RemoteScaleModeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
        // A missing or unknown Tag maps to Fit. The mode is stored even before the window loads,
        // so an initial selection still applies once layout runs.
        _remoteViewScaleMode = tag switch
        {
            "Fill" => RemoteViewScaleMode.Fill,
            "Uniform" => RemoteViewScaleMode.Uniform,
            "Actual" => RemoteViewScaleMode.Actual,
            "Zoom150" => RemoteViewScaleMode.Zoom150,
            "Zoom200" => RemoteViewScaleMode.Zoom200,
            _ => RemoteViewScaleMode.Fit,
        };
        if (!IsLoaded)
        {
            return;
        }

        UpdateRemoteScreenViewport();
        // After a mode change, the view scrolls back to the top-left so a zoomed view does not
        // start at a stale offset.
        RemoteScreenScrollViewer.ScrollToHome();
        RemoteScreenScrollViewer.ScrollToLeftEnd();
        QueueRemoteViewportRefresh(focusRemoteKeyboard: true);
        // Only a user-driven change is reported as a new preference. Changes made from
        // ApplyViewPreference or during close are not.
        if (!_applyingScaleSelection && !_closing)
        {
            PreferredViewChanged?.Invoke(this, ToRemoteViewPreference(_remoteViewScaleMode));
        }
    }

    private void RemoteScreenScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateRemoteScreenViewport();
    }

    /// <summary>
    /// Queued at Render priority so the layout runs after WPF has measured the new sizes. The
    /// closing state is checked again inside the callback because the window can close between
    /// queuing and running.
    /// </summary>
    private void QueueRemoteViewportRefresh(bool focusRemoteKeyboard)
    {
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            if (_closing || _closed)
            {
                return;
            }
            UpdateRemoteScreenViewport();
            if (focusRemoteKeyboard)
            {
                FocusRemoteKeyboard();
            }
        }));
    }

    internal void UpdateRemoteScreenViewport()
    {
        if (RemoteScreenScrollViewer == null || RemoteScreenViewport == null || RemoteScreenImage == null)
        {
            return;
        }

        // If the scroll viewer has not been measured, its size is estimated from the window: the
        // full width, and the height minus the toolbar. Both are clamped to at least 1.
        double controlWidth = RemoteScreenScrollViewer.ActualWidth;
        double controlHeight = RemoteScreenScrollViewer.ActualHeight;
        if (!double.IsFinite(controlWidth) || controlWidth <= 0)
        {
            controlWidth = Math.Max(1.0, ActualWidth);
        }
        if (!double.IsFinite(controlHeight) || controlHeight <= 0)
        {
            controlHeight = Math.Max(1.0, ActualHeight - TopToolbarBorder.Height);
        }

        // With no frame, or in Fit, Fill or Uniform mode, the image stretches to the available
        // area without scrollbars. With no frame it uses Uniform so the empty image keeps a
        // neutral stretch.
        BitmapSource frame = RemoteScreenImage.Source as BitmapSource;
        if (frame == null || _remoteViewScaleMode == RemoteViewScaleMode.Fit || _remoteViewScaleMode == RemoteViewScaleMode.Fill || _remoteViewScaleMode == RemoteViewScaleMode.Uniform)
        {
            RemoteScreenScrollViewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
            RemoteScreenScrollViewer.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
            RemoteScreenViewport.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            RemoteScreenViewport.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            RemoteScreenViewport.Width = double.NaN;
            RemoteScreenViewport.Height = double.NaN;
            RemoteScreenImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            RemoteScreenImage.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            if (frame == null)
            {
                RemoteScreenImage.Stretch = System.Windows.Media.Stretch.Uniform;
                return;
            }

            // The last displayed frame size takes priority over the bitmap's pixel size. The
            // bitmap size is used only when no positive displayed size is recorded.
            int imageWidth = _displayedRemoteFrameWidth > 0 ? _displayedRemoteFrameWidth : frame.PixelWidth;
            int imageHeight = _displayedRemoteFrameHeight > 0 ? _displayedRemoteFrameHeight : frame.PixelHeight;
            bool maximized = _remoteFullScreenActive || WindowState == WindowState.Maximized;
            // Fill and Uniform map directly. Fit uses Fill only when the window is maximized or in
            // full screen and RemoteViewGeometry.ShouldUseMaximizedSmartFill approves these sizes.
            // Otherwise Fit uses Uniform.
            RemoteScreenImage.Stretch = _remoteViewScaleMode switch
            {
                RemoteViewScaleMode.Fill => System.Windows.Media.Stretch.Fill,
                RemoteViewScaleMode.Uniform => System.Windows.Media.Stretch.Uniform,
                _ => maximized && RemoteViewGeometry.ShouldUseMaximizedSmartFill(
                        controlWidth, controlHeight, imageWidth, imageHeight)
                    ? System.Windows.Media.Stretch.Fill
                    : System.Windows.Media.Stretch.Uniform,
            };
            return;
        }

        // Actual, Zoom150 and Zoom200 reach this point. For example, Zoom200 gives a factor of 2.0
        // and Actual gives 1.0.
        double zoom = _remoteViewScaleMode switch
        {
            RemoteViewScaleMode.Zoom150 => 1.5,
            RemoteViewScaleMode.Zoom200 => 2.0,
            _ => 1.0,
        };

        // The DPI scale is passed to the size calculation so the frame can be sized by device
        // pixels rather than by device-independent units.
        DpiScale dpi = VisualTreeHelper.GetDpi(RemoteScreenScrollViewer);

        int frameWidth = _displayedRemoteFrameWidth > 0 ? _displayedRemoteFrameWidth : frame.PixelWidth;
        int frameHeight = _displayedRemoteFrameHeight > 0 ? _displayedRemoteFrameHeight : frame.PixelHeight;
        RemoteViewportSize viewport = RemoteViewGeometry.CalculatePixelScaledSize(
            frameWidth,
            frameHeight,
            dpi.DpiScaleX,
            dpi.DpiScaleY,
            zoom);

        // In the pixel-scaled modes the viewport gets a fixed size of at least 1×1 and is
        // centered, with automatic scrollbars. The image fills that fixed box exactly.
        RemoteScreenScrollViewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
        RemoteScreenScrollViewer.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
        RemoteScreenViewport.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        RemoteScreenViewport.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        RemoteScreenViewport.Width = Math.Max(1.0, viewport.Width);
        RemoteScreenViewport.Height = Math.Max(1.0, viewport.Height);
        RemoteScreenImage.Stretch = System.Windows.Media.Stretch.Fill;
    }

    /// <summary>
    /// Retry needs the managed device and its grant provider, and it is ignored while a connect is
    /// already running. The end overlay is hidden first so the connect flow's placeholder states
    /// are visible.
    /// </summary>
    private async void RetryConnect_Click(object sender, RoutedEventArgs e)
    {
        if (_closing || _connecting || _managedDevice == null || _managedGrantProvider == null)
        {
            return;
        }
        OperatorEndingOverlay.Visibility = Visibility.Collapsed;
        OverlayActionPanel.Visibility = Visibility.Collapsed;
        await ConnectManagedCoreAsync();
    }

    private void CloseWindowButton_Click(object sender, RoutedEventArgs e)
    {
        _ = RequestGracefulCloseAsync("원격 제어 창을 닫았습니다.", "완료", false);
    }

    /// <summary>
    /// The message and outcome label passed to the graceful close depend on state. One pair is used
    /// for a pending connect, another for a pending auto-reconnect, and a third for a normal end.
    /// </summary>
    private void EndOperatorSession_Click(object sender, RoutedEventArgs e)
    {
        if (_connecting)
        {
            _ = RequestGracefulCloseAsync("연결 요청을 취소했습니다.", "취소", false);
            return;
        }

        if (_operatorAutoReconnecting)
        {
            _ = RequestGracefulCloseAsync("자동 재연결을 취소했습니다.", "종료", false);
            return;
        }

        _ = RequestGracefulCloseAsync("지원자가 연결을 종료했습니다.", "완료", false);
    }

    /// <summary>
    /// Idle and Ended states are ignored here; endings are handled by Operator_SessionEnded. The
    /// placeholder detail is updated only while connecting with the placeholder visible, so a
    /// connected session's screen is never overwritten.
    /// </summary>
    private void Operator_StateChanged(object sender, RemoteSessionStateChangedEventArgs e)
    {
        if (_closing || e.CurrentState == RemoteSessionState.Idle || e.CurrentState == RemoteSessionState.Ended)
        {
            return;
        }

        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            if (_closing || _closed)
            {
                return;
            }
            if (_connecting && RemoteScreenPlaceholder.Visibility == Visibility.Visible)
            {
                PlaceholderDetailText.Text = RemoteSupportUsability.DescribeOperatorJourney(e.CurrentState);
            }
            NotifyActivityChanged();
        }));
    }

    private void Operator_SessionEnded(object sender, RemoteSessionEndedEventArgs e)
    {
        // The finalize task is discarded because FinalizeOperatorSessionUiAsync catches its own
        // non-fatal exceptions.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => _ = FinalizeOperatorSessionUiAsync(e)));
    }

    /// <summary>
    /// Runs on the UI thread. It returns early if the window is closing or an auto-reconnect
    /// already owns recovery. It also returns if no session was started and no local end was
    /// requested. Otherwise it either closes quietly, tries an auto-reconnect, or tears the session
    /// down and shows the ended overlay.
    /// </summary>
    private async Task FinalizeOperatorSessionUiAsync(RemoteSessionEndedEventArgs e)
    {
        try
        {
            if (_closing || _closed)
            {
                return;
            }
            if (_operatorAutoReconnecting)
            {
                return;
            }
            if (e.Error != null)
            {
                AgentDiagnosticsLog.WriteException("OperatorSessionEnded", e.Error, "Peer=" + _peerDisplayName + ", Reason=" + e.Reason, null);
            }
            string completionMessage = _operatorLocalEndCompletionMessage;
            if (_operatorSessionStartedAt == null && completionMessage == null)
            {
                return;
            }
            // When the close-path teardown has set the suppress flag, the ended overlay is skipped
            // and a graceful close runs. A locally supplied message is preferred over the generic
            // one.
            if (_suppressDisconnectPromptOnClose)
            {
                _ = RequestGracefulCloseAsync(
                    completionMessage ?? "원격 연결을 종료했습니다.",
                    "완료",
                    false);
                return;
            }
            bool shouldAttemptAutoReconnect = AutoReconnectPolicy.ShouldAttemptManagedAutoReconnect(
                _closing,
                _operatorEnding,
                completionMessage != null,
                e.Error,
                _managedDevice != null,
                _managedDevice,
                _managedGrantProvider != null);
            // A successful reconnect leaves the window in its new session state, so the teardown
            // below must not run.
            if (shouldAttemptAutoReconnect && await TryAutoReconnectManagedSessionAsync())
            {
                return;
            }
            // The window can start closing during the awaited reconnect attempt, so the closing
            // state is checked again before any controls are touched.
            if (_closing || _closed)
            {
                return;
            }

            // The outcome label depends on how the session ended. An error gives the error label.
            // A local end message with no error gives the completed label. Otherwise the ended
            // label is used.
            RecordOperatorHistory(e.Error == null
                ? completionMessage != null ? "완료" : "종료"
                : "오류");
            _healthTimer.Stop();
            StopRemoteInputSender();
            ClearLocalInputFeedback();
            ResetRemoteKeyboardState();
            ResetRemoteTileSurface();
            SessionStatusDot.Fill = DangerDotBrush;
            SessionTelemetryText.Text = "연결 종료됨";
            SessionTelemetryText.Foreground = MutedTelemetryBrush;
            OperatorEndSessionButton.IsEnabled = true;
            OperatorEndSessionButton.Content = "✕ 닫기";
            // Session-dependent toolbar controls are disabled so they cannot act after the session
            // has ended. The end button stays enabled as a close button.
            RemoteScaleModeCombo.IsEnabled = false;
            RemoteMonitorCombo.IsEnabled = false;
            RemoteFullScreenButton.IsEnabled = false;
            RemotePasteClipboardButton.IsEnabled = false;
            RemoteSendFileButton.IsEnabled = false;
            RemoteSpecialKeysButton.IsEnabled = false;
            OperatorEndingText.Text = e.Error != null
                ? "원격 연결이 중단되었습니다"
                : "상대방과의 원격 연결이 종료되었습니다";
            // The error message is shown if there is one. Otherwise the peer's non-blank reason is
            // shown, or a default text about released screen sharing and input rights.
            OperatorEndingSubtext.Text = e.Error != null
                ? "네트워크 또는 보안 세션이 끊겼습니다: " + e.Error.Message
                : string.IsNullOrWhiteSpace(e.Reason)
                    ? "화면 공유 및 입력 권한이 해제되었습니다."
                    : e.Reason;
            OperatorEndingProgressBar.Visibility = Visibility.Collapsed;
            // Retry from the overlay is offered only when the device and grant provider needed by
            // ConnectManagedCoreAsync are both present.
            OverlayRetryButton.Visibility = _managedDevice != null && _managedGrantProvider != null ? Visibility.Visible : Visibility.Collapsed;
            OverlayActionPanel.Visibility = Visibility.Visible;
            OperatorEndingOverlay.Visibility = Visibility.Visible;
            NotifyActivityChanged();
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            // Non-fatal failures are swallowed so the discarded task cannot fault unobserved. The
            // activity state is still refreshed.
            NotifyActivityChanged();
        }
    }
}
