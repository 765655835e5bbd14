/*
 * Runs the main window's lifecycle after construction: one-time startup wiring, hiding to and
 * restoring from the tray, remote-view full screen and zoom, reaction to Windows lock and logoff,
 * and a staged shutdown. EnsureRuntimeInitialized is guarded by a flag, so tray launch, restore
 * and normal startup can all call it. It completes _windowLoadedCompletion, which the provisioning
 * and logon-intent handlers await before reading settings. Window_Closing either cancels the close
 * and hides to the tray, or sets _closing, stops timers and services, and ends and disposes both
 * engines under a four-second cap. It then sets _allowClose and calls Close again, so the second
 * pass only disposes the tray icon.
 */
using RemoteSupport.App.Services;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace RemoteSupport.App;

public partial class MainWindow
{
    /// <summary>
    /// The flag is set before any work, so a re-entrant call made during initialization returns at
    /// once; nothing here clears it, so later calls from RestoreFromTray or StartSilentlyInTray do
    /// nothing.
    /// </summary>
    internal void EnsureRuntimeInitialized()
    {
        if (_runtimeInitialized) return;
        _runtimeInitialized = true;
        EnsureTrayIcon();
        QuickSupportLocalLoopbackServer.RegisterUriSchemeBestEffort();
        _pendingWebRequestId = _launchOptions.QuickSupportRequestId;
        _pendingWebSecret = _launchOptions.QuickSupportWebSecret;
        // A blank or whitespace-only requester name from the launch options falls back to the
        // machine name.
        QuickSupportRequesterNameBox.Text = !string.IsNullOrWhiteSpace(_launchOptions.QuickSupportRequesterName) ? _launchOptions.QuickSupportRequesterName : Environment.MachineName;
        QuickSupportRequestsList.ItemsSource = _quickSupportRequests;
        // The server is given HandleWebQuickSupportRequestAsync as its request callback and is
        // then started on a best-effort basis.
        _quickSupportLoopbackServer = new QuickSupportLocalLoopbackServer(HandleWebQuickSupportRequestAsync);
        _quickSupportLoopbackServer.StartBestEffort();
        HostPcNameText.Text = Environment.MachineName;
        HistoryGrid.ItemsSource = _history;
        UpdateHistoryEmptyState();
        ResetHostVisuals();
        ResetOperatorVisuals();
        LoadStartupSettings();
        LoadManagementConfiguration();
        UpdateTrayTooltip();
        ShowPage("Receive");
        _sessionTimer.Start();
        _managementInventoryTimer.Start();
        _autoUpdateTimer.Start();
        _quickSupportQueueTimer.Start();
        // Completing this task releases ReloadConfigurationFromExternalProvisioningAsync and
        // HandleWindowsLogonIntentAsync; TrySetResult keeps any second completion harmless.
        _windowLoadedCompletion.TrySetResult();
        // This check runs after LoadManagementConfiguration, so it sees the loaded configuration;
        // the refresh is queued without user feedback.
        if (_managementConfiguration?.OperatorCredential is not null)
            QueueManagementRefresh(showFeedback: false);

        // Both tasks are discarded rather than awaited, so initialization returns without waiting
        // for a host start or the update check.
        _ = ApplyInitialStartupBehaviorAsync();
        _ = RunStartupAutoUpdateCheckAsync();
    }

    /// <summary>
    /// Logon launches with start-with-Windows enabled take the first branch and always return;
    /// other launches must pass every guard below before host waiting starts on the internet relay.
    /// </summary>
    private async Task ApplyInitialStartupBehaviorAsync()
    {
        if (_launchOptions.StartedAtWindowsLogon && _userStartupSettings.StartWithWindows)
        {
            if (_userStartupSettings.StartMinimized && IsVisible)
                WindowState = WindowState.Minimized;
            if (_userStartupSettings.StartHostAfterLogin)
            {
                _automaticHostModeActive = true;
                // A failed automatic start schedules a restart instead of leaving the host
                // stopped.
                if (!await StartHostWaitingAsync(isAutomatic: true)) ScheduleAutomaticHostRestart();
            }
            return;
        }

        // A hidden window, such as one started silently in the tray, goes on only when a quick
        // support URI was passed.
        if (!IsVisible && !_launchOptions.HasQuickSupportUri) return;
        // When an operator credential is configured, the automatic host start is skipped unless a
        // quick support URI was passed.
        if (!_launchOptions.HasQuickSupportUri && _managementConfiguration?.OperatorCredential is not null) return;
        if (_launchOptions.StartInBackground || _launchOptions.HasEnrollmentRequest) return;
        // Starts only from the Ready host state and while no operator role is active, so an
        // existing session is not replaced.
        if (_hostState != HostUiState.Ready || IsOperatorRoleActive()) return;
        SelectConnectionMode(HostConnectionModeCombo, SessionTransportKind.InternetRelay);
        await StartHostWaitingAsync(isAutomatic: false);
    }

