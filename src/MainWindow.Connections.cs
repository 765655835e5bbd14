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
using RemoteSupport.App.Services.Logging;
using RemoteSupport.App.Services.Authentication.Mfa;
using RemoteSupport.App.Services.Updates;
using TB = System.Windows.Controls.TextBlock;
using TBox = System.Windows.Controls.TextBox;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SharpGen.Runtime;

namespace RemoteSupport.App;

public partial class MainWindow
{
    private sealed record ReadyIncrementalRenderItem(ScreenFrameReceivedEventArgs Args, IncrementalScreenFrameMessage Message);

    private sealed record PreparedIncrementalTileBatch(
        bool NeedsKeyframe,
        bool HasCursorUpdate,
        IReadOnlyList<RgbStripeTilePayload> Tiles,
        object WaiterToken,
        bool IsWaitingForFullKeyframe);
    private sealed class DecodedH264BatchResult
    {
        public List<DecodedBgr24Frame> Frames { get; } = new();
        public List<PendingScreenDisplayFrameEx> PendingFrames { get; } = new();
    }

    private async void DeleteManagedDevice_Click(object sender, RoutedEventArgs e)
    {
        await DeleteManagedDeviceAsync(ResolveManagedDeviceFromSender(sender));
    }

    private async void DeleteManagedDevice_Requested(object sender, ManagedDeviceDeleteRequestedEventArgs e)
    {
        // Only this path has a 15-second limit; the click path passes no token.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await DeleteManagedDeviceAsync(e.Device, cancellation.Token);
    }

    private async Task DeleteManagedDeviceAsync(ManagedDevice device, CancellationToken ct = default)
    {
        // A sender that resolves to no device does nothing.
        if (device == null)
        {
            return;
        }

        // The local PC is refused before any dialog, by comparing both codes after normalization
        // with an ordinal match.
        if (string.Equals(_managedDeviceAccessService.NormalizeCode(device.OverlayDeviceIdDisplay), _managedDeviceAccessService.NormalizedLocalDeviceCode, StringComparison.Ordinal))
        {
            SetInfoPanel("자기 자신은 삭제할 수 없습니다.", "", false);
            return;
        }

        FocusDialogHost(AppDialogHost);
        var confirmed = await AppDialogService.ConfirmAsync(
            this,
            "같은 계정 PC 삭제",
            $"선택한 PC를 삭제하시겠습니까?{Environment.NewLine}{device.DeviceName}  {device.OverlayDeviceIdDisplay}{Environment.NewLine}{Environment.NewLine}로그인한 기기 목록과 다른 Remote Support 관리 목록에서 제거됩니다.",
            AppDialogHost);
        if (!confirmed)
        {
            return;
        }

        SetInfoPanel("PC를 삭제하는 중입니다...", "", true);

        var response = await _managedDeviceDeletionService.DeleteAsync(device, ct);
        // On failure the error goes to both the panel and a dialog, and the list is refreshed only
        // on success.
        if (!response.Success)
        {
            SetInfoPanel("삭제 실패", response.ErrorMessage, false);
            await AppDialogService.ConfirmAsync(this, "같은 계정 PC 삭제", response.ErrorMessage, AppDialogHost);
            return;
        }

        SetInfoPanel("삭제 완료", $"{device.DeviceName} {device.OverlayDeviceIdDisplay} 항목이 제거되었습니다.", true);
        await RefreshManagedDevicesAsync(showFeedback: false);
    }

    private async Task<string> RegisterQuickSupportRoomBeforeShowAsync(string? requestId, string? webSecret, string? name)
    {
        // While closing, nothing is stored or shown and the PIN is empty.
        if (_closing)
        {
            return "";
        }

        // Blank arguments keep the earlier pending values; non-blank ones are trimmed.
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
            // A new wait starts only from Idle and outside the operator role, and relay mode is
            // selected first so the wait goes over the internet relay. Input channels are not
            // started here.
            if (_hostState == HostUiState.Idle && !IsOperatorRoleActive())
            {
                SelectConnectionMode(HostConnectionModeCombo, SessionTransportKind.InternetRelay);
                await StartHostWaitingAsync(startInputChannels: false);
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

        // The current PIN field is returned even when starting or registering threw above.
        return _hostQuickSupportDisplayPin;
    }
}
