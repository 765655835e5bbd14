/*
 * A modal dialog edits a managed device's name, site and group. It checks the input locally,
 * normalizes it and passes the update to a save callback from the caller. On success it closes
 * with the device the callback returned, exposed as UpdatedDevice. The _isBusy and _closing flags
 * and a per-save CancellationTokenSource tie the save click, the cancel button and window closing
 * together: cancelling or closing cancels a save in flight, and a result that arrives after
 * closing has begun is dropped. Expected failures are turned into Korean messages shown in the
 * status panel.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using RemoteSupport.App.Models;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Views;

public partial class ManagedDeviceEditWindow : Window
{
    private readonly ManagedDevice _device;
    private readonly Func<ManagementDeviceMetadataUpdate, CancellationToken, Task<ManagedDevice>> _saveCallback;
    private CancellationTokenSource? _saveCancellation;
    private bool _isBusy;
    private bool _closing;

    public ManagedDeviceEditWindow(
        ManagedDevice device,
        Func<ManagementDeviceMetadataUpdate, CancellationToken, Task<ManagedDevice>> saveCallback)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _saveCallback = saveCallback ?? throw new ArgumentNullException(nameof(saveCallback));
        InitializeComponent();

        // Ids longer than 8 characters show only their last 8, so a 36-character id shows its
        // final 8; shorter ids are shown whole.
        var idSuffix = device.Id.Length <= 8 ? device.Id : device.Id[^8..];
        var agentVersion = string.IsNullOrWhiteSpace(device.AgentVersion)
            ? "-"
            : "v" + device.AgentVersion;

        DeviceSubtitleText.Text =
            $"현재 이름: {device.Name} · 상태: {device.StatusText} · 에이전트 {agentVersion} (ID …{idSuffix})";
        DeviceNameTextBox.Text = device.Name;
        SiteNameTextBox.Text = device.SiteName;
        GroupNameTextBox.Text = device.GroupName;
    }

    public ManagedDevice? UpdatedDevice { get; private set; }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        DeviceNameTextBox.Focus();
        DeviceNameTextBox.SelectAll();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores repeat clicks while a save is running or once the window has started closing.
        if (_isBusy || _closing)
        {
            return;
        }

        StatusBorder.Visibility = Visibility.Collapsed;
        var name = DeviceNameTextBox.Text.Trim();
        // The name is required and may not hold any control character; site and group may be
        // empty.
        if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl))
        {
            ShowError("PC 이름을 입력해 주세요. (제어 문자는 사용할 수 없습니다)");
            DeviceNameTextBox.Focus();
            return;
        }

        var siteName = SiteNameTextBox.Text.Trim();
        var groupName = GroupNameTextBox.Text.Trim();
        if (siteName.Any(char.IsControl) || groupName.Any(char.IsControl))
        {
            ShowError("사업장 및 그룹 이름에 제어 문자를 사용할 수 없습니다.");
            return;
        }

        ManagementDeviceMetadataUpdate update;
        try
        {
            // Normalize can still throw ArgumentException on input that passed the checks above,
            // so that case becomes a format message and never reaches the callback.
            update = new ManagementDeviceMetadataUpdate(name, siteName, groupName).Normalize();
        }
        catch (ArgumentException)
        {
            ShowError("입력한 PC 이름 형식을 확인해 주세요.");
            DeviceNameTextBox.Focus();
            return;
        }

        // Each save gets its own source, and the finally block disposes it and clears it, so
        // cancel and closing reach it only while a save is in flight.
        _saveCancellation = new CancellationTokenSource();
        SetBusy(true);

        try
        {
            var updatedDevice = await _saveCallback(update, _saveCancellation.Token).ConfigureAwait(true);
            // If closing began during the await, the result is discarded, and DialogResult and
            // Close are not touched again.
            if (_closing)
            {
                return;
            }

            UpdatedDevice = updatedDevice;
            DialogResult = true;
            Close();
        }
        catch (OperationCanceledException) when (_saveCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (IsExpectedException(exception))
        {
            // Only the types in IsExpectedException get here. A cancellation this window asked for
            // was already swallowed above, and any other exception escapes this async void
            // handler.
            ShowError(GetKoreanErrorMessage(exception));
        }
        finally
        {
            _saveCancellation.Dispose();
            _saveCancellation = null;
            // If the window is closing, the controls stay disabled.
            if (!_closing)
            {
                SetBusy(false);
            }
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            // Requests cancellation of the pending save; the save handler's finally block still
            // runs and clears the source.
            _saveCancellation?.Cancel();
        }

        DialogResult = false;
        Close();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Fires for every close path, including the title-bar button. _closing is set before
        // cancelling so the awaited save sees it and returns quietly.
        _closing = true;
        _saveCancellation?.Cancel();
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        DeviceNameTextBox.IsEnabled = !busy;
        SiteNameTextBox.IsEnabled = !busy;
        GroupNameTextBox.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy;
        SaveButton.Content = busy ? "저장 중…" : "저장";
        SavingHintText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowError(string message)
    {
        StatusText.Text = message;
        StatusBorder.Visibility = Visibility.Visible;
    }

    private static bool IsExpectedException(Exception exception)
    {
        return exception is ManagementApiException or ManagementProtocolException or HttpRequestException
            or TaskCanceledException or IOException or ArgumentException or InvalidOperationException;
    }

    private static string GetKoreanErrorMessage(Exception exception)
    {
        if (exception is ManagementApiException apiException)
        {
            // Codes are compared in lower case, so "RATE_LIMITED" matches. A null or unknown code
            // falls back to the HTTP status, and a missing status prints as HTTP 0.
            return apiException.ErrorCode?.ToLowerInvariant() switch
            {
                "device_not_found" => "선택한 장치가 관리 서버 목록에서 이미 제거되었습니다. 새로 고침 후 확인해 주세요.",
                "invalid_request" => "입력한 이름·사업장·그룹 형식이 허용되지 않습니다.",
                "storage_unavailable" => "관리 서버가 변경 사항을 저장하지 못했습니다. 잠시 후 다시 시도해 주세요.",
                "rate_limited" => "요청이 너무 많습니다. 잠시 후 다시 시도해 주세요.",
                _ => apiException.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "운영자 API 키가 올바르지 않습니다. [서버 설정]을 확인해 주세요.",
                    HttpStatusCode.Forbidden => "장치 정보를 변경할 권한이 없습니다.",
                    HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed =>
                        "관리 서버가 아직 장치 이름 변경 기능(v1.0.5)으로 업데이트되지 않았습니다.",
                    HttpStatusCode.TooManyRequests => "요청이 너무 많습니다. 잠시 후 다시 시도해 주세요.",
                    _ => $"관리 서버가 요청을 처리하지 못했습니다. (HTTP {(int)apiException.StatusCode.GetValueOrDefault()})"
                }
            };
        }

        // A TaskCanceledException that is not this window's own cancellation, such as a timeout,
        // reports a timeout. IOException, ArgumentException and InvalidOperationException get the
        // generic message.
        return exception is TaskCanceledException
            ? "관리 서버 응답 시간이 초과되었습니다."
            : exception is ManagementProtocolException
                ? "관리 서버 응답 형식이 올바르지 않습니다."
                : exception is HttpRequestException
                    ? "관리 서버에 연결할 수 없습니다. 네트워크 상태를 확인해 주세요."
                    : "장치 정보를 변경하지 못했습니다. 잠시 후 다시 시도해 주세요.";
    }
}
