/*
 * Runs the side of a remote session that receives support. Requests raised by _host are approved
 * at once under an unattended grant or a quick-support PIN, or else shown in an approval overlay
 * for the local user. Handlers raised by _host post their UI work through the Dispatcher, and the
 * click handlers await calls back into _host. The fields _hostEnding and
 * _hostLocalEndCompletionMessage together mark an end in progress, blocking repeat ends and
 * switching the connected card to its ending look. FinalizeHostSessionUiAsync then records
 * history, fades and resets the card, and may renew the invitation or schedule a restart. If
 * cleanup times out, the UI stays in CleanupStalled until RecoverHostCleanupStalledAsync sees
 * WaitForCleanupAsync finish.
 */
using System.Security;
using Microsoft.Win32;
using RemoteSupport.App.Services;
using System.Windows;
using WpfApplication = System.Windows.Application;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace RemoteSupport.App;

public partial class MainWindow
{
    /// <summary>
    /// Tries three branches in order: unattended grant, quick-support PIN, then manual approval.
    /// _closing is read with Volatile.Read and every control update is posted through
    /// Dispatcher.BeginInvoke, so the approve or reject call goes out before the UI changes.
    /// </summary>
    private void Host_ApprovalRequested(object? sender, HostApprovalRequestedEventArgs e)
    {
        // Exchange takes the grant and clears the field in one atomic step, so one grant serves at
        // most one request; a second request finds null.
        var unattendedGrant = Interlocked.Exchange(ref _activeUnattendedGrant, null);
        // A session marked unattended with no grant left still enters this branch and is rejected
        // below, so it never falls through to PIN or manual approval.
        if (unattendedGrant is not null || _currentHostSessionIsUnattended)
        {
            // An expiry equal to the current instant counts as expired, as does a grant that is
            // missing because an earlier request already took it.
            if (Volatile.Read(ref _closing) || !_windowsSessionAvailable ||
                unattendedGrant is null || unattendedGrant.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                // The returned task is discarded, so a failed rejection is not observed here.
                _ = _host.RejectAsync("관리형 즉시 연결 요청이 만료되었거나 사용할 수 없습니다.");
                return;
            }

            // Control needs both the grant and the request. Example: AllowControl true but a
            // request for ViewScreen only gives view only.
            var grantedUnattendedControl = unattendedGrant.AllowControl &&
                e.Request.RequestedPermissions.HasFlag(SessionPermissions.ControlInput);
            _ = _host.ApproveAsync(allowView: true, allowControl: grantedUnattendedControl);
            // The lambda checks the session state again because the session can end between the
            // approve call and the time the dispatcher runs this.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                // Idle or Ended means the session is already gone, so the connected view must not
                // be shown for it.
                if (_closing || _host.State is RemoteSessionState.Idle or RemoteSessionState.Ended) return;
                _hostPeerName = string.IsNullOrWhiteSpace(e.Request.Operator.DisplayName)
                    ? unattendedGrant.OperatorName
                    : e.Request.Operator.DisplayName.Trim();
                _hostControlAllowed = grantedUnattendedControl;
                // ViewScreen is always set and ControlInput only when granted;
                // CreateHostHistoryRow reads this value for the permissions column.
                _hostSessionPermissions = SessionPermissions.ViewScreen |
                    (grantedUnattendedControl ? SessionPermissions.ControlInput : SessionPermissions.None);
                _hostState = HostUiState.Connected;
                _hostInvitationExpiresAt = null;
                _hostSessionStartedAt = DateTimeOffset.Now;
                // Cleared so that this new session gets its own history row.
                _hostHistoryRecorded = false;
                _pendingApproval = null;
                ApprovalOverlay.Visibility = Visibility.Collapsed;
                ReceiveReadyView.Visibility = Visibility.Collapsed;
                HostConnectedView.Visibility = Visibility.Visible;
                HostConnectedPeerText.Text = "원격 지원 연결됨 · " + _hostPeerName;
                HostConnectedAtText.Text = _hostSessionStartedAt.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                SetHostPermissionDisplay();
                // UpdateDuration runs right after Start so the elapsed time shows at once instead
                // of after the first tick. This branch shows no toast.
                _sessionTimer.Start();
                UpdateDuration();
                HostJourneyText.Text = "4/4 · 상시 원격 지원 연결됨";
                UpdateTrayTooltip();
            });
            return;
        }

        // Attended requests are refused outright while the window is closing or no Windows session
        // is available.
        if (Volatile.Read(ref _closing) || !_windowsSessionAvailable)
        {
            _ = _host.RejectAsync("현재 원격지원 연결을 받을 수 없는 상태입니다.");
            return;
        }

        // A non-blank quick-support PIN means the user has already agreed, so no local prompt is
        // shown.
        if (!string.IsNullOrWhiteSpace(_hostQuickSupportPin))
        {
            // Control is granted exactly as requested, with nothing narrowing it.
            var autoGrantedControl = e.Request.RequestedPermissions.HasFlag(SessionPermissions.ControlInput);
            _ = _host.ApproveAsync(allowView: true, allowControl: autoGrantedControl);
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                if (_closing || _host.State is RemoteSessionState.Idle or RemoteSessionState.Ended) return;
                _hostPeerName = string.IsNullOrWhiteSpace(e.Request.Operator.DisplayName)
                    ? "원격 지원 담당자"
                    : e.Request.Operator.DisplayName.Trim();
                _hostControlAllowed = autoGrantedControl;
                _hostSessionPermissions = SessionPermissions.ViewScreen |
                    (autoGrantedControl ? SessionPermissions.ControlInput : SessionPermissions.None);
                _hostState = HostUiState.Connected;
                _hostInvitationExpiresAt = null;
                _hostSessionStartedAt = DateTimeOffset.Now;
                _hostHistoryRecorded = false;
                _pendingApproval = null;
                ApprovalOverlay.Visibility = Visibility.Collapsed;
                ReceiveReadyView.Visibility = Visibility.Collapsed;
                HostConnectedView.Visibility = Visibility.Visible;
                HostSupporterNameText.Text = _hostPeerName;
                HostConnectedPeerText.Text = "원격 지원 연결됨 · " + _hostPeerName;
                HostConnectedAtText.Text = _hostSessionStartedAt.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                SetHostPermissionDisplay();
                UpdateGlobalSessionBanner();
                _sessionTimer.Start();
                UpdateDuration();
                HostJourneyText.Text = "4/4 · 원격 지원 연결 완료";
                UpdateTrayTooltip();
                ShowToast("'" + _hostPeerName + "' 원격 지원이 연결되었습니다.");
            });
            return;
        }

        // Manual path: nothing is approved here; the request waits in _pendingApproval until
        // ApproveRequest_Click or RejectRequest_Click ends it.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            if (_closing || _host.State is RemoteSessionState.Idle or RemoteSessionState.Ended) return;
            // The click handlers check this field, together with ApprovalPending, before acting.
            _pendingApproval = e.Request;
            _hostPeerName = string.IsNullOrWhiteSpace(e.Request.Operator.DisplayName)
                ? "지원자"
                : e.Request.Operator.DisplayName.Trim();
            _hostState = HostUiState.ApprovalPending;
            ApprovalRequesterText.Text = _hostPeerName;
            ApprovalDeviceText.Text = string.IsNullOrWhiteSpace(e.Request.Operator.DisplayName)
                ? "확인되지 않음"
                : e.Request.Operator.DisplayName.Trim();
            // A blank fingerprint shows a placeholder rather than an empty field.
            ApprovalFingerprintText.Text = string.IsNullOrWhiteSpace(e.Request.Operator.DeviceFingerprint)
                ? "확인되지 않음"
                : e.Request.Operator.DeviceFingerprint.Trim();
            // The control box is ticked and enabled only when control was requested, so the user
            // cannot grant more than was asked; view is always pre-ticked.
            var wantsControl = e.Request.RequestedPermissions.HasFlag(SessionPermissions.ControlInput);
            ApprovalViewCheck.IsChecked = true;
            ApprovalControlCheck.IsChecked = wantsControl;
            ApprovalControlCheck.IsEnabled = wantsControl;
            ApprovalOverlay.IsEnabled = true;
            ApprovalOverlay.Visibility = Visibility.Visible;
            HostJourneyText.Text = "3/4 · 연결 요청을 확인하고 승인 여부를 선택하세요";
            UpdateGlobalSessionBanner();
            RestoreWindowForLocalApproval();
        });
    }

    /// <summary>
    /// Runs only while a request is pending and no other approval call is in flight.
    /// </summary>
    private async void ApproveRequest_Click(object sender, RoutedEventArgs e)
    {
        // _approvalBusy blocks a double submit during the await, and the state check ignores
        // clicks that arrive after the request was settled elsewhere.
        if (_approvalBusy || _hostState != HostUiState.ApprovalPending || _pendingApproval is null) return;
        var allowView = ApprovalViewCheck.IsChecked == true;
        var allowControl = ApprovalControlCheck.IsChecked == true;
        // Control implies view. Example: view unticked and control ticked gives both true.
        if (allowControl) allowView = true;
        // With neither box ticked, the overlay stays open and the user is told to pick view or
        // reject.
        if (!allowView)
        {
            ShowToast("화면 보기 권한을 선택하거나 요청을 거절하세요.");
            return;
        }

        // Disabling the overlay during the await keeps the buttons from firing again.
        _approvalBusy = true;
        ApprovalOverlay.IsEnabled = false;
        try
        {
            // UI state changes only after ApproveAsync returns. If it throws, the state stays
            // ApprovalPending with the overlay open, so the user can retry or reject.
            await _host.ApproveAsync(allowView: allowView, allowControl: allowControl);
            _hostControlAllowed = allowControl;
            _hostSessionPermissions = SessionPermissions.ViewScreen |
                (allowControl ? SessionPermissions.ControlInput : SessionPermissions.None);
            _hostState = HostUiState.Connected;
            _hostInvitationExpiresAt = null;
            _hostSessionStartedAt = DateTimeOffset.Now;
            _hostHistoryRecorded = false;
            _pendingApproval = null;
            ApprovalOverlay.Visibility = Visibility.Collapsed;
            ReceiveReadyView.Visibility = Visibility.Collapsed;
            HostConnectedView.Visibility = Visibility.Visible;
            HostConnectedPeerText.Text = "원격 지원 연결됨 · " + _hostPeerName;
            HostConnectedAtText.Text = _hostSessionStartedAt.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
            SetHostPermissionDisplay();
            UpdateGlobalSessionBanner();
            _sessionTimer.Start();
            UpdateDuration();
            HostJourneyText.Text = "4/4 · 원격 지원 연결 완료";
            ShowToast("선택한 권한을 이번 세션에만 허용했습니다.");
        }
        catch (Exception ex)
        {
            ShowToast("승인 처리에 실패했습니다: " + FriendlyError(ex));
        }
        finally
        {
            // Runs on success and failure alike; on success the overlay is already collapsed, so
            // re-enabling it only matters for a retry.
            _approvalBusy = false;
            ApprovalOverlay.IsEnabled = true;
        }
    }

    private async void RejectRequest_Click(object sender, RoutedEventArgs e)
    {
        if (_approvalBusy || _hostState != HostUiState.ApprovalPending || _pendingApproval is null) return;
        _approvalBusy = true;
        ApprovalOverlay.IsEnabled = false;
        // Set before the await so that a SessionEnded handled during RejectAsync finds it and
        // shows it as the closing toast.
        _hostLocalEndCompletionMessage = "연결 요청을 거절했습니다. 화면은 전송되지 않았습니다.";
        try
        {
            await _host.RejectAsync("사용자가 연결 요청을 거절했습니다.");
            ApprovalOverlay.Visibility = Visibility.Collapsed;
            _pendingApproval = null;
        }
        catch (Exception ex)
        {
            // Cleared on failure so a later, unrelated end is not reported with the rejection
            // text.
            _hostLocalEndCompletionMessage = null;
            ShowToast("요청을 닫는 중 오류가 발생했습니다: " + FriendlyError(ex));
        }
        finally
        {
            _approvalBusy = false;
            ApprovalOverlay.IsEnabled = true;
        }
    }

    /// <summary>
    /// Acts only while connected with control granted.
    /// </summary>
    private async void ReclaimControl_Click(object sender, RoutedEventArgs e)
    {
        if (_hostState != HostUiState.Connected || !_hostControlAllowed) return;
        try
        {
            // The local flag is cleared only after the revoke succeeds; Host_PermissionsChanged
            // may also set it from the host's granted permissions.
            await _host.RevokeControlAsync();
            _hostControlAllowed = false;
            SetHostPermissionDisplay();
            ShowToast("키보드·마우스 제어권을 회수했습니다.");
        }
        catch (Exception ex)
        {
            ShowToast("제어권 회수에 실패했습니다: " + FriendlyError(ex));
        }
    }

    /// <summary>
    /// Recomputes _hostControlAllowed from _host.GrantedPermissions on the UI thread.
    /// _hostSessionPermissions is not touched, so history keeps the permissions first granted.
    /// </summary>
    private void Host_PermissionsChanged(object? sender, EventArgs e)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            _hostControlAllowed = _host.GrantedPermissions.HasFlag(SessionPermissions.ControlInput);
            if (_hostState == HostUiState.Connected) SetHostPermissionDisplay();
        });
    }

    private void SetHostPermissionDisplay()
    {
        // While either ending marker is set, a connected card keeps its ending look instead of
        // permission text. RestoreHostConnectedVisuals therefore clears both markers before
        // calling this.
        if (_hostEnding || _hostLocalEndCompletionMessage is not null)
        {
            if (_hostState == HostUiState.Connected)
            {
                ShowHostEndingVisuals();
                return;
            }
        }

        if (_hostControlAllowed)
        {
            HostConnectedPermissionText.Text = "화면 보기 + 키보드·마우스 제어 중";
            HostPrivacyNotice.Text = "ⓘ  현재 상대방이 이 화면을 보고 키보드·마우스를 제어할 수 있습니다.";
            ReclaimControlButton.IsEnabled = true;
            ReclaimControlButton.Content = "제어권 회수";
        }
        else
        {
            HostConnectedPermissionText.Text = "화면 보기만 허용됨 · 입력 제어 차단됨";
            HostPrivacyNotice.Text = "ⓘ  상대방은 화면만 볼 수 있으며 키보드·마우스 입력은 차단되었습니다.";
            ReclaimControlButton.IsEnabled = false;
            ReclaimControlButton.Content = "제어권 회수됨";
        }
        UpdateGlobalSessionBanner();
    }

    private async void EndHostSession_Click(object sender, RoutedEventArgs e)
    {
        await EndHostSessionAsync();
    }

    /// <summary>
    /// Ends only a connected session and ignores the call while an end, local or otherwise, is
    /// already running.
    /// </summary>
    private async Task EndHostSessionAsync()
    {
        if (_hostEnding || _hostLocalEndCompletionMessage is not null || _hostState != HostUiState.Connected)
            return;

        StopAutomaticHostModeForCurrentRun();
        _hostEnding = true;
        // This text becomes the closing toast in FinalizeHostSessionUiAsync and gives the history
        // row its completed status instead of ended.
        _hostLocalEndCompletionMessage = "원격 지원을 안전하게 종료하고 세션 권한을 폐기했습니다.";
        ShowHostEndingVisuals();
        // The finally clears _hostEnding in every case, but on success
        // _hostLocalEndCompletionMessage stays set, so the guards still treat the session as
        // ending until FinalizeHostSessionUiAsync clears it.
        try
        {
            await _host.EndAsync("사용자가 원격 지원을 종료했습니다.");
        }
        catch (Exception ex)
        {
            // If the host already reached Ending or Ended, the end is going ahead anyway, so the
            // ending look is kept for SessionEnded to finish. Otherwise both markers are rolled
            // back and the connected card is restored.
            var state = _host.State;
            if (state != RemoteSessionState.Ending && state != RemoteSessionState.Ended)
            {
                _hostLocalEndCompletionMessage = null;
                _hostEnding = false;
                RestoreHostConnectedVisuals();
                ShowToast("연결 종료 중 오류가 발생했습니다: " + FriendlyError(ex));
            }
        }
        finally { _hostEnding = false; }
    }

    /// <summary>
    /// Ends a session still waiting for a request; unlike EndHostSessionAsync it does not check
    /// _hostState. The toast argument becomes the completion message. Pass suppressAutomaticMode
    /// false to skip StopAutomaticHostModeForCurrentRun.
    /// </summary>
    private async Task StopWaitingAsync(string toast, bool suppressAutomaticMode = true)
    {
        if (_hostEnding || _hostLocalEndCompletionMessage is not null)
            return;
        if (suppressAutomaticMode)
            StopAutomaticHostModeForCurrentRun();

        _hostEnding = true;
        _hostLocalEndCompletionMessage = toast;
        // The button gets its original label back here only on rollback.
        StartWaitingButton.IsEnabled = false;
        StartWaitingButton.Content = "대기 중지 중…";
        ApprovalOverlay.IsEnabled = false;
        UpdateGlobalSessionBanner();
        try
        {
            await _host.EndAsync("사용자가 연결 대기를 중지했습니다.");
        }
        catch (Exception ex)
        {
            // Same rollback rule as EndHostSessionAsync: only a host not yet Ending or Ended has
            // its waiting controls re-enabled.
            var state = _host.State;
            if (state != RemoteSessionState.Ending && state != RemoteSessionState.Ended)
            {
                _hostLocalEndCompletionMessage = null;
                _hostEnding = false;
                StartWaitingButton.IsEnabled = true;
                StartWaitingButton.Content = "■  연결 대기 중지";
                ApprovalOverlay.IsEnabled = true;
                ShowToast("대기 종료 중 오류가 발생했습니다: " + FriendlyError(ex));
                UpdateGlobalSessionBanner();
            }
        }
        finally { _hostEnding = false; }
    }

    /// <summary>
    /// The discarded task is safe to drop because FinalizeHostSessionUiAsync catches every
    /// non-fatal exception itself.
    /// </summary>
    private void Host_SessionEnded(object? sender, RemoteSessionEndedEventArgs e)
    {
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, () => _ = FinalizeHostSessionUiAsync(e));
    }

    private async Task FinalizeHostSessionUiAsync(RemoteSessionEndedEventArgs e)
    {
        try
        {
            // The relational pattern compares the enum's underlying values. A state above Idle and
            // up to Ending means a session is still running or ending, so this event must not
            // reset its UI.
            if (_closing || _host.State is > RemoteSessionState.Idle and <= RemoteSessionState.Ending)
        {
            return;
        }
        // Example: Error is TimeoutException and State is Ending gives true. Error is
        // TimeoutException and State is Ended gives false.
        var cleanupStalled = e.Error is TimeoutException &&
            _host.State != RemoteSessionState.Ended;
        if (e.Error is not null)
            AgentDiagnosticsLog.WriteException("HostSessionEnded", e.Error,
                $"Reason={e.Reason}, Unattended={_currentHostSessionIsUnattended}");
        // _suppressHostEndUiOnce is reset right after being read, so it silences just one end.
        var silentEnd = _currentHostSessionIsUnattended ||
            _suppressHostEndUiOnce || !IsVisible;
        _suppressHostEndUiOnce = false;
        // Drops any leftover grant so a later request cannot use it.
        Interlocked.Exchange(ref _activeUnattendedGrant, null);
        // If the endpoint is still stopping in the background, keep the
        // supporter-scoped controls blocked until WaitForCleanupAsync confirms
        // the old stream has completely drained.
        if (!cleanupStalled) _currentHostSessionIsUnattended = false;
        var completionMessage = _hostLocalEndCompletionMessage;
        // An exact ordinal match on the reason text; any other wording is treated as an ordinary
        // end.
        var invitationExpired = string.Equals(e.Reason, "The one-time access code expired.",
            StringComparison.Ordinal);
        // A one-shot flag, read and cleared in the same step.
        var renewInvitation = _renewInvitationAfterStop;
        _renewInvitationAfterStop = false;
        // Taken before any await, so the fade below cannot change which path is chosen.
        var shouldRestartAutomatically = _windowsSessionAvailable && _automaticHostModeActive &&
            _userStartupSettings.StartHostAfterLogin;
        // Status is error when e.Error is set, otherwise completed for a local end and ended for a
        // remote one; RecordHostHistory skips a session already recorded.
        if (_hostState == HostUiState.Connected)
            RecordHostHistory(e.Error is null
                ? completionMessage is not null ? "완료" : "종료"
                : "오류");
        // Read before ResetHostVisuals, which may change which view is showing.
        var wasConnected = HostConnectedView.Visibility == Visibility.Visible;
        // Silent (unattended/background) sessions keep their connected card
        // untouched — never flip the button label or fade while the
        // interactive UI is not visible.
        if (wasConnected && !silentEnd)
        {
            // A null completion message means the other side or a failure ended the session, so
            // buttons are disabled and the texts updated here; a local end already shows the
            // ending look.
            if (completionMessage is null)
            {
                HostConnectedPeerText.Text = e.Error is null
                    ? "상대방이 원격 지원을 종료했습니다."
                    : "원격 연결이 중단됐습니다.";
                HostConnectedPermissionText.Text = "화면과 입력 권한을 정리했습니다.";
                HostEndSessionButton.IsEnabled = false;
                ReclaimControlButton.IsEnabled = false;
                GlobalSessionText.Text = "원격 지원 연결을 종료하는 중…";
                GlobalEndSessionButton.Content = "종료 중…";
                GlobalEndSessionButton.IsEnabled = false;
            }
            // Yielding at Render priority lets the new text paint before the fade starts.
            await Dispatcher.Yield(DispatcherPriority.Render);
            await FadeOutAsync(HostConnectedView);
        }

        var message = e.Error is null
            ? string.IsNullOrWhiteSpace(e.Reason) ? "종료 사유가 제공되지 않았습니다." : e.Reason
            : FriendlyError(e.Error);
        // Clearing both markers before the reset ends the ending state, so
        // SetHostPermissionDisplay behaves normally again.
        _hostLocalEndCompletionMessage = null;
        _hostEnding = false;
        ResetHostVisuals();
        // The prompt for a new invitation appears only when no automatic restart will follow and
        // the end is not silent.
        if (invitationExpired && !shouldRestartAutomatically && !silentEnd)
        {
            HostStatusTitle.Text = "초대정보가 만료되었습니다";
            HostStatusDescription.Text = "만료된 코드는 폐기됐습니다. 새 초대정보를 만들어 지원자에게 전달하세요.";
            HostJourneyText.Text = "1/4 · 새 초대정보를 만들어 주세요";
            StartWaitingButton.Content = "▶  새 초대정보 만들기";
        }
        // Runs after the reset so the stalled look and CleanupStalled state replace the ready
        // state.
        if (cleanupStalled) ShowHostCleanupStalledVisuals();
        RestoreOpacity(HostConnectedView);
        UpdateTrayTooltip();
        // Toast choice in order: stalled cleanup, expired code, clean end (local message, else a
        // connected or waiting fallback), then error.
        if (!silentEnd)
            ShowToast(cleanupStalled
                ? "연결 권한은 차단됐으며 백그라운드 정리가 끝나면 자동으로 준비 상태로 복구됩니다."
                : invitationExpired
                    ? "일회용 코드가 만료되어 안전하게 폐기됐습니다. 새 초대정보를 만들어 주세요."
                    : e.Error is null
                        ? completionMessage
                            ?? (wasConnected ? "상대방이 원격 지원을 종료했습니다. 화면 공유와 입력 권한을 회수했습니다." : "연결 대기가 종료됐습니다: " + message)
                        : "원격 연결 종료 중 일부 정리에 실패했습니다: " + message);
        // Recovery runs in the background and does the renewal or restart itself once cleanup
        // finishes, so nothing further runs here.
        if (cleanupStalled)
        {
            _ = RecoverHostCleanupStalledAsync(renewInvitation, shouldRestartAutomatically);
            return;
        }
        if (renewInvitation)
        {
            // If a fresh invitation cannot be started, fall back to the automatic restart when its
            // conditions still hold.
            if (!await StartHostWaitingAsync(isAutomatic: false) &&
                _windowsSessionAvailable && _automaticHostModeActive &&
                _userStartupSettings.StartHostAfterLogin)
            {
                ScheduleAutomaticHostRestart();
            }
            return;
        }
        if (shouldRestartAutomatically)
            ScheduleAutomaticHostRestart();
        // An update check runs after a connected session or when an update was held back; a
        // waiting session that never connected does not trigger one.
        if ((_pendingDeferredUpdate || wasConnected) && !_closing)
        {
            // Check for updates now that the session has ended.
            _ = QueueAutoUpdateCheckAsync(manual: false);
        }
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            // A failed visual cleanup must never tear down the agent host;
            // reset the UI to its ready state instead.
            var silent = _currentHostSessionIsUnattended;
            // silent was taken just before this flag is cleared. The reset matches the normal path
            // but skips history, renewal, restart and update checks.
            _currentHostSessionIsUnattended = false;
            _suppressHostEndUiOnce = false;
            Interlocked.Exchange(ref _activeUnattendedGrant, null);
            _hostLocalEndCompletionMessage = null;
            _hostEnding = false;
            ResetHostVisuals();
            RestoreOpacity(HostConnectedView);
            UpdateTrayTooltip();
            // Errors are shown only for an interactive session whose window is visible.
            if (!silent && IsVisible)
                ShowToast("종료 화면을 정리하는 중 오류가 발생했습니다: " + FriendlyError(ex));
        }
    }

    /// <summary>
    /// Changes the connected card's colours, disables both buttons and shows the progress bar; the
    /// card stays in place until FinalizeHostSessionUiAsync fades it.
    /// </summary>
    private void ShowHostEndingVisuals()
    {
        HostConnectedStatusCard.Background = new SolidColorBrush(Color.FromRgb(255, 249, 236));
        HostConnectedStatusCard.BorderBrush = new SolidColorBrush(Color.FromRgb(241, 217, 149));
        HostConnectedStatusDot.Fill = new SolidColorBrush(Color.FromRgb(225, 154, 36));
        HostConnectedPeerText.Text = "연결을 안전하게 종료하는 중 · " + _hostPeerName;
        HostConnectedPermissionText.Text = "화면과 입력 권한을 즉시 폐기하고 있습니다…";
        HostPrivacyNotice.Text = "ⓘ  상대방의 접근을 차단하고 연결 자원을 정리하는 중입니다.";
        ReclaimControlButton.IsEnabled = false;
        HostEndSessionButton.IsEnabled = false;
        HostEndSessionButton.Content = "종료 중…";
        HostEndingProgress.Visibility = Visibility.Visible;
        UpdateGlobalSessionBanner();
    }

    /// <summary>
    /// Undoes ShowHostEndingVisuals and ends with SetHostPermissionDisplay, which would show the
    /// ending look again if either marker were still set.
    /// </summary>
    private void RestoreHostConnectedVisuals()
    {
        HostConnectedStatusCard.Background = new SolidColorBrush(Color.FromRgb(241, 255, 248));
        HostConnectedStatusCard.BorderBrush = new SolidColorBrush(Color.FromRgb(189, 235, 212));
        HostConnectedStatusDot.Fill = (Brush)FindResource("SuccessBrush");
        HostEndingProgress.Visibility = Visibility.Collapsed;
        HostConnectedPeerText.Text = "원격 지원 연결됨 · " + _hostPeerName;
        HostEndSessionButton.IsEnabled = true;
        HostEndSessionButton.Content = "■  즉시 종료";
        SetHostPermissionDisplay();
    }

    private void ShowHostCleanupStalledVisuals()
    {
        // CleanupStalled is the state that Host_StateChanged and RecoverHostCleanupStalledAsync
        // look for before recovering.
        _hostState = HostUiState.CleanupStalled;
        HostStatusTitle.Text = "종료 정리가 진행되고 있습니다";
        HostStatusTitle.Foreground = new SolidColorBrush(Color.FromRgb(165, 104, 0));
        HostStatusDescription.Text =
            "연결과 권한은 이미 차단됐습니다. 백그라운드 정리가 끝나면 자동으로 다시 준비됩니다.";
        HostStatusIcon.Background = new SolidColorBrush(Color.FromRgb(225, 154, 36));
        HostStatusGlyph.Text = "…";
        HostLanText.Text = "연결 자원 정리 중";
        SessionCodeText.Text = "정리 중…";
        SetHostCopyButtonsEnabled(false);
        StartWaitingButton.IsEnabled = false;
        StartWaitingButton.Content = "이전 연결 정리 중…";
        WaitingProgress.Visibility = Visibility.Visible;
        UpdateGlobalSessionBanner();
    }

    /// <summary>
    /// Filters on Ended before posting, so other transitions cost nothing. The restart conditions
    /// are evaluated when the dispatched lambda runs, and an invitation is never renewed from here.
    /// </summary>
    private void Host_StateChanged(object? sender, RemoteSessionStateChangedEventArgs e)
    {
        if (_closing || e.CurrentState != RemoteSessionState.Ended)
            return;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            if (!_closing && _hostState == HostUiState.CleanupStalled)
            {
                _ = RecoverHostCleanupStalledAsync(
                    renewInvitation: false,
                    shouldRestartAutomatically: _windowsSessionAvailable && _automaticHostModeActive &&
                        _userStartupSettings.StartHostAfterLogin);
            }
        });
    }

    /// <summary>
    /// Both FinalizeHostSessionUiAsync and Host_StateChanged can start this, so after the await it
    /// checks again that the window is open and the state is still CleanupStalled.
    /// </summary>
    private async Task RecoverHostCleanupStalledAsync(bool renewInvitation, bool shouldRestartAutomatically)
    {
        try
        {
            await _host.WaitForCleanupAsync();
            if (_closing || _hostState != HostUiState.CleanupStalled)
                return;
            var silent = _currentHostSessionIsUnattended || !IsVisible;
            _currentHostSessionIsUnattended = false;
            ResetHostVisuals();
            UpdateTrayTooltip();
            if (!silent)
                ShowToast("이전 연결 정리가 완료되어 다시 연결 대기를 시작할 수 있습니다.");
            if (renewInvitation)
            {
                if (!await StartHostWaitingAsync(isAutomatic: false) &&
                    _windowsSessionAvailable && _automaticHostModeActive &&
                    _userStartupSettings.StartHostAfterLogin)
                    ScheduleAutomaticHostRestart();
            }
            else if (shouldRestartAutomatically && _windowsSessionAvailable && _automaticHostModeActive &&
                     _userStartupSettings.StartHostAfterLogin)
            {
                ScheduleAutomaticHostRestart();
            }
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            // The UI remains blocked until a future cleanup event or user
            // action.
        }
    }

    /// <summary>
    /// Skips a session already recorded or one that never started.
    /// </summary>
    private void RecordHostHistory(string status = "완료")
    {
        if (_hostHistoryRecorded || _hostSessionStartedAt is null) return;
        RecordHistory(CreateHostHistoryRow(status), isHost: true);
    }

    private HistoryRow? CreateHostHistoryRow(string status = "완료")
    {
        if (_hostHistoryRecorded || _hostSessionStartedAt is null) return null;
        // Example: a start at 10:00:00 with the current time at 10:12:30 gives 12 minutes 30
        // seconds, which FormatShortDuration turns into the duration column.
        var duration = DateTimeOffset.Now - _hostSessionStartedAt.Value;
        return new HistoryRow(
            _hostSessionStartedAt.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
            "지원받기",
            _hostPeerName,
            _hostSessionPermissions.HasFlag(SessionPermissions.ControlInput) ? "보기 · 제어" : "보기",
            FormatShortDuration(duration),
            status);
    }
}
