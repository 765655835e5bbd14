/*
 * Deletes a managed device from the management server after the user confirms it. It also brings
 * the window forward to register a quick-support room for an incoming web request and return a
 * PIN. Both paths check _closing first and read shared window state: the management client,
 * configuration and cancellation source for deletes, and the host state, relay route and access
 * code for the room.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Threading;
using System.Threading.Channels;
using RemoteSupport.App.Models;
using RemoteSupport.App.Services;
using TB = System.Windows.Controls.TextBlock;
using TBox = System.Windows.Controls.TextBox;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SharpGen.Runtime;

namespace RemoteSupport.App;

public partial class MainWindow
{
    /// <summary>
    /// No token is passed here, so the server call can only be stopped by a management stop or the
    /// 15-second limit.
    /// </summary>
    private async void ManagedDevices_DeleteRequested(object? sender, ManagedDeviceDeleteRequestedEventArgs e)
    {
        // The whole delete, dialog excluded, is limited to 15 seconds.
        await DeleteManagedDeviceAsync(e.Device);
    }

    private async Task DeleteManagedDeviceAsync(ManagedDevice device, CancellationToken cancellationToken = default)
    {
        // A null device or a closing window ends the request without a toast or dialog.
        if (device == null || _closing)
        {
            return;
        }

        // This PC's own enrollment is refused before any dialog, with an ordinal match.
        if (string.Equals(device.Id, _managementConfiguration?.DeviceEnrollment?.DeviceId, StringComparison.Ordinal))
        {
            ShowToast("자기 자신은 삭제할 수 없습니다.");
            return;
        }

        // These values are copied into locals before the modal dialog, so the server call uses the
        // client, credential and cancellation source read here.
        var client = _managementClient;
        var credential = _managementConfiguration?.OperatorCredential;
        var cancellation = _managementOperationCancellation;
        if (client is null || credential is null || cancellation is null)
        {
            ShowToast("장치 삭제에는 관리 서버 및 운영자 API 키 설정이 필요합니다.");
            return;
        }

        var confirmed = MessageBox.Show(
            this,
            $"선택한 PC를 삭제하시겠습니까?{Environment.NewLine}{device.Name}  {device.Id}{Environment.NewLine}{Environment.NewLine}관리 목록에서 제거됩니다.",
            "관리 장치 삭제",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
        // _closing is checked again because the window may start closing while the dialog is open.
        if (!confirmed || _closing)
        {
            return;
        }

        // The current control server state is passed back unchanged, so only the status text
        // changes.
        ManagedDevices.SetControlServerState(ManagedDevices.ControlServerState, "PC를 삭제하는 중입니다...");

        try
        {
            // A management stop also aborts the delete.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token, cancellationToken);
            linked.CancelAfter(TimeSpan.FromSeconds(15));
            await client.DeleteDeviceAsync(credential, device.Id, linked.Token);
        }
        catch (Exception exception) when (!IsFatalException(exception))
        {
            var message = $"장치를 삭제하지 못했습니다: {FriendlyError(exception)}";
            ManagedDevices.SetControlServerState(ManagedDevices.ControlServerState, message);
            MessageBox.Show(this, message, "관리 장치 삭제", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The row is removed locally only after the server call succeeds. The quiet refresh then
        // reloads the list from the server.
        ManagedDevices.RemoveDevice(device.Id);
        ManagedDevices.SetControlServerState(ManagedDevices.ControlServerState, $"{device.Name} 항목이 제거되었습니다.");
        await RefreshManagedDevicesAsync(showFeedback: false);
    }

    /// <summary>
    /// Returns _hostQuickSupportDisplayPin, or an empty string if the window is closing.
    /// </summary>
    private async Task<string> RegisterQuickSupportRoomBeforeShowAsync(string? requestId, string? webSecret, string? name)
    {
        if (_closing)
        {
            return "";
        }

        // A blank argument keeps the value stored by an earlier call instead of clearing it.
        if (!string.IsNullOrWhiteSpace(requestId))
        {
            _pendingWebRequestId = requestId.Trim();
        }

        if (!string.IsNullOrWhiteSpace(webSecret))
        {
            _pendingWebSecret = webSecret.Trim();
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            QuickSupportRequesterNameBox.Text = name.Trim();
        }

        RestoreFromTray();
        ShowPage("Receive");

        try
        {
            // A new wait starts only from Ready and outside the operator role, and relay mode is
            // selected first so the wait goes over the internet relay.
            if (_hostState == HostUiState.Ready && !IsOperatorRoleActive())
            {
                SelectConnectionMode(HostConnectionModeCombo, SessionTransportKind.InternetRelay);
                await StartHostWaitingAsync(isAutomatic: false);
            }
            else if (_hostState == HostUiState.Waiting
                     && !string.IsNullOrWhiteSpace(_hostRelayRouteId)
                     && !string.IsNullOrWhiteSpace(_hostAccessCodeRaw))
            {
                await RegisterQuickSupportRoomBestEffortAsync(_hostRelayRouteId, _hostAccessCodeRaw);
            }
        }
        catch
        {
        }

        return _hostQuickSupportDisplayPin;
    }
}
