/*
 * Builds the operator status badges (transfer mode and connection health) and holds the window's
 * helper routines: toasts, role-activity checks, local-address detection, connection-mode combo
 * presentation, relay ID formatting, endpoint parsing, device fingerprinting, error wording and
 * auto-update scheduling. The badge methods read the `_operator` session's state and feature flags
 * and write straight to named controls. `UpdateOperatorConnectionHealth` atomically swaps a shared
 * frame counter to zero on each call, so the time between its calls sets the FPS measurement
 * window. Update checks from startup, server reports and the button all pass through
 * `_autoUpdateGate`, which lets only one run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using RemoteSupport.App.Services;
using RemoteSupport.App.Views;

namespace RemoteSupport.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Picks the badge text, colour, background and tooltip from the session's feature flags.
        /// Each branch returns, so only the first matching branch applies. The order is: not
        /// connected, H.264 hybrid (WebRTC before V5), CopyRect V4, the JPEG/incremental tile
        /// chain, and finally full-screen compatibility.
        /// </summary>
        private void UpdateOperatorTransferModeDisplay()
        {
            // Clears the tooltip too, so a previous session's description does not linger while
            // the next connection is pending.
            if (_operator.State != RemoteSessionState.Connected)
            {
                OperatorTransferModeText.Text = "전송 모드 확인 중";
                OperatorTransferModeText.Foreground = (Brush)FindResource("MutedInkBrush");
                OperatorTransferModeBadge.Background = new SolidColorBrush(Color.FromRgb(243, 247, 252));
                OperatorTransferModeBadge.ToolTip = null;
                return;
            }

            if (_operator.ScreenTransferMode == ScreenTransferMode.TileDeltaBgr24V1)
            {
                if (_operator.H264HybridStreamV1Enabled)
                {
                    bool udpActive = _operator.IsUdpMediaTransportActive;
                    bool dedicatedInputActive = _operator.IsDedicatedInputChannelActive;
                    // WebRTC is checked inside the hybrid branch before the V5 labels, so when
                    // both flags are set the WebRTC label wins. The `udpActive` flag only chooses
                    // between the UDP-FEC and TCP-stream wording.
                    if (_operator.WebRtcTransportV1Enabled)
                    {
                        OperatorTransferModeText.Text = udpActive ? "⚡ WebRTC V6 · UDP-FEC H.264" : "⚡ WebRTC V6 · TCP-Stream H.264";
                        OperatorTransferModeText.Foreground = (Brush)FindResource("SuccessBrush");
                        OperatorTransferModeBadge.Background = new SolidColorBrush(Color.FromRgb(241, 255, 248));
                        OperatorTransferModeBadge.ToolTip = udpActive
                            ? "화상회의급 WebRTC 전송(V6): E2EE UDP H.264 상시 스트리밍 + XOR-FEC 0ms 패킷 손실 복구 + Selective NACK/RTX 재전송 + TWCC 대역폭 자동 적응 및 정지 후 1:1 선명 텍스트 자동 복원으로 동작 중입니다."
                            : "화상회의급 WebRTC 전송(V6): TURN-TCP 무장벽 H.264 상시 스트리밍 + 지연 기울기 적응형 비트레이트(백그라운드 UDP 자동 복구 활성) 및 정지 후 1:1 선명 텍스트 자동 복원으로 동작 중입니다.";
                        return;
                    }

                    // UDP outranks the dedicated input channel. For example, udpActive false and
                    // dedicatedInputActive true gives the dedicated-input label, and both false
                    // gives the plain motion label.
                    OperatorTransferModeText.Text = udpActive ? "⚡ 초저지연 V5 · H.264 · UDP 가속" : dedicatedInputActive ? "⚡ 초저지연 V5 · H.264 · 전용입력" : "⚡ 초저지연 V5 · H.264 모션가속";
                    OperatorTransferModeText.Foreground = (Brush)FindResource("SuccessBrush");
                    OperatorTransferModeBadge.Background = new SolidColorBrush(Color.FromRgb(241, 255, 248));
                    OperatorTransferModeBadge.ToolTip = udpActive
                        ? "창 이동·스크롤 중 초저지연 H.264 모션 스트리밍 + E2EE 암호화 UDP 데이터그램 전송으로 끊김 없이 움직이고, 정지 180ms 후 1:1 선명 텍스트로 자동 복원(V5)합니다."
                        : "창 이동·스크롤 중 초저지연 H.264 P-Frame 모션 스트리밍(TCP BBR 파이프라인)으로 부드럽게 움직이고, 정지 180ms 후 1:1 선명 텍스트로 자동 복원(V5)합니다.";
                    return;
                }

                if (_operator.DesktopCopyRectV1Enabled)
                {
                    OperatorTransferModeText.Text = _operator.IsDedicatedInputChannelActive ? "⚡ 선명 가속 V4 · CopyRect · 전용입력" : "⚡ 선명 가속 V4 · CopyRect";
                    OperatorTransferModeText.Foreground = (Brush)FindResource("SuccessBrush");
                    OperatorTransferModeBadge.Background = new SolidColorBrush(Color.FromRgb(241, 255, 248));
                    OperatorTransferModeBadge.ToolTip = _operator.IsDedicatedInputChannelActive
                        ? "1:1 선명 화질(q82~q90) + DXGI 하드웨어 창 이동·스크롤 CopyRect 무손실 복제 + 마우스·키보드 전용 보안 입력 채널(V4)로 동작 중입니다."
                        : "1:1 선명 화질(q82~q90) + DXGI 하드웨어 창 이동·스크롤 CopyRect 무손실 복제(V4)로 동작 중입니다.";
                    return;
                }

                // Precedence runs half-scale motion, then V3, then V2, then plain change-only.
                // With both V3 and V2 flags set, the V3 label is shown, and the tooltip below
                // follows the same order.
                OperatorTransferModeText.Text = _operator.JpegTileMotionHalfScaleV1Enabled ? "⚡ 초저지연 V3+ · 모션가속" : _operator.JpegTileDeltaV3Enabled ? "⚡ 초저지연 V3 · 가속 타일" : _operator.IncrementalTileDeltaV2Enabled ? "⚡ 초저지연 V2 · 증분 전송" : "⚡ 변경 화면 · 저지연";
                OperatorTransferModeText.Foreground = (Brush)FindResource("SuccessBrush");
                OperatorTransferModeBadge.Background = new SolidColorBrush(Color.FromRgb(241, 255, 248));
                OperatorTransferModeBadge.ToolTip = _operator.JpegTileMotionHalfScaleV1Enabled
                    ? "드래그·스크롤 중 32×32 하프스케일 모션 가속 타일로 전송하고 정지 220ms 후 1:1 선명도를 자동 복원(V3+)합니다."
                    : _operator.JpegTileDeltaV3Enabled ? "64×64 적응형 가속 타일 + 선명도 자동 복원(V3) 파이프라인으로 동작 중입니다."
                    : _operator.IncrementalTileDeltaV2Enabled ? "새로 바뀐 타일만 60 FPS 파이프라인으로 전송하는 V2 초저지연 모드입니다." : "바뀐 화면 영역만 전송하는 저지연 모드입니다.";
                return;
            }

            // Any transfer mode other than tile delta ends here with amber text on a warm
            // background. The tooltip explains that an older peer version forces full-screen
            // transfer.
            OperatorTransferModeText.Text = "전체 화면 · 호환 모드";
            OperatorTransferModeText.Foreground = new SolidColorBrush(Color.FromRgb(165, 104, 0));
            OperatorTransferModeBadge.Background = new SolidColorBrush(Color.FromRgb(255, 249, 236));
            OperatorTransferModeBadge.ToolTip = "한쪽 PC가 이전 버전이면 전체 화면 전송으로 전환됩니다. 두 PC에 같은 최신 버전을 설치하세요.";
        }

        /// <summary>
        /// Works out a displayed FPS from frames counted since the previous call, then rates how
        /// fresh the last received frame is. The colour and wording of the status line come from
        /// that age.
        /// </summary>
        private void UpdateOperatorConnectionHealth()
        {
            if (_operator.State != RemoteSessionState.Connected)
            {
                // Zeroing both the counter and the window start means the first call after
                // reconnecting takes the raw-count branch instead of dividing by a span that
                // includes the disconnected period.
                Interlocked.Exchange(ref _presentedFramesInWindow, 0);
                _lastFpsWindowUtcTicks = 0;
                _displayedRemoteFps = 0;
                OperatorConnectionStatusText.Text = "화면 수신 대기";
                OperatorConnectionStatusText.Foreground = (Brush)FindResource("MutedInkBrush");
                OperatorConnectionStatusText.ToolTip = null;
                return;
            }

            var nowTicks = DateTime.UtcNow.Ticks;
            var previousWindowTicks = _lastFpsWindowUtcTicks;
            // Reads and zeroes the shared counter in one atomic step, so frames are attributed to
            // exactly one window.
            var framesInWindow = Interlocked.Exchange(ref _presentedFramesInWindow, 0);
            _lastFpsWindowUtcTicks = nowTicks;
            // For example, 45 frames over 1.5 s gives round(30) = 30 FPS. A window shorter than
            // 0.25 s reports 0 so back-to-back calls cannot inflate the rate. On the first call,
            // or if the clock did not advance, the raw frame count is used as the FPS.
            if (previousWindowTicks > 0 && nowTicks > previousWindowTicks)
            {
                var elapsedSeconds = TimeSpan.FromTicks(nowTicks - previousWindowTicks).TotalSeconds;
                _displayedRemoteFps = elapsedSeconds < 0.25 ? 0 : (int)Math.Round(framesInWindow / elapsedSeconds);
            }
            else
            {
                _displayedRemoteFps = framesInWindow;
            }

            // `Interlocked.Read` gives an untorn 64-bit read of the tick value. Zero or less means
            // no frame has arrived yet in this session.
            var lastTicks = Interlocked.Read(ref _lastRemoteFrameReceivedUtcTicks);
            if (lastTicks <= 0)
            {
                OperatorConnectionStatusText.Text = "첫 화면 수신 대기";
                OperatorConnectionStatusText.Foreground = (Brush)FindResource("MutedInkBrush");
                OperatorConnectionStatusText.ToolTip = null;
                return;
            }

            // `Math.Max` clamps to zero when the last-frame tick is later than `nowTicks`, which
            // was captured earlier, so the age never goes negative.
            var elapsed = TimeSpan.FromTicks(Math.Max(0, nowTicks - lastTicks));
            var latency = _operator.GetLatencySnapshot();
            // `TryGetValue` leaves `inputToVisible` null when the metric is absent, and the
            // latency text below depends on that null.
            latency.Metrics.TryGetValue(SessionLatencyMetric.OperatorInputToVisible, out var inputToVisible);
            // The full compact diagnostic goes into the tooltip only when at least one latency
            // metric exists.
            OperatorConnectionStatusText.ToolTip = latency.Metrics.Count == 0 ? null : latency.ToCompactDiagnosticText();
            var fpsText = _displayedRemoteFps > 0 ? $" · {_displayedRemoteFps} FPS" : string.Empty;
            var latencyText = inputToVisible is null ? string.Empty : $" · 반응 {inputToVisible.LatestMilliseconds:F0}ms";
            // Age thresholds: under 2 s is healthy (green). A tile-delta stream is treated as
            // healthy at any age. In other modes, under 5 s is amber and anything older is the
            // danger colour. Example: full-screen mode with a frame 3 s old shows the "late" text,
            // and at 6 s it shows the check-status text.
            if (elapsed < TimeSpan.FromSeconds(2))
            {
                // When neither FPS nor latency is known, a generic "receiving normally" label
                // replaces an empty suffix.
                OperatorConnectionStatusText.Text = string.IsNullOrEmpty(fpsText) && string.IsNullOrEmpty(latencyText) ? "● 화면 수신 정상" : "● 화면 정상" + fpsText + latencyText;
                OperatorConnectionStatusText.Foreground = (Brush)FindResource("SuccessBrush");
            }
            else if (_operator.ScreenTransferMode == ScreenTransferMode.TileDeltaBgr24V1)
            {
                // Tile-delta streams only send changed regions, so a quiet screen is not an update lag.
                OperatorConnectionStatusText.Text = "● 화면 정상 (변경 없음)" + latencyText;
                OperatorConnectionStatusText.Foreground = (Brush)FindResource("SuccessBrush");
            }
            else if (elapsed < TimeSpan.FromSeconds(5))
            {
                OperatorConnectionStatusText.Text = "화면 갱신이 조금 늦습니다";
                OperatorConnectionStatusText.Foreground = new SolidColorBrush(Color.FromRgb(165, 104, 0));
            }
            else
            {
                OperatorConnectionStatusText.Text = "화면 수신 상태를 확인하세요";
                OperatorConnectionStatusText.Foreground = (Brush)FindResource("DangerBrush");
            }
        }

        /// <summary>
        /// Ignored while closing or hidden. Stopping before starting restarts `_toastTimer`'s
        /// interval, so each new message gets a fresh countdown rather than the remainder of the
        /// previous one.
        /// </summary>
        private void ShowToast(string message)
        {
            if (_closing || !IsVisible)
            {
                return;
            }

            ToastText.Text = message;
            ToastBorder.Visibility = Visibility.Visible;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// The host session's state also counts on its own, so a session that is still starting,
        /// connecting or stopping keeps the role active even when the UI state is Ready.
        /// </summary>
        private bool IsHostRoleActive()
        {
            // Any UI state but Ready counts as active even if the host session itself has already
            // stopped.
            return _hostState != HostUiState.Ready ||
                _host.State is RemoteSessionState.Starting or RemoteSessionState.WaitingForOperator or RemoteSessionState.Connected or RemoteSessionState.Connecting or RemoteSessionState.Reconnecting or RemoteSessionState.Stopping;
        }

        /// <summary>
        /// True while a connect or auto-reconnect attempt is running, while any session window
        /// reports an active or connecting session, or while the operator engine is in any state
        /// from Starting through Stopping.
        /// </summary>
        private bool IsOperatorRoleActive()
        {
            return _operatorConnecting ||
                _operatorAutoReconnecting ||
                _remoteSessionWindows.Any(window => window.IsSessionActiveOrConnecting) ||
                _operator.State is RemoteSessionState.Starting or RemoteSessionState.Connecting or RemoteSessionState.Connected or RemoteSessionState.Reconnecting or RemoteSessionState.Stopping;
        }

        private static bool IsObviousLocalHost(string host)
        {
            return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                host is "." or "0.0.0.0" or "::" ||
                IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address);
        }

        /// <summary>
        /// Resolves through DNS unless the host is already an IP literal, then reports true if any
        /// resulting address is loopback or one of this machine's LAN addresses. A
        /// `SocketException` from resolution yields false, while other exceptions, including
        /// cancellation, reach the caller.
        /// </summary>
        private static async Task<bool> IsLocalLanAddressAsync(string host, CancellationToken cancellationToken)
        {
            try
            {
                IPAddress[] targetAddresses = IPAddress.TryParse(host, out var parsed)
                    ? [parsed]
                    : await Dns.GetHostAddressesAsync(host, cancellationToken);
                // The LAN addresses go into a hash set so each resolved address is checked with a
                // single lookup.
                var localAddresses = HostSessionEngine.GetLanAddresses().ToHashSet();
                return targetAddresses.Any(address => IPAddress.IsLoopback(address) || localAddresses.Contains(address));
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Null-tolerant cancellation that ignores a source which has already been disposed.
        /// </summary>
        private static void CancelQuietly(CancellationTokenSource? cancellation)
        {
            try
            {
                cancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Only these two exception types are treated as fatal by callers of this check.
        /// </summary>
        private static bool IsFatalException(Exception exception)
        {
            return exception is OutOfMemoryException or AccessViolationException;
        }

        /// <summary>
        /// The null checks cover SelectionChanged firing during XAML loading, before the named
        /// label controls have been assigned.
        /// </summary>
        private void HostConnectionModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (HostLocatorLabel is null || HostLanText is null)
            {
                return;
            }

            UpdateHostConnectionModePresentation();
        }

        private void OperatorConnectionModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (OperatorTargetLabel is null || OperatorAddressBox is null)
            {
                return;
            }

            // A manual mode change makes a pasted invitation stale, so the invitation, its
            // summary, address and code are cleared and the user is told.
            // `_applyingOperatorInvitation` suppresses this when the mode change comes from
            // applying an invitation.
            if (!_applyingOperatorInvitation && OperatorInvitationBox is not null && !string.IsNullOrWhiteSpace(OperatorInvitationBox.Text))
            {
                SetOperatorInvitationText(string.Empty);
                OperatorInvitationSummaryBorder.Visibility = Visibility.Collapsed;
                OperatorAddressBox.Clear();
                OperatorCodeBox.Clear();
                ShowToast("연결 방식을 변경했습니다. 새 초대정보를 붙여넣거나 직접 입력하세요.");
            }

            UpdateOperatorConnectionModePresentation();
        }

        /// <summary>
        /// Relay mode asks for an internet connection ID, and any other mode asks for a LAN or IP
        /// address with a port example. The paste button is always made visible, and any earlier
        /// validation message is hidden.
        /// </summary>
        private void UpdateOperatorConnectionModePresentation()
        {
            if (GetSelectedTransportKind(OperatorConnectionModeCombo) == SessionTransportKind.InternetRelay)
            {
                OperatorTargetLabel.Text = "인터넷 연결 ID";
                OperatorAddressBox.ToolTip = "지원받는 PC에 표시된 인터넷 연결 ID";
            }
            else
            {
                OperatorTargetLabel.Text = "상대 PC 주소 (LAN 또는 IP)";
                OperatorAddressBox.ToolTip = "예: 192.168.0.25:47831";
            }

            if (PasteInvitationButton is not null)
            {
                PasteInvitationButton.Visibility = Visibility.Visible;
            }

            OperatorValidationText.Visibility = Visibility.Collapsed;
        }

        private void UpdateHostConnectionModePresentation()
        {
            if (GetSelectedTransportKind(HostConnectionModeCombo) == SessionTransportKind.InternetRelay)
            {
                HostLocatorLabel.Text = "인터넷 연결 ID";
                HostLanText.Text = "대기 시작 후 표시";
                // The copy buttons are relabelled only when `CopyLocatorButton` exists, and both
                // modes reset `HostLanText` to the same placeholder.
                if (CopyLocatorButton is not null)
                {
                    CopyLocatorButton.Content = "ID 복사";
                    CopyInvitationButton.Content = "ID·코드 한 번에 복사";
                }
            }
            else
            {
                HostLocatorLabel.Text = "내 주소 (LAN)";
                HostLanText.Text = "대기 시작 후 표시";
                if (CopyLocatorButton is not null)
                {
                    CopyLocatorButton.Content = "주소 복사";
                    CopyInvitationButton.Content = "주소·코드 한 번에 복사";
                }
            }
        }

        /// <summary>
        /// Parses the selected item's `Tag` as the enum name. A missing tag, an unparsable tag, or
        /// a numeric string that is not a defined member (`TryParse` accepts "42", but `IsDefined`
        /// rejects it) all fall back to Lan.
        /// </summary>
        private static SessionTransportKind GetSelectedTransportKind(ComboBox comboBox)
        {
            return comboBox.SelectedItem is ComboBoxItem { Tag: { } tag } &&
                Enum.TryParse<SessionTransportKind>(tag.ToString(), out var kind) &&
                Enum.IsDefined(kind)
                    ? kind
                    : SessionTransportKind.Lan;
        }

        /// <summary>
        /// Matches the `Tag` text against the enum name with an ordinal, case-sensitive comparison.
        /// If no item matches, the current selection is left unchanged.
        /// </summary>
        private static void SelectConnectionMode(ComboBox comboBox, SessionTransportKind kind)
        {
            foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), kind.ToString(), StringComparison.Ordinal))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Removes every whitespace character anywhere in the input, not only at the ends.
        /// </summary>
        private static string NormalizeRelayRouteId(string input)
        {
            return new string(input.Where(character => !char.IsWhiteSpace(character)).ToArray());
        }

        /// <summary>
        /// Splits the normalized ID into groups of four, with the remainder last. For example,
        /// "ABCDEFGHIJ" becomes "ABCD EFGH IJ", and empty input gives an empty string.
        /// </summary>
        private static string FormatRelayRouteId(string routeId)
        {
            var normalized = NormalizeRelayRouteId(routeId);
            var groups = new List<string>();
            for (var index = 0; index < normalized.Length; index += 4)
            {
                groups.Add(normalized.Substring(index, Math.Min(4, normalized.Length - index)));
            }

            return string.Join(' ', groups);
        }

        private static bool TryParseEndpoint(string input, out string host, out int port, out string? error)
        {
            host = "";
            port = DefaultPort;

            error = null;
            var value = input.Trim();
            if (string.IsNullOrWhiteSpace(value) || value.Contains("://", StringComparison.Ordinal))
            {
                error = "상대 PC 주소를 ‘IP:포트’ 형식으로 입력하세요.";
                return false;
            }

            if (!Uri.TryCreate("tcp://" + value, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host) || uri.AbsolutePath != "/")
            {
                error = "상대 PC 주소 형식이 올바르지 않습니다.";
                return false;
            }

            host = uri.Host;
            port = uri.IsDefaultPort ? DefaultPort : uri.Port;
            // `Uri` already rejects ports above 65535, so in practice this catches an explicit
            // zero. "host:0" parses with port 0 and fails here.
            if (port is < 1 or > 65535)
            {
                error = "포트 번호는 1~65535 범위여야 합니다.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hashes machine name, user name and OS version, joined with '|', using SHA-256. It keeps
        /// the first 6 bytes as colon-separated hex pairs, giving "NAME|AB:CD:EF:01:23:45". The
        /// result is stable for the same machine, user and OS version and changes when any of them
        /// change. Both buffers are zeroed after use.
        /// </summary>
        private static string CreateDeviceFingerprint()
        {
            var device = Environment.MachineName;
            var material = System.Text.Encoding.UTF8.GetBytes($"{device}|{Environment.UserName}|{Environment.OSVersion.Version}");
            var hash = System.Security.Cryptography.SHA256.HashData(material);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(material);
            try
            {
                var shortHash = Convert.ToHexString(hash.AsSpan(0, 6));
                var grouped = string.Join(":", Enumerable.Range(0, 6).Select(index => shortHash.Substring(index * 2, 2)));
                return $"{device}|{grouped}";
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(hash);
            }
        }

        /// <summary>
        /// The first matching arm wins. `OperationCanceledException` also covers
        /// `TaskCanceledException`, and socket errors are mapped by error code, with anything
        /// unmapped falling back to the exception's own message.
        /// </summary>
        private static string FriendlyError(Exception exception)
        {
            return exception switch
            {
                OperationCanceledException => "작업이 취소되었습니다.",
                TimeoutException => "세션 정리가 제한 시간 안에 끝나지 않았습니다.",
                System.Security.Authentication.AuthenticationException => "보안 인증에 실패했습니다.",
                RelayConnectionException relayConnectionException => $"중계서버 연결이 거부되었습니다: {relayConnectionException.Message}",
                System.Net.WebSockets.WebSocketException => "인터넷 중계서버에 연결할 수 없습니다.",
                HttpRequestException => "중계서버 HTTPS 연결에 실패했습니다.",
                SocketException socketException => socketException.SocketErrorCode switch
                {
                    SocketError.AddressAlreadyInUse => "사용할 수 있는 포트를 찾지 못했습니다.",
                    SocketError.ConnectionRefused => "상대 PC가 연결을 받지 않습니다.",
                    SocketError.TimedOut => "연결 시간이 초과됐습니다.",
                    _ => socketException.Message
                },
                _ => exception.Message
            };
        }

        /// <summary>
        /// Waits 4 s before an automatic check. Cancelling `_autoUpdateCancellation` ends the wait
        /// silently. If that source is null, the delay cannot be cancelled, and only `_closing`
        /// prevents the check afterwards.
        /// </summary>
        private async Task RunStartupAutoUpdateCheckAsync()
        {
            var token = _autoUpdateCancellation?.Token ?? CancellationToken.None;
            try
            {
                // Let the main window settle before touching the network updater.
                await Task.Delay(TimeSpan.FromSeconds(4), token);
                if (!_closing && !token.IsCancellationRequested)
                {
                    await QueueAutoUpdateCheckAsync(manual: false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Handles a server report of the latest version. It acts only when that version is newer
        /// than the displayed one, and it queues an automatic check, which is dropped if another
        /// update operation holds the gate.
        /// </summary>
        private void ManagedDevicePresence_ServerLatestVersionReported(object? sender, string latestVersion)
        {
            if (_closing || Dispatcher.HasShutdownStarted)
            {
                return;
            }

            if (!AutoUpdateService.IsNewerVersionAvailable(GetDisplayVersion(), latestVersion))
            {
                return;
            }

            // The report may arrive off the UI thread, so the check is queued on the dispatcher.
            try
            {
                // An `InvalidOperationException` raised while queuing onto the dispatcher is
                // ignored, and `_closing` is checked again when the queued action runs.
                _ = Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() =>
                    {
                        if (!_closing)
                        {
                            _ = QueueAutoUpdateCheckAsync(manual: false);
                        }
                    }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Manual checks wait for any running update operation rather than being skipped.
        /// </summary>
        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            await QueueAutoUpdateCheckAsync(manual: true);
        }

        /// <summary>
        /// Uses the configured management server if there is one, otherwise the setup window's
        /// default server.
        /// </summary>
        private Uri ResolveAutoUpdateServerUri()
        {
            return _managementConfiguration?.ServerUri ?? ManagementSetupWindow.DefaultServerUri;
        }

        /// <summary>
        /// Reports busy while closing, while an unattended grant is held, during any operator
        /// activity, or while hosting. Unlike `IsOperatorRoleActive`, any session window that is
        /// not closed counts, even if its session has ended.
        /// </summary>
        private bool IsBusyForAutoUpdate()
        {
            if (_closing)
            {
                return true;
            }

            // `Volatile.Read` observes the latest value published to this field.
            if (Volatile.Read(ref _activeUnattendedGrant) is not null)
            {
                return true;
            }

            if (_operatorConnecting ||
                _operatorAutoReconnecting ||
                _remoteSessionWindows.Any(window => !window.IsClosed) ||
                _operator.State is RemoteSessionState.Starting or RemoteSessionState.Connecting or RemoteSessionState.Connected or RemoteSessionState.Reconnecting)
            {
                return true;
            }

            return _hostState is HostUiState.Waiting or HostUiState.Connected ||
                _host.State is RemoteSessionState.Connecting or RemoteSessionState.Connected or RemoteSessionState.Reconnecting;
        }

        /// <summary>
        /// `_autoUpdateGate` serialises all update checks. Automatic requests return at once when
        /// the gate is already taken, while manual ones queue behind it.
        /// </summary>
        private async Task QueueAutoUpdateCheckAsync(bool manual)
        {
            if (_closing)
            {
                return;
            }

            // An automatic check is skipped while another update operation is in
            // progress; a manual check waits for it instead of being dropped.
            if (!manual && _autoUpdateGate.CurrentCount == 0)
            {
                return;
            }

            await _autoUpdateGate.WaitAsync();
            try
            {
                // Checked again because the window may have started closing while this call waited
                // for the gate.
                if (_closing)
                {
                    return;
                }

                await RunAutoUpdateCheckCoreAsync(manual);
            }
            finally
            {
                // Released in `finally` so a failed or cancelled check cannot leave later checks
                // blocked.
                _autoUpdateGate.Release();
            }
        }
    }
}