    internal void StartSilentlyInTray()
    {
        // The taskbar entry is hidden before initialization, and the window is never shown here,
        // so the app starts with only the tray icon.
        ShowInTaskbar = false;
        EnsureRuntimeInitialized();
    }

    internal void RestoreFromTray()
    {
        if (_closing) return;
        EnsureRuntimeInitialized();
        ShowInTaskbar = true;
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost on and then off brings the window to the front without leaving it pinned
        // above other windows.
        Topmost = true;
        Topmost = false;
        Focus();
        if (ManagedDevices.Visibility == Visibility.Visible && _managementConfiguration?.OperatorCredential is not null)
            QueueManagementRefresh(showFeedback: false);
        // Restoring onto the Receive page without an operator credential starts a manual relay
        // host wait, as the non-logon path of ApplyInitialStartupBehaviorAsync does; the task is
        // discarded.
        if (PageReceive.Visibility == Visibility.Visible && _managementConfiguration?.OperatorCredential is null
            && _hostState == HostUiState.Ready && !IsOperatorRoleActive())
        {
            SelectConnectionMode(HostConnectionModeCombo, SessionTransportKind.InternetRelay);
            _ = StartHostWaitingAsync(isAutomatic: false);
        }
    }

    private void HideToTray()
    {
        // The icon is ensured first so that the hidden window can still be restored; full screen
        // is left with the window state restored, so a later restore shows the normal layout.
        EnsureTrayIcon();
        ExitRemoteFullScreen(restoreWindowState: true);
        _toastTimer.Stop();
        ToastBorder.Visibility = Visibility.Collapsed;
        ShowInTaskbar = false;
        Hide();
        UpdateTrayTooltip();
    }

    private void ExitApplicationFromTray()
    {
        if (_closing) return;
        // _exitRequested makes Window_Closing skip both branches that hide the window to the tray.
        _exitRequested = true;
        Close();
    }

    private bool ShouldKeepRunningInTray()
        => _managementConfiguration?.DeviceEnrollment is not null || _userStartupSettings.StartWithWindows;

    private void EnsureTrayIcon()
    {
        // No icon is created once closing has started; a non-fatal failure leaves _trayIcon null,
        // which Window_Closing checks before it cancels a close to hide.
        if (_trayIcon is not null || _closing) return;
        try
        {
            _trayIcon = new SystemTrayIcon($"원격 지원 {GetDisplayVersion()} ({Environment.MachineName})");
            _trayIcon.OpenRequested += TrayIcon_OpenRequested;
            _trayIcon.ExitRequested += TrayIcon_ExitRequested;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            _trayIcon = null;
        }
    }

