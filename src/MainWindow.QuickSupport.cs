/*
 * Connects the main window's quick-support controls to remote input, invitation exchange and the
 * PIN-based relay queue. Invitation text that is pasted or typed is tried first as an internet
 * invitation and then as a LAN one. A match sets the connection mode and fills the address and
 * code boxes. On the host side, a relay route is registered as a waiting room to get a six-digit
 * PIN, and web requests are moved onto the UI thread through the dispatcher. On the operator side,
 * the queue is refreshed and a request is selected. The PIN is then resolved, local hosting is
 * stopped if needed, and a separate remote session window opens. The flags _quickSupportPollActive
 * and _quickSupportConnecting block overlapping operations, and _closing is checked again after
 * awaits.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using RemoteSupport.App.Services;
using RemoteSupport.App.Views;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends a key chord by pressing every key in the order given and then releasing them in
    /// reverse. For example, keys [A, B, C] produce down A, down B, down C, up C, up B, up A, so
    /// earlier keys stay held while later ones go down. An empty array, or a state where remote
    /// input cannot be sent, returns without queuing anything.
    /// </summary>
    private async Task SendRemoteKeyChordAsync(params int[] virtualKeys)
    {
        if (virtualKeys.Length == 0 || !CanSendRemoteInput())
            return;

        // Awaited before any key is queued, so its work finishes before the chord's first key-down
        // is enqueued.
        await ReleaseForwardedRemoteInputsAsync();
        foreach (var virtualKey in virtualKeys)
        {
            TryEnqueueRemoteInput(RemoteInputEvent.Key(virtualKey, true));
        }

        // Releases run from the last index down to zero, mirroring the press order so the
        // modifiers are let go last.
        for (var index = virtualKeys.Length - 1; index >= 0; index--)
        {
            TryEnqueueRemoteInput(RemoteInputEvent.Key(virtualKeys[index], false));
        }
    }

    /// <summary>
    /// Returns an already completed task when the element is hidden or already fully transparent.
    /// Otherwise it animates opacity from its current value to 0 over 180 ms and completes the task
    /// when the animation ends.
    /// </summary>
    private static Task FadeOutAsync(UIElement element)
    {
        if (element.Visibility != Visibility.Visible || element.Opacity <= 0)
        {
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously keeps code that awaits this task from running inline
        // inside the animation's Completed handler.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var animation = new DoubleAnimation
        {
            From = element.Opacity,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
            FillBehavior = FillBehavior.Stop,
        };
        // FillBehavior.Stop drops the animated value when the animation ends, so the local opacity
        // is set to 0 here. Without this the element would snap back to its previous opacity after
        // fading.
        animation.Completed += (_, _) =>
        {
            element.Opacity = 0;
            completion.TrySetResult();
        };
        // Starting a new opacity animation replaces any opacity animation already running on the
        // element.
        element.BeginAnimation(UIElement.OpacityProperty, animation);
        return completion.Task;
    }

    /// <summary>
    /// Passing null removes any opacity animation first, so the local value of 1 set next is what
    /// gets rendered.
    /// </summary>
    private static void RestoreOpacity(UIElement element)
    {
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = 1;
    }

    /// <summary>
    /// Converts a point inside the remote screen image into normalized coordinates of the remote
    /// frame. It fails, with x and y set to 0, when no bitmap is shown or the control has no
    /// rendered size yet.
    /// </summary>
    private bool TryGetNormalizedPointer(Point point, out double x, out double y)
    {
        if (RemoteScreenImage.Source is not BitmapSource source ||
            RemoteScreenImage.ActualWidth <= 0 ||
            RemoteScreenImage.ActualHeight <= 0)
        {
            x = 0;
            y = 0;
            return false;
        }

        // A positive recorded frame width or height takes precedence; otherwise the bitmap's own
        // pixel size is used. The two sides are chosen independently.
        var sourceWidth = _displayedRemoteFrameWidth > 0
            ? _displayedRemoteFrameWidth
            : source.PixelWidth;
        var sourceHeight = _displayedRemoteFrameHeight > 0
            ? _displayedRemoteFrameHeight
            : source.PixelHeight;

        // The geometry helper receives the control's rendered size and the frame size, and its
        // return value decides whether the point maps onto the frame.
        return RemoteViewGeometry.TryNormalizeUniformPointer(
            point.X,
            point.Y,
            RemoteScreenImage.ActualWidth,
            RemoteScreenImage.ActualHeight,
            sourceWidth,
            sourceHeight,
            out x,
            out y);
    }

    /// <summary>
    /// Maps the five WPF mouse buttons to their remote counterparts. Any other value becomes None
    /// and returns false, so callers can skip unsupported buttons.
    /// </summary>
    private static bool TryMapMouseButton(MouseButton source, out RemoteMouseButton target)
    {
        target = source switch
        {
            MouseButton.Left => RemoteMouseButton.Left,
            MouseButton.Right => RemoteMouseButton.Right,
            MouseButton.Middle => RemoteMouseButton.Middle,
            MouseButton.XButton1 => RemoteMouseButton.XButton1,
            MouseButton.XButton2 => RemoteMouseButton.XButton2,
            _ => RemoteMouseButton.None,
        };
        return target != RemoteMouseButton.None;
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        CopyTextToClipboard(SessionCodeText.Text, "일회용 코드를 복사했습니다.");
    }

    private void CopyLocator_Click(object sender, RoutedEventArgs e)
    {
        // While a relay route exists, its ID is copied and the toast names the internet connection
        // ID. With no route, the LAN address text is copied instead.
        var text = _hostRelayRouteId ?? HostLanText.Text;
        CopyTextToClipboard(text, _hostRelayRouteId is null
            ? "LAN 주소를 복사했습니다."
            : "인터넷 연결 ID를 복사했습니다.");
    }

    /// <summary>
    /// The LAN branch builds the invitation from the address and code boxes. The relay branch
    /// delegates to InternetInvitationText.Create, which can reject its inputs with
    /// ArgumentException. That case shows a not-ready toast and nothing is copied.
    /// </summary>
    private void CopyInvitation_Click(object sender, RoutedEventArgs e)
    {
        string text;
        try
        {
            text = _hostRelayRouteId is null
                ? $"LAN 주소: {HostLanText.Text}{Environment.NewLine}일회용 코드: {SessionCodeText.Text}"
                : InternetInvitationText.Create(_hostRelayRouteId, SessionCodeText.Text);
        }
        catch (ArgumentException)
        {
            ShowToast("복사할 연결 정보가 아직 준비되지 않았습니다.");
            return;
        }
        CopyTextToClipboard(text, "초대정보를 한 번에 복사했습니다.");
    }

    /// <summary>
    /// Reads the clipboard with retries, writes the trimmed text into the invitation box without
    /// triggering its change handler, and then parses it once with errors shown. Only a successful
    /// parse clears _operatorStartedFromManagedDevices and shows the confirmation toast.
    /// </summary>
    private void PasteInvitation_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetClipboardText(out var text))
        {
            ShowInvitationPasteError("클립보드의 텍스트를 읽을 수 없습니다. 잠시 후 다시 시도하세요.");
            return;
        }

        // The change handler is suppressed here so parsing happens once, in the next call, with
        // showError set to true. The silent parse from TextChanged does not run.
        SetOperatorInvitationText(text.Trim());
        if (!TryApplyOperatorInvitationText(showError: true))
        {
            return;
        }

        _operatorStartedFromManagedDevices = false;
        ShowToast("초대정보를 확인했습니다. 지원자 이름을 확인한 뒤 연결하세요.");
    }

    /// <summary>
    /// Handles a paste into the invitation box. Unicode text is preferred and ANSI text is the
    /// fallback. When neither format holds usable text, or neither invitation format parses, the
    /// method returns and the normal paste goes ahead unchanged.
    /// </summary>
    private void OperatorInvitation_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        var text = e.DataObject.GetData(DataFormats.UnicodeText) as string
                   ?? e.DataObject.GetData(DataFormats.Text) as string;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The internet format is tried before the LAN format, matching the order used by
        // TryApplyOperatorInvitationText.
        if (InternetInvitationText.TryParse(text, out var invitation))
        {
            SetOperatorInvitationText(text.Trim());
            ApplyInternetInvitation(invitation);
        }
        else if (LanInvitationText.TryParse(text, out var lanInvitation))
        {
            SetOperatorInvitationText(text.Trim());
            ApplyLanInvitation(lanInvitation);
        }
        else
        {
            return;
        }

        // The box already holds the trimmed text, so the default paste command is cancelled to
        // keep it from inserting the raw text a second time.
        e.CancelCommand();
        ShowToast("초대정보를 주소와 코드로 나누어 입력했습니다.");
    }

    /// <summary>
    /// Changes made through SetOperatorInvitationText are ignored. When the text is cleared or
    /// fails to parse, the summary is hidden and the address and code boxes are emptied, with no
    /// error message. This keeps stale values from an earlier invitation from surviving.
    /// </summary>
    private void OperatorInvitationBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressInvitationTextChanged)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(OperatorInvitationBox.Text))
        {
            OperatorInvitationSummaryBorder.Visibility = Visibility.Collapsed;
            // The null-conditional calls let this run even if the address or code box is not
            // assigned yet.
            OperatorAddressBox?.Clear();
            OperatorCodeBox?.Clear();
            return;
        }

        if (!TryApplyOperatorInvitationText(showError: false))
        {
            OperatorInvitationSummaryBorder.Visibility = Visibility.Collapsed;
            OperatorAddressBox?.Clear();
            OperatorCodeBox?.Clear();
        }
    }

    /// <summary>
    /// Returns true for whitespace-only text because there is nothing to apply. It returns false
    /// only when neither the internet nor the LAN parser accepts the text, and it shows an error
    /// only when showError is set.
    /// </summary>
    private bool TryApplyOperatorInvitationText(bool showError)
    {
        var text = OperatorInvitationBox.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        if (InternetInvitationText.TryParse(text, out var invitation))
        {
            ApplyInternetInvitation(invitation);
            return true;
        }

        if (LanInvitationText.TryParse(text, out var lanInvitation))
        {
            ApplyLanInvitation(lanInvitation);
            return true;
        }

        if (showError)
        {
            ShowInvitationPasteError("초대정보에서 연결 ID 또는 LAN 주소와 일회용 코드를 찾지 못했습니다. 전체 내용을 다시 복사해 주세요.");
        }
        return false;
    }

    private void SetOperatorInvitationText(string text)
    {
        // The suppression flag is reset in a finally block, so an exception from the Text setter
        // cannot leave later TextChanged events ignored.
        _suppressInvitationTextChanged = true;
        try
        {
            OperatorInvitationBox.Text = text;
        }
        finally
        {
            _suppressInvitationTextChanged = false;
        }
    }

    private void ApplyInternetInvitation(InternetInvitation invitation)
    {
        // The flag is raised only around the mode switch, so handlers that run during
        // SelectConnectionMode can tell the change comes from an invitation. The finally resets it
        // even if the switch throws.
        _applyingOperatorInvitation = true;
        try
        {
            SelectConnectionMode(OperatorConnectionModeCombo, SessionTransportKind.InternetRelay);
        }
        finally
        {
            _applyingOperatorInvitation = false;
        }

        // The mode is switched before the boxes are filled, so the invitation's route ID and
        // access code are written last and are what remain.
        OperatorAddressBox.Text = InternetInvitationText.FormatRouteId(invitation.RouteId);
        OperatorCodeBox.Text = InternetInvitationText.FormatAccessCode(invitation.AccessCode);
        OperatorValidationText.Visibility = Visibility.Collapsed;
        OperatorInvitationSummaryText.Text = "✓ 초대정보 확인 완료 · 인터넷 연결";
        OperatorInvitationSummaryBorder.Visibility = Visibility.Visible;
        FocusAfterInvitationApplied();
    }

    private void ApplyLanInvitation(LanInvitation invitation)
    {
        _applyingOperatorInvitation = true;
        try
        {
            SelectConnectionMode(OperatorConnectionModeCombo, SessionTransportKind.Lan);
        }
        finally
        {
            _applyingOperatorInvitation = false;
        }

        // A LAN address is used exactly as parsed, while the access code goes through the same
        // formatter as internet invitations.
        OperatorAddressBox.Text = invitation.Address;
        OperatorCodeBox.Text = InternetInvitationText.FormatAccessCode(invitation.AccessCode);
        OperatorValidationText.Visibility = Visibility.Collapsed;
        OperatorInvitationSummaryText.Text = "✓ 초대정보 확인 완료 · 사내망 직접 연결";
        OperatorInvitationSummaryBorder.Visibility = Visibility.Visible;
        FocusAfterInvitationApplied();
    }

    /// <summary>
    /// Moves focus to the name box when it is still empty, because a name is still needed.
    /// Otherwise focus goes to the connect button so Enter can start the connection.
    /// </summary>
    private void FocusAfterInvitationApplied()
    {
        if (string.IsNullOrWhiteSpace(OperatorNameBox.Text))
        {
            OperatorNameBox.Focus();
            return;
        }

        ConnectOperatorButton.Focus();
    }

    private void OperatorSetup_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter is ignored while a connection attempt is already running, which prevents a second
        // attempt from starting.
        if (e.Key != Key.Enter || _operatorConnecting)
        {
            return;
        }

        e.Handled = true;
        ConnectOperator_Click(ConnectOperatorButton, new RoutedEventArgs());
    }

    private void ShowInvitationPasteError(string message)
    {
        OperatorValidationText.Text = message;
        OperatorValidationText.Visibility = Visibility.Visible;
    }

    private void CopyTextToClipboard(string text, string successMessage)
    {
        if (TrySetClipboardText(text))
        {
            ShowToast(successMessage);
            return;
        }
        ShowToast("다른 프로그램이 클립보드를 사용 중입니다. 잠시 후 다시 시도하세요.");
    }

    /// <summary>
    /// Makes up to four attempts to set the clipboard. Each ExternalException, raised when another
    /// process holds the clipboard, waits 50 &lt;&lt; attempt ms: 50, 100, then 200 ms. The fourth
    /// failure returns false, so the longest total wait is 350 ms on the calling thread.
    /// </summary>
    private static bool TrySetClipboardText(string text)
    {
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                // With copy: true the data is flushed to the system clipboard and stays available
                // after this application exits.
                Clipboard.SetDataObject(text, copy: true);
                return true;
            }
            catch (ExternalException)
            {
                if (attempt == 3)
                {
                    return false;
                }
                Thread.Sleep(50 * (1 << attempt));
            }
        }
        return false;
    }

    /// <summary>
    /// Uses the same four-attempt backoff as TrySetClipboardText. A successful read of empty or
    /// whitespace text returns false at once without retrying.
    /// </summary>
    private static bool TryGetClipboardText(out string text)
    {
        text = string.Empty;
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                text = Clipboard.GetText(TextDataFormat.UnicodeText);
                return !string.IsNullOrWhiteSpace(text);
            }
            catch (ExternalException)
            {
                if (attempt == 3)
                {
                    return false;
                }
                Thread.Sleep(50 * (1 << attempt));
            }
        }
        return false;
    }

    /// <summary>
    /// Runs the invitation countdown and the operator connection health refresh before formatting
    /// the host session's elapsed time. Hours are taken from TotalHours so they do not wrap at 24.
    /// For example, 26 h 5 min 3 s shows as "26:05:03".
    /// </summary>
    private void UpdateDuration()
    {
        UpdateHostInvitationCountdown();
        UpdateOperatorConnectionHealth();

        if (_hostSessionStartedAt is null)
        {
            HostDurationText.Text = "00:00:00";
            return;
        }

        var elapsed = DateTimeOffset.Now - _hostSessionStartedAt.Value;
        HostDurationText.Text = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    private void UpdateHostInvitationCountdown()
    {
        // The countdown only advances while an expiry time is set and the host is in the Waiting
        // state.
        if (_hostInvitationExpiresAt is not { } expiresAt || _hostState != HostUiState.Waiting)
        {
            return;
        }

        var countdown = RemoteSupportUsability.FormatInvitationCountdown(expiresAt, DateTimeOffset.Now);
        HostCodeExpiryText.Text = countdown.Text;
        // _hostInvitationExpiredUi makes the expiry handling run once per invitation rather than
        // on every tick after expiry.
        if (!countdown.IsExpired || _hostInvitationExpiredUi)
        {
            return;
        }

        _hostInvitationExpiredUi = true;
        // If the window is visible on the receive page and the host is not ending, a new
        // invitation is created automatically. Otherwise the copy buttons are disabled and the
        // user is asked to renew manually.
        if (IsVisible && PageReceive.Visibility == Visibility.Visible && !_hostEnding)
        {
            RenewInvitation_Click(RenewInvitationButton, new RoutedEventArgs());
            return;
        }

        SetHostCopyButtonsEnabled(false);
        HostJourneyText.Text = "초대정보가 만료되었습니다 · 새 코드를 만들어 주세요";
        HostStatusTitle.Text = "초대정보 만료";
        HostStatusDescription.Text = "만료된 코드는 사용할 수 없습니다. 새 초대정보를 만들어 다시 전달하세요.";
        RenewInvitationButton.Visibility = Visibility.Visible;
    }


    private Uri ResolveQuickSupportRelayUri()
    {
        // The management configuration's server URI is used when present; otherwise the default
        // relay URI is used.
        return _managementConfiguration?.ServerUri ?? DefaultRelayUri;
    }

    /// <summary>
    /// 인터넷 연결 ID와 일회용 코드를 원격지원 대기열에 등록하고 6자리 접속 번호를 표시합니다.
    /// </summary>
    private async Task RegisterQuickSupportRoomBestEffortAsync(string routeId, string accessCode)
    {
        // Best effort: any non-fatal exception is swallowed and leaves the previously shown PIN in
        // place. The display name falls back to the machine name when the requester name box is
        // blank.
        try
        {
            var displayName = string.IsNullOrWhiteSpace(QuickSupportRequesterNameBox.Text)
                ? Environment.MachineName
                : QuickSupportRequesterNameBox.Text.Trim();
            var registration = await _quickSupportClient.RegisterWaitingRoomAsync(
                ResolveQuickSupportRelayUri(), routeId, accessCode,
                displayName, Environment.MachineName, fcmToken: null,
                _pendingWebRequestId, _pendingWebSecret,
                CancellationToken.None);
            // The result is discarded when the window is closing, when the server returns nothing,
            // or when the host's route ID changed during the await. This stops a PIN for an old
            // route from being shown.
            if (_closing || registration is null ||
                !string.Equals(_hostRelayRouteId, routeId, StringComparison.Ordinal))
            {
                return;
            }
            _hostQuickSupportPin = registration.PinCode;
            _hostQuickSupportDisplayPin = registration.DisplayPin;
            QuickSupportPinText.Text = registration.DisplayPin;
            CopyQuickSupportPinButton.IsEnabled = true;
            // A requester name from the server is only filled in when the box is empty, so text
            // the user already typed is not overwritten.
            if (!string.IsNullOrWhiteSpace(registration.RequesterName) &&
                string.IsNullOrWhiteSpace(QuickSupportRequesterNameBox.Text))
            {
                QuickSupportRequesterNameBox.Text = registration.RequesterName;
            }
        }
        catch (Exception exception) when (!IsFatalException(exception))
        {
        }
    }

    /// <summary>
    /// Can be called from any thread. The work runs on the UI thread and the caller gets back a
    /// reply string of the form "RS-WEB:{access code}:{request id}".
    /// </summary>
    private async Task<string> HandleWebQuickSupportRequestAsync(
        string requestId, string webSecret,
        string name, string note)
    {
        var tcs = new TaskCompletionSource<string>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // BeginInvoke queues the lambda on the UI thread. The completion source is always set
        // inside it, whichever branch runs.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            if (_closing)
            {
                // When closing, and when the host is not waiting with a route and code, the
                // request is not accepted. The reply then carries the current access code and the
                // previously pending ID, not the incoming requestId.
                tcs.TrySetResult(
                    $"RS-WEB:{_hostAccessCodeRaw}:{_pendingWebRequestId}");
                return;
            }

            if (PageReceive.Visibility != Visibility.Visible ||
                _hostState != HostUiState.Waiting ||
                string.IsNullOrWhiteSpace(_hostRelayRouteId) ||
                string.IsNullOrWhiteSpace(_hostAccessCodeRaw))
            {
                tcs.TrySetResult(
                    $"RS-WEB:{_hostAccessCodeRaw}:{_pendingWebRequestId}");
                return;
            }

            QuickSupportRequesterNameBox.Text = name;
            // The pending ID and secret are stored before registration starts, because
            // RegisterQuickSupportRoomBestEffortAsync reads them for the server call.
            _pendingWebRequestId = requestId;
            _pendingWebSecret = webSecret;
            _ = RegisterQuickSupportRoomBestEffortAsync(
                _hostRelayRouteId, _hostAccessCodeRaw);
            ShowToast($"웹에서 긴급 원격지원 요청 도착: {name}");
            tcs.TrySetResult(
                $"RS-WEB:{_hostAccessCodeRaw}:{requestId}");
        });

        // ConfigureAwait(false) lets the caller continue without returning to the UI thread.
        return await tcs.Task.ConfigureAwait(false);
    }

    private void CopyQuickSupportPin_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_hostQuickSupportDisplayPin))
        {
            return;
        }
        CopyTextToClipboard(_hostQuickSupportDisplayPin, "6자리 접속 번호를 복사했습니다.");
    }

    private async void UpdateQuickSupportName_Click(object sender, RoutedEventArgs e)
    {
        // Re-registration requires a waiting host with both a relay route and an access code.
        // Otherwise the click does nothing.
        if (_closing
            || _hostState != HostUiState.Waiting
            || string.IsNullOrWhiteSpace(_hostRelayRouteId)
            || string.IsNullOrWhiteSpace(_hostAccessCodeRaw))
        {
            return;
        }
        await RegisterQuickSupportRoomBestEffortAsync(_hostRelayRouteId, _hostAccessCodeRaw);
        ShowToast("요청자 표시 이름을 원격지원 대기 목록에 반영했습니다.");
    }

    private void QuickSupportRequesterNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            UpdateQuickSupportName_Click(UpdateQuickSupportNameButton, new RoutedEventArgs());
        }
    }

    private async void RefreshQuickSupportQueue_Click(object sender, RoutedEventArgs e)
    {
        await RefreshQuickSupportQueueAsync(showToastOnError: true);
    }

    /// <summary>
    /// _quickSupportPollActive makes overlapping calls return at once instead of queuing, and the
    /// finally block always clears it.
    /// </summary>
    private async Task RefreshQuickSupportQueueAsync(bool showToastOnError)
    {
        if (_closing || _quickSupportPollActive)
        {
            return;
        }
        _quickSupportPollActive = true;
        try
        {
            var requests = await _quickSupportClient.ListActiveRequestsAsync(
                ResolveQuickSupportRelayUri(), CancellationToken.None);
            if (_closing) return;

            // The request for this machine (name compared case-insensitively) is hidden only while
            // this PC is itself waiting as a host. In any other state every request is listed.
            var filtered = requests.Where(item =>
                !string.Equals(item.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || _hostState != HostUiState.Waiting).ToArray();

            // The same collection instance is emptied and refilled rather than replaced.
            _quickSupportRequests.Clear();
            foreach (var item in filtered)
            {
                _quickSupportRequests.Add(item);
            }

            var hasRows = _quickSupportRequests.Count > 0;
            QuickSupportEmptyBorder.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            QuickSupportRequestsList.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;

            if (hasRows)
            {
                var first = _quickSupportRequests[0];
                // With three requests, the banner names the first request's title and adds "외 2건",
                // which is Count − 1.
                var bannerText = _quickSupportRequests.Count == 1
                    ? $"🔔 일회성 원격지원 요청 도착: {first.DisplayTitle}"
                    : $"🔔 일회성 원격지원 요청 도착 ({_quickSupportRequests.Count}건): {first.DisplayTitle} 외 {_quickSupportRequests.Count - 1}건";
                ManagedDevices.UpdateQuickSupportBanner(_quickSupportRequests.Count, bannerText);
            }
            else
            {
                ManagedDevices.UpdateQuickSupportBanner(0, string.Empty);
            }
        }
        catch (Exception exception) when (!IsFatalException(exception))
        {
            if (showToastOnError)
            {
                ShowToast($"원격지원 요청 목록을 불러오지 못했습니다: {FriendlyError(exception)}");
            }
        }
        finally
        {
            _quickSupportPollActive = false;
        }
    }

    private void ManagedDevices_QuickSupportBannerClicked(object? sender, EventArgs e)
    {
        ShowPage("Assist");
        // Prefers the first request marked ready, then any request. With an empty queue, focus
        // goes to the PIN box.
        var first = _quickSupportRequests.FirstOrDefault(item => item.IsReady)
                    ?? _quickSupportRequests.FirstOrDefault();
        if (first is not null)
        {
            SelectQuickSupportRequestItem(first);
        }
        else
        {
            QuickSupportOperatorPinBox.Focus();
        }
    }

    private void SelectQuickSupportRequest_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must hold the queue item; any other sender or tag is ignored.
        if (sender is not Button { Tag: QuickSupportQueueItem item })
        {
            return;
        }
        SelectQuickSupportRequestItem(item);
    }

    private void SelectQuickSupportRequestItem(QuickSupportQueueItem item)
    {
        _selectedQuickSupportRequest = item;
        SelectedQuickSupportTargetText.Text = $"선택된 요청자: {item.DisplayTitle}";
        SelectedQuickSupportHintText.Text = $"'{item.RequesterName}' 화면에 표시된 6자리 숫자를 입력하고 [6자리 번호로 연결]을 누르세요.";
        QuickSupportOperatorPinBox.Focus();
        QuickSupportOperatorPinBox.SelectAll();
    }

    private void QuickSupportOperatorPinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ConnectByQuickSupportPin_Click(ConnectQuickSupportPinButton, new RoutedEventArgs());
        }
    }

    private async void ConnectByQuickSupportPin_Click(object sender, RoutedEventArgs e)
    {
        await ConnectByQuickSupportPinCoreAsync(QuickSupportOperatorPinBox.Text);
    }

    /// <summary>
    /// Validates the PIN and resolves it on the relay. It stops local hosting if needed, builds
    /// operator options and opens a separate session window. _quickSupportConnecting and the
    /// disabled button block a second attempt until the finally block runs.
    /// </summary>
    private async Task ConnectByQuickSupportPinCoreAsync(string rawPin)
    {
        if (_closing || _quickSupportConnecting)
        {
            return;
        }

        // An empty result from normalization means the input was not a valid six-digit PIN, so the
        // hint is shown instead.
        var pin = QuickSupportClient.NormalizeSixDigitPin(rawPin);
        if (string.IsNullOrEmpty(pin))
        {
            OperatorValidationText.Text = "요청자 화면에 표시된 6자리 숫자를 정확히 입력해 주세요. (예: 482915)";
            OperatorValidationText.Visibility = Visibility.Visible;
            QuickSupportOperatorPinBox.Focus();
            return;
        }

        _quickSupportConnecting = true;
        ConnectQuickSupportPinButton.IsEnabled = false;
        ConnectQuickSupportPinButton.Content = "번호 확인 중…";
        OperatorValidationText.Visibility = Visibility.Collapsed;

        try
        {
            // The selected request's ID is passed when one is selected, and null otherwise. A null
            // result comes with an optional reason, and a generic message is used when no reason
            // is given.
            var (resolved, invalidReason) = await _quickSupportClient.ResolvePinAsync(
                ResolveQuickSupportRelayUri(), pin,
                _selectedQuickSupportRequest?.RequestId, CancellationToken.None);
            if (_closing) return;

            if (resolved is null)
            {
                OperatorValidationText.Text = invalidReason ?? "6자리 인증번호가 일치하지 않거나 만료되었습니다.";
                OperatorValidationText.Visibility = Visibility.Visible;
                ShowToast(OperatorValidationText.Text);
                return;
            }

            // The pattern binds first, so this reads as (Waiting or ApprovalPending) and not
            // ending. Hosting is stopped and its cleanup awaited so this PC is not both host and
            // operator.
            if (_hostState is HostUiState.Waiting or HostUiState.ApprovalPending && !_hostEnding)
            {
                await StopWaitingAsync("원격 지원을 시작하기 위해 내 PC의 연결 대기를 중지했습니다.", suppressAutomaticMode: false);
                await _host.WaitForCleanupAsync();
            }

            if (_closing) return;
            // This is checked again after the stop, because a host role that is still active
            // blocks connecting as operator.
            if (IsHostRoleActive())
            {
                OperatorValidationText.Text = "현재 이 PC에서 원격 지원을 받고 있어 동시에 지원자로 연결할 수 없습니다.";
                OperatorValidationText.Visibility = Visibility.Visible;
                return;
            }

            var operatorName = ResolveOperatorDisplayName();
            if (string.IsNullOrWhiteSpace(OperatorNameBox.Text))
            {
                OperatorNameBox.Text = operatorName;
            }
            PersistUsabilityPreferences();

            // Viewing is always granted; input control is added only when the control checkbox is
            // ticked.
            var permissions = SessionPermissions.ViewScreen;
            if (OperatorControlCheck.IsChecked == true)
            {
                permissions |= SessionPermissions.ControlInput;
            }

            // An empty requester name, or one equal to the machine name ignoring case, gives just
            // the machine name. Otherwise the title is "Name (Machine)".
            var tabTitle = string.IsNullOrWhiteSpace(resolved.RequesterName)
                || string.Equals(resolved.RequesterName, resolved.MachineName, StringComparison.OrdinalIgnoreCase)
                ? resolved.MachineName
                : $"{resolved.RequesterName} ({resolved.MachineName})";

            // The session always targets DefaultRelayUri on port 443 with the route ID and access
            // code resolved from the PIN.
            var connectionOptions = CreateOperatorConnectionOptions(
                SessionTransportKind.InternetRelay,
                DefaultRelayUri.Host,
                443,
                DefaultRelayUri,
                resolved.RouteId,
                resolved.AccessCode,
                new OperatorIdentity(operatorName, CreateDeviceFingerprint()),
                permissions);

            // The PIN and selection are reset before the window opens, so the panel is ready for
            // the next request.
            QuickSupportOperatorPinBox.Clear();
            _selectedQuickSupportRequest = null;
            SelectedQuickSupportTargetText.Text = "6자리 인증번호로 원격 연결";
            SelectedQuickSupportHintText.Text = "요청자 화면(remote.example 또는 프로그램)에 표시된 6자리 숫자를 입력해 주세요.";

            var remoteWindow = CreateAndRegisterRemoteSessionWindow(tabTitle, null);
            remoteWindow.Show();
            remoteWindow.Activate();
            UpdateGlobalSessionBanner();
            ShowToast("새 창에서 '" + tabTitle + "' 원격 연결을 시작합니다.");
            // The session start and a silent queue refresh run without being awaited, so the
            // finally block re-enables the button right away.
            _ = remoteWindow.StartDirectSessionAsync(connectionOptions, tabTitle);
            _ = RefreshQuickSupportQueueAsync(showToastOnError: false);
        }
        catch (Exception exception) when (!IsFatalException(exception))
        {
            OperatorValidationText.Text = $"원격 연결 요청에 실패했습니다: {FriendlyError(exception)}";
            OperatorValidationText.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on every exit path. The button is restored only if the window is not closing.
            _quickSupportConnecting = false;
            if (!_closing)
            {
                ConnectQuickSupportPinButton.IsEnabled = true;
                ConnectQuickSupportPinButton.Content = "▶  6자리 번호로 연결";
            }
        }
    }
}
