/*
 * Handles the main window's operator and host screens: it resets the host view to its ready state,
 * starts an outgoing support connection from the operator form, queues incoming remote screen
 * frames for a render pump, reports connection progress, and draws keyframes and batches of
 * incremental tiles into a shared WriteableBitmap. Incoming frames enter `_pendingRemoteFrames`
 * under `_remoteFrameGate`. The first frame queued while `_remoteFrameLoopRunning` is false starts
 * `RenderRemoteFramesAsync`. A keyframe resets the tile bitmap, the retained key pixels and the
 * sequence tracking that later incremental batches are drawn against. A batch that fails to draw
 * leads to a screen resync request.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using RemoteSupport.App.Services;
using RemoteSupport.App.Views;
using RemoteSupport.Server.Engine.Security;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Clears the host session fields first, then returns each host control to its "ready" text,
    /// colour and visibility. The final two calls recompute the connection-mode presentation and
    /// the global banner from the fields just reset.
    /// </summary>
    private void ResetHostVisuals()
    {
        _hostEnding = false;
        _hostLocalEndCompletionMessage = null;
        _pendingApproval = null;
        _approvalBusy = false;
        _hostSessionStartedAt = null;
        _hostControlAllowed = false;
        _hostSessionPermissions = SessionPermissions.None;
        _hostRelayRouteId = null;
        _hostAccessCodeRaw = null;
        _hostQuickSupportPin = null;
        _hostQuickSupportDisplayPin = null;
        _hostInvitationExpiresAt = null;
        _hostInvitationExpiredUi = false;
        _hostState = HostUiState.Ready;
        ApprovalOverlay.Visibility = Visibility.Collapsed;
        ApprovalOverlay.IsEnabled = true;
        ReceiveReadyView.Visibility = Visibility.Visible;
        HostConnectedView.Visibility = Visibility.Collapsed;
        QuickSupportPinCard.Visibility = Visibility.Visible;
        QuickSupportPinText.Text = "연결 대기 준비 중…";
        CopyQuickSupportPinButton.IsEnabled = false;
        HostStatusTitle.Text = "연결 준비됨";
        HostStatusTitle.Foreground = (Brush)FindResource("SuccessBrush");
        HostStatusDescription.Text = "원격 지원자에게 화면의 6자리 숫자를 알려주시면 즉시 연결됩니다.";
        HostStatusIcon.Background = (Brush)FindResource("SuccessBrush");
        HostStatusGlyph.Text = "✓";
        HostLanText.Text = "대기 시작 후 표시";
        SessionCodeText.Text = "대기 시작 전";
        HostJourneyText.Text = "1/4 · 연결 대기를 시작하세요";
        HostInvitationReadyPanel.Visibility = Visibility.Collapsed;
        HostInvitationDetailsExpander.Visibility = Visibility.Collapsed;
        HostInvitationDetailsExpander.IsExpanded = false;
        HostCodeExpiryText.Text = "남은 시간 05:00";
        RenewInvitationButton.Visibility = Visibility.Collapsed;
        RenewInvitationButton.IsEnabled = true;
        RenewInvitationButton.Content = "새 코드 만들기";
        SetHostCopyButtonsEnabled(false);
        StartWaitingButton.IsEnabled = true;
        StartWaitingButton.Content = "▶  연결 대기 시작";
        WaitingProgress.Visibility = Visibility.Collapsed;
        HostDurationText.Text = "00:00:00";
        HostEndSessionButton.IsEnabled = true;
        HostEndSessionButton.Content = "■  즉시 종료";
        HostConnectedStatusCard.Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xFF, 0xF8));
        HostConnectedStatusCard.BorderBrush = new SolidColorBrush(Color.FromRgb(0xBD, 0xEB, 0xD4));
        HostConnectedStatusDot.Fill = (Brush)FindResource("SuccessBrush");
        HostEndingProgress.Visibility = Visibility.Collapsed;
        HostSupporterNameText.Text = "지원자";
        HostConnectionModeCombo.IsEnabled = true;
        UpdateHostConnectionModePresentation();
        UpdateGlobalSessionBanner();
    }

    private async void ConnectOperator_Click(object sender, RoutedEventArgs e)
    {
        if (_closing)
        {
            return;
        }
        // A click while a connection is in progress acts as cancel. It cancels the pending connect
        // and disables the button with a "cancelling" label. The button is not re-enabled here.
        if (_operatorConnecting)
        {
            CancelQuietly(_operatorConnectCancellation);
            ConnectOperatorButton.IsEnabled = false;
            ConnectOperatorButton.Content = "연결 요청 취소 중…";
            return;
        }

        // Unified input first: if user typed only a 6-digit QS PIN in any of the visible boxes,
        // prioritize Quick Support connect even when other text is currently present.
        var standalonePin = QuickSupportClient.NormalizeSixDigitPin(QuickSupportOperatorPinBox.Text);
        if (standalonePin is not null)
        {
            await ConnectByQuickSupportPinCoreAsync(standalonePin);
            return;
        }

        // The boxes are tried in a fixed order: PIN box, then invitation box, then code box. The
        // first that normalizes to a six-digit PIN wins, so a PIN typed into the code box goes to
        // Quick Support even when an address is filled in.
        var invitationPin = QuickSupportClient.NormalizeSixDigitPin(OperatorInvitationBox.Text);
        if (invitationPin is not null)
        {
            await ConnectByQuickSupportPinCoreAsync(invitationPin);
            return;
        }

        var codePin = QuickSupportClient.NormalizeSixDigitPin(OperatorCodeBox.Text);
        if (codePin is not null)
        {
            await ConnectByQuickSupportPinCoreAsync(codePin);
            return;
        }

        // Manual LAN/relay code + invitation summary path.
        if (!TryApplyOperatorInvitationText(showError: true))
        {
            return;
        }

        // This path starts from the manual form, so the managed-devices flag is cleared.
        _operatorStartedFromManagedDevices = false;
        var code = OperatorCodeBox.Text.Trim();
        var supporter = OperatorNameBox.Text.Trim();
        // A blank supporter name falls back to `ResolveOperatorDisplayName`, and that name is
        // written back into the box.
        if (string.IsNullOrWhiteSpace(supporter))
        {
            supporter = ResolveOperatorDisplayName();
            OperatorNameBox.Text = supporter;
        }

        var transportKind = GetSelectedTransportKind(OperatorConnectionModeCombo);

        string? relayRouteId = null;
        string host;
        int port;
        string? error;
        bool validAddress;
        // In relay mode the address box holds a route ID that must pass the base64url check at
        // `RelayProtocol.RouteIdLength`. Host and port are fixed to the default relay host on 443.
        if (transportKind == SessionTransportKind.InternetRelay)
        {
            relayRouteId = NormalizeRelayRouteId(OperatorAddressBox.Text);
            validAddress = RelayProtocol.IsBase64UrlIdentifier(relayRouteId, RelayProtocol.RouteIdLength);
            error = validAddress ? null : "인터넷 연결 ID를 정확히 입력하세요.";
            host = DefaultRelayUri.Host;
            port = 443;
        }
        else
        {
            // In direct TCP mode, `TryParseEndpoint` supplies the host, the port and any error
            // message.
            validAddress = TryParseEndpoint(OperatorAddressBox.Text, out host, out port, out error);
        }
        // All checks are combined into one message. A specific address error takes precedence;
        // otherwise a generic prompt names the address, the 12-digit code and the name. A null
        // from `OneTimeCodeService.Normalize` means the code is invalid.
        if (!validAddress || OneTimeCodeService.Normalize(code) is null || string.IsNullOrWhiteSpace(supporter))
        {
            OperatorValidationText.Text = error ?? "주소, 12자리 일회용 코드, 지원자 이름을 확인하세요.";
            OperatorValidationText.Visibility = Visibility.Visible;
            return;
        }

        // This is a cheap local-host check that runs before any await. The adapter-based check
        // further down covers addresses that only resolve to this machine.
        if (transportKind == SessionTransportKind.DirectTcp && IsObviousLocalHost(host))
        {
            OperatorValidationText.Text = "이 컴퓨터 자신에게는 연결할 수 없습니다. 지원받는 다른 PC의 LAN 주소를 입력하세요.";
            OperatorValidationText.Visibility = Visibility.Visible;
            return;
        }

        // Avoid ambiguous states: a "waiting" host and an "outgoing" operator should not run together.
        // However, do not reset host state before identity checks above; otherwise invalid input could
        // silently stop waiting and create a confusing state for the other screen-sharing party.
        if (_hostState is HostUiState.Waiting or HostUiState.ApprovalPending && !_hostEnding)
        {
            await StopWaitingAsync("원격 지원을 시작하기 위해 내 PC의 연결 대기를 중지했습니다.", suppressAutomaticMode: false);
            // Waiting for host cleanup lets `IsHostRoleActive` see the stopped host rather than
            // one still shutting down.
            await _host.WaitForCleanupAsync();
        }
        // Rechecked because the window may have closed during the awaits above.
        if (_closing)
        {
            return;
        }
        if (IsHostRoleActive())
        {
            OperatorValidationText.Text = "지원받기 역할이 활성화된 동안에는 이 앱에서 동시에 원격 지원을 시작할 수 없습니다.";
            OperatorValidationText.Visibility = Visibility.Visible;
            return;
        }

        if (transportKind == SessionTransportKind.DirectTcp)
        {
            // Resolve the literal address and all local adapters off the UI thread.
            ConnectOperatorButton.IsEnabled = false;
            // The button stays disabled during the lookup so it can't be clicked again. The
            // finally block re-enables it on every exit from the check, including the early return
            // and a thrown exception, unless the window is closing.
            try
            {
                if (await IsLocalLanAddressAsync(host, CancellationToken.None))
                {
                    OperatorValidationText.Text = "이 컴퓨터 자신에게는 연결할 수 없습니다. 지원받는 다른 PC의 LAN 주소를 입력하세요.";
                    OperatorValidationText.Visibility = Visibility.Visible;
                    return;
                }
            }
            finally
            {
                if (!_closing)
                {
                    ConnectOperatorButton.IsEnabled = true;
                }
            }
        }

        var target = transportKind == SessionTransportKind.InternetRelay
            ? "인터넷 " + FormatRelayRouteId(relayRouteId!)
            : $"{host}:{port}";
        // Screen viewing is always requested; input control is added only when the checkbox is
        // ticked.
        var requested = SessionPermissions.ViewScreen;
        if (OperatorControlCheck.IsChecked == true) requested |= SessionPermissions.ControlInput;
        PersistUsabilityPreferences();

        OperatorValidationText.Visibility = Visibility.Collapsed;
        // `code` and `relayRouteId` were read into locals before this point, so clearing the boxes
        // below does not change the options.
        var options = CreateOperatorConnectionOptions(
            transportKind,
            host,
            port,
            transportKind == SessionTransportKind.InternetRelay ? DefaultRelayUri : null,
            relayRouteId,
            code,
            new OperatorIdentity(supporter, CreateDeviceFingerprint()),
            requested);

        // Keep raw connection secret cleanup behavior on the current window first.
        SetOperatorInvitationText(string.Empty);
        OperatorInvitationSummaryBorder.Visibility = Visibility.Collapsed;
        OperatorCodeBox.Clear();
        // Only the relay route ID is cleared from the address box. A LAN address stays in place.
        if (transportKind == SessionTransportKind.InternetRelay)
        {
            OperatorAddressBox.Clear();
        }

        var remoteWindow = CreateAndRegisterRemoteSessionWindow(target, null);
        remoteWindow.Show();
        remoteWindow.Activate();
        UpdateGlobalSessionBanner();
        ShowToast($"새 창에서 '{target}' 원격 연결을 시작합니다.");

        // The session runs in the new window and is not awaited, so this handler returns once the
        // window is shown.
        _ = remoteWindow.StartDirectSessionAsync(options, target);
    }

    /// <summary>
    /// Frames arriving while the window is closing, while not connected, or for a different session
    /// ID are not displayed. Their tile payload is cleared and they are acknowledged at once.
    /// </summary>
    private void Operator_FrameReceived(object? sender, ScreenFrameReceivedEventArgs e)
    {
        if (_closing || _operator.State != RemoteSessionState.Connected || e.SessionId != _operator.SessionId)
        {
            ClearTilePayload(e.Frame);
            e.MarkAccepted();
            return;
        }

        var startRenderPump = false;
        List<ScreenFrameReceivedEventArgs>? superseded = null;
        // Three queueing rules apply. A full replacement (no tile or H264 patch) drops everything
        // queued. A tile keyframe replaces only the last queued item, and only when that item is
        // also a tile keyframe with the same `BaseFrameSequence`. Anything else is appended.
        lock (_remoteFrameGate)
        {
            // Keyframes and legacy full frames replace the whole viewport. Older queued incremental fragments
            // must be discarded so they cannot be blitted into a later image.
            if (e.Frame.TilePatch is null && e.Frame.H264Patch is null)
            {
                if (_pendingRemoteFrames.Count > 0)
                {
                    superseded = [.. _pendingRemoteFrames];
                    _pendingRemoteFrames.Clear();
                }
                _pendingRemoteFrames.Add(e);
            }
            else
                if (e.Frame.TilePatch is { IsIncremental: false } tileKeyFrame)
            {
                if (_pendingRemoteFrames.Count > 0)
                {
                    // For example, a queue of [K(base 7)] plus a new K(base 7) becomes [new K]. A
                    // queue of [K(base 7), incremental] plus K(base 7) becomes three items,
                    // because the last item is incremental.
                    var queuedBackTile = _pendingRemoteFrames[^1].Frame.TilePatch;
                    if (queuedBackTile is { IsIncremental: false } &&
                        queuedBackTile.BaseFrameSequence == tileKeyFrame.BaseFrameSequence)
                    {
                        superseded = [_pendingRemoteFrames[^1]];
                        _pendingRemoteFrames[^1] = e;
                    }
                    else
                    {
                        _pendingRemoteFrames.Add(e);
                    }
                }
                else
                {
                    _pendingRemoteFrames.Add(e);
                }
            }
            else
            {
                _pendingRemoteFrames.Add(e);
            }
            // The flag is set under the lock, so concurrent arrivals start at most one render
            // pump. The pump itself is started after the lock is released.
            if (!_remoteFrameLoopRunning)
            {
                _remoteFrameLoopRunning = true;
                startRenderPump = true;
            }
        }
        // Release superseded payloads BEFORE acknowledging the packet.
        if (superseded is not null)
        {
            // Dropped frames have their whole payload cleared and are acknowledged, because they
            // will never reach the render loop.
            foreach (var stale in superseded)
            {
                ClearFramePayload(stale.Frame);
                stale.MarkAccepted();
            }
        }

        // Frames that require display acknowledgement are left unaccepted here. The rest are
        // acknowledged as soon as they are queued.
        if (!e.Frame.RequiresDisplayAcknowledgement)
        {
            e.MarkAccepted();
        }

        if (startRenderPump)
        {
            _ = RenderRemoteFramesAsync();
        }
    }

    /// <summary>
    /// Idle and Ended are ignored here. Every other state is handed to the dispatcher, because the
    /// event may arrive off the UI thread.
    /// </summary>
    private void Operator_StateChanged(object? sender, RemoteSessionStateChangedEventArgs e)
    {
        if (_closing || e.CurrentState is RemoteSessionState.Idle or RemoteSessionState.Ended)
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            // By the time the dispatcher runs, the session may have moved on. A stale state is
            // shown only if it is Connected; otherwise the update must match the current
            // `_operator.State`.
            if (e.CurrentState == _operator.State ||
                e.CurrentState == RemoteSessionState.Connected)
            {
                UpdateOperatorConnectionProgress(e.CurrentState);
            }
        });
    }

    /// <summary>
    /// The progress text comes from `DescribeOperatorJourney`. The bar shows only for transitional
    /// states (Starting, Authenticating, AwaitingApproval, Ending). The colour is success for
    /// Connected, danger for Faulted and primary otherwise.
    /// </summary>
    private void UpdateOperatorConnectionProgress(RemoteSessionState state)
    {
        if (_closing)
        {
            return;
        }

        OperatorConnectionProgressText.Text = RemoteSupportUsability.DescribeOperatorJourney(state);

        OperatorConnectionProgressBar.Visibility = state is RemoteSessionState.Starting or
            RemoteSessionState.Authenticating or RemoteSessionState.AwaitingApproval or
            RemoteSessionState.Ending
            ? Visibility.Visible
            : Visibility.Collapsed;

        OperatorConnectionProgressText.Foreground = state switch
        {
            RemoteSessionState.Connected => (Brush)FindResource("SuccessBrush"),
            RemoteSessionState.Faulted => (Brush)FindResource("DangerBrush"),
            _ => (Brush)FindResource("PrimaryBrush"),
        };
    }

    /// <summary>
    /// Decodes the keyframe image bytes into a tightly packed Bgr24 buffer. `OnLoad` makes the
    /// decoder read everything before the stream is disposed. A missing frame, or dimensions that
    /// differ from the frame header, throws `InvalidDataException`.
    /// </summary>
    private static DecodedBgr24Frame DecodeRemoteKeyFrame(CapturedScreenFrame frame)
    {
        using var stream = new MemoryStream(frame.ImageBytes, writable: false);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0 ||
            decoder.Frames[0].PixelWidth != frame.PixelWidth ||
            decoder.Frames[0].PixelHeight != frame.PixelHeight)
        {
            throw new InvalidDataException("The remote keyframe dimensions are invalid.");
        }

        BitmapSource source = decoder.Frames[0].Format == PixelFormats.Bgr24
            ? decoder.Frames[0]
            : new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgr24, null, 0);
        // The rows carry no padding: width 1920 gives a stride of 5760, and 1080 rows give a
        // 6,220,800-byte buffer. `checked` turns an overflow into an exception instead of a short
        // buffer.
        var stride = checked(frame.PixelWidth * 3);
        var pixels = GC.AllocateUninitializedArray<byte>(checked(stride * frame.PixelHeight), pinned: false);
        try
        {
            source.CopyPixels(pixels, stride, 0);
            return new DecodedBgr24Frame(frame.PixelWidth, frame.PixelHeight, stride, pixels);
        }
        catch
        {
            // If the copy fails, the partly filled buffer is zeroed before the exception is
            // rethrown.
            CryptographicOperations.ZeroMemory(pixels.AsSpan());
            throw;
        }
    }

    /// <summary>
    /// Returns false without drawing when the window is closing. Otherwise the result is whatever
    /// `TryPresentCurrentFrame` reports for this session and sequence. The callback resets all
    /// incremental tile state so later batches are drawn against this keyframe.
    /// </summary>
    private bool DisplayRemoteTileKeyFrame(
        ScreenFrameReceivedEventArgs receivedFrame,
        DecodedBgr24Frame decoded,
        bool retainKeyFramePixels = true)
    {
        if (_closing)
        {
            return false;
        }

        var layoutChanged = false;
        // Never expose a partially initialized bitmap. Pixel writes, sequence selection,
        // and viewport adoption happen in one presentation step.
        var presented = _operator.TryPresentCurrentFrame(receivedFrame.SessionId, receivedFrame.Frame.Sequence, () =>
        {
            // The previously retained keyframe pixels are zeroed before the reference is dropped.
            if (_remoteTileKeyFramePixels is not null)
            {
                CryptographicOperations.ZeroMemory(_remoteTileKeyFramePixels);
                _remoteTileKeyFramePixels = null;
            }

            var bitmap = _remoteTileBitmap;
            // The bitmap is reused when its size matches and reallocated when the remote
            // resolution changes.
            if (bitmap is null || bitmap.PixelWidth != decoded.Width || bitmap.PixelHeight != decoded.Height)
            {
                bitmap = new WriteableBitmap(decoded.Width, decoded.Height, 96, 96, PixelFormats.Bgr24, null);
                _remoteTileBitmap = bitmap;
            }

            bitmap.WritePixels(new Int32Rect(0, 0, decoded.Width, decoded.Height), decoded.Pixels, decoded.Stride, 0);
            // When retention is off, no key pixels are kept after this frame.
            _remoteTileKeyFramePixels = retainKeyFramePixels ? decoded.Pixels : null;
            _remoteTileBaseFrameSequence = receivedFrame.Frame.Sequence;
            _remoteTileLastSequence = null;
            _remoteTileLastSequenceTileSize = 0;
            // The sequence map is rebuilt for 64-pixel tiles starting at this keyframe's sequence,
            // and both dirty sets are emptied, so no earlier tile work carries over.
            EnsureRemoteTileSequenceMap(decoded.Width, decoded.Height, 64, receivedFrame.Frame.Sequence);
            _remoteTileDirtyIndices.Clear();
            _remoteTileNextDirtyIndices.Clear();
            // Compared before the stored dimensions are overwritten just below.
            layoutChanged = _displayedRemoteFrameWidth != decoded.Width ||
                _displayedRemoteFrameHeight != decoded.Height;
            _displayedRemoteFrameWidth = decoded.Width;
            _displayedRemoteFrameHeight = decoded.Height;

            if (!ReferenceEquals(RemoteScreenImage.Source, bitmap))
            {
                RemoteScreenImage.Source = bitmap;
            }
            RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
        });

        // The viewport is recomputed outside the presentation callback, and only when the size
        // changed.
        if (layoutChanged)
        {
            UpdateRemoteScreenViewport();
        }
        if (presented)
        {
            // A presented keyframe is recorded with `int.MaxValue` as the second argument.
            MarkRemoteFramePresented(receivedFrame.Frame, int.MaxValue);
        }
        return presented;
    }

    /// <summary>
    /// Drains the ready queue under the lock and draws outside it. Items that share a base frame
    /// and geometry are merged into one draw. Every drained item's payload is released in the
    /// finally block.
    /// </summary>
    private void FlushReadyIncrementalRenderItems(
        Queue<ReadyIncrementalRenderItem> readyQueue)
    {
        List<ReadyIncrementalRenderItem>? itemsToRender = null;
        lock (_remoteFrameGate)
        {
            if (readyQueue.Count > 0)
            {
                itemsToRender = [.. readyQueue];
                readyQueue.Clear();
            }
        }
        if (itemsToRender is null || itemsToRender.Count == 0)
        {
            return;
        }
        try
        {
            // Incremental draws are skipped when a full replacement frame is pending, since that
            // frame overwrites the whole viewport anyway.
            if (_closing || HasPendingFullReplacementFrame()) return;
            // Single-item fast path. A failed draw requests a resync unless the window is closing
            // or a replacement frame is pending.
            if (itemsToRender.Count == 1)
            {
                var singleItem = itemsToRender[0];
                if (!DisplayRemoteIncrementalTileBatch(singleItem.Frames, singleItem.PreparedBatch) &&
                    !_closing && !HasPendingFullReplacementFrame())
                {
                    RequestRemoteScreenResyncAsync();
                }
                return;
            }

            // A run starts at `start`. If that item has no copy rects, the run extends while the
            // next items also lack copy rects and match the anchor's session, base sequence, pixel
            // size and tile size. For example, with A and B matching and C holding copy rects, A
            // and B are drawn together and C is drawn alone.
            for (var start = 0; start < itemsToRender.Count;)
            {
                var end = start + 1;
                var anchor = itemsToRender[start].Frames[0];
                var tilePatch = anchor.Frame.TilePatch;
                if (!itemsToRender[start].PreparedBatch.HasCopyRects)
                {
                    while (end < itemsToRender.Count && tilePatch is not null)
                    {
                        if (itemsToRender[end].PreparedBatch.HasCopyRects) break;
                        var next = itemsToRender[end].Frames[0];
                        var nextPatch = next.Frame.TilePatch;
                        if (nextPatch is null ||
                            next.SessionId != anchor.SessionId ||
                            nextPatch.BaseFrameSequence != tilePatch.BaseFrameSequence ||
                            next.Frame.PixelWidth != anchor.Frame.PixelWidth ||
                            next.Frame.PixelHeight != anchor.Frame.PixelHeight ||
                            nextPatch.TileSize != tilePatch.TileSize)
                        {
                            break;
                        }
                        end++;
                    }
                }

                var displayed = end - start == 1
                    ? DisplayRemoteIncrementalTileBatch(
                        itemsToRender[start].Frames,
                        itemsToRender[start].PreparedBatch)
                    : DisplayCoalescedIncrementalRenderGroup(
                        itemsToRender,
                        start,
                        end - start);

                // After a failed draw, the remaining items are not drawn; they are still released
                // in the finally block.
                if (!displayed && !_closing && !HasPendingFullReplacementFrame())
                {
                    RequestRemoteScreenResyncAsync();
                    return;
                }
                start = end;
            }
        }
        finally
        {
            // Runs on every exit path, including early returns, so no drained item keeps its
            // payload.
            foreach (var readyItem in itemsToRender)
            {
                readyItem.ReleaseAllPayloadsAndDispose(false);
            }
        }
    }

}