    internal static string GetDisplayVersion()
    {
        var version = typeof(MainWindow).Assembly.GetName().Version;
        return version is null ? "v0.0.0" : $"v{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    /// <summary>
    /// Copies the arguments into a new options object and sets fixed feature flags: every flag is
    /// enabled except EnableJpegTileMotionHalfScaleV1.
    /// </summary>
    internal static OperatorConnectionOptions CreateOperatorConnectionOptions(
        SessionTransportKind transportKind,
        string host,
        int port,
        System.Uri? relayUri,
        string? relayRouteId,
        string accessCode,
        OperatorIdentity? operatorIdentity,
        SessionPermissions requestedPermissions)
        => new()
        {
            TransportKind = transportKind,
            Host = host,
            Port = port,
            RelayUri = relayUri,
            RelayRouteId = relayRouteId,
            AccessCode = accessCode,
            Operator = operatorIdentity,
            RequestedPermissions = requestedPermissions,
            EnableIncrementalTileDeltaV2 = true,
            EnableJpegTileDeltaV3 = true,
            EnableJpegTileMotionHalfScaleV1 = false,
            EnableDesktopCopyRectV1 = true,
            EnableDedicatedInputChannelV1 = true,
            EnableH264HybridStreamV1 = true,
            EnableUdpMediaTransportV1 = true,
            EnableWebRtcTransportV1 = true
        };

    private void ApplyVersionPresentation()
    {
        var version = GetDisplayVersion();
        // Falls back to the base directory when the process path is unavailable.
        var executablePath = Environment.ProcessPath ?? AppContext.BaseDirectory;
        Title = $"FenveBex 원격 지원 · {version}";
        SidebarVersionBadgeText.Text = version;
        SidebarFooterVersionText.Text = $"●  프로그램 버전 {version}";
        SidebarFooterHostText.Text = $"내 PC: {Environment.MachineName}";
        SidebarAppInfoCard.ToolTip = $"실행 버전: {version}\n내 PC: {Environment.MachineName}\n실행 파일: {executablePath}";
        SettingsVersionText.Text = version;
        SettingsHostNameText.Text = Environment.MachineName;
        SettingsExecutablePathText.Text = executablePath;
    }

    private void DisposeTrayIcon()
    {
        // Exchange takes the icon and clears the field in one step, so two callers cannot both
        // unsubscribe and dispose the same icon.
        var icon = Interlocked.Exchange(ref _trayIcon, null);
        if (icon is null) return;
        icon.OpenRequested -= TrayIcon_OpenRequested;
        icon.ExitRequested -= TrayIcon_ExitRequested;
        icon.Dispose();
    }

    /// <summary>
    /// The restore is queued on the window's dispatcher instead of running inside the tray icon's
    /// event handler.
    /// </summary>
    private void TrayIcon_OpenRequested(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(RestoreFromTray));

    private void TrayIcon_ExitRequested(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(ExitApplicationFromTray));

    private void UpdateTrayTooltip()
    {
        if (_trayIcon is null) return;
        // A connected host takes precedence over enrollment; otherwise the generic running status
        // is shown.
        var status = _hostState == HostUiState.Connected ? "원격 지원 연결됨" : _managementConfiguration?.DeviceEnrollment is not null ? "상시 원격대기 중" : "실행 중";
        _trayIcon.UpdateTooltip($"원격 지원 {GetDisplayVersion()} · {status} ({Environment.MachineName})");
    }

    internal async Task ReloadConfigurationFromExternalProvisioningAsync()
    {
        // Waits until EnsureRuntimeInitialized has run, then checks _closing again because the
        // window may have started closing while waiting.
        await _windowLoadedCompletion.Task;
        if (_closing) return;
        LoadStartupSettings();
        var result = _managementSettingsStore.Load();
        if (result.Configuration is not null)
            await ApplyManagementConfigurationAsync(result.Configuration, IsVisible);
        UpdateTrayTooltip();
    }

    internal async Task HandleWindowsLogonIntentAsync()
    {
        await _windowLoadedCompletion.Task;
        if (_closing) return;
        LoadStartupSettings();
        // Returns without changes unless both startup settings are on and automatic hosting was
        // not suppressed for this run.
        if (!_userStartupSettings.StartWithWindows || !_userStartupSettings.StartHostAfterLogin || _automaticHostSuppressedForCurrentRun) return;
        // Automatic mode is turned on before the session and role checks, so a locked session
        // leaves it active and the unlock handler can schedule the restart later.
        _automaticHostModeActive = true;
        if (!_windowsSessionAvailable) return;
        if (IsHostRoleActive()) return;
        if (IsOperatorRoleActive())
        {
            // An active operator role postpones the host start to the scheduled restart instead of
            // starting both roles.
            ScheduleAutomaticHostRestart();
            return;
        }
        if (!await StartHostWaitingAsync(isAutomatic: true)) ScheduleAutomaticHostRestart();
    }

    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Second pass, reached after shutdown finishes: it disposes the tray icon and lets the
        // close go ahead.
        if (_allowClose)
        {
            DisposeTrayIcon();
            return;
        }
        if (!_exitRequested && !_closing && ShouldKeepRunningInTray())
        {
            EnsureTrayIcon();
            // The close is turned into hide-to-tray only when an icon exists; if creation failed,
            // the code falls through to the checks below.
            if (_trayIcon is not null)
            {
                e.Cancel = true;
                // An operator connection still in progress is cancelled; an operator session that
                // is already connected is ended in the background.
                if (_operatorConnecting) CancelQuietly(_operatorConnectCancellation);
                else if (_operator.State == RemoteSessionState.Connected) _ = EndOperatorSessionAsync();
                HideToTray();
                return;
            }
        }
        // Open remote session windows also keep the app running hidden in the tray, even when
        // ShouldKeepRunningInTray is false.
        if (!_exitRequested && !_closing && _remoteSessionWindows.Any(window => !window.IsClosingOrClosed))
        {
            e.Cancel = true;
            EnsureTrayIcon();
            HideToTray();
            return;
        }
        // This close is always cancelled; the real close is issued in the finally block once
        // _allowClose is set.
        e.Cancel = true;
        // A second close request made while shutdown is running is ignored.
        if (_closing) return;
        _closing = true;
        // Continuing after the yield lets this handler return with the close already cancelled
        // before the teardown runs.
        await Dispatcher.Yield(DispatcherPriority.Send);
        App.UnregisterCrashRestartBestEffort();
        DisposeTrayIcon();
        _sessionTimer.Stop();
        _managementInventoryTimer.Stop();
        _autoUpdateTimer.Stop();
        _quickSupportQueueTimer.Stop();
        _quickSupportLoopbackServer?.Dispose();
        _quickSupportLoopbackServer = null;
        _quickSupportClient.Dispose();
        _remoteSharpnessTimer.Stop();
        _trailingMouseMoveTimer.Stop();
        _operatorClipboardSyncTimer.Stop();
        _hasPendingTrailingMouseMove = false;
        CancelQuietly(_autoUpdateCancellation);
        StopRemoteInputSender();
        ExitRemoteFullScreen(restoreWindowState: false);
        TryUnsubscribeInputMethodStateChanged();
        Microsoft.Win32.SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;

        // A visible window is disabled and shows a shutdown banner while the engines stop.
        if (IsVisible)
        {
            IsEnabled = false;
            GlobalSessionText.Text = "프로그램을 안전하게 종료하는 중…";
            GlobalEndSessionButton.Content = "종료 중…";
            GlobalEndSessionButton.IsEnabled = false;
            GlobalSessionBanner.Visibility = Visibility.Visible;
        }

        StopAutomaticHostModeForCurrentRun();
        CancelQuietly(_hostStartCancellation);
        CancelQuietly(_operatorConnectCancellation);
        CancelQuietly(_operatorAutoReconnectCancellation);
        CancelQuietly(_managementOperationCancellation);

        // Engine and management shutdown run at the same time, and the fade-out runs alongside
        // them.
        var shutdown = Task.WhenAll(
            ShutdownEnginesAsync(),
            ShutdownManagementAsync());
        var fadeTask = IsVisible ? FadeOutAsync(this) : Task.CompletedTask;

        try
        {
            // The wait is capped at four seconds; a timeout, or the AggregateException from
            // ShutdownEnginesAsync, is swallowed so the close always continues.
            await shutdown.WaitAsync(TimeSpan.FromSeconds(4));
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
        }
        finally
        {
            // The fade gets at most 500 ms more.
            try { await fadeTask.WaitAsync(TimeSpan.FromMilliseconds(500)); }
            catch (Exception ex) when (!IsFatalException(ex)) { }
            // With _allowClose set, Close re-enters Window_Closing through its first branch; the
            // application is then shut down explicitly.
            _allowClose = true;
            Close();
            System.Windows.Application.Current?.Shutdown();
        }
    }

