/*
 * Runs the main window's startup-settings page and its host "waiting for connection" flow, and
 * turns connect failures into user messages. Settings come from the user settings store into
 * _userStartupSettings and are copied into the page's checkboxes and combos. On save they are
 * written back, and the Windows login registration is changed to match; if registering fails, the
 * earlier registration and file are put back. A manual click and the automatic restart loop both
 * start hosting through StartHostWaitingAsync, which moves _hostState from Starting to Waiting and
 * fills in the invitation UI. Automatic restarts share _automaticHostModeActive,
 * _automaticHostSuppressedForCurrentRun and a swappable cancellation source, so stopping hosting
 * also cancels any pending retry.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RemoteSupport.App.Services;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace RemoteSupport.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Management API errors are matched on their lowercased error code first and then on HTTP
        /// status. Other exceptions are matched by type. For example, code "DEVICE_OFFLINE"
        /// lowercases to "device_offline" and takes the first arm.
        /// </summary>
        internal static string FormatManagedConnectError(Exception exception)
        {
            if (exception is ManagementApiException managementError)
            {
                // A null ErrorCode stays null, matches no string arm and falls to the status
                // switch. A null StatusCode reaches the last arm through GetValueOrDefault, so the
                // message shows HTTP 0.
                return managementError.ErrorCode?.ToLowerInvariant() switch
                {
                    "device_offline" => "대상 설비 PC가 현재 오프라인 상태입니다. 전원 및 네트워크를 확인하세요.",
                    "device_not_found" => "선택한 장치를 관리 서버에서 찾지 못했습니다. 목록을 새로 고쳐 주세요.",
                    "device_busy" or "session_already_active" or "connect_already_pending" => "대상 설비 PC에 이미 다른 원격 연결이 진행 중입니다.",
                    "device_blocked" or "unattended_not_allowed" or "policy_denied" => "대상 설비 PC의 무인 즉시 연결이 허용되지 않았거나 에이전트 업데이트가 필요합니다.",
                    "device_timeout" or "session_timeout" => "대상 설비 PC가 제한 시간 안에 응답하지 않았습니다. 잠시 후 다시 시도하세요.",
                    _ => managementError.StatusCode switch
                    {
                        HttpStatusCode.Unauthorized => "운영자 API 키가 올바르지 않습니다. 서버 설정을 확인하세요.",
                        HttpStatusCode.Forbidden => "이 설비에 연결할 권한이 없습니다.",
                        HttpStatusCode.Conflict => "대상 설비 PC가 현재 연결을 받을 수 없는 상태입니다. 잠시 후 다시 시도하세요.",
                        HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => "대상 설비 PC 응답 시간이 초과되었습니다. 잠시 후 다시 시도하세요.",
                        _ => $"관리 서버 연결 요청에 실패했습니다. (HTTP {(int)managementError.StatusCode.GetValueOrDefault()})"
                    }
                };
            }

            // Arms are tested from top to bottom and the first match wins. Exceptions of any type
            // not listed fall through to FriendlyError. TaskCanceledException is reported as a
            // timeout, not as a user cancel.
            return exception switch
            {
                TaskCanceledException => "대상 설비 PC 응답 시간이 초과되었습니다. 잠시 후 다시 시도하세요.",
                RelayConnectionException relayRefused => $"중계서버가 연결을 거부했습니다: {relayRefused.Message}",
                WebSocketException => "인터넷 중계서버에 연결할 수 없습니다. 인터넷 연결과 서버 상태를 확인하세요.",
                HttpRequestException => "관리 서버의 HTTPS 연결을 확인할 수 없습니다.",
                AuthenticationException => "보안 인증서와 일회용 코드가 일치하지 않습니다.",
                _ => $"연결하지 못했습니다: {FriendlyError(exception)}"
            };
        }

        private void OpenStartupSettings_Click(object sender, RoutedEventArgs e)
        {
            ShowPage("Settings");
        }

        /// <summary>
        /// The dependent options can only be edited while login autostart is checked. Unchecking
        /// also clears the host-after-login and minimized boxes, but the transport combo keeps its
        /// selection.
        /// </summary>
        private void StartWithWindowsCheck_Click(object sender, RoutedEventArgs e)
        {
            var enabled = StartWithWindowsCheck.IsChecked == true;
            StartHostAfterLoginCheck.IsEnabled = enabled;
            StartMinimizedCheck.IsEnabled = enabled;
            StartupHostConnectionModeCombo.IsEnabled = enabled;

            if (!enabled)
            {
                StartHostAfterLoginCheck.IsChecked = false;
                StartMinimizedCheck.IsChecked = false;
            }
        }

        /// <summary>
        /// Loads settings and copies them into the page. When autostart is off, a leftover login
        /// registration is removed only if its command matches this executable's expected command;
        /// registrations for other commands are left in place. The status text is chosen in this
        /// order: recovery from an invalid file, then a cleanup error, then the live registration
        /// status.
        /// </summary>
        private void LoadStartupSettings()
        {
            var loadResult = _userSettingsStore.Load();
            _userStartupSettings = loadResult.Settings;

            string? registrationError = null;
            if (!_userStartupSettings.StartWithWindows)
            {
                try
                {
                    var expected = _loginStartupService.ExpectedCommand;
                    var registered = _loginStartupService.GetRegisteredCommand();
                    // The command text is compared without regard to case, and null is passed to
                    // drop the registration.
                    if (string.Equals(registered, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        _loginStartupService.SetRegisteredCommand(null);
                    }
                }
                catch (Exception exception) when (!IsFatalException(exception))
                {
                    // A cleanup failure does not stop loading; its message is kept for the status
                    // text below.
                    registrationError = FriendlyError(exception);
                }
            }

            StartWithWindowsCheck.IsChecked = _userStartupSettings.StartWithWindows;
            StartHostAfterLoginCheck.IsChecked = _userStartupSettings.StartHostAfterLogin;
            StartMinimizedCheck.IsChecked = _userStartupSettings.StartMinimized;
            SelectConnectionMode(StartupHostConnectionModeCombo, _userStartupSettings.AutoHostTransportKind);
            // The host page's combo follows the saved automatic transport only when
            // host-after-login is on, so a manual choice is otherwise kept.
            if (_userStartupSettings.StartHostAfterLogin)
            {
                SelectConnectionMode(HostConnectionModeCombo, _userStartupSettings.AutoHostTransportKind);
            }
            // Setting IsChecked in code does not raise Click, so the handler is called directly to
            // resync which controls are enabled.
            StartWithWindowsCheck_Click(StartWithWindowsCheck, new RoutedEventArgs());
            StartupSettingsPathText.Text = $"설정 파일: {_userSettingsStore.FilePath}";
            // Applies the stored operator name and remote view preference.
            ApplyUsabilityPreferences();

            // A settings file that could not be read takes priority over a registration cleanup
            // error. Both cases are shown in the danger brush.
            if (loadResult.RecoveredFromInvalidFile)
            {
                StartupSettingsStatusText.Text = registrationError is null
                    ? "설정 파일을 읽지 못해 자동 실행을 안전하게 해제했습니다. 설정을 다시 저장하세요."
                    : $"설정 파일이 손상됐고 자동 실행 등록도 정리하지 못했습니다: {registrationError}";
                StartupSettingsStatusText.Foreground = (Brush)FindResource("DangerBrush");
            }
            else if (registrationError is not null)
            {
                StartupSettingsStatusText.Text = $"사용하지 않는 자동 실행 등록을 정리하지 못했습니다: {registrationError}";
                StartupSettingsStatusText.Foreground = (Brush)FindResource("DangerBrush");
            }
            else
            {
                UpdateStartupRegistrationStatus();
            }
        }

        /// <summary>
        /// Saves in a fixed order: read the current registration, write the settings file, then
        /// change the registration. If registering fails, the previous command and the previous
        /// settings are restored on a best-effort basis, and the original exception is rethrown to
        /// the outer handler. _userStartupSettings changes only after both steps succeed, so the
        /// in-memory copy never holds a failed save.
        /// </summary>
        private void SaveStartupSettings_Click(object sender, RoutedEventArgs e)
        {
            // The with-expression copies the current record, so fields this page does not edit,
            // such as the operator name and view preference, are kept. Normalize runs before
            // anything is saved.
            var requested = (_userStartupSettings with
            {
                StartWithWindows = StartWithWindowsCheck.IsChecked == true,
                StartHostAfterLogin = StartHostAfterLoginCheck.IsChecked == true,
                StartMinimized = StartMinimizedCheck.IsChecked == true,
                AutoHostTransportKind = GetSelectedTransportKind(StartupHostConnectionModeCombo)
            }).Normalize();

            // The button stays disabled for the whole save; finally re-enables it and restores its
            // label on every path.
            SaveStartupSettingsButton.IsEnabled = false;
            SaveStartupSettingsButton.Content = "저장 중…";

            var previous = _userStartupSettings;
            string? previousRegisteredCommand = null;
            try
            {
                // Read before any write so the rollback can restore exactly the prior command,
                // including null when nothing was registered.
                previousRegisteredCommand = _loginStartupService.GetRegisteredCommand();
                _userSettingsStore.Save(requested);
                try
                {
                    _loginStartupService.SetEnabled(requested.StartWithWindows);
                }
                catch
                {
                    // Rollback errors are swallowed so that the bare throw passes the original
                    // failure, with its stack, to the outer handler.
                    try { _loginStartupService.SetRegisteredCommand(previousRegisteredCommand); }
                    catch (Exception rollbackException) when (!IsFatalException(rollbackException)) { }
                    try { _userSettingsStore.Save(previous); }
                    catch (Exception rollbackException) when (!IsFatalException(rollbackException)) { }
                    throw;
                }

                _userStartupSettings = requested;
                // Turning off host-after-login also stops automatic host restarts for the rest of
                // this run.
                if (!requested.StartHostAfterLogin)
                {
                    StopAutomaticHostModeForCurrentRun();
                }

                // Writes the normalized values back into the controls, since Normalize may differ
                // from what was checked.
                StartWithWindowsCheck.IsChecked = requested.StartWithWindows;
                StartHostAfterLoginCheck.IsChecked = requested.StartHostAfterLogin;
                StartMinimizedCheck.IsChecked = requested.StartMinimized;
                SelectConnectionMode(StartupHostConnectionModeCombo, requested.AutoHostTransportKind);
                StartWithWindowsCheck_Click(StartWithWindowsCheck, new RoutedEventArgs());
                UpdateStartupRegistrationStatus();
                ShowToast(requested.StartWithWindows ? "저장했습니다. 다음 Windows 로그인부터 설정이 적용됩니다." : "Windows 로그인 자동 실행을 해제했습니다.");
            }
            catch (Exception exception) when (!IsFatalException(exception))
            {
                StartupSettingsStatusText.Text = $"자동 실행 설정을 저장하지 못했습니다: {FriendlyError(exception)}";
                StartupSettingsStatusText.Foreground = (Brush)FindResource("DangerBrush");
                ShowToast("자동 실행 설정을 저장하지 못했습니다.");
            }
            finally
            {
                SaveStartupSettingsButton.IsEnabled = true;
                SaveStartupSettingsButton.Content = "설정 저장";
            }
        }

        /// <summary>
        /// Shows one of three states. Enabled and registered for the current executable shows
        /// success; enabled but not registered shows a warning, for example after the executable
        /// moved; disabled shows muted text. A failed check is shown as an error instead of being
        /// thrown.
        /// </summary>
        private void UpdateStartupRegistrationStatus()
        {
            try
            {
                var registered = _loginStartupService.IsEnabledForCurrentExecutable();
                if (_userStartupSettings.StartWithWindows && registered)
                {
                    StartupSettingsStatusText.Text = _userStartupSettings.StartHostAfterLogin
                        ? "사용 중 · 다음 로그인 후 앱과 연결 대기가 자동으로 시작됩니다."
                        : "사용 중 · 다음 로그인 후 앱이 자동으로 시작됩니다.";
                    StartupSettingsStatusText.Foreground = (Brush)FindResource("SuccessBrush");
                }
                else if (_userStartupSettings.StartWithWindows)
                {
                    StartupSettingsStatusText.Text = "실행 파일 위치가 변경됐거나 자동 실행 등록이 없습니다. 다시 저장하세요.";
                    StartupSettingsStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xA5, 0x68, 0x00));
                }
                else
                {
                    StartupSettingsStatusText.Text = "사용 안 함";
                    StartupSettingsStatusText.Foreground = (Brush)FindResource("MutedInkBrush");
                }
            }
            catch (Exception exception) when (!IsFatalException(exception))
            {
                StartupSettingsStatusText.Text = $"Windows 자동 실행 등록을 확인하지 못했습니다: {FriendlyError(exception)}";
                StartupSettingsStatusText.Foreground = (Brush)FindResource("DangerBrush");
            }
        }

        private void ApplyUsabilityPreferences()
        {
            // PersistUsabilityPreferences returns early while this flag is set, so values assigned
            // here are not saved straight back. The finally block clears the flag even if an
            // assignment throws.
            _applyingUserSettings = true;
            try
            {
                // The name box is left alone while the operator is connecting or connected.
                if (!_operatorConnecting && _operator.State != RemoteSessionState.Connected)
                {
                    OperatorNameBox.Text = _userStartupSettings.OperatorDisplayName;
                }

                // Index 1 is Actual, 2 is Zoom150 and 3 is Zoom200. Fit, Fill and Uniform all map
                // to index 0, but _remoteViewScaleMode below still keeps Fill or Uniform.
                RemoteScaleModeCombo.SelectedIndex = _userStartupSettings.PreferredRemoteView switch
                {
                    RemoteViewPreference.Actual => 1,
                    RemoteViewPreference.Zoom150 => 2,
                    RemoteViewPreference.Zoom200 => 3,
                    _ => 0
                };
                _remoteViewScaleMode = ToRemoteViewScaleMode(_userStartupSettings.PreferredRemoteView);
            }
            finally
            {
                _applyingUserSettings = false;
            }
        }

        /// <summary>
        /// Saves the operator name and view preference. It does nothing while settings are being
        /// applied or the window is closing. If the value is unchanged after normalization, no
        /// write happens. A failed write shows a toast and leaves _userStartupSettings as it was.
        /// </summary>
        private void PersistUsabilityPreferences()
        {
            if (_applyingUserSettings || _closing)
            {
                return;
            }

            var requested = (_userStartupSettings with
            {
                OperatorDisplayName = OperatorNameBox.Text,
                PreferredRemoteView = ToRemoteViewPreference(_remoteViewScaleMode)
            }).Normalize();
            // Record equality compares values, so an edit that normalizes back to the stored
            // settings causes no write.
            if (requested == _userStartupSettings)
            {
                return;
            }

            try
            {
                _userSettingsStore.Save(requested);
                _userStartupSettings = requested;
            }
            catch (Exception exception) when (!IsFatalException(exception))
            {
                ShowToast($"사용 편의 설정을 저장하지 못했습니다: {FriendlyError(exception)}");
            }
        }

        /// <summary>
        /// This and ToRemoteViewPreference are inverse maps. Unlisted values fall back to Fit in
        /// both directions, so Fit round-trips through the default arms.
        /// </summary>
        private static RemoteViewScaleMode ToRemoteViewScaleMode(RemoteViewPreference preference)
            => preference switch
            {
                RemoteViewPreference.Actual => RemoteViewScaleMode.Actual,
                RemoteViewPreference.Zoom150 => RemoteViewScaleMode.Zoom150,
                RemoteViewPreference.Zoom200 => RemoteViewScaleMode.Zoom200,
                RemoteViewPreference.Fill => RemoteViewScaleMode.Fill,
                RemoteViewPreference.Uniform => RemoteViewScaleMode.Uniform,
                _ => RemoteViewScaleMode.Fit
            };

        private static RemoteViewPreference ToRemoteViewPreference(RemoteViewScaleMode mode)
            => mode switch
            {
                RemoteViewScaleMode.Actual => RemoteViewPreference.Actual,
                RemoteViewScaleMode.Zoom150 => RemoteViewPreference.Zoom150,
                RemoteViewScaleMode.Zoom200 => RemoteViewPreference.Zoom200,
                RemoteViewScaleMode.Fill => RemoteViewPreference.Fill,
                RemoteViewScaleMode.Uniform => RemoteViewPreference.Uniform,
                _ => RemoteViewPreference.Fit
            };

        /// <summary>
        /// Brings the window forward for a local approval. It shows the window in the taskbar,
        /// restores it if minimized, and sets Topmost to true then false to raise it without
        /// pinning it on top. It then opens the Receive page.
        /// </summary>
        private void RestoreWindowForLocalApproval()
        {
            ShowInTaskbar = true;
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Show();
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
            ShowPage("Receive");
        }

        /// <summary>
        /// Turns automatic mode off for this run and cancels any pending restart loop. A later
        /// manual start in StartWaiting_Click clears the suppression again.
        /// </summary>
        private void StopAutomaticHostModeForCurrentRun()
        {
            _automaticHostModeActive = false;
            _automaticHostSuppressedForCurrentRun = true;
            CancelQuietly(_automaticHostRestartCancellation);
        }

        /// <summary>
        /// Starts a restart loop only when every condition holds. Interlocked.Exchange installs the
        /// new source and cancels the previous one, so only the newest loop keeps running.
        /// </summary>
        private void ScheduleAutomaticHostRestart()
        {
            if (_closing || !_windowsSessionAvailable || !_automaticHostModeActive || !_userStartupSettings.StartHostAfterLogin)
            {
                return;
            }

            var cancellation = new CancellationTokenSource();
            CancelQuietly(Interlocked.Exchange(ref _automaticHostRestartCancellation, cancellation));
            // The task is not awaited; the loop catches its own cancellation and disposes its own
            // source.
            _ = RestartHostAutomaticallyAsync(cancellation);
        }

        /// <summary>
        /// Retries with a growing delay. Each delay comes from AutomaticRestartDelays at index
        /// attempt, clamped to the last entry; with three entries, attempt 5 reuses index 2. The
        /// loop ends when a start succeeds, when the host is already active, when a loop condition
        /// turns false, or when it is cancelled.
        /// </summary>
        private async Task RestartHostAutomaticallyAsync(CancellationTokenSource cancellation)
        {
            try
            {
                var attempt = 0;
                while (!_closing && _windowsSessionAvailable && _automaticHostModeActive && _userStartupSettings.StartHostAfterLogin && !cancellation.IsCancellationRequested)
                {
                    await Task.Delay(AutomaticRestartDelays[Math.Min(attempt, AutomaticRestartDelays.Length - 1)], cancellation.Token);
                    // The state is checked after the delay because a manual start may have begun
                    // during the wait.
                    if (_hostState is HostUiState.Starting or HostUiState.Waiting or HostUiState.ApprovalPending or HostUiState.Connected)
                    {
                        return;
                    }

                    if (await StartHostWaitingAsync(isAutomatic: true))
                    {
                        return;
                    }
                    attempt++;
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // 사용자 요청 또는 종료로 재시도만 중지합니다.
            }
            finally
            {
                // Clears the shared field only if it still holds this loop's source, so a newer
                // loop's source is not lost, then disposes this one.
                Interlocked.CompareExchange(ref _automaticHostRestartCancellation, null, cancellation);
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// One button does four things depending on state. Starting cancels startup; Waiting or
        /// ApprovalPending stops waiting; Connected does nothing; any other state begins a manual
        /// start. A manual start clears unattended state and re-arms automatic mode when
        /// host-after-login is set.
        /// </summary>
        private async void StartWaiting_Click(object sender, RoutedEventArgs e)
        {
            if (_hostState == HostUiState.Starting)
            {
                StopAutomaticHostModeForCurrentRun();
                CancelQuietly(_hostStartCancellation);
                // The button stays disabled until StartHostWaitingAsync observes the cancellation
                // and its finally block re-enables it.
                StartWaitingButton.IsEnabled = false;
                StartWaitingButton.Content = "준비 취소 중…";
                return;
            }
            if (_hostState is HostUiState.Waiting or HostUiState.ApprovalPending)
            {
                StopAutomaticHostModeForCurrentRun();
                await StopWaitingAsync("연결 대기를 중지했습니다.", suppressAutomaticMode: true);
                return;
            }
            if (_hostState == HostUiState.Connected)
            {
                return;
            }

            _currentHostSessionIsUnattended = false;
            // Interlocked.Exchange clears any unattended grant atomically.
            Interlocked.Exchange(ref _activeUnattendedGrant, null);
            _automaticHostSuppressedForCurrentRun = false;
            _automaticHostModeActive = _userStartupSettings.StartHostAfterLogin;
            await StartHostWaitingAsync(isAutomatic: false);
        }

        private async void RenewInvitation_Click(object sender, RoutedEventArgs e)
        {
            if (_hostState != HostUiState.Waiting || _hostEnding)
            {
                return;
            }

            // The flag is set before stopping so a new invitation can follow the stop. If the host
            // has not reached Ending or Ended afterwards, the stop did not take hold, so the flag
            // and button are reset.
            _renewInvitationAfterStop = true;
            RenewInvitationButton.IsEnabled = false;
            RenewInvitationButton.Content = "새 코드 준비 중…";
            await StopWaitingAsync("만료된 초대정보를 폐기했습니다.", suppressAutomaticMode: false);
            if (_host.State is not (RemoteSessionState.Ending or RemoteSessionState.Ended))
            {
                _renewInvitationAfterStop = false;
                RenewInvitationButton.IsEnabled = true;
                RenewInvitationButton.Content = "새 코드 만들기";
            }
        }

        /// <summary>
        /// Returns true only when an invitation was issued. It refuses when the window is closing,
        /// no Windows session is available, hosting is already active, or the operator role is
        /// active; only a manual start explains the refusal. Relay mode uses port 0. LAN mode tries
        /// DefaultPort first and retries with port 0 on a SocketException.
        /// </summary>
        private async Task<bool> StartHostWaitingAsync(bool isAutomatic)
        {
            if (_closing || !_windowsSessionAvailable
                || _hostState is HostUiState.Starting or HostUiState.Waiting or HostUiState.ApprovalPending or HostUiState.Connected)
            {
                return false;
            }
            if (IsOperatorRoleActive())
            {
                if (!isAutomatic)
                {
                    ShowPage("Assist");
                    ShowToast("원격 지원 중에는 이 PC에서 동시에 지원받기를 시작할 수 없습니다.");
                }

                return false;
            }

            // An automatic start uses the saved transport instead of whatever the combo currently
            // shows.
            if (isAutomatic)
            {
                SelectConnectionMode(HostConnectionModeCombo, _userStartupSettings.AutoHostTransportKind);
            }

            // Setting Starting before the first await means a second click or the restart loop
            // sees an active state and backs off.
            _hostState = HostUiState.Starting;
            _activeHostTransportKind = GetSelectedTransportKind(HostConnectionModeCombo);
            HostConnectionModeCombo.IsEnabled = false;
            HostJourneyText.Text = "1/4 · 안전한 연결 대기를 준비하는 중";
            UpdateGlobalSessionBanner();
            StartWaitingButton.IsEnabled = true;
            StartWaitingButton.Content = "■  준비 취소";
            WaitingProgress.Visibility = Visibility.Visible;
            // The per-start source is stored so StartWaiting_Click can cancel it; the finally
            // block clears the field only if it still holds this source.
            var startCancellation = new CancellationTokenSource();
            _hostStartCancellation = startCancellation;

            try
            {
                HostInvitation invitation;
                if (_activeHostTransportKind == SessionTransportKind.InternetRelay)
                {
                    invitation = await _host.StartAsync(CreateHostOptions(port: 0, _activeHostTransportKind), startCancellation.Token);
                }
                else
                {
                    try
                    {
                        invitation = await _host.StartAsync(CreateHostOptions(port: DefaultPort, _activeHostTransportKind), startCancellation.Token);
                    }
                    catch (SocketException)
                    {
                        invitation = await _host.StartAsync(CreateHostOptions(port: 0, _activeHostTransportKind), startCancellation.Token);
                    }
                }
                _hostState = HostUiState.Waiting;
                _hostInvitationExpiresAt = invitation.ExpiresAt;
                _hostInvitationExpiredUi = false;
                _hostAccessCodeRaw = invitation.AccessCode;
                SessionCodeText.Text = invitation.DisplayCode;
                SetHostCopyButtonsEnabled(true);
                HostInvitationReadyPanel.Visibility = Visibility.Visible;
                HostInvitationDetailsExpander.Visibility = Visibility.Visible;
                HostInvitationDetailsExpander.IsExpanded = false;
                RenewInvitationButton.Visibility = Visibility.Collapsed;
                HostJourneyText.Text = "2/4 · 화면의 6자리 번호를 원격 지원자에게 알려주세요";
                UpdateHostInvitationCountdown();

                if (invitation.TransportKind == SessionTransportKind.InternetRelay && invitation.RelayRouteId is not null)
                {
                    _hostRelayRouteId = invitation.RelayRouteId;
                    HostLocatorLabel.Text = "인터넷 연결 ID";
                    HostLanText.Text = FormatRelayRouteId(invitation.RelayRouteId);
                    QuickSupportPinCard.Visibility = Visibility.Visible;
                    QuickSupportPinText.Text = "발급 중…";
                    RegisterQuickSupportRoomBestEffortAsync(invitation.RelayRouteId, invitation.AccessCode);
                }
                else
                {
                    _hostRelayRouteId = null;
                    _hostQuickSupportPin = null;
                    _hostQuickSupportDisplayPin = null;
                    QuickSupportPinCard.Visibility = Visibility.Collapsed;
                    HostLocatorLabel.Text = "내 주소 (LAN)";
                    var address = invitation.LanAddresses.FirstOrDefault()?.ToString() ?? "127.0.0.1";
                    HostLanText.Text = $"{address}:{invitation.Port}";
                }
                UpdateGlobalSessionBanner();
                HostStatusTitle.Text = "원격지원 요청 대기 중";
                HostStatusTitle.Foreground = (Brush)FindResource("PrimaryBrush");
                // The expiry is shown as local hours and minutes.
                HostStatusDescription.Text = $"표시된 6자리 숫자를 지원자에게 불러주시면 즉시 연결됩니다. ({invitation.ExpiresAt.LocalDateTime:HH:mm}까지 유효)";
                HostStatusIcon.Background = (Brush)FindResource("PrimaryBrush");
                HostStatusGlyph.Text = "…";
                StartWaitingButton.Content = "■  연결 대기 중지";
                ShowToast(isAutomatic
                    ? "Windows 로그인 후 원격지원 연결 대기를 자동으로 시작했습니다."
                    : "원격 지원자에게 화면의 6자리 숫자를 알려주세요.");
                return true;
            }
            catch (OperationCanceledException) when (startCancellation.IsCancellationRequested)
            {
                ResetHostVisuals();
                if (!_closing)
                {
                    ShowToast("연결 준비를 취소했습니다.");
                }

                return false;
            }
            catch (Exception exception)
            {
                ResetHostVisuals();
                if (!_closing)
                {
                    ShowToast($"연결 대기를 시작하지 못했습니다: {FriendlyError(exception)}");
                }

                return false;
            }
            finally
            {
                if (_hostStartCancellation == startCancellation)
                {
                    _hostStartCancellation = null;
                }
                startCancellation.Dispose();
                if (!_closing)
                {
                    StartWaitingButton.IsEnabled = true;
                    // The progress indicator stays visible only if hosting reached Waiting.
                    WaitingProgress.Visibility = _hostState == HostUiState.Waiting ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Relay mode gets DefaultRelayUri, the internet low-latency capture preset and a
        /// tile-delta capture preset. LAN mode uses default capture settings and no tile-delta
        /// capture. Codes live 30 minutes, approval waits 2 minutes, and frames are spaced 16 ms
        /// apart, which is about 60 per second.
        /// </summary>
        private static HostSessionOptions CreateHostOptions(int port, SessionTransportKind transportKind)
            => new()
            {
                TransportKind = transportKind,
                Port = port,
                RelayUri = transportKind == SessionTransportKind.InternetRelay ? DefaultRelayUri : null,
                CodeLifetime = TimeSpan.FromMinutes(30),
                ApprovalTimeout = TimeSpan.FromMinutes(2),
                FrameInterval = TimeSpan.FromMilliseconds(16),
                ScreenCapture = transportKind == SessionTransportKind.InternetRelay
                    ? ScreenCaptureSettings.InternetLowLatency
                    : new ScreenCaptureSettings(),
                TileDeltaScreenCapture = transportKind == SessionTransportKind.InternetRelay
                    ? ScreenCaptureSettings.InternetTileResponsive
                    : null
            };
    }
}
