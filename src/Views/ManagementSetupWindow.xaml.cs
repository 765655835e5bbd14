/*
 * Provides a window for setting the management server address, storing or removing an operator API
 * key, checking the server, issuing one-time enrollment codes and enrolling this PC. Each action
 * first builds a candidate configuration from the form with TryCreateCandidateConfiguration. If a
 * changed endpoint would drop stored data, it asks for confirmation. Only after any server call
 * succeeds does it write the candidate through Persist, which saves it, replaces Configuration and
 * refreshes the indicators. Network actions run through ExecuteExclusiveAsync, which allows one
 * operation at a time, disables inputs through SetBusy and turns expected exceptions into status
 * messages. Closing cancels the running operation and clears typed secrets.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Views;

public partial class ManagementSetupWindow : Window
{
    /// <summary>
    /// Fallback shown in the address box when the constructor receives no configuration.
    /// </summary>
    public static readonly Uri DefaultServerUri = new("https://relay.example/");

    /// <summary>
    /// Static brush triplets for the shared status panel; ShowSuccess, ShowError and
    /// ShowInformation each pick one background, border and foreground set.
    /// </summary>
    private static readonly Brush SuccessBackground = new SolidColorBrush(Color.FromRgb(234, 248, 240));
    private static readonly Brush SuccessBorder = new SolidColorBrush(Color.FromRgb(189, 231, 207));
    private static readonly Brush SuccessForeground = new SolidColorBrush(Color.FromRgb(23, 115, 72));
    private static readonly Brush ErrorBackground = new SolidColorBrush(Color.FromRgb(255, 243, 243));
    private static readonly Brush ErrorBorder = new SolidColorBrush(Color.FromRgb(244, 195, 195));
    private static readonly Brush ErrorForeground = new SolidColorBrush(Color.FromRgb(176, 39, 39));
    private static readonly Brush InformationBackground = new SolidColorBrush(Color.FromRgb(238, 247, 255));
    private static readonly Brush InformationBorder = new SolidColorBrush(Color.FromRgb(188, 217, 246));
    private static readonly Brush InformationForeground = new SolidColorBrush(Color.FromRgb(13, 95, 191));

    private readonly ManagementSettingsStore _settingsStore;
    /// <summary>
    /// Non-null only while ExecuteExclusiveAsync is running, so Window_Closing cancels a live
    /// operation or does nothing.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Raw code of the ticket currently shown, or null when the panel is hidden; used by the copy
    /// button and compared with the code entered during enrollment.
    /// </summary>
    private string? _issuedCode;
    /// <summary>
    /// Set only through SetBusy; blocks re-entry into ExecuteExclusiveAsync and makes the
    /// synchronous save and remove handlers return early.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set once in Window_Closing; stops new operations from starting and suppresses the
    /// cancellation message.
    /// </summary>
    private bool _closing;

    public ManagementSetupWindow(
        ManagementSettingsStore settingsStore,
        ManagementClientConfiguration? configuration = null)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        Configuration = configuration;
        InitializeComponent();
        // Must follow InitializeComponent because it writes to controls that the generated code
        // creates.
        InitializePresentation();
    }

    /// <summary>
    /// Either the configuration passed in or the last one successfully persisted; together with
    /// HasSavedChanges it tells the owner what the window left behind.
    /// </summary>
    public ManagementClientConfiguration? Configuration { get; private set; }
    public bool HasSavedChanges { get; private set; }

    private void InitializePresentation()
    {
        ServerUrlTextBox.Text = (Configuration?.ServerUri ?? DefaultServerUri).AbsoluteUri;
        DeviceNameTextBox.Text = Environment.MachineName;
        // The code-issuing device name starts blank, while the enrollment device name defaults to
        // this machine's name.
        CodeDeviceNameTextBox.Text = string.Empty;
        UpdateCredentialState();
        UpdateEnrollmentState();
    }

    private async void VerifyServerButton_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteExclusiveAsync(async cancellationToken =>
        {
            // Listing devices needs the operator key; validation failures have already shown their
            // own error, so the lambda simply returns.
            if (!TryCreateCandidateConfiguration(requireOperatorCredential: true, out var candidate, out var endpointChanged))
            {
                return;
            }

            if (!ConfirmEndpointChange(endpointChanged))
            {
                return;
            }

            using var client = ManagementApiClient.CreateDefault(candidate.ServerUri);
            // The null-forgiving operator holds because TryCreateCandidateConfiguration rejects a
            // missing credential when requireOperatorCredential is true.
            var snapshot = await client.GetDevicesAsync(candidate.OperatorCredential!, cancellationToken)
                .ConfigureAwait(true);
            // If the window started closing while the request was in flight, this throws so a
            // completed request is still not persisted; ExecuteExclusiveAsync swallows it quietly
            // because _closing is set.
            cancellationToken.ThrowIfCancellationRequested();

            // Persisting only after a successful call means an unreachable server or a rejected
            // key never overwrites the saved settings.
            Persist(candidate);
            ShowSuccess($"관리 서버 연결을 확인했습니다. 등록된 장치 {snapshot.Devices.Count:N0}대를 확인했습니다.");
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Saves without contacting the server and without requiring a key, so it handles its own
    /// exceptions instead of using ExecuteExclusiveAsync.
    /// </summary>
    private void SaveServerButton_Click(object sender, RoutedEventArgs e)
    {
        // Short-circuit order matters: the busy check runs first, then validation (which shows its
        // own error), and only then the confirmation dialog.
        if (_isBusy ||
            !TryCreateCandidateConfiguration(requireOperatorCredential: false, out var candidate, out var endpointChanged) ||
            !ConfirmEndpointChange(endpointChanged))
        {
            return;
        }

        try
        {
            Persist(candidate);
            // The message depends on whether the candidate carries a key, either typed now or kept
            // from an unchanged endpoint.
            ShowInformation(candidate.OperatorCredential is null
                ? "서버 주소를 저장했습니다. 운영자 기능을 쓰려면 API 키를 입력하고 연결을 확인하세요."
                : "관리 서버 설정을 안전하게 저장했습니다.");
        }
        catch (Exception exception) when (IsExpectedUiException(exception))
        {
            ShowError(GetKoreanErrorMessage(exception));
        }
    }

    private void RemoveOperatorKeyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        if (Configuration?.OperatorCredential is null)
        {
            ShowInformation("이 PC에 저장된 운영자 API 키가 없습니다.");
            return;
        }

        var result = System.Windows.MessageBox.Show(
            this,
            "이 PC에 저장된 운영자 API 키를 제거하시겠습니까? 장치목록 조회와 등록 코드 발급은 새 키를 저장할 때까지 사용할 수 없습니다. 이 PC의 장치 등록은 유지됩니다.",
            "운영자 API 키 제거",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (result != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Configuration is non-null here because of the earlier check; the server address and
            // device enrollment are kept and only the key is dropped.
            Persist(Configuration.WithOperatorCredential(null));
            ShowSuccess("이 PC에 저장된 운영자 API 키를 제거했습니다.");
        }
        catch (Exception exception) when (IsExpectedUiException(exception))
        {
            ShowError(GetKoreanErrorMessage(exception));
        }
    }

    private async void IssueCodeButton_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteExclusiveAsync(async cancellationToken =>
        {
            // Hidden before validation so that a failed or cancelled request never leaves an
            // earlier code on screen or copyable.
            HideIssuedCode();

            if (!TryCreateCandidateConfiguration(requireOperatorCredential: true, out var candidate, out var endpointChanged))
            {
                return;
            }

            if (!ConfirmEndpointChange(endpointChanged))
            {
                return;
            }

            // The three defaults are passed exactly as typed, with no trimming or validation in
            // this window.
            var defaults = new ManagementEnrollmentDefaults(
                CodeDeviceNameTextBox.Text,
                CodeSiteNameTextBox.Text,
                CodeGroupNameTextBox.Text);
            using var client = ManagementApiClient.CreateDefault(candidate.ServerUri);
            var ticket = await client.CreateEnrollmentCodeAsync(
                    candidate.OperatorCredential!,
                    defaults,
                    cancellationToken)
                .ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();

            // Persisting here also stores a newly typed key once the server has accepted it.
            Persist(candidate);
            ShowIssuedCode(ticket);
            ShowSuccess("일회용 등록 코드를 발급했습니다. 대상 PC에서 만료 전에 한 번만 사용하세요.");
        }).ConfigureAwait(true);
    }

    private async void EnrollThisDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteExclusiveAsync(async cancellationToken =>
        {
            // Normalized first, so a malformed code fails before any dialog appears; the
            // normalized value is also what gets compared with _issuedCode later.
            if (!ManagementEnrollmentCode.TryNormalize(EnrollmentCodeTextBox.Text, out var enrollmentCode))
            {
                ShowError("등록 코드(영문·숫자 8자리 또는 숫자 6자리)를 확인해 주세요.");
                EnrollmentCodeTextBox.Focus();
                return;
            }

            // No operator key is required, because the server call below sends the enrollment code
            // and identity, not the operator credential.
            if (!TryCreateCandidateConfiguration(requireOperatorCredential: false, out var candidate, out var endpointChanged))
            {
                return;
            }

            if (!ConfirmEndpointChange(endpointChanged))
            {
                return;
            }

            // The candidate keeps an enrollment only when the endpoint is unchanged, so this
            // warning applies to re-enrolling against the same server; a changed endpoint was
            // already confirmed above.
            if (candidate.DeviceEnrollment is not null)
            {
                var replaceResult = System.Windows.MessageBox.Show(
                    this,
                    "이 PC에는 이미 장치 등록이 있습니다. 새 등록으로 교체하면 기존 항목이 관리 서버 목록에 남을 수 있습니다. 계속하시겠습니까?",
                    "장치 등록 교체",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No);
                if (replaceResult != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // Only the device name is mandatory; site and group may be blank.
            if (string.IsNullOrWhiteSpace(DeviceNameTextBox.Text))
            {
                ShowError("장치 이름을 입력하세요.");
                DeviceNameTextBox.Focus();
                return;
            }

            var identity = new ManagementDeviceIdentity(
                DeviceNameTextBox.Text,
                SiteNameTextBox.Text,
                GroupNameTextBox.Text,
                GetAgentVersion(),
                RuntimeInformation.OSDescription,
                true);
            using var client = ManagementApiClient.CreateDefault(candidate.ServerUri);
            var enrollment = await client.EnrollDeviceAsync(enrollmentCode, identity, cancellationToken)
                .ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();

            // The new enrollment is attached to the candidate, so the operator key resolved
            // earlier is kept in the same save.
            Persist(candidate.WithDeviceEnrollment(enrollment));
            // Runs after Persist, so it is reached only once the enrollment has been written; a
            // throwing Save skips it.
            WindowsLoginStartupService.TryEnableBackgroundTrayStartup(null);
            EnrollmentCodeTextBox.Clear();
            // If the operator just enrolled this PC with the code shown in the panel, that code is
            // consumed, so the panel is hidden; the comparison is ordinal on normalized text.
            if (string.Equals(_issuedCode, enrollmentCode, StringComparison.Ordinal))
            {
                HideIssuedCode();
            }

            ShowSuccess("이 PC를 상시 원격대기 장치로 등록하고 영구 경로 설치 및 Windows 자동 시작(트레이 상주)을 완료했습니다. (다운로드한 원본 파일은 삭제해도 유지됩니다)");
        }).ConfigureAwait(true);
    }

    private void CopyIssuedCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_issuedCode is null)
        {
            return;
        }

        try
        {
            // Clipboard access can fail while another process holds it open; COMException derives
            // from ExternalException, so the filter reduces to ExternalException.
            System.Windows.Clipboard.SetText(_issuedCode);
            ShowInformation("등록 코드를 클립보드에 복사했습니다. 사용 후 다른 내용으로 덮어쓰는 것을 권장합니다.");
        }
        catch (Exception exception) when (exception is COMException or ExternalException)
        {
            ShowError("클립보드를 사용할 수 없습니다. 잠시 후 다시 시도하세요.");
        }
    }

    private void EnrollmentCodeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Handled=true rejects the typed text if any character is not a space, hyphen or ASCII
        // letter or digit; for example "ab-12" passes while a Hangul syllable is blocked.
        // TryNormalize still validates the final text.
        e.Handled = e.Text.Any(character =>
            character != ' '
            && character != '-'
            && !char.IsAsciiLetterOrDigit(character));
    }

    private async Task ExecuteExclusiveAsync(Func<CancellationToken, Task> operation)
    {
        // A click while another operation runs, or after closing has begun, is ignored without any
        // message.
        if (_isBusy || _closing)
        {
            return;
        }

        _operationCancellation = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            // ConfigureAwait(true) keeps the catch and finally blocks on the UI thread, where they
            // touch controls.
            await operation(_operationCancellation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_operationCancellation.IsCancellationRequested)
        {
            // Reached only when this window's own token was cancelled; a TaskCanceledException
            // from an HTTP timeout fails the filter and falls to the next catch, which reports a
            // timeout.
            if (!_closing)
            {
                ShowInformation("작업을 취소했습니다.");
            }
        }
        catch (Exception exception) when (IsExpectedUiException(exception))
        {
            // Exceptions outside IsExpectedUiException are not caught and propagate out of the
            // async void handler to the dispatcher.
            ShowError(GetKoreanErrorMessage(exception));
        }
        finally
        {
            // Disposing and clearing the field ensures Window_Closing never calls Cancel on a
            // disposed source.
            _operationCancellation.Dispose();
            _operationCancellation = null;
            SetBusy(false);
        }
    }

    private bool TryCreateCandidateConfiguration(
        bool requireOperatorCredential,
        out ManagementClientConfiguration candidate,
        out bool endpointChanged)
    {
        // The out values are meaningful only when the method returns true.
        candidate = null!;
        endpointChanged = false;

        // Trimming lets pasted addresses with surrounding spaces parse; only absolute URIs are
        // accepted.
        if (!Uri.TryCreate(ServerUrlTextBox.Text.Trim(), UriKind.Absolute, out var rawUri))
        {
            ShowError("관리 서버 주소를 확인하세요. 예: https://relay.example/");
            ServerUrlTextBox.Focus();
            return false;
        }

        Uri normalizedUri;
        try
        {
            // Any rejection by the normalizer arrives as an ArgumentException and maps to one
            // message about the allowed address form.
            normalizedUri = ManagementClientConfiguration.NormalizeServerUri(rawUri);
        }
        catch (ArgumentException)
        {
            ShowError("외부 관리 서버는 HTTPS 주소여야 하며, 주소에 계정·쿼리·조각을 넣을 수 없습니다.");
            ServerUrlTextBox.Focus();
            return false;
        }

        // With no existing configuration, both endpointChanged and sameEndpoint are false, so a
        // first setup neither prompts nor inherits anything.
        endpointChanged = Configuration is not null
            && !EndpointsEqual(Configuration.ServerUri, normalizedUri);
        var sameEndpoint = Configuration is not null && !endpointChanged;
        ManagementCredential? operatorCredential = null;
        // A typed key always wins; a blank box reuses the stored key only for the same endpoint.
        // Example: stored server A with a key, address changed to B, box blank gives a null
        // credential, so checking the server fails with the key-required error, while Save stores
        // B without a key.
        var typedOperatorKey = OperatorApiKeyPasswordBox.Password;
        if (!string.IsNullOrWhiteSpace(typedOperatorKey))
        {
            try
            {
                operatorCredential = ManagementCredential.FromPlaintext(typedOperatorKey);
            }
            catch (ArgumentException)
            {
                ShowError("운영자 API 키 형식을 확인하세요.");
                OperatorApiKeyPasswordBox.Focus();
                return false;
            }
        }
        else if (sameEndpoint)
        {
            operatorCredential = Configuration!.OperatorCredential;
        }

        if (requireOperatorCredential && operatorCredential is null)
        {
            ShowError("이 작업에는 운영자 API 키가 필요합니다. 키를 입력한 뒤 다시 시도하세요.");
            OperatorApiKeyPasswordBox.Focus();
            return false;
        }

        // A device enrollment carries over only when the endpoint is unchanged, matching the
        // warning in ConfirmEndpointChange.
        candidate = new ManagementClientConfiguration(
            normalizedUri,
            operatorCredential,
            sameEndpoint ? Configuration!.DeviceEnrollment : null);
        return true;
    }

    private bool ConfirmEndpointChange(bool endpointChanged)
    {
        // Prompts only when a change would actually drop a stored key or enrollment; changing an
        // address with nothing stored proceeds silently.
        if (!endpointChanged || Configuration is null || (
                Configuration.OperatorCredential is null
                && Configuration.DeviceEnrollment is null))
        {
            return true;
        }

        var result = System.Windows.MessageBox.Show(
            this,
            "관리 서버 주소가 변경되었습니다. 안전을 위해 이전 서버의 저장된 운영자 키와 장치 등록을 새 서버로 가져가지 않습니다. 새 설정으로 계속하시겠습니까?",
            "관리 서버 변경",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        // The dialog defaults to No, and anything other than Yes cancels the caller's action.
        return result == System.Windows.MessageBoxResult.Yes;
    }

    private void Persist(ManagementClientConfiguration configuration)
    {
        // Saving comes first, so if it throws, Configuration and the form stay unchanged and the
        // caller's handler reports the error.
        _settingsStore.Save(configuration);
        Configuration = configuration;
        HasSavedChanges = true;
        // Clearing the box means the next candidate reuses the stored key through the sameEndpoint
        // branch rather than the typed text.
        OperatorApiKeyPasswordBox.Clear();
        // Shows the normalized address that was actually saved.
        ServerUrlTextBox.Text = configuration.ServerUri.AbsoluteUri;
        UpdateCredentialState();
        UpdateEnrollmentState();
    }

    private void UpdateCredentialState()
    {
        OperatorKeyStateText.Text = Configuration?.OperatorCredential is null
            ? "저장된 키 없음"
            : "저장된 키 있음";
        OperatorKeyStateText.Foreground = Configuration?.OperatorCredential is null
            ? (Brush)FindResource("MutedInkBrush")
            : SuccessForeground;
        // Also checks _isBusy because Persist calls this in the middle of an operation, while
        // SetBusy(true) is in effect.
        RemoveOperatorKeyButton.IsEnabled = !_isBusy && Configuration?.OperatorCredential is not null;
    }

    private void UpdateEnrollmentState()
    {
        var enrollment = Configuration?.DeviceEnrollment;
        if (enrollment is null)
        {
            CurrentEnrollmentPanel.Visibility = Visibility.Collapsed;
            CurrentEnrollmentText.Text = string.Empty;
            EnrollThisDeviceButton.Content = "이 PC 등록";
            return;
        }

        // Shows at most the last eight characters; for example "0123456789abcdef" becomes
        // "89abcdef", and shorter IDs are shown whole.
        var shortDeviceId = enrollment.DeviceId.Length <= 8
            ? enrollment.DeviceId
            : enrollment.DeviceId[^8..];
        // Configuration is non-null here because the enrollment was read from it.
        CurrentEnrollmentText.Text = $"등록됨 · {Configuration!.ServerUri.Host} · 장치 ID 끝자리 {shortDeviceId} · {enrollment.EnrolledAtUtc.ToLocalTime():yyyy.MM.dd HH:mm}";
        CurrentEnrollmentPanel.Visibility = Visibility.Visible;
        EnrollThisDeviceButton.Content = "새 코드로 재등록";
    }

    private void ShowIssuedCode(ManagementEnrollmentCodeTicket ticket)
    {
        // The raw code is kept for copying and comparison, while the display uses the formatted
        // form.
        _issuedCode = ticket.Code;
        IssuedCodeText.Text = ManagementEnrollmentCode.FormatForDisplay(ticket.Code);
        IssuedCodeExpiryText.Text = $"{ticket.ExpiresAtUtc.ToLocalTime():MM.dd HH:mm:ss}까지 유효 · 한 번 사용 후 즉시 폐기";
        IssuedCodePanel.Visibility = Visibility.Visible;
    }

    private void HideIssuedCode()
    {
        _issuedCode = null;
        IssuedCodeText.Text = string.Empty;
        IssuedCodeExpiryText.Text = string.Empty;
        IssuedCodePanel.Visibility = Visibility.Collapsed;
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        BusyProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ServerUrlTextBox.IsEnabled = !busy;
        OperatorApiKeyPasswordBox.IsEnabled = !busy;
        SaveServerButton.IsEnabled = !busy;
        // The remove button also needs a stored key, so it stays disabled after the operation if
        // none exists.
        RemoveOperatorKeyButton.IsEnabled = !busy && Configuration?.OperatorCredential is not null;
        VerifyServerButton.IsEnabled = !busy;
        IssueCodeButton.IsEnabled = !busy;
        EnrollThisDeviceButton.IsEnabled = !busy;
        CodeDeviceNameTextBox.IsEnabled = !busy;
        CodeSiteNameTextBox.IsEnabled = !busy;
        CodeGroupNameTextBox.IsEnabled = !busy;
        EnrollmentCodeTextBox.IsEnabled = !busy;
        DeviceNameTextBox.IsEnabled = !busy;
        SiteNameTextBox.IsEnabled = !busy;
        GroupNameTextBox.IsEnabled = !busy;
    }

    private void ShowSuccess(string message) => ShowStatus(message, SuccessBackground, SuccessBorder, SuccessForeground);
    private void ShowError(string message) => ShowStatus(message, ErrorBackground, ErrorBorder, ErrorForeground);
    private void ShowInformation(string message) => ShowStatus(message, InformationBackground, InformationBorder, InformationForeground);

    /// <summary>
    /// The window has a single status area, so each call replaces the previous message and its
    /// colors.
    /// </summary>
    private void ShowStatus(string message, Brush background, Brush border, Brush foreground)
    {
        StatusText.Text = message;
        StatusText.Foreground = foreground;
        StatusBorder.Background = background;
        StatusBorder.BorderBrush = border;
        StatusBorder.Visibility = Visibility.Visible;
    }

    private static bool EndpointsEqual(Uri first, Uri second) =>
        Uri.Compare(
            first,
            second,
            UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
            UriFormat.SafeUnescaped,
            StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>
    /// Only major, minor and build are reported; an undefined build is -1, which Math.Max turns
    /// into 0, so version 1.2 becomes "1.2.0".
    /// </summary>
    private static string GetAgentVersion()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        return version is null ? string.Empty : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    /// <summary>
    /// Defines which failures become status messages; any other exception type propagates from the
    /// handler.
    /// </summary>
    private static bool IsExpectedUiException(Exception exception) =>
        exception
            is ManagementApiException
            or ManagementProtocolException
            or HttpRequestException
            or TaskCanceledException
            or IOException
            or UnauthorizedAccessException
            or CryptographicException
            or PlatformNotSupportedException
            or InvalidOperationException
            or ArgumentException
            or NotSupportedException;

    /// <summary>
    /// Error codes are matched case-insensitively through ToLowerInvariant. A null or unknown code
    /// falls back to the HTTP status; for example, a null code with status 429 gives the rate-limit
    /// message, and a missing status prints "HTTP 0".
    /// </summary>
    private static string GetKoreanErrorMessage(Exception exception)
    {
        if (exception is ManagementApiException apiException)
        {
            return apiException.ErrorCode?.ToLowerInvariant() switch
            {
                "invalid_enrollment_code" => "등록 코드가 올바르지 않거나 이미 사용할 수 없습니다.",
                "expired_enrollment_code" => "등록 코드가 만료되었습니다. 운영자 PC에서 새 코드를 발급하세요.",
                "enrollment_code_used" or "enrollment_code_already_used" => "이미 사용된 등록 코드입니다. 새 코드를 발급하세요.",
                "device_limit_reached" => "관리 서버의 등록 가능 장치 수를 초과했습니다.",
                "device_capacity" => "관리 서버의 등록 가능 장치 수를 초과했습니다.",
                "enrollment_unavailable" => "지금은 등록 코드를 발급할 수 없습니다. 잠시 후 다시 시도하세요.",
                "storage_unavailable" => "관리 서버가 장치 정보를 저장하지 못했습니다. 서버 저장소 상태를 확인하세요.",
                "invalid_request" => "관리 서버가 입력값을 허용하지 않았습니다. 입력 내용을 확인하세요.",
                "management_disabled" => "관리 서버에서 장치관리 기능이 활성화되지 않았습니다.",
                "rate_limited" => "요청이 너무 많습니다. 잠시 후 다시 시도하세요.",
                _ => apiException.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "운영자 API 키 또는 장치 자격증명이 올바르지 않습니다.",
                    HttpStatusCode.Forbidden => "이 작업을 수행할 권한이 없습니다.",
                    HttpStatusCode.NotFound => "장치관리 API를 찾지 못했습니다. 서버 또는 역방향 프록시 설정을 확인하세요.",
                    HttpStatusCode.Conflict => "요청한 등록 정보를 사용할 수 없습니다. 새 코드를 발급하세요.",
                    HttpStatusCode.TooManyRequests => "요청이 너무 많습니다. 잠시 후 다시 시도하세요.",
                    _ => $"관리 서버가 요청을 처리하지 못했습니다. (HTTP {(int?)apiException.StatusCode ?? 0})"
                }
            };
        }

        // Arms are tried top to bottom and the first type match wins; unmatched types get the
        // generic message.
        return exception switch
        {
            TaskCanceledException => "관리 서버 응답 시간이 초과되었습니다.",
            ManagementProtocolException => "관리 서버 응답 형식이 올바르지 않습니다.",
            HttpRequestException => "관리 서버에 연결할 수 없습니다. 인터넷·도메인·HTTPS 설정을 확인하세요.",
            UnauthorizedAccessException => "설정 파일을 저장할 권한이 없습니다.",
            IOException => "설정 파일 또는 서버 응답을 처리하지 못했습니다.",
            ArgumentException => "입력한 값을 확인하세요.",
            _ => "작업을 완료하지 못했습니다. 설정을 확인한 뒤 다시 시도하세요."
        };
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The close is not cancelled, so the window closes while any running operation unwinds on its
    /// cancelled token.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        _closing = true;
        // The running operation observes this at its next cancellable await or at its
        // ThrowIfCancellationRequested check, and so never persists a result after closing begins.
        _operationCancellation?.Cancel();
        // Remove password objects from the visual state as early as practical. Managed strings
        // cannot be wiped deterministically, so the long-lived credential remains only in Configuration.
        OperatorApiKeyPasswordBox.Clear();
        EnrollmentCodeTextBox.Clear();
        HideIssuedCode();
    }
}