    /// <summary>
    /// Losing activation releases input that is being forwarded to the remote side.
    /// </summary>
    private async void Window_Deactivated(object? sender, EventArgs e)
        => await ReleaseForwardedRemoteInputsAsync();

    private void Window_PreviewKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        // F11 is handled only while the connected view is shown and the session is not ending.
        if (ResolveKey(e) != System.Windows.Input.Key.F11
            || OperatorConnectedView.Visibility != Visibility.Visible
            || _operatorEnding
            || _operatorLocalEndCompletionMessage is not null) return;
        e.Handled = true;
        // Records that the press was handled so the matching key-up is also swallowed; auto-repeat
        // presses do not toggle again.
        _localFullScreenShortcutPressed = true;
        if (!e.IsRepeat) ToggleRemoteFullScreen();
    }

    private void Window_PreviewKeyUp(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        // Key-up is swallowed only when its key-down was handled by the handler above.
        if (ResolveKey(e) != System.Windows.Input.Key.F11 || !_localFullScreenShortcutPressed) return;
        e.Handled = true;
        _localFullScreenShortcutPressed = false;
    }

    private void RemoteFullScreen_Click(object sender, RoutedEventArgs e)
        => ToggleRemoteFullScreen();

    private void ToggleRemoteFullScreen()
    {
        // Forwarded remote input is released before the layout changes, whichever direction the
        // toggle goes.
        _ = ReleaseForwardedRemoteInputsAsync();
        if (_remoteFullScreenActive)
        {
            ExitRemoteFullScreen();
            return;
        }
        if (_closing || _operatorEnding || _operatorLocalEndCompletionMessage is not null || OperatorConnectedView.Visibility != Visibility.Visible) return;
        // The window state, style and resize mode are saved here; if the view is not in its inline
        // host, the method returns before anything visible changes.
        _windowStateBeforeRemoteFullScreen = WindowState;
        _windowStyleBeforeRemoteFullScreen = WindowStyle;
        _resizeModeBeforeRemoteFullScreen = ResizeMode;
        if (!OperatorConnectedInlineHost.Children.Contains(OperatorConnectedView)) return;

        OperatorConnectedInlineHost.Children.Remove(OperatorConnectedView);
        RemoteFullScreenHost.Children.Add(OperatorConnectedView);
        _remoteFullScreenActive = true;
        RemoteFullScreenButton.Content = "⛶  전체 화면 종료";
        RemoteFullScreenOverlay.Visibility = Visibility.Visible;

        // The state passes through Normal so that the final Maximized is applied with the
        // borderless, non-resizable style already in place.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        QueueRemoteViewportRefresh(focusRemoteKeyboard: true);
    }

    private void ExitRemoteFullScreen(bool restoreWindowState = true)
    {
        if (!_remoteFullScreenActive) return;
        RemoteFullScreenHost.Children.Remove(OperatorConnectedView);
        OperatorConnectedInlineHost.Children.Add(OperatorConnectedView);
        _remoteFullScreenActive = false;
        RemoteFullScreenButton.Content = "⛶  전체 화면";

        if (restoreWindowState)
        {
            WindowState = WindowState.Normal;
            WindowStyle = _windowStyleBeforeRemoteFullScreen;
            ResizeMode = _resizeModeBeforeRemoteFullScreen;
            // A saved Minimized state is restored as Normal, so leaving full screen never hides
            // the window.
            WindowState = _windowStateBeforeRemoteFullScreen == WindowState.Minimized
                ? WindowState.Normal
                : _windowStateBeforeRemoteFullScreen;
        }
        RemoteFullScreenOverlay.Visibility = Visibility.Collapsed;
        // The keyboard is refocused only when the window state is restored. Shutdown passes
        // false.
        QueueRemoteViewportRefresh(restoreWindowState);
    }

    private void RemoteScaleModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Any tag not listed, or no selection at all, falls back to Fit.
        _remoteViewScaleMode = ((RemoteScaleModeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string) switch
        {
            "Actual" => RemoteViewScaleMode.Actual,
            "Zoom150" => RemoteViewScaleMode.Zoom150,
            "Zoom200" => RemoteViewScaleMode.Zoom200,
            _ => RemoteViewScaleMode.Fit
        };
        // Before the window has loaded, only the mode is stored.
        if (!IsLoaded) return;
        UpdateRemoteScreenViewport();
        // The scroll position is reset to the top-left corner whenever the zoom mode changes.
        RemoteScreenScrollViewer.ScrollToHome();
        RemoteScreenScrollViewer.ScrollToLeftEnd();
        QueueRemoteViewportRefresh(false);
        PersistUsabilityPreferences();
    }

    private void RemoteScreenScrollViewer_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        => UpdateRemoteScreenViewport();

    private void QueueRemoteViewportRefresh(bool focusRemoteKeyboard)
    {
        // Skipped once shutdown has begun; the callback checks _closing again because it runs
        // later, at Loaded priority.
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (_closing) return;
            UpdateRemoteScreenViewport();
            if (focusRemoteKeyboard) FocusRemoteKeyboard();
        }));
    }

    private void UpdateRemoteScreenViewport()
    {
        var viewportWidth = RemoteScreenScrollViewer.ViewportWidth;
        var viewportHeight = RemoteScreenScrollViewer.ViewportHeight;
        // The scroll viewer's own size is used when the viewport size is not finite or not
        // positive, and each dimension is clamped to at least 1.
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0) viewportWidth = RemoteScreenScrollViewer.ActualWidth;
        if (!double.IsFinite(viewportHeight) || viewportHeight <= 0) viewportHeight = RemoteScreenScrollViewer.ActualHeight;
        viewportWidth = Math.Max(1, viewportWidth);
        viewportHeight = Math.Max(1, viewportHeight);

        // Fit mode, or having no bitmap yet, fills the visible area with scroll bars disabled.
        if (_remoteViewScaleMode == RemoteViewScaleMode.Fit || RemoteScreenImage.Source is not System.Windows.Media.Imaging.BitmapSource source)
        {
            RemoteScreenScrollViewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
            RemoteScreenScrollViewer.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
            RemoteScreenViewport.Width = viewportWidth;
            RemoteScreenViewport.Height = viewportHeight;
            RemoteScreenImage.Stretch = System.Windows.Media.Stretch.Uniform;
            return;
        }

        // Actual mode uses the 1.0 factor; Zoom150 uses 1.5 and Zoom200 uses 2.0.
        var scaleFactor = _remoteViewScaleMode switch
        {
            RemoteViewScaleMode.Zoom150 => 1.5d,
            RemoteViewScaleMode.Zoom200 => 2.0d,
            _ => 1.0d
        };
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(RemoteScreenScrollViewer);
        // The displayed frame size is used when known; otherwise the bitmap's pixel size is used.
        var activeWidth = _displayedRemoteFrameWidth > 0 ? _displayedRemoteFrameWidth : source.PixelWidth;
        var activeHeight = _displayedRemoteFrameHeight > 0 ? _displayedRemoteFrameHeight : source.PixelHeight;
        // The result depends on the frame size, the display's DPI scale and the zoom factor;
        // scroll bars appear automatically when it is larger than the view.
        var viewportSize = RemoteViewGeometry.CalculatePixelScaledSize(activeWidth, activeHeight, dpi.DpiScaleX, dpi.DpiScaleY, scaleFactor);
        RemoteScreenScrollViewer.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
        RemoteScreenScrollViewer.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
        RemoteScreenViewport.Width = Math.Max(1, viewportSize.Width);
        RemoteScreenViewport.Height = Math.Max(1, viewportSize.Height);
        RemoteScreenImage.Stretch = System.Windows.Media.Stretch.Uniform;
    }

    private void SystemEvents_SessionSwitch(object? sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // Only lock, logoff and unlock are acted on; all other session switch reasons are ignored.
        if (e.Reason is not (Microsoft.Win32.SessionSwitchReason.SessionLock
            or Microsoft.Win32.SessionSwitchReason.SessionLogoff
            or Microsoft.Win32.SessionSwitchReason.SessionUnlock)) return;
        try
        {
            // The work is queued on the window's dispatcher; the InvalidOperationException from a
            // dispatcher that is shutting down is swallowed.
            Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                _ = HandleWindowsSessionSwitchAsync(e.Reason);
            }));
        }
        catch (InvalidOperationException)
        {
        }
    }

    private async Task HandleWindowsSessionSwitchAsync(Microsoft.Win32.SessionSwitchReason reason)
    {
        if (_closing) return;
        // Unlock only marks the session as available and, when automatic hosting is active and
        // enabled, schedules a host restart.
        if (reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock)
        {
            _windowsSessionAvailable = true;
            if (_automaticHostModeActive && _userStartupSettings.StartHostAfterLogin)
                ScheduleAutomaticHostRestart();
            return;
        }

        // Lock and logoff mark the session as unavailable, cancel any pending restart, host start
        // or operator connect, and then end live sessions.
        _windowsSessionAvailable = false;
        CancelQuietly(_automaticHostRestartCancellation);
        CancelQuietly(_hostStartCancellation);
        CancelQuietly(_operatorConnectCancellation);
        await EndSessionsForWindowsLockAsync();
    }

    private async Task EndSessionsForWindowsLockAsync()
    {
        var endTasks = new List<Task>();
        // Each engine that is not idle or ended gets a local end message and its ending flag set
        // before EndAsync is called.
        if (_host.State is not (RemoteSessionState.Idle or RemoteSessionState.Ended))
        {
            _hostLocalEndCompletionMessage = "Windows가 잠기거나 로그아웃되어 원격 연결을 종료했습니다. 잠금 해제 후 새 연결만 허용됩니다.";
            _hostEnding = true;
            endTasks.Add(_host.EndAsync("Windows 사용자 세션이 잠기거나 로그아웃됐습니다."));
        }
        if (_operator.State is not (RemoteSessionState.Idle or RemoteSessionState.Ended))
        {
            _operatorLocalEndCompletionMessage = "Windows가 잠기거나 로그아웃되어 원격 연결을 종료했습니다. 잠금 해제 후 새 연결만 허용됩니다.";
            _operatorEnding = true;
            endTasks.Add(_operator.EndAsync("Windows 사용자 세션이 잠기거나 로그아웃됐습니다."));
        }
        foreach (var window in _remoteSessionWindows.ToArray())
        {
            if (!window.IsClosed)
                endTasks.Add(window.CloseFromApplicationShutdownAsync("Windows가 잠기거나 로그아웃되어 원격 연결을 종료했습니다. 잠금 해제 후 새 연결만 허용됩니다."));
        }
        // Returns without touching the ending flags when nothing needed ending; otherwise both
        // flags are cleared in finally, even if ending failed.
        if (endTasks.Count == 0) return;
        try { await Task.WhenAll(endTasks); }
        catch (Exception ex) when (!IsFatalException(ex)) { }
        finally
        {
            _hostEnding = false;
            _operatorEnding = false;
        }
    }

    /// <summary>
    /// Runs three stages in order: close the session windows, end both engines, and dispose both
    /// engines. Each stage runs even if an earlier one failed, and all failures are collected into
    /// one AggregateException.
    /// </summary>
    private async Task ShutdownEnginesAsync()
    {
        var failures = new List<Exception>();

        var sessionWindowTasks = _remoteSessionWindows
            .Where(window => !window.IsClosed)
            .Select(window => window.CloseFromApplicationShutdownAsync("앱을 종료했습니다."))
            .ToArray();
        if (sessionWindowTasks.Length > 0)
        {
            try { await Task.WhenAll(sessionWindowTasks); }
            catch (Exception ex) when (!IsFatalException(ex)) { failures.Add(ex); }
        }

        try
        {
            await Task.WhenAll(
                _host.EndAsync("앱을 종료했습니다."),
                _operator.EndAsync("앱을 종료했습니다."));
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            failures.Add(ex);
        }

        try
        {
            await Task.WhenAll(
                _host.DisposeAsync().AsTask(),
                _operator.DisposeAsync().AsTask());
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            failures.Add(ex);
        }

        if (failures.Count > 0)
            throw new AggregateException("One or more remote support engines failed to close cleanly.", failures);
    }

    private void Navigation_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's string Tag names the page to show; other senders are ignored.
        if (sender is System.Windows.Controls.Button { Tag: string page })
            ShowPage(page);
    }
}
