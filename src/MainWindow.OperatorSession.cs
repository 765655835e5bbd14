/*
 * Runs the operator side of a remote session in the main window. It retries a dropped
 * managed-device relay connection, shows and clears the ending overlay, and resets all operator
 * state back to the setup view. It keeps an in-memory support history, drives a single global
 * banner and end button, and throttles remote mouse moves. The shared flags
 * _operatorAutoReconnecting, _operatorEnding and _operatorConnecting, together with the host state
 * fields, decide both which text UpdateGlobalSessionBanner shows and which action
 * GlobalEndSession_Click takes. Both methods check them in a fixed priority order, and the first
 * match wins.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RemoteSupport.App.Services;
using RemoteSupport.App.Views;

namespace RemoteSupport.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns true only when an attempt is approved and the operator reaches Connected. It returns
    /// false when the client or credential is missing, the window is closing, the user cancels, an
    /// error is non-retryable, or all AutoReconnectPolicy.MaxAttempts attempts pass without
    /// success. Every attempt, including the first, waits GetRetryDelay(attempt) before asking for
    /// a new grant.
    /// </summary>
    private async Task<bool> TryAutoReconnectManagedSessionAsync(
        Models.ManagedDevice device,
        bool requestControl)
    {
        // The fields are read once into locals, so the loop keeps using the same client and
        // credential even if the fields change while it awaits.
        var client = _managementClient;
        var credential = _managementConfiguration?.OperatorCredential;
        if (client is null || credential is null)
        {
            return false;
        }

        // The token source is published in _operatorAutoReconnectCancellation so
        // GlobalEndSession_Click can cancel it. The using statement disposes it when the method
        // returns, so the finally block must unpublish it first.
        using var reconnectCancellation = new CancellationTokenSource();
        // This flag is set before the UI changes, so UpdateGlobalSessionBanner shows the
        // reconnect-cancel text instead of the connected or ending text.
        _operatorAutoReconnecting = true;
        _operatorAutoReconnectCancellation = reconnectCancellation;
        // Input sending stops, and keyboard and tile state are reset, so nothing from the dropped
        // session is sent or drawn while retrying.
        StopRemoteInputSender();
        ResetRemoteKeyboardState();
        ResetRemoteTileSurface();
        RemoteScaleModeCombo.IsEnabled = false;
        RemoteMonitorCombo.IsEnabled = false;
        RemoteFullScreenButton.IsEnabled = false;
        RemotePasteClipboardButton.IsEnabled = false;
        RemoteSendFileButton.IsEnabled = false;
        RemoteSpecialKeysButton.IsEnabled = false;
        // The end button stays enabled but is relabelled as a reconnect cancel for the duration of
        // the loop.
        OperatorEndSessionButton.IsEnabled = true;
        OperatorEndSessionButton.Content = "■  재연결 취소";
        OperatorEndingSubtext.Text = "일시적인 네트워크 끊김을 자동 복구하는 중입니다. 언제든 취소를 누를 수 있습니다.";
        OperatorEndingOverlay.Visibility = Visibility.Visible;
        SetOperatorPermissionDisplay();

        try
        {
            var supporter = ResolveOperatorDisplayName();
            for (var attempt = 1; attempt <= AutoReconnectPolicy.MaxAttempts; attempt++)
            {
                // Cancellation is checked before each attempt. The delay below also observes the
                // token, so a cancel during the wait ends the loop through the outer catch.
                if (_closing || reconnectCancellation.IsCancellationRequested)
                {
                    return false;
                }

                OperatorEndingText.Text =
                    $"네트워크 순단 감지 · 자동 재연결 중 ({attempt}/{AutoReconnectPolicy.MaxAttempts})…";
                UpdateGlobalSessionBanner();
                // This await sits outside the inner try. A cancelled delay therefore reaches the
                // outer OperationCanceledException handler and returns false.
                await Task.Delay(
                    AutoReconnectPolicy.GetRetryDelay(attempt),
                    reconnectCancellation.Token);

                try
                {
                    // A fresh grant is requested on every attempt, because the relay URI, route id
                    // and access code for the new connection all come from it.
                    var grant = await client.RequestDeviceSessionAsync(
                        credential,
                        device.Id,
                        supporter,
                        requestControl,
                        device.AgentVersion,
                        reconnectCancellation.Token);
                    // A URI with its scheme's default port is mapped explicitly: a wss scheme
                    // gives 443 and any other scheme gives 80. A URI with a non-default port, for
                    // example 8443, uses that port directly.
                    var reconnectPort = grant.RelayUri.IsDefaultPort
                        ? string.Equals(
                            grant.RelayUri.Scheme,
                            Uri.UriSchemeWss,
                            StringComparison.OrdinalIgnoreCase)
                            ? 443
                            : 80
                        : grant.RelayUri.Port;
                    // Viewing is always requested. Control is added only when the caller asked for
                    // it and the grant allowed it. For example, requestControl true with
                    // ControlGranted false yields ViewScreen alone.
                    var permissions = SessionPermissions.ViewScreen
                        | (requestControl && grant.ControlGranted
                            ? SessionPermissions.ControlInput
                            : SessionPermissions.None);
                    var result = await _operator.ConnectAsync(
                        CreateOperatorConnectionOptions(
                            SessionTransportKind.InternetRelay,
                            grant.RelayUri.Host,
                            reconnectPort,
                            grant.RelayUri,
                            grant.RouteId,
                            grant.AccessCode,
                            new OperatorIdentity(supporter, CreateDeviceFingerprint()),
                            permissions),
                        reconnectCancellation.Token);

                    // If the session is not approved or is not Connected, no exception occurs and
                    // the loop simply moves on to the next attempt.
                    if (result.Approved
                        && _operator.State == RemoteSessionState.Connected)
                    {
                        // The granted permissions come from the connect result, which may be
                        // narrower than what was requested.
                        _operatorSessionPermissions = result.GrantedPermissions;
                        Interlocked.Exchange(ref _lastRemoteFrameReceivedUtcTicks, 0);
                        // The flag is cleared before the visuals are restored and the banner is
                        // updated, so the banner shows the connected state rather than
                        // reconnecting.
                        _operatorAutoReconnecting = false;
                        RestoreOperatorConnectedVisuals();
                        StartRemoteInputSender(
                            result.SessionId,
                            result.GrantedPermissions);
                        SetOperatorPermissionDisplay();
                        UpdateRemoteMonitorSelector();
                        UpdateOperatorTransferModeDisplay();
                        UpdateOperatorConnectionProgress(RemoteSessionState.Connected);
                        UpdateGlobalSessionBanner();
                        QueueRemoteViewportRefresh(focusRemoteKeyboard: true);
                        ShowToast(
                            "✓ " + device.Name + " 원격 연결이 자동으로 복구되었습니다.");
                        return true;
                    }
                }
                catch (OperationCanceledException)
                    when (reconnectCancellation.IsCancellationRequested)
                {
                    return false;
                }
                catch (Exception error) when (!IsFatalException(error))
                {
                    AgentDiagnosticsLog.WriteException(
                        "OperatorAutoReconnectAttempt",
                        error,
                        $"Attempt={attempt}/{AutoReconnectPolicy.MaxAttempts}, Device={device.Id}");
                    if (AutoReconnectPolicy.IsNonRetryableReconnectError(error))
                    {
                        return false;
                    }
                }
            }

            // All attempts are used up without an approved, connected session.
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            // This runs on every exit, including success. The field is unpublished only if it
            // still refers to this call's token source, so a newer reconnect's source is never
            // cleared by an older call.
            _operatorAutoReconnecting = false;
            if (ReferenceEquals(_operatorAutoReconnectCancellation, reconnectCancellation))
            {
                _operatorAutoReconnectCancellation = null;
            }

            // Only the subtext is reset here. Overlay visibility is handled by
            // RestoreOperatorConnectedVisuals on success and is otherwise left for the caller's
            // ending or reset path.
            OperatorEndingSubtext.Text = "화면과 입력 권한을 정리하고 있습니다.";
        }
    }

    /// <summary>
    /// This method only changes visuals and stops input. It disables every remote toolbar control,
    /// blanks the screen image, shows the overlay with the given message and refreshes the banner,
    /// but it does not end the session or change session state.
    /// </summary>
    private void ShowOperatorEndingVisuals(string message)
    {
        StopRemoteInputSender();
        ClearLocalInputFeedback();
        ResetRemoteKeyboardState();
        RemoteScreenImage.Source = null;
        RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
        OperatorControlStatusText.Text = "●  종료 중";
        OperatorEndSessionButton.IsEnabled = false;
        OperatorEndSessionButton.Content = "종료 중…";
        RemoteScaleModeCombo.IsEnabled = false;
        RemoteMonitorCombo.IsEnabled = false;
        RemoteFullScreenButton.IsEnabled = false;
        RemotePasteClipboardButton.IsEnabled = false;
        RemoteSendFileButton.IsEnabled = false;
        RemoteSpecialKeysButton.IsEnabled = false;
        RemoteScreenImage.Cursor = Cursors.Wait;
        OperatorEndingText.Text = message;
        OperatorEndingSubtext.Text = "화면과 입력 권한을 정리하고 있습니다.";
        OperatorEndingOverlay.Visibility = Visibility.Visible;
        UpdateGlobalSessionBanner();
    }

    /// <summary>
    /// Hides the ending overlay and re-enables scaling, full screen and the end button. The monitor
    /// selector is enabled only when the operator reports multi-monitor support. Paste, file-send
    /// and special-key buttons are not enabled by this method.
    /// </summary>
    private void RestoreOperatorConnectedVisuals()
    {
        OperatorEndingSubtext.Text = "화면과 입력 권한을 정리하고 있습니다.";
        OperatorEndingOverlay.Visibility = Visibility.Collapsed;
        OperatorEndSessionButton.IsEnabled = true;
        OperatorEndSessionButton.Content = "■  연결 종료";
        RemoteScaleModeCombo.IsEnabled = true;
        RemoteMonitorCombo.IsEnabled = _operator.MultiMonitorV1Enabled;
        RemoteFullScreenButton.IsEnabled = true;
        SetOperatorPermissionDisplay();
    }

    /// <summary>
    /// Records at most once per session. It does nothing if the operator history was already
    /// recorded or no session start time exists.
    /// </summary>
    private void RecordOperatorHistory(string status = "완료")
    {
        if (_operatorHistoryRecorded || _operatorSessionStartedAt is null)
        {
            return;
        }

        RecordHistory(CreateOperatorHistoryRow(status), isHost: false);
    }

    /// <summary>
    /// Returns null under the same guard that RecordOperatorHistory checks, and RecordHistory
    /// ignores a null row. Duration is measured from the stored start to now; a session started 7
    /// minutes 30 seconds ago passes that span to FormatShortDuration. The permission column
    /// depends only on whether ControlInput was granted.
    /// </summary>
    private HistoryRow? CreateOperatorHistoryRow(string status = "완료")
    {
        if (_operatorHistoryRecorded || _operatorSessionStartedAt is null)
        {
            return null;
        }

        var duration = DateTimeOffset.Now - _operatorSessionStartedAt.Value;
        return new HistoryRow(
            _operatorSessionStartedAt.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
            "지원하기",
            _operatorPeerAddress,
            _operatorSessionPermissions.HasFlag(SessionPermissions.ControlInput)
                ? "보기 · 제어"
                : "보기",
            FormatShortDuration(duration),
            status);
    }

    /// <summary>
    /// Returns the operator side to its idle setup view. It stops input and timers, releases queued
    /// frames, clears session fields and restores all setup controls to their defaults. Clearing
    /// _operatorSessionStartedAt makes later history calls no-ops until a new session sets it.
    /// </summary>
    private void ResetOperatorVisuals()
    {
        StopRemoteInputSender();
        ClearLocalInputFeedback();
        ExitRemoteFullScreen(restoreWindowState: true);
        _remoteSharpnessTimer.Stop();
        _remoteMotionScalingActive = false;
        Interlocked.Exchange(ref _presentedFramesInWindow, 0);
        _lastFpsWindowUtcTicks = 0;
        _displayedRemoteFps = 0;
        RenderOptions.SetBitmapScalingMode(
            RemoteScreenImage,
            BitmapScalingMode.HighQuality);
        _operatorEnding = false;
        _operatorLocalEndCompletionMessage = null;
        ResetRemoteKeyboardState();
        // Queued frames are copied and cleared while the lock is held, then released after the
        // lock is dropped. This keeps ClearFramePayload and MarkAccepted from running inside
        // _remoteFrameGate.
        List<ScreenFrameReceivedEventArgs>? pendingFramesToRelease = null;
        lock (_remoteFrameGate)
        {
            if (_pendingRemoteFrames.Count > 0)
            {
                pendingFramesToRelease = _pendingRemoteFrames.ToList();
                _pendingRemoteFrames.Clear();
            }
        }

        if (pendingFramesToRelease is not null)
        {
            foreach (var args in pendingFramesToRelease)
            {
                // Each pending frame's payload is cleared and the frame is marked accepted, so no
                // queued frame is left unacknowledged.
                ClearFramePayload(args.Frame);
                args.MarkAccepted();
            }
        }

        ResetRemoteTileSurface();
        _operatorSessionStartedAt = null;
        _operatorConnecting = false;
        _operatorSessionPermissions = SessionPermissions.None;
        _operatorPeerAddress = string.Empty;
        _operatorConnectingPeerAddress = string.Empty;
        _currentRemoteCursorShape = "Arrow";
        Interlocked.Exchange(ref _lastRemoteFrameReceivedUtcTicks, 0);
        OperatorConnectedView.Visibility = Visibility.Collapsed;
        OperatorSetupView.Visibility = Visibility.Visible;
        SetOperatorWorkspaceMode(false);
        RemoteScreenImage.Source = null;
        _displayedRemoteFrameWidth = 0;
        _displayedRemoteFrameHeight = 0;
        RemoteScreenPlaceholder.Visibility = Visibility.Visible;
        _remoteViewScaleMode = ToRemoteViewScaleMode(_userStartupSettings.PreferredRemoteView);
        // Maps the saved view preference to a combo index: Actual is 1, Zoom150 is 2, Zoom200 is
        // 3, and anything else is 0.
        RemoteScaleModeCombo.SelectedIndex = _userStartupSettings.PreferredRemoteView switch
        {
            RemoteViewPreference.Actual => 1,
            RemoteViewPreference.Zoom150 => 2,
            RemoteViewPreference.Zoom200 => 3,
            _ => 0
        };
        UpdateRemoteScreenViewport();
        // The suppress flag is raised around Clear so the invitation text-changed handling can
        // tell this programmatic clear apart from user typing.
        _suppressInvitationTextChanged = true;
        OperatorInvitationBox.Clear();
        _suppressInvitationTextChanged = false;
        OperatorInvitationSummaryBorder.Visibility = Visibility.Collapsed;
        OperatorInvitationSummaryText.Text = "✓ 초대정보 입력 완료";
        OperatorAdvancedInputExpander.IsExpanded = false;
        OperatorAddressBox.Clear();
        OperatorCodeBox.Clear();
        OperatorControlCheck.IsChecked = true;
        SetOperatorSetupInputsEnabled(true);
        UpdateOperatorConnectionModePresentation();
        OperatorValidationText.Visibility = Visibility.Collapsed;
        ConnectOperatorButton.IsEnabled = true;
        ConnectOperatorButton.Content = "연결 승인 요청";
        OperatorEndingOverlay.Visibility = Visibility.Collapsed;
        OperatorEndingSubtext.Text = "화면과 입력 권한을 정리하고 있습니다.";
        OperatorEndSessionButton.IsEnabled = true;
        OperatorEndSessionButton.Content = "■  연결 종료";
        RemoteScaleModeCombo.IsEnabled = true;
        // The same suppression applies to the monitor selector, so clearing its items is not
        // handled as a user monitor selection.
        _suppressRemoteMonitorSelectionChanged = true;
        RemoteMonitorCombo.Items.Clear();
        RemoteMonitorCombo.Visibility = Visibility.Collapsed;
        _suppressRemoteMonitorSelectionChanged = false;
        RemoteFullScreenButton.IsEnabled = true;
        RemotePasteClipboardButton.IsEnabled = false;
        RemoteSendFileButton.IsEnabled = false;
        RemoteSendFileButton.Content = "📁 파일 전송";
        _fileTransferInProgress = false;
        RemoteSpecialKeysButton.IsEnabled = false;
        UpdateOperatorTransferModeDisplay();
        UpdateOperatorConnectionProgress(RemoteSessionState.Stopped);
        UpdateOperatorConnectionHealth();
        UpdateRemoteInputStatus();
        UpdateGlobalSessionBanner();
    }

    /// <summary>
    /// Workspace mode hides the navigation panel and collapses its column to zero width. Leaving
    /// the mode restores the column to 218.
    /// </summary>
    private void SetOperatorWorkspaceMode(bool active)
    {
        NavigationPanel.Visibility = active
            ? Visibility.Collapsed
            : Visibility.Visible;
        NavigationColumn.Width = active
            ? new GridLength(0)
            : new GridLength(218);
    }

    /// <summary>
    /// Keeps one entry per role for each recorded flag, and ignores a null row. New rows go to
    /// index 0, so _history runs newest first.
    /// </summary>
    private void RecordHistory(HistoryRow row, bool isHost)
    {
        if (row is null || (isHost ? _hostHistoryRecorded : _operatorHistoryRecorded))
        {
            return;
        }

        _history.Insert(0, row);
        if (isHost)
        {
            _hostHistoryRecorded = true;
        }
        else
        {
            _operatorHistoryRecorded = true;
        }

        UpdateHistoryEmptyState();
    }

    private void UpdateHistoryEmptyState()
    {
        var hasRows = _history.Count > 0;
        HistoryEmptyText.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
        if (!hasRows)
        {
            RecentHistorySummaryText.Text =
                "이 앱을 실행한 뒤 완료된 지원 기록이 없습니다. 기록은 현재 실행 중에만 메모리에 보관됩니다.";
            return;
        }

        // Index 0 is the most recent row, because RecordHistory always inserts at the front.
        var latest = _history[0];
        RecentHistorySummaryText.Text =
            $"최근 기록: {latest.StartedAt} · {latest.Role} · {latest.Peer} · {latest.Duration} · {latest.Status} (현재 실행 중에만 보관)";
    }

    /// <summary>
    /// Disables the button while it handles the click, then performs only the first matching
    /// action: end a connected host session, cancel an operator auto-reconnect, end a connected
    /// operator session, cancel a host start, stop host waiting, cancel an operator connect, or
    /// close open remote windows.
    /// </summary>
    private async void GlobalEndSession_Click(object sender, RoutedEventArgs e)
    {
        GlobalEndSessionButton.IsEnabled = false;
        try
        {
            if (_hostState == HostUiState.Connected)
            {
                await EndHostSessionAsync();
                return;
            }

            if (_operatorAutoReconnecting)
            {
                CancelQuietly(_operatorAutoReconnectCancellation);
                return;
            }

            if (_operator.State == RemoteSessionState.Connected)
            {
                await EndOperatorSessionAsync();
                return;
            }

            if (_hostState == HostUiState.Starting)
            {
                StopAutomaticHostModeForCurrentRun();
                CancelQuietly(_hostStartCancellation);
                return;
            }

            if (_hostState is HostUiState.Waiting or HostUiState.ApprovalPending)
            {
                await StopWaitingAsync("연결 대기를 중지했습니다.", true);
                return;
            }

            if (_operatorConnecting)
            {
                CancelQuietly(_operatorConnectCancellation);
                return;
            }

            if (_remoteSessionWindows.Any(window => !window.IsClosed))
            {
                await CloseAllRemoteSessionWindowsAsync("운영자가 전체 원격 창을 닫았습니다.");
            }
        }
        finally
        {
            // Re-enabled only when no host or operator end is still pending, so a click cannot
            // start a second end while one is in progress.
            GlobalEndSessionButton.IsEnabled = !IsSessionEndUiPending();
        }
    }

    /// <summary>
    /// Picks one banner state in priority order: host ending, operator reconnecting, operator
    /// ending, host connected, operator connected, host preparing, operator connecting, then
    /// separate remote windows. The ending states disable the button; the others enable it with
    /// matching text.
    /// </summary>
    private void UpdateGlobalSessionBanner()
    {
        if ((_hostEnding || _hostLocalEndCompletionMessage is not null)
            && _hostState != HostUiState.Ready)
        {
            GlobalSessionText.Text = _hostState == HostUiState.Connected
                ? "원격 지원을 안전하게 종료하는 중…"
                : "연결 대기를 안전하게 중지하는 중…";
            GlobalEndSessionButton.Content = "종료 중…";
            GlobalEndSessionButton.IsEnabled = false;
            GlobalSessionBanner.Visibility = Visibility.Visible;
            return;
        }

        if (_operatorAutoReconnecting
            && OperatorConnectedView.Visibility == Visibility.Visible)
        {
            GlobalSessionText.Text =
                "네트워크 순단 감지 · " + _operatorPeerAddress + " 설비에 자동 재연결하는 중…";
            GlobalEndSessionButton.Content = "■ 재연결 취소";
            GlobalEndSessionButton.IsEnabled = true;
            GlobalSessionBanner.Visibility = Visibility.Visible;
            return;
        }

        if ((_operatorEnding || _operatorLocalEndCompletionMessage is not null)
            && OperatorConnectedView.Visibility == Visibility.Visible)
        {
            GlobalSessionText.Text = "원격 연결을 안전하게 종료하는 중…";
            GlobalEndSessionButton.Content = "종료 중…";
            GlobalEndSessionButton.IsEnabled = false;
            GlobalSessionBanner.Visibility = Visibility.Visible;
            return;
        }

        if (_hostState == HostUiState.Connected)
        {
            GlobalSessionText.Text = _hostControlAllowed
                ? "지원받는 중 · " + _hostPeerName + " · 화면 보기 및 입력 제어 허용"
                : "지원받는 중 · " + _hostPeerName + " · 화면 보기만 허용";
            GlobalEndSessionButton.Content = "■ 즉시 종료";
            GlobalEndSessionButton.IsEnabled = true;
            GlobalSessionBanner.Visibility = Visibility.Visible;
            return;
        }

        if (_operator.State == RemoteSessionState.Connected
            && OperatorConnectedView.Visibility == Visibility.Visible)
        {
            var permission = _operator.GrantedPermissions.HasFlag(
                SessionPermissions.ControlInput)
                    ? "화면 보기 및 입력 제어"
                    : "화면 보기만";
            GlobalSessionText.Text = "원격 지원 중 · " + _operatorPeerAddress + " · " + permission;
            GlobalEndSessionButton.Content = "■ 즉시 종료";
            GlobalEndSessionButton.IsEnabled = true;
            GlobalSessionBanner.Visibility = Visibility.Visible;
            return;
        }

        if (_hostState is HostUiState.Starting
            or HostUiState.Waiting
            or HostUiState.ApprovalPending)
        {
            GlobalSessionText.Text = _hostState switch
            {
                HostUiState.Starting => "지원받기 준비 중 · 아직 화면은 전송되지 않습니다.",
                HostUiState.ApprovalPending =>
                    "승인 대기 중 · " + _hostPeerName + " · 아직 화면은 전송되지 않습니다.",
                _ => "연결 요청 대기 중 · " + HostLanText.Text
            };
            GlobalEndSessionButton.Content = "■ 대기 중지";
            GlobalEndSessionButton.IsEnabled = true;
            GlobalSessionBanner.Visibility = Visibility.Visible;
            return;
        }

        if (_operatorConnecting)
        {
            GlobalSessionText.Text =
                "주소 확인 및 연결 요청 중 · " + _operatorConnectingPeerAddress
                + " · 아직 화면을 받지 않습니다.";
            GlobalEndSessionButton.Content = "■ 요청 취소";
            GlobalEndSessionButton.IsEnabled = true;
            GlobalSessionBanner.Visibility = Visibility.Visible;
            return;
        }

        // Windows that are closing are excluded here, whereas the click handler checks only
        // IsClosed. With five open windows, two peer names are shown, followed by a suffix giving
        // the remaining count of 3.
        var remoteWindows = _remoteSessionWindows
            .Where(window => !window.IsClosingOrClosed)
            .ToArray();
        if (remoteWindows.Length > 0)
        {
            var peers = string.Join(
                ", ",
                remoteWindows.Take(2).Select(w => w.PeerDisplayName));
            if (remoteWindows.Length > 2)
            {
                peers += $" 외 {remoteWindows.Length - 2}대";
            }

            GlobalSessionText.Text =
                $"별도 창에서 원격 제어 {remoteWindows.Length}개 실행 중 ({peers}) · 다른 설비도 추가 연결 가능";
            GlobalEndSessionButton.Content = "■ 전체 창 닫기";
            GlobalEndSessionButton.IsEnabled = true;
            GlobalSessionBanner.Visibility = Visibility.Visible;
            return;
        }

        // With nothing active, the banner is hidden and the button is left enabled for the next
        // state.
        GlobalEndSessionButton.IsEnabled = true;
        GlobalSessionBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// True while either side's end is still running or its local completion message has not been
    /// cleared yet.
    /// </summary>
    private bool IsSessionEndUiPending()
    {
        return _hostEnding
            || _operatorEnding
            || _hostLocalEndCompletionMessage is not null
            || _operatorLocalEndCompletionMessage is not null;
    }

    private void SetOperatorSetupInputsEnabled(bool enabled)
    {
        OperatorInvitationBox.IsEnabled = enabled;
        OperatorAdvancedInputExpander.IsEnabled = enabled;
        OperatorConnectionModeCombo.IsEnabled = enabled;
        OperatorAddressBox.IsEnabled = enabled;
        OperatorCodeBox.IsEnabled = enabled;
        PasteInvitationButton.IsEnabled = enabled;
        OperatorNameBox.IsEnabled = enabled;
        OperatorControlCheck.IsEnabled = enabled;
    }

    private void SetHostCopyButtonsEnabled(bool enabled)
    {
        CopyLocatorButton.IsEnabled = enabled;
        CopyCodeButton.IsEnabled = enabled;
        CopyInvitationButton.IsEnabled = enabled;
    }


    /// <summary>
    /// Forwards pointer moves to the remote side under throttling. Small hover moves are dropped.
    /// Moves inside the send interval are deferred to a trailing timer, so the final position is
    /// still sent once the interval passes.
    /// </summary>
    private void RemoteScreen_MouseMove(object sender, MouseEventArgs e)
    {
        if (!CanSendRemoteInput() || !TryGetNormalizedPointer(
                e.GetPosition(RemoteScreenImage),
                out var x,
                out var y))
        {
            return;
        }

        // Any forwarded button still held counts as a drag, which turns off the jitter filter and
        // selects the drag intervals.
        var dragging = _forwardedRemoteMouseButtons.Count > 0;
        // A negative last-sent X means no hover position has been sent yet, so the jitter filter
        // is skipped and the move goes ahead.
        if (!dragging
            && _lastSentHoverPointerX >= 0
            && Math.Abs(x - _lastSentHoverPointerX) < HoverMouseMoveJitterThreshold
            && Math.Abs(y - _lastSentHoverPointerY) < HoverMouseMoveJitterThreshold)
        {
            return;
        }

        // The latest position is stored before the throttle check, so a deferred trailing send
        // uses the newest point rather than an older one.
        _lastRemotePointerX = x;
        _lastRemotePointerY = y;
        var now = Stopwatch.GetTimestamp();
        var relayTransport = _operator.TransportKind == SessionTransportKind.InternetRelay;
        // In tile mode, a drag over the relay without active UDP media uses the relay drag
        // interval, and any other drag uses the tile drag interval. Hover uses the relay or tile
        // hover interval depending only on the transport. Non-tile modes always use the legacy
        // interval.
        var interval = _operator.ScreenTransferMode == ScreenTransferMode.TileDeltaBgr24V1
            ? dragging
                ? (relayTransport && !_operator.IsUdpMediaTransportActive
                    ? RelayTileModeDragMouseMoveInterval
                    : TileModeDragMouseMoveInterval)
                : relayTransport
                    ? RelayTileModeHoverMouseMoveInterval
                    : TileModeHoverMouseMoveInterval
            : LegacyMouseMoveInterval;
        // When a move arrives within the interval, it is marked pending. The timer is started only
        // if it is idle, so repeated moves do not push the trailing send further back.
        if (_lastMouseMoveSentTimestamp != 0
            && Stopwatch.GetElapsedTime(_lastMouseMoveSentTimestamp, now) < interval)
        {
            _hasPendingTrailingMouseMove = true;
            if (!_trailingMouseMoveTimer.IsEnabled)
            {
                _trailingMouseMoveTimer.Interval = interval;
                _trailingMouseMoveTimer.Start();
            }

            return;
        }

        // Sending immediately makes any pending trailing move obsolete, so the pending flag is
        // cleared and the timer stopped before the send.
        _hasPendingTrailingMouseMove = false;
        _trailingMouseMoveTimer.Stop();
        _lastMouseMoveSentTimestamp = now;
        _lastSentHoverPointerX = x;
        _lastSentHoverPointerY = y;
        e.Handled = true;
        TryEnqueueRemoteInput(RemoteInputEvent.MouseMove(x, y));
    }

    /// <summary>
    /// Stops the timer first so each pending move is sent at most once. It then sends the last
    /// stored pointer position, and records the send time and position so the next live move is
    /// throttled against this send.
    /// </summary>
    private void FlushTrailingRemoteMouseMove()
    {
        _trailingMouseMoveTimer.Stop();
        if (!_hasPendingTrailingMouseMove)
        {
            return;
        }

        _hasPendingTrailingMouseMove = false;
        // The pending flag is already cleared at this point, so a move dropped here because of
        // closing or lost input permission is not retried.
        if (_closing || !CanSendRemoteInput())
        {
            return;
        }

        _lastMouseMoveSentTimestamp = Stopwatch.GetTimestamp();
        _lastSentHoverPointerX = _lastRemotePointerX;
        _lastSentHoverPointerY = _lastRemotePointerY;
        TryEnqueueRemoteInput(RemoteInputEvent.MouseMove(
            _lastRemotePointerX,
            _lastRemotePointerY));
    }

    private void CancelPendingTrailingRemoteMouseMove()
    {
        _hasPendingTrailingMouseMove = false;
        _trailingMouseMoveTimer.Stop();
    }


    /// <summary>
    /// Forwards a button press. It runs only with input allowed, a pointer inside the image and a
    /// mapped button, and only once any active text composition can be completed.
    /// </summary>
    private async void RemoteScreen_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!CanSendRemoteInput()
            || !TryGetNormalizedPointer(
                e.GetPosition(RemoteScreenImage),
                out var x,
                out var y)
            || !TryMapMouseButton(e.ChangedButton, out var button))
        {
            return;
        }

        if (!TryCompleteActiveTextComposition())
        {
            return;
        }

        // Buffered keyboard input is committed and any trailing move is cancelled before the
        // press, so neither is sent after the click.
        CommitRemoteKeyboardBufferForPhysicalInput();
        CancelPendingTrailingRemoteMouseMove();
        var localPoint = e.GetPosition(RemoteInputFeedbackCanvas);
        ShowLocalClickPulse(localPoint, button);

        _lastRemotePointerX = x;
        _lastRemotePointerY = y;
        _lastSentHoverPointerX = x;
        _lastSentHoverPointerY = y;
        // Zeroing the timestamp lets the first move after the press go out without throttling.
        _lastMouseMoveSentTimestamp = 0;
        // Adding the button makes later moves count as a drag until the button is removed.
        _forwardedRemoteMouseButtons.Add(button);
        FocusRemoteKeyboard();
        // Capturing the mouse keeps move events coming from the image even when the pointer leaves
        // it mid-drag.
        Mouse.Capture(RemoteScreenImage);
        e.Handled = true;
        await SendRemoteInputAsync(RemoteInputEvent.MouseButtonEvent(x, y, button, true));
    }
}
