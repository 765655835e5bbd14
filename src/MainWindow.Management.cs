/*
 * Runs the management side of the main window. It shows one page at a time, starts and stops the
 * management API client and the device presence service, and fills the managed device list from
 * the server inventory. It also turns server-issued session grants into an unattended relay host
 * and opens one remote session window per managed device. `_managementClient`,
 * `_managementConfiguration` and `_managementOperationCancellation` are shared state. Async work
 * captures them first and later compares the client by reference, so results from a replaced
 * configuration are dropped. Reconfiguration and shutdown take `_managementLifecycleGate` and
 * always stop the old services before starting new ones.
 */
using System.Globalization;
using Microsoft.Win32;
using RemoteSupport.App.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RemoteSupport.App.Services;
using RemoteSupport.App.Views;
using MessageBox = System.Windows.MessageBox;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the page whose name matches and collapses the other five. An unrecognised name
    /// collapses all six pages, but the switch still falls back to highlighting NavReceive.
    /// </summary>
    private void ShowPage(string page)
    {
        ManagedDevices.Visibility = page == "Managed" ? Visibility.Visible : Visibility.Collapsed;
        PageReceive.Visibility = page == "Receive" ? Visibility.Visible : Visibility.Collapsed;
        PageAssist.Visibility = page == "Assist" ? Visibility.Visible : Visibility.Collapsed;
        PageHistory.Visibility = page == "History" ? Visibility.Visible : Visibility.Collapsed;
        PageSettings.Visibility = page == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        PageHelp.Visibility = page == "Help" ? Visibility.Visible : Visibility.Collapsed;
        // Every nav button is reset first, so only the button chosen below ends up highlighted.
        foreach (var b in new[] { NavReceive, NavManaged, NavAssist, NavHistory, NavSettings, NavHelp })
        {
            b.Background = Brushes.Transparent;
            b.Foreground = (Brush)FindResource("InkBrush");
            b.FontWeight = FontWeights.Normal;
        }
        var active = page switch
        {
            "Managed" => NavManaged,
            "Assist" => NavAssist,
            "History" => NavHistory,
            "Settings" => NavSettings,
            "Help" => NavHelp,
            _ => NavReceive
        };
        active.Background = (Brush)FindResource("PrimarySoftBrush");
        active.Foreground = (Brush)FindResource("PrimaryBrush");
        active.FontWeight = FontWeights.SemiBold;
        // Inventory needs the operator credential. The call is fire-and-forget, and
        // QueueManagementRefresh hands back any refresh already running, so repeated page switches
        // do not stack fetches.
        if (page == "Managed" && _managementConfiguration?.OperatorCredential is not null)
        {
            _ = QueueManagementRefresh(false);
        }

        // 지원받기 역할은 사용자가 지원할 화면을 찾아보는 동안 불필요한 접속 대기를
        // 유지하지 않도록 지원하기 역할에서만 활성화합니다.
        if ((page == "Assist" || page == "Managed") && _hostState == HostUiState.Waiting && !_currentHostSessionIsUnattended && !_hostEnding)
        {
            // Unattended sessions and a host that is already ending are excluded by the condition,
            // so only an ordinary local wait is stopped.
            _ = StopWaitingAsync("지원자 모드로 전환하여 내 PC의 연결 대기를 중지했습니다.", false);
        }

        // 빠른접속 큐 갱신은 지원자 역할이 보이는 경우에만 수행합니다.
        if (page == "Assist" || page == "Managed")
        {
            _ = RefreshQuickSupportQueueAsync(false);
        }
    }

    /// <summary>
    /// Starts services from the stored configuration, or shows the Unconfigured state when there is
    /// none. The message differs when the stored file could not be read. It calls
    /// StartManagementServices directly, without the stop step and lifecycle gate used by
    /// ApplyManagementConfigurationAsync.
    /// </summary>
    private void LoadManagementConfiguration()
    {
        var loaded = _managementSettingsStore.Load();
        if (loaded.Configuration is null)
        {
            ManagedDevices.ReplaceDevices([]);
            ManagedDevices.CanLaunchManagedSession = false;
            ManagedDevices.SetControlServerState(
                ManagedControlServerState.Unconfigured,
                loaded.RecoveredFromInvalidFile
                    ? "저장된 관리 설정을 읽지 못했습니다. 서버 설정을 다시 저장해 주세요."
                    : "관리 서버 주소와 계정 설정이 필요합니다.");
            return;
        }

        StartManagementServices(loaded.Configuration);
    }

    /// <summary>
    /// Installs a fresh client and cancellation source for the given configuration. It clears the
    /// stopping flag that StopManagementServicesCoreAsync leaves set; until this runs,
    /// QueueManagementRefresh refuses work. The list is emptied, and launching is allowed only when
    /// an operator key exists.
    /// </summary>
    private void StartManagementServices(ManagementClientConfiguration configuration)
    {
        _managementServicesStopping = false; _managementDeviceUnauthorized = false;
        _managementConfiguration = configuration;
        _managementOperationCancellation = new CancellationTokenSource();
        _managementClient = ManagementApiClient.CreateDefault(configuration.ServerUri);
        ManagedDevices.ReplaceDevices([]);
        ManagedDevices.CanLaunchManagedSession = configuration.OperatorCredential is not null;

        // The presence service exists only for an enrolled device. Its handlers are attached
        // before Start so the first events are not missed, and they are detached again in
        // StopManagementServicesCoreAsync.
        if (configuration.DeviceEnrollment is not null)
        {
            _managedDevicePresence = new ManagedDevicePresenceService(
                _managementClient,
                configuration.DeviceEnrollment,
                CreateManagementHeartbeatMetadata());
            _managedDevicePresence.StateChanged += ManagedDevicePresence_StateChanged;
            _managedDevicePresence.SessionRequested += ManagedDevicePresence_SessionRequested;
            _managedDevicePresence.ServerLatestVersionReported += ManagedDevicePresence_ServerLatestVersionReported;
            _managedDevicePresence.Start();
        }

        // Avoid presenting an artificial "Offline" result before the first
        // network operation has had a chance to complete.
        if (configuration.OperatorCredential is not null)
        {
            // The initial state follows the configured credentials. An operator key shows
            // Connecting for the inventory, enrollment alone shows Connecting for presence, and
            // neither shows Degraded. The inventory message wins when both exist.
            ManagedDevices.SetControlServerState(
                ManagedControlServerState.Connecting,
                "관리 서버에서 장치목록을 확인하고 있습니다.");
        }
        else if (configuration.DeviceEnrollment is not null)
        {
            ManagedDevices.SetControlServerState(
                ManagedControlServerState.Connecting,
                "이 PC의 온라인 상태를 관리 서버에 등록하고 있습니다.");
        }
        else
        {
            ManagedDevices.SetControlServerState(
                ManagedControlServerState.Degraded,
                "서버 주소는 저장되었지만 운영자 키 또는 장치 등록이 필요합니다.");
        }
        UpdateTrayTooltip();
    }

    /// <summary>
    /// Builds the version as major.minor.build and drops the revision. System.Version reports an
    /// unset build as -1, so Math.Max turns version 2.3 into "2.3.0". A null assembly version gives
    /// an empty string.
    /// </summary>
    private ManagementHeartbeatMetadata CreateManagementHeartbeatMetadata()
    {
        var version = typeof(MainWindow).Assembly.GetName().Version;
        var versionText = version is null
            ? string.Empty
            : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        return new ManagementHeartbeatMetadata(
            null,
            versionText,
            RuntimeInformation.OSDescription,
            true);
    }

    /// <summary>
    /// Replaces the running services with a new configuration. The gate stops a concurrent apply or
    /// shutdown from interleaving its stop and start steps. The closing check after the stop
    /// prevents restarting once shutdown has begun.
    /// </summary>
    private async Task ApplyManagementConfigurationAsync(ManagementClientConfiguration configuration, bool refreshInventory)
    {
        await _managementLifecycleGate.WaitAsync();
        try
        {
            await StopManagementServicesCoreAsync();
            if (_closing)
            {
                return;
            }

            StartManagementServices(configuration);
        }
        finally
        {
            _managementLifecycleGate.Release();
        }

        // The inventory refresh runs after the gate is released, so a shutdown waiting on the gate
        // is not held behind the network fetch.
        if (!_closing && refreshInventory && configuration.OperatorCredential is not null)
        {
            await QueueManagementRefresh(false);
        }
    }

    /// <summary>
    /// Must run while holding `_managementLifecycleGate`. Setting the stopping flag first makes
    /// QueueManagementRefresh refuse new work, and cancelling the token aborts an in-flight fetch.
    /// The flag stays set until the next StartManagementServices.
    /// </summary>
    private async Task StopManagementServicesCoreAsync()
    {
        _managementServicesStopping = true;
        _managementOperationCancellation?.Cancel();
        // The running refresh is awaited before the client is disposed, so the fetch never
        // continues on a disposed client. Non-fatal errors from it are ignored here.
        try { await _managementRefreshTask; } catch (Exception exception) when (!IsFatalException(exception)) { }

        // The field is cleared before disposal, so late StateChanged events fail their sender
        // reference check and are dropped.
        var presence = _managedDevicePresence;
        _managedDevicePresence = null;
        if (presence is not null)
        {
            presence.StateChanged -= ManagedDevicePresence_StateChanged;
            presence.SessionRequested -= ManagedDevicePresence_SessionRequested;
            presence.ServerLatestVersionReported -= ManagedDevicePresence_ServerLatestVersionReported;
            try { await presence.DisposeAsync(); } catch (Exception exception) when (!IsFatalException(exception)) { }
        }

        _managementClient?.Dispose();
        _managementClient = null;
        _managementOperationCancellation?.Dispose();
        _managementOperationCancellation = null;
        // A completed task lets the next QueueManagementRefresh start a new fetch instead of
        // returning the old one.
        _managementRefreshTask = Task.CompletedTask;
        _managementRefreshActive = false;
    }

    /// <summary>
    /// Takes the gate, so shutdown waits for any apply in progress and then stops whatever services
    /// it left running.
    /// </summary>
    private async Task ShutdownManagementAsync()
    {
        await _managementLifecycleGate.WaitAsync();
        try { await StopManagementServicesCoreAsync(); } finally { _managementLifecycleGate.Release(); }
    }

    /// <summary>
    /// Coalesces refreshes. If a silent refresh is running and the user asks for one with feedback,
    /// the same silent task is returned and no toast appears. Nothing starts while stopping or
    /// closing.
    /// </summary>
    private Task QueueManagementRefresh(bool showFeedback)
    {
        if (_managementServicesStopping || _closing)
        {
            return Task.CompletedTask;
        }

        if (!_managementRefreshTask.IsCompleted)
        {
            return _managementRefreshTask;
        }

        _managementRefreshTask = RefreshManagedDevicesAsync(showFeedback);
        return _managementRefreshTask;
    }

    /// <summary>
    /// Fills the managed list from the management server's inventory with the operator key. The
    /// client and cancellation of the running services are captured, so a stop aborts the fetch
    /// and a result for a replaced client is dropped.
    /// </summary>
    private async Task RefreshManagedDevicesAsync(bool showFeedback)
    {
        // All three values are captured once. The later reference check on the client, and the
        // cancellation filter, depend on these snapshots rather than on the fields.
        var client = _managementClient;
        var credential = _managementConfiguration?.OperatorCredential;
        var cancellation = _managementOperationCancellation;
        if (client is null || credential is null || cancellation is null)
        {
            return;
        }

        // Set for the whole fetch and cleared in finally on every path, including the early return
        // after a stale result.
        _managementRefreshActive = true;
        try
        {
            var snapshot = await client.GetDevicesAsync(credential, cancellation.Token);
            if (_closing || _managementServicesStopping || !ReferenceEquals(client, _managementClient))
            {
                return;
            }

            // A device whose session window is still open keeps that mark across the refresh.
            foreach (var device in snapshot.Devices)
            {
                // A device counts as open only while its registered window exists and is neither
                // closing nor closed.
                device.IsLocallyOpen = _managedSessionWindows.TryGetValue(device.Id, out var window) && !window.IsClosingOrClosed;
            }

            ManagedDevices.ReplaceDevices(snapshot.Devices);
            // The message reports the device count from the snapshot, for example 3 devices after
            // a fetch returning three entries.
            ManagedDevices.SetControlServerState(
                ManagedControlServerState.Online,
                $"관리 서버에서 장치 {snapshot.Devices.Count}대를 확인했습니다.");
            if (showFeedback)
            {
                ShowToast("장치 목록을 새로 고쳤습니다.");
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (!IsFatalException(exception))
        {
            // Cancellations caused by a stop were absorbed by the previous filter. Other
            // OperationCanceledExceptions, such as an HTTP client timeout, reach this block and
            // are reported.
            if (_closing || !ReferenceEquals(client, _managementClient))
            {
                return;
            }

            // Only 401 and 403 from the API are treated as a rejected key and shown as Offline.
            // Any other failure shows Degraded with the friendly error text.
            var rejected = exception is ManagementApiException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden };
            var message = rejected
                ? "운영자 API 키가 거부되었습니다. 서버 설정을 확인하세요."
                : $"관리 서버에서 장치목록을 가져오지 못했습니다: {FriendlyError(exception)}";
            ManagedDevices.SetControlServerState(
                rejected ? ManagedControlServerState.Offline : ManagedControlServerState.Degraded,
                message);
            if (showFeedback)
            {
                ShowToast(message);
            }
        }
        finally
        {
            _managementRefreshActive = false;
        }
    }

    /// <summary>
    /// Presence events can arrive on the heartbeat task. They are re-posted to the UI thread with
    /// non-blocking BeginInvoke and handled there. The InvalidOperationException raised while the
    /// dispatcher is shutting down is swallowed.
    /// </summary>
    private void ManagedDevicePresence_StateChanged(object? sender, ManagedDevicePresenceChangedEventArgs e)
    {
        // Presence events may be raised from the background heartbeat task just
        // before application shutdown. Never block that task waiting for a UI
        // thread that the shutdown procedure is already draining.
        if (_closing || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            try { _ = Dispatcher.BeginInvoke(() => ManagedDevicePresence_StateChanged(sender, e)); }
            catch (InvalidOperationException) { }
            return;
        }

        // The sender check drops events from a presence service that has already been stopped or
        // replaced.
        if (_closing || !ReferenceEquals(sender, _managedDevicePresence))
        {
            return;
        }

        // While the operator API is configured, the server-provided inventory
        // is the authoritative online/stale signal for the management list.
        if (_managementConfiguration?.OperatorCredential is not null &&
            e.Status.State != ManagedDevicePresenceState.Unauthorized)
        {
            // For example, with an operator key configured, a presence Online or Degraded event is
            // ignored, but Unauthorized still reaches the switch.
            return;
        }

        // A state without a case here leaves the displayed server state unchanged.
        switch (e.Status.State)
        {
            case ManagedDevicePresenceState.Connecting:
                ManagedDevices.SetControlServerState(
                    ManagedControlServerState.Connecting,
                    "이 PC의 온라인 상태를 관리 서버에 등록하고 있습니다.");
                break;
            case ManagedDevicePresenceState.Online:
                ManagedDevices.SetControlServerState(
                    ManagedControlServerState.Online,
                    "이 PC가 관리 장치로 온라인 상태입니다.");
                break;
            case ManagedDevicePresenceState.Degraded:
                ManagedDevices.SetControlServerState(
                    ManagedControlServerState.Degraded,
                    "관리 서버 연결이 불안정하여 자동으로 다시 시도하고 있습니다.");
                break;
            case ManagedDevicePresenceState.Unauthorized:
                // The flag is cleared again only by StartManagementServices.
                _managementDeviceUnauthorized = true;
                ManagedDevices.SetControlServerState(
                    ManagedControlServerState.Offline,
                    "이 PC의 장치 자격증명이 거부되었습니다. 장치를 다시 등록해 주세요.");
                break;
        }
    }

    /// <summary>
    /// Turns a server grant into an unattended relay host. It serialises starts on
    /// `_unattendedHostGate`, clears any local host, marks the UI as unattended, starts the host
    /// and reports the route to the server. The awaits use ConfigureAwait(false), so UI state is
    /// touched only inside Dispatcher.InvokeAsync.
    /// </summary>
    private async Task ManagedDevicePresence_SessionRequested(
        PendingManagedSessionGrant command, CancellationToken cancellationToken)
    {
        // An expired or unusable grant is dropped before waiting on the gate, for example one
        // whose ExpiresAtUtc is already in the past.
        if (Volatile.Read(ref _closing) ||
            !_windowsSessionAvailable ||
            command.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            return;
        }

        await _unattendedHostGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The same checks run again because waiting behind another start can outlast the grant
            // or overlap shutdown.
            if (Volatile.Read(ref _closing) || !_windowsSessionAvailable ||
                command.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                return;
            }

            ManagementApiClient? client = null;
            ManagementDeviceEnrollment? enrollment = null;
            var needEndExistingHost = false;
            // The client and enrollment are captured on the UI thread at decision time. Later
            // steps use these values even if the configuration changes meanwhile.
            var canStartUnattendedHost = await Dispatcher.InvokeAsync(() =>
            {
                if (_closing || !_windowsSessionAvailable || IsOperatorRoleActive()) return false;
                client = _managementClient;
                enrollment = _managementConfiguration?.DeviceEnrollment;
                if (client is null || enrollment is null) return false;
                // A management command is a direct, authenticated user request
                // to grant control now. It must never wait behind a local
                // softer approval countdown; their cancellation tokens can
                // otherwise race and leave the relay waiting for the viewer.
                CancelQuietly(_automaticHostRestartCancellation);
                CancelQuietly(_hostStartCancellation);
                // A busy host, or a UI not in Ready, marks the host for ending. The suppression
                // flag spans the EndAsync below and is cleared in the next dispatcher step.
                if (_host.State is not (RemoteSessionState.Idle or RemoteSessionState.Ended) ||
                    _hostState != HostUiState.Ready)
                {
                    _suppressHostEndUiOnce = true;
                    needEndExistingHost = true;
                }
                return true;
            }, DispatcherPriority.Normal, cancellationToken);
            if (!canStartUnattendedHost || client is null || enrollment is null) return;

            // Terminate any local ad-hoc host before publishing the relay
            // route. Otherwise the server could authorize the authenticated
            // viewer against a route that a stale local process already owns;
            // the viewer then receives an immediately closed connection.
            if (needEndExistingHost || _host.State is not (RemoteSessionState.Idle or RemoteSessionState.Ended))
            {
                // The host state is read again here, so a host that became active after the UI
                // check is also ended. Errors while ending are ignored, and the cleanup wait
                // follows either way.
                try
                {
                    await _host.EndAsync("새 관리형 원격 연결을 준비합니다.", cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (!IsFatalException(exception))
                {
                }
            }
            using (var cleanupCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The cleanup wait is capped at 8 seconds. The linked source also cancels when the
                // caller's token does.
                cleanupCts.CancelAfter(TimeSpan.FromSeconds(8));
                await _host.WaitForCleanupAsync(cleanupCts.Token).ConfigureAwait(false);
            }

            // Background priority, and it re-checks closing and the operator role. If either
            // blocks, the handler returns before any host start.
            var uiUpdated = await Dispatcher.InvokeAsync(() =>
            {
                _suppressHostEndUiOnce = false;
                if (_closing || !_windowsSessionAvailable || IsOperatorRoleActive()) return false;
                ResetHostVisuals();
                _currentHostSessionIsUnattended = true;
                _activeHostTransportKind = SessionTransportKind.InternetRelay;
                Volatile.Write(
                    ref _activeUnattendedGrant,
                    new UnattendedHostGrantState(command.RequestId, command.OperatorName, command.RequestControl, command.ExpiresAtUtc));
                return true;
            }, DispatcherPriority.Background, cancellationToken);
            if (!uiUpdated) return;

            using var startCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One 15-second limit covers both the host start and the ready report to the server.
            startCts.CancelAfter(TimeSpan.FromSeconds(15));
            HostInvitation? startedInvitation = null;
            try
            {
                startedInvitation = await _host.StartAsync(
                    CreateManagedUnattendedHostOptions(command.RelayUri),
                    startCts.Token).ConfigureAwait(false);
                // The server report needs a route identifier, so a blank one is routed into the
                // failure path below.
                if (string.IsNullOrWhiteSpace(startedInvitation.RelayRouteId))
                {
                    throw new InvalidOperationException("Managed unattended session did not allocate a relay route identifier.");
                }
                // Sends the route, access code, UTC expiry, control flag and operator public key
                // for this request.
                await client.ReportDeviceSessionReadyAsync(
                    enrollment,
                    command.RequestId,
                    startedInvitation.RelayRouteId,
                    startedInvitation.AccessCode,
                    startedInvitation.ExpiresAt.ToUniversalTime(),
                    command.RequestControl,
                    command.OperatorPublicKey,
                    startCts.Token).ConfigureAwait(false);
            }
            catch
            {
                // Every exception, including cancellation, clears the recorded grant atomically
                // before cleanup.
                Interlocked.Exchange(ref _activeUnattendedGrant, null);
                // A started or non-idle host is ended with CancellationToken.None, so an already
                // cancelled token cannot skip cleanup. Otherwise only the UI flags and visuals are
                // reset.
                if (startedInvitation is not null || _host.State is not (RemoteSessionState.Idle or RemoteSessionState.Ended))
                {
                    try
                    {
                        await _host.EndAsync("관리형 원격 연결 준비가 취소되었습니다.", CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (!IsFatalException(exception))
                    {
                    }
                }
                else
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _currentHostSessionIsUnattended = false;
                        ResetHostVisuals();
                    });
                }
                // Rethrown after cleanup, so the caller still observes the failure.
                throw;
            }
        }
        finally
        {
            // The gate is released on every path after it was acquired, including the early
            // returns.
            _unattendedHostGate.Release();
        }
    }

    /// <summary>
    /// Unattended relay settings: codes live 2 minutes and approval times out after 30 seconds. The
    /// 16 ms frame interval caps capture at about 62.5 frames per second (1000 / 16).
    /// </summary>
    private static HostSessionOptions CreateManagedUnattendedHostOptions(Uri relayUri)
    {
        return new HostSessionOptions
        {
            TransportKind = SessionTransportKind.InternetRelay,
            Port = 0,
            RelayUri = relayUri,
            CodeLifetime = TimeSpan.FromMinutes(2),
            ApprovalTimeout = TimeSpan.FromSeconds(30),
            FrameInterval = TimeSpan.FromMilliseconds(16),
            ScreenCapture = ScreenCaptureSettings.InternetLowLatency,
            TileDeltaScreenCapture = ScreenCaptureSettings.InternetTileResponsive
        };
    }

    /// <summary>
    /// A manual refresh asks for feedback, but it joins a refresh already running and inherits that
    /// refresh's feedback setting.
    /// </summary>
    private async void ManagedDevices_RefreshRequested(object? sender, EventArgs e) => await QueueManagementRefresh(true);

    /// <summary>
    /// Registering a device and configuring the server open the same setup dialog.
    /// </summary>
    private async void ManagedDevices_RegisterDeviceRequested(object? sender, EventArgs e) => await ShowManagementSetupAsync();

    private async void ManagedDevices_ConfigureServerRequested(object? sender, EventArgs e) => await ShowManagementSetupAsync();

    /// <summary>
    /// Shows the modal setup dialog and applies the configuration only if it was saved and is
    /// non-null. The closing check repeats after each wait, because shutdown may start while the
    /// dialog or the apply is pending.
    /// </summary>
    private async Task ShowManagementSetupAsync()
    {
        if (_closing)
        {
            return;
        }

        var window = new ManagementSetupWindow(_managementSettingsStore, _managementConfiguration) { Owner = this };
        window.ShowDialog();
        if (!window.HasSavedChanges || window.Configuration is null || _closing)
        {
            return;
        }

        // Re-read any preference changed in the same Settings session before
        // reconfiguring agent identity/startup integration, otherwise a stale
        // snapshot could undo those unrelated questionnaire answers.
        LoadStartupSettings();
        // Stops the old services, starts the new ones and refreshes the inventory when an operator
        // key is present.
        await ApplyManagementConfigurationAsync(window.Configuration, true);
        if (_closing)
        {
            return;
        }

        ShowToast(window.Configuration.DeviceEnrollment is not null
            ? "장치관리 설정을 적용하고 이 PC의 상시 온라인 보고를 시작했습니다."
            : "장치관리 서버 설정을 적용했습니다.");
    }

    private async void ManagedDevices_ConnectRequested(object? sender, ManagedDeviceConnectRequestedEventArgs e)
    {
        await ConnectManagedDeviceAsync(e.Device, e.RequestControl);
    }

    /// <summary>
    /// Opens the metadata editor for one device, which needs an operator key. The client,
    /// credential and services cancellation are captured when the dialog opens. The save callback
    /// links that cancellation with the dialog's own, so stopping the services also cancels an
    /// in-flight save.
    /// </summary>
    private void ManagedDevices_EditRequested(object? sender, ManagedDeviceEditRequestedEventArgs e)
    {
        if (_closing)
        {
            return;
        }

        var client = _managementClient;
        var credential = _managementConfiguration?.OperatorCredential;
        var cancellation = _managementOperationCancellation;
        if (client is null || credential is null || cancellation is null)
        {
            ShowToast("장치 정보 변경에는 관리 서버 및 운영자 API 키 설정이 필요합니다.");
            return;
        }

        // 관리 서버 메타데이터(이름/사이트/그룹) 변경 요청.
        var device = e.Device;
        var editor = new ManagedDeviceEditWindow(
            device,
            async (update, requestCancellation) =>
            {
                // 메인 창은 종료 전이므로 _managementOperationCancellation이 null이 아닙니다.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellation.Token, requestCancellation);
                return await client.UpdateDeviceAsync(credential, device.Id, update, linked.Token);
            })
        {
            Owner = this
        };
        if (editor.ShowDialog() != true || editor.UpdatedDevice is not { } updated || _closing)
        {
            return;
        }

        // 이름 등은 실시간 장치 상태가 아닌 인벤토리 자료이므로 표시 모델만 갱신합니다.
        device.Name = updated.Name;
        device.SiteName = updated.SiteName;
        device.GroupName = updated.GroupName;
        if (_managedSessionWindows.TryGetValue(device.Id, out var remoteWindow) && !remoteWindow.IsClosed)
        {
            // The title has the form "Name (Site)", for example "PC-1 (Lab)", or just "PC-1" when
            // the site is blank.
            var remoteTitle = string.IsNullOrWhiteSpace(updated.SiteName)
                ? updated.Name
                : updated.Name + " (" + updated.SiteName + ")";
            remoteWindow.UpdatePeerDisplayName(remoteTitle);
        }
        ManagedDevices.NotifyDeviceMetadataUpdated();
        // The current server state is kept; only the status message changes.
        ManagedDevices.SetControlServerState(ManagedDevices.ControlServerState,
            "'" + updated.Name + "' 장치 정보를 저장했습니다.");
        ShowToast("장치 이름을 '" + updated.Name + "'(으)로 변경했습니다.");
    }

    /// <summary>
    /// Creates a session window and wires it into history, view preferences and the session banner.
    /// On a work area of at least 800×500, the size is limited to the area minus 24 px margins and
    /// the window cascades. For example, a 1200×800 window on a 1920×1040 area gets anchor (290,
    /// 64), and the third window shifts 56 px. Offsets repeat every six windows, and the clamp
    /// keeps the window inside the work area.
    /// </summary>
    private RemoteSessionWindow CreateAndRegisterRemoteSessionWindow(string peerDisplayName, string? managedDeviceId = null)
    {
        var window = new RemoteSessionWindow(peerDisplayName, _userStartupSettings.PreferredRemoteView, managedDeviceId);
        var workArea = SystemParameters.WorkArea;
        const double sideMargin = 24;
        if (workArea.Width >= 800 && workArea.Height >= 500)
        {
            window.Width = Math.Min(window.Width, Math.Max(760, workArea.Width - sideMargin * 2));
            window.Height = Math.Min(window.Height, Math.Max(460, workArea.Height - sideMargin * 2));
            var offset = _sessionWindowCascadeIndex++ % 6 * 28.0;
            var anchorLeft = workArea.Left +
                             Math.Max(0, (workArea.Width - window.Width) / 2 - 70);
            var anchorTop = workArea.Top +
                            Math.Max(0, (workArea.Height - window.Height) / 2 - 56);
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = Math.Clamp(
                anchorLeft + offset,
                workArea.Left,
                Math.Max(workArea.Left, workArea.Right - window.Width));
            window.Top = Math.Clamp(
                anchorTop + offset,
                workArea.Top,
                Math.Max(workArea.Top, workArea.Bottom - window.Height));
        }
        // History rows go in newest first. A view change is stored through the scale mode, then
        // saved and applied.
        _remoteSessionWindows.Add(window);
        window.HistoryRecorded += (_, row) =>
        {
            if (!_closing)
            {
                _history.Insert(0, row);
                UpdateHistoryEmptyState();
            }
        };
        window.PreferredViewChanged += (_, preference) =>
        {
            if (_closing)
            {
                return;
            }
            // The saved preference is written from the scale mode, and the scale combo then shows
            // what was saved.
            _remoteViewScaleMode = ToRemoteViewScaleMode(preference);
            PersistUsabilityPreferences();
            ApplyUsabilityPreferences();
        };
        window.SessionActivityChanged += (_, _) =>
        {
            if (!_closing)
            {
                UpdateGlobalSessionBanner();
            }
        };
        window.Closed += (_, _) =>
        {
            // The window is removed even during closing, so CloseAllRemoteSessionWindowsAsync sees
            // an accurate list.
            _remoteSessionWindows.Remove(window);
            if (!_closing)
            {
                UpdateGlobalSessionBanner();
            }
        };
        return window;
    }

    private async Task CloseAllRemoteSessionWindowsAsync(string reason)
    {
        // A snapshot is taken because each window's Closed handler removes it from the list while
        // the closes run.
        var windows = _remoteSessionWindows.Where(window => !window.IsClosed).ToArray();
        if (windows.Length == 0)
        {
            return;
        }

        await Task.WhenAll(windows.Select(window => window.CloseFromApplicationShutdownAsync(reason)));
    }

    /// <summary>
    /// Starts or focuses a managed session window for one device. It refuses the enrolled PC itself
    /// and refuses while the host role is active. A local wait is stopped first, and the checks run
    /// again after each await.
    /// </summary>
    private async Task ConnectManagedDeviceAsync(ManagedDevice device, bool requestControl)
    {
        if (_closing)
        {
            return;
        }

        // 동일 장치에 이미 진행 중인 원격 세션 창이 있으면 새로 시작하지 않고 해당 창으로 이동합니다.
        if (_managedSessionWindows.TryGetValue(device.Id, out var existing) && !existing.IsClosingOrClosed)
        {
            existing.BringToFront();
            ShowToast("'" + device.Name + "' 원격 제어 창으로 이동했습니다.");
            return;
        }

        var selfDeviceId = _managementConfiguration?.DeviceEnrollment?.DeviceId;
        // Self-detection compares device ids ordinally with this PC's enrollment id, and applies
        // only when that id is non-blank.
        if (!string.IsNullOrWhiteSpace(selfDeviceId) && string.Equals(device.Id, selfDeviceId, StringComparison.Ordinal))
        {
            ShowToast("현재 사용 중인 내 PC 자신에게는 원격 연결할 수 없습니다.");
            return;
        }

        var client = _managementClient;
        var credential = _managementConfiguration?.OperatorCredential;
        if (client is null || credential is null)
        {
            ShowToast("먼저 관리 서버 주소와 운영자 API 키를 설정해 주세요.");
            return;
        }

        // Parses as (Waiting or ApprovalPending) && !_hostEnding, so a host that is already
        // ending is not stopped a second time.
        if (_hostState is HostUiState.Waiting or HostUiState.ApprovalPending && !_hostEnding)
        {
            // 현재 접속 대기 중인 호스트가 있으면 해당 대기만 종료하고 기다립니다.
            await StopWaitingAsync("원격 지원을 시작하기 위해 내 PC의 연결 대기를 중지했습니다.", false);
            // The host's cleanup is awaited so the role check below sees the settled state.
            await _host.WaitForCleanupAsync();
        }
        if (_closing)
        {
            return;
        }

        if (IsHostRoleActive())
        {
            ShowToast("지원받기 역할이 활성화된 동안에는 동시에 원격 지원을 시작할 수 없습니다.");
            return;
        }

        // 교착 상태나 빠른 재시도에 대비해 다시 한 번 확인합니다.
        if (_managedSessionWindows.TryGetValue(device.Id, out existing) && !existing.IsClosingOrClosed)
        {
            existing.BringToFront();
            return;
        }

        // A blank operator name box is filled with the resolved name, which is then persisted.
        var supporter = ResolveOperatorDisplayName();
        if (string.IsNullOrWhiteSpace(OperatorNameBox.Text))
        {
            OperatorNameBox.Text = supporter;
        }
        PersistUsabilityPreferences();
        var title = string.IsNullOrWhiteSpace(device.SiteName) ? device.Name : device.Name + " (" + device.SiteName + ")";
        _lastConnectedManagedDevice = device;
        _lastManagedRequestControl = requestControl;
        // The device is marked open and the list redrawn before the session starts.
        device.IsLocallyOpen = true;
        ManagedDevices.RefreshPresentation();

        var sessionWindow = CreateAndRegisterRemoteSessionWindow(title, device.Id);
        // The window is registered by device id before Show, so a second connect finds it and
        // brings it forward.
        _managedSessionWindows[device.Id] = sessionWindow;
        sessionWindow.Show();
        sessionWindow.Activate();
        UpdateGlobalSessionBanner();
        ShowToast("새 창에서 '" + title + "' 원격 연결을 시작합니다.");

        var deviceFingerprint = CreateDeviceFingerprint();
        // Not awaited. The request delegate reads the current client and credential on each call,
        // so it uses the configuration in force when the window asks and throws if that
        // configuration was cleared.
        sessionWindow.StartManagedSessionAsync(
            device,
            requestControl,
            cancellationToken =>
            {
                var currentClient = _managementClient;
                var currentCredential = _managementConfiguration?.OperatorCredential;
                if (currentClient is null || currentCredential is null)
                {
                    throw new InvalidOperationException("관리 서버 설정이 해제되었습니다.");
                }
                return currentClient.RequestDeviceSessionAsync(currentCredential, device.Id, supporter, requestControl, device.AgentVersion, cancellationToken);
            },
            supporter,
            deviceFingerprint);
    }

    /// <summary>
    /// Returns the first candidate that stays non-blank after trimming and after removing control
    /// and Unicode format characters. For example, a name box holding only zero-width spaces falls
    /// through to the saved display name. Results longer than 80 characters are cut to the first
    /// 80.
    /// </summary>
    private string ResolveOperatorDisplayName()
    {
        foreach (var candidate in new[]
                 {
                     OperatorNameBox.Text,
                     _userStartupSettings.OperatorDisplayName,
                     Environment.UserName,
                     Environment.MachineName,
                     "원격 지원 담당자"
                 })
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            var trimmed = candidate.Trim();
            var safeCharacters = new string(
                trimmed.Where(character =>
                    !char.IsControl(character) &&
                    char.GetUnicodeCategory(character) != UnicodeCategory.Format)
                .ToArray());
            var safeName = safeCharacters.Trim();
            if (safeName.Length > 0)
            {
                return safeName.Length <= 80 ? safeName : safeName[..80];
            }
        }

        return "원격 지원 담당자";
    }
}
