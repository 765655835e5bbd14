/*
 * Forwards the operator's input from this window to the remote PC: file sends, mouse moves,
 * buttons and wheel, physical keys, and typed or IME-composed text. Mouse moves are throttled by
 * an interval chosen per screen mode and transport. A trailing timer later sends the last position
 * that was held back, and button and wheel events cancel that pending move. Keys either stay local
 * for text entry or are forwarded as virtual-key events, and the forwarded ones are tracked so a
 * key-up is sent only for a key whose key-down was sent. Text in RemoteKeyboardSink is mirrored to
 * the remote side by coalescing snapshots, diffing each one against _mirroredRemoteKeyboardText,
 * and clearing the sink afterwards. The counter _textCompositionGeneration is bumped by every text
 * or composition change so that stale queued sink clears are skipped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Views;

public partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Checks input permission, then remote file-transfer support, then that no transfer is
    /// running, in that order; each refusal shows its own toast and returns before the picker
    /// opens.
    /// </summary>
    private async void RemoteSendFile_Click(object sender, RoutedEventArgs e)
    {
        if (!CanSendRemoteInput())
        {
            ShowToast("입력 제어 권한이 활성화된 상태에서만 파일을 전송할 수 있습니다.");
            return;
        }

        if (!_operator.FileTransferV1Enabled)
        {
            ShowToast("원격 PC가 파일 전송 기능을 아직 지원하지 않습니다.");
            return;
        }

        if (_fileTransferInProgress)
        {
            ShowToast("이미 파일 전송이 진행 중입니다.");
            return;
        }

        OpenFileDialog dialog = new()
        {
            Title = "원격 PC로 전송할 파일 선택 (최대 100 MB/파일)",
            Multiselect = true,
            CheckFileExists = true
        };

        // A cancelled or empty selection returns focus to the remote keyboard target so the
        // operator's typing keeps reaching the remote PC.
        if (dialog.ShowDialog(this) != true || dialog.FileNames.Length == 0)
        {
            FocusRemoteKeyboard();
            return;
        }

        // Non-fatal exceptions are caught inside SendFilesToRemoteHostAsync, so this async void
        // handler does not surface them.
        await SendFilesToRemoteHostAsync(dialog.FileNames);
    }

    /// <summary>
    /// Sends the files one after another, awaiting each acknowledgement, and ends with a single
    /// summary toast; _fileTransferInProgress is the reentrancy guard, set here and cleared in the
    /// finally block.
    /// </summary>
    private async Task SendFilesToRemoteHostAsync(IReadOnlyList<string> filePaths)
    {
        // A call while a transfer runs, or with an empty list, returns before the guard or the
        // button label is touched.
        if (filePaths.Count == 0 || _fileTransferInProgress)
        {
            return;
        }

        _fileTransferInProgress = true;
        SetOperatorPermissionDisplay();
        RemoteSendFileButton.Content = "⏳ 전송중";

        // Shared by every file's progress callback and never reset between files, so the first
        // report of the next file can be throttled if it comes within 120 ms of the last update.
        long lastUiUpdateTicks = 0;
        int successCount = 0;
        string? lastSavedDisplay = null;
        string? firstFailureReason = null;

        try
        {
            for (int index = 0; index < filePaths.Count; index++)
            {
                // Stops early when the window closes or the session drops; the files left over
                // count as neither success nor failure.
                if (_closing || _operator.State != RemoteSessionState.Connected)
                {
                    break;
                }

                string filePath = filePaths[index];
                // For the third of five files the prefix is "3/5 "; a single file gets no prefix.
                string fileOrdinalPrefix = filePaths.Count > 1 ? $"{index + 1}/{filePaths.Count} " : string.Empty;

                // Progress<T> posts its callback to the context captured when it is constructed;
                // here that is the UI thread, so the callback may set the button content.
                Progress<RemoteFileTransferProgress> progress = new Progress<RemoteFileTransferProgress>(p =>
                {
                    long now = Environment.TickCount64;
                    // Throttle UI to 120ms intervals to prevent excessive dispatcher queuing on large transfers
                    if (p.BytesSent < p.TotalBytes && now - Interlocked.Read(in lastUiUpdateTicks) < 120)
                    {
                        return;
                    }
                    Interlocked.Exchange(ref lastUiUpdateTicks, now);

                    // Computed in long arithmetic and clamped to 0..100, so 52,428,800 of
                    // 104,857,600 bytes gives 50; a zero total shows 100.
                    int percent = p.TotalBytes > 0 ? (int)Math.Clamp(p.BytesSent * 100L / p.TotalBytes, 0L, 100L) : 100;
                    RemoteSendFileButton.Content = $"⏳ {fileOrdinalPrefix}{percent}%";
                });

                // A rejection arrives as an unsuccessful ack, but an exception thrown here skips
                // the remaining files and goes to the catch block.
                RemoteFileTransferAckEventArgs ack = await _operator.SendFileAsync(filePath, progress);
                if (ack.Succeeded)
                {
                    successCount++;
                    lastSavedDisplay = ack.SavedDisplayPath;
                }
                else if (firstFailureReason == null)
                {
                    // Only the first failure's reason is kept; a fixed message is used when the
                    // remote side sends none.
                    firstFailureReason = ack.ErrorMessage ?? "원격 PC에서 파일 저장을 거부했습니다.";
                }
            }

            // A single full success shows the saved path; several successes show a fixed folder; a
            // partial result shows the count and the first failure. When the loop broke before any
            // ack, neither count nor reason is set and no toast appears.
            if (successCount == filePaths.Count && successCount == 1)
            {
                ShowToast($"📁 전송 완료 · 원격 PC [{lastSavedDisplay}]에 저장되었습니다.");
            }
            else if (successCount == filePaths.Count && successCount > 1)
            {
                ShowToast($"📁 파일 {successCount}건 전송 완료 · '바탕화면\\FenveBex 원격수신'에 저장되었습니다.");
            }
            else if (successCount > 0)
            {
                ShowToast($"📁 {successCount}/{filePaths.Count}건 전송 완료 (일부 오류: {firstFailureReason})");
            }
            else if (firstFailureReason != null)
            {
                ShowToast("파일 전송 실패: " + firstFailureReason);
            }
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            // Successes completed before the exception are not reported.
            ShowToast("파일 전송 실패: " + ex.Message);
        }
        finally
        {
            // Runs even after an exception, so the guard is always released and the button label
            // restored.
            _fileTransferInProgress = false;
            RemoteSendFileButton.Content = "📁 파일전송";
            SetOperatorPermissionDisplay();
            FocusRemoteKeyboard();
        }
    }

    private void RemoteScreen_MouseMove(object sender, MouseEventArgs e)
    {
        if (!CanSendRemoteInput() || !TryGetNormalizedPointer(e.GetPosition(RemoteScreenImage), out double x, out double y))
        {
            return;
        }

        // Any forwarded button still held means this move is a drag, which bypasses the jitter
        // filter and uses the drag intervals.
        var dragging = _forwardedRemoteMouseButtons.Count > 0;
        // A hover move smaller than the threshold on both axes is dropped without being marked
        // pending; a negative last-sent X skips this filter.
        if (!dragging && _lastSentHoverPointerX >= 0 &&
            Math.Abs(x - _lastSentHoverPointerX) < HoverMouseMoveJitterThreshold &&
            Math.Abs(y - _lastSentHoverPointerY) < HoverMouseMoveJitterThreshold)
        {
            return;
        }

        // Recorded even when the send is throttled, so the trailing flush sends the newest
        // position.
        _lastRemotePointerX = x;
        _lastRemotePointerY = y;

        long now = Stopwatch.GetTimestamp();
        var relayTransport = _operator.TransportKind == SessionTransportKind.InternetRelay;
        // Legacy mode always uses one interval. Tile-delta mode picks by drag or hover and by
        // relay or direct transport; the relay drag interval applies only while UDP media is
        // inactive, whereas the relay hover interval ignores UDP.
        var interval = _operator.ScreenTransferMode == ScreenTransferMode.TileDeltaBgr24V1
            ? dragging
                ? relayTransport && !_operator.IsUdpMediaTransportActive
                    ? RelayTileModeDragMouseMoveInterval
                    : TileModeDragMouseMoveInterval
                : relayTransport
                    ? RelayTileModeHoverMouseMoveInterval
                    : TileModeHoverMouseMoveInterval
            : LegacyMouseMoveInterval;

        // A zero timestamp, set by MouseDown, lets the next move go out at once. Otherwise the
        // timer is started only if idle, so continued movement does not keep pushing the trailing
        // send back.
        if (_lastMouseMoveSentTimestamp != 0 && Stopwatch.GetElapsedTime(_lastMouseMoveSentTimestamp, now) < interval)
        {
            _hasPendingTrailingMouseMove = true;
            if (!_trailingMouseMoveTimer.IsEnabled)
            {
                _trailingMouseMoveTimer.Interval = interval;
                _trailingMouseMoveTimer.Start();
            }
            return;
        }

        // Sending now replaces any trailing move that was waiting.
        _hasPendingTrailingMouseMove = false;
        _trailingMouseMoveTimer.Stop();
        _lastMouseMoveSentTimestamp = now;
        _lastSentHoverPointerX = x;
        _lastSentHoverPointerY = y;
        e.Handled = true;
        // Enqueued without awaiting, unlike button and wheel events, which await
        // SendRemoteInputAsync.
        TryEnqueueRemoteInput(RemoteInputEvent.MouseMove(x, y));
    }

    /// <summary>
    /// Stops the timer first so each pending move is sent at most once. Pending is cleared even
    /// when sending is no longer allowed, so a stale position is never sent later.
    /// </summary>
    private void FlushTrailingRemoteMouseMove()
    {
        _trailingMouseMoveTimer.Stop();
        if (!_hasPendingTrailingMouseMove)
        {
            return;
        }

        _hasPendingTrailingMouseMove = false;
        if (_closing || !CanSendRemoteInput())
        {
            return;
        }

        _lastMouseMoveSentTimestamp = Stopwatch.GetTimestamp();
        _lastSentHoverPointerX = _lastRemotePointerX;
        _lastSentHoverPointerY = _lastRemotePointerY;
        TryEnqueueRemoteInput(RemoteInputEvent.MouseMove(_lastRemotePointerX, _lastRemotePointerY));
    }

    /// <summary>
    /// Called before button and wheel events so a held-back move cannot be delivered after the
    /// event that followed it.
    /// </summary>
    private void CancelPendingTrailingRemoteMouseMove()
    {
        _hasPendingTrailingMouseMove = false;
        _trailingMouseMoveTimer.Stop();
    }

    private async void RemoteScreen_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!CanSendRemoteInput() ||
            !TryGetNormalizedPointer(e.GetPosition(RemoteScreenImage), out double x, out double y) ||
            !TryMapMouseButton(e.ChangedButton, out RemoteMouseButton button))
        {
            return;
        }

        // If an in-progress IME composition cannot be completed, the click is not forwarded at
        // all.
        if (!TryCompleteActiveTextComposition())
        {
            return;
        }

        // Pending sink text is flushed first so the remote side receives the typed text before the
        // click.
        CommitRemoteKeyboardBufferForPhysicalInput();
        CancelPendingTrailingRemoteMouseMove();

        ShowLocalClickPulse(e.GetPosition(RemoteInputFeedbackCanvas), button);

        _lastRemotePointerX = x;
        _lastRemotePointerY = y;
        _lastSentHoverPointerX = x;
        _lastSentHoverPointerY = y;
        // Resetting to zero makes the first drag move after the press go out without throttling.
        _lastMouseMoveSentTimestamp = 0;
        // Tracking the button lets MouseMove treat later moves as a drag and lets MouseUp send
        // only releases whose press was forwarded.
        _forwardedRemoteMouseButtons.Add(button);
        FocusRemoteKeyboard();
        // Capture keeps drag moves and the release arriving even if the pointer leaves the image.
        Mouse.Capture(RemoteScreenImage);
        e.Handled = true;
        await SendRemoteInputAsync(RemoteInputEvent.MouseButtonEvent(x, y, button, true));
    }

    /// <summary>
    /// Runs without the permission check at first so that button tracking and capture are cleaned
    /// up even after permission is lost.
    /// </summary>
    private async void RemoteScreen_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // An unmappable button releases capture even while other forwarded buttons are held.
        if (!TryMapMouseButton(e.ChangedButton, out RemoteMouseButton button))
        {
            Mouse.Capture(null);
            return;
        }

        CancelPendingTrailingRemoteMouseMove();

        // False means the press was never forwarded, so no release is sent for it.
        var hadButtonDown = _forwardedRemoteMouseButtons.Remove(button);
        // When the pointer is outside the frame, the last known remote position is used for the
        // release.
        if (TryGetNormalizedPointer(e.GetPosition(RemoteScreenImage), out double x, out double y))
        {
            _lastRemotePointerX = x;
            _lastRemotePointerY = y;
        }

        try
        {
            if (CanSendRemoteInput() && hadButtonDown)
            {
                _lastSentHoverPointerX = _lastRemotePointerX;
                _lastSentHoverPointerY = _lastRemotePointerY;
                _lastMouseMoveSentTimestamp = Stopwatch.GetTimestamp();
                e.Handled = true;
                await SendRemoteInputAsync(RemoteInputEvent.MouseButtonEvent(_lastRemotePointerX, _lastRemotePointerY, button, false));
            }
        }
        finally
        {
            // Capture is released only when no forwarded buttons remain, so letting go of one of
            // two held buttons keeps the drag captured.
            if (_forwardedRemoteMouseButtons.Count == 0)
            {
                Mouse.Capture(null);
            }
        }
    }

    private async void RemoteScreen_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!CanSendRemoteInput() || !TryGetNormalizedPointer(e.GetPosition(RemoteScreenImage), out double x, out double y))
        {
            return;
        }

        CancelPendingTrailingRemoteMouseMove();
        _lastRemotePointerX = x;
        _lastRemotePointerY = y;
        _lastSentHoverPointerX = x;
        _lastSentHoverPointerY = y;
        // The wheel counts as a send, so the next hover move is throttled relative to it.
        _lastMouseMoveSentTimestamp = Stopwatch.GetTimestamp();
        e.Handled = true;
        await SendRemoteInputAsync(RemoteInputEvent.MouseWheel(x, y, e.Delta));
    }

    private void ShowLocalClickPulse(Point canvasPoint, RemoteMouseButton button)
    {
        if (_closing || RemoteInputFeedbackCanvas is null)
        {
            return;
        }

        // When more than 12 pulses exist, the oldest is removed before adding, so at most 13 are
        // shown.
        if (RemoteInputFeedbackCanvas.Children.Count > 12)
        {
            RemoteInputFeedbackCanvas.Children.RemoveAt(0);
        }

        // Left click gets one color and every other button the second.
        Color color = button == RemoteMouseButton.Left
            ? Color.FromArgb(232, 56, 189, 248)
            : Color.FromArgb(232, 245, 158, 11);

        ScaleTransform scaleTransform = new(0.32, 0.32);
        Ellipse pulse = new()
        {
            Width = 26,
            Height = 26,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 2,
            IsHitTestVisible = false,
            Opacity = 0.92,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = scaleTransform
        };
        // Offset by half of the 26-pixel size so the ring is centred on the click point.
        Canvas.SetLeft(pulse, canvasPoint.X - 13);
        Canvas.SetTop(pulse, canvasPoint.Y - 13);
        RemoteInputFeedbackCanvas.Children.Add(pulse);

        Duration duration = new(TimeSpan.FromMilliseconds(180));
        QuadraticEase ease = new() { EasingMode = EasingMode.EaseOut };
        DoubleAnimation scaleAnimation = new(0.32, 1.0, duration) { EasingFunction = ease };
        DoubleAnimation fadeAnimation = new(0.92, 0.0, duration) { EasingFunction = ease };
        // Scale and fade share one duration, so the pulse is removed from the canvas when the fade
        // ends.
        fadeAnimation.Completed += (_, _) => RemoteInputFeedbackCanvas?.Children.Remove(pulse);

        scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
        scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        pulse.BeginAnimation(OpacityProperty, fadeAnimation);
    }

    private void ClearLocalInputFeedback()
    {
        RemoteInputFeedbackCanvas?.Children.Clear();
    }

    /// <summary>
    /// Fails with zero outputs when there is no bitmap or the image has no laid-out size. Fill
    /// stretch maps against the control size alone, while uniform stretch also needs the frame
    /// size, because that decides where the scaled frame sits inside the control.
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

        if (RemoteScreenImage.Stretch == Stretch.Fill)
        {
            return RemoteViewGeometry.TryNormalizeFillPointer(
                point.X,
                point.Y,
                RemoteScreenImage.ActualWidth,
                RemoteScreenImage.ActualHeight,
                out x,
                out y);
        }

        // Falls back to the bitmap's pixel size when no positive displayed frame size is recorded.
        int remoteWidth = _displayedRemoteFrameWidth > 0 ? _displayedRemoteFrameWidth : source.PixelWidth;
        int remoteHeight = _displayedRemoteFrameHeight > 0 ? _displayedRemoteFrameHeight : source.PixelHeight;

        return RemoteViewGeometry.TryNormalizeUniformPointer(
            point.X,
            point.Y,
            RemoteScreenImage.ActualWidth,
            RemoteScreenImage.ActualHeight,
            remoteWidth,
            remoteHeight,
            out x,
            out y);
    }

    private static bool TryMapMouseButton(MouseButton source, out RemoteMouseButton target)
    {
        // Any other button maps to None, which makes the method return false.
        target = source switch
        {
            MouseButton.Left => RemoteMouseButton.Left,
            MouseButton.Right => RemoteMouseButton.Right,
            MouseButton.Middle => RemoteMouseButton.Middle,
            MouseButton.XButton1 => RemoteMouseButton.XButton1,
            MouseButton.XButton2 => RemoteMouseButton.XButton2,
            _ => RemoteMouseButton.None
        };

        return target != RemoteMouseButton.None;
    }

    private async void RemoteKeyboard_KeyDown(object sender, KeyEventArgs e)
    {
        if (!CanSendRemoteInput())
        {
            return;
        }

        // The resolved key, not e.Key, drives routing and the virtual-key code.
        Key key = ResolveKey(e);
        int virtualKey = KeyInterop.VirtualKeyFromKey(key);

        // Decides whether the key stays local for text or IME entry, is forwarded directly, or is
        // forwarded after committing the active composition.
        RemoteKeyDownRoute route = RemoteKeyboardInputRouting.DetermineKeyDownRoute(
            isTextCompositionActive: _isTextCompositionActive,
            virtualKey: virtualKey,
            isModifierKey: IsModifierKey(key),
            keyIsProcessImeAction: e.Key is Key.ImeProcessed or Key.DeadCharProcessed,
            isInputMethodKey: IsInputMethodKey(key),
            hasCommandModifier: HasCommandModifier(),
            isTextProducingKey: IsTextProducingKey(key));

        // When the composition cannot be committed, the key stays local and is tracked like a text
        // key.
        if (route == RemoteKeyDownRoute.CommitThenForward &&
            !TryCommitActiveCompositionForForwardedCommand())
        {
            if (TrackableLocalKey(key))
            {
                _localTextKeys.Add(key);
            }
            return;
        }

        if (route == RemoteKeyDownRoute.LocalTextInput)
        {
            if (TrackableLocalKey(key))
            {
                _localTextKeys.Add(key);
            }
            return;
        }

        // Before a physical key is forwarded, pending text is flushed and the sink cleared (unless
        // composing), so text and key arrive in order.
        CommitRemoteKeyboardBufferForPhysicalInput();

        // Only virtual keys 1..255 are forwarded; anything else stays unhandled.
        if (virtualKey is < 1 or > 255)
        {
            return;
        }

        // Set before the repeat check, so auto-repeats are also kept from local processing.
        e.Handled = true;

        // _forwardedRemoteKeys holds keys whose key-down was sent until their key-up, so repeats
        // and duplicates are not resent.
        if (e.IsRepeat || !_forwardedRemoteKeys.Add(virtualKey))
        {
            return;
        }

        ModifierKeys modifiers = Keyboard.Modifiers;
        // Ctrl+V allows Shift alongside but not Alt or Windows; Shift+Insert requires Shift alone.
        bool isCtrlV = (modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                       (modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) == ModifierKeys.None &&
                       key == Key.V;
        bool isShiftInsert = modifiers == ModifierKeys.Shift && key == Key.Insert;

        if (isCtrlV || isShiftInsert)
        {
            // With clipboard sync on, text is synced before the paste. If no text was synced and a
            // supported image is on the clipboard, the image path handles the paste and no plain
            // key-down is sent.
            if (_operator.ClipboardSyncV1Enabled)
            {
                if (!TrySyncOperatorClipboardTextBeforePaste() &&
                    _operator.ClipboardImageV1Enabled && _clipboardService.HasImage())
                {
                    await PasteOperatorClipboardImageAsync(virtualKey);
                    return;
                }
            }
            else if (((modifiers == ModifierKeys.Control && key == Key.V) || isShiftInsert) && TryPasteClipboardViaLegacyTextInput(virtualKey))
            {
                return;
            }
        }

        // Recording text keys pressed with a command modifier lets the preview, text and change
        // handlers ignore the characters they produce locally.
        if (IsTextProducingKey(key) && HasCommandModifier())
        {
            _forwardedPhysicalTextKeys.Add(virtualKey);
        }

        await SendRemoteInputAsync(RemoteInputEvent.Key(virtualKey, true));
    }

    private async void RemoteKeyboard_KeyUp(object sender, KeyEventArgs e)
    {
        Key key = ResolveKey(e);
        int virtualKey = KeyInterop.VirtualKeyFromKey(key);

        // Both the resolved key and the raw e.Key are removed, covering either form stored in the
        // local set.
        if (TrackableLocalKey(key))
        {
            _localTextKeys.Remove(key);
        }

        if (TrackableLocalKey(e.Key))
        {
            _localTextKeys.Remove(e.Key);
        }

        // Without permission, forwarded key state is dropped and no key-ups are sent.
        if (!CanSendRemoteInput())
        {
            _forwardedRemoteKeys.Clear();
            _forwardedPhysicalTextKeys.Clear();
            return;
        }

        // A key-up is sent only for a key whose key-down was forwarded.
        if (virtualKey is < 1 or > 255 || !_forwardedRemoteKeys.Remove(virtualKey))
        {
            return;
        }

        _forwardedPhysicalTextKeys.Remove(virtualKey);
        e.Handled = true;
        await SendRemoteInputAsync(RemoteInputEvent.Key(virtualKey, false));
    }

    private async void RemoteKeyboard_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Once focus leaves, this element stops receiving KeyUp and MouseUp, so held forwarded
        // inputs are released here.
        await ReleaseForwardedRemoteInputsAsync();
        RefreshTelemetrySummary();
    }

    private void RemoteKeyboard_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        RefreshTelemetrySummary();
    }

    private void InputMethod_StateChanged(object? sender, EventArgs e)
    {
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        // The refresh is posted to the dispatcher and skipped while the window closes or the
        // dispatcher shuts down.
        Dispatcher.BeginInvoke(RefreshTelemetrySummary);
    }

    private void TrySubscribeInputMethodStateChanged()
    {
        // The flag makes subscription happen once; a failed attempt leaves it false, so a later
        // call retries.
        if (_inputMethodSubscribed || _closing)
        {
            return;
        }

        try
        {
            InputMethod.Current.StateChanged += InputMethod_StateChanged;
            _inputMethodSubscribed = true;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // 진단용 IME 상태 구독 실패는 입력 경로를 막지 않는다.
        }
    }

    private void TryUnsubscribeInputMethodStateChanged()
    {
        if (!_inputMethodSubscribed)
        {
            return;
        }

        // Cleared before the attempt, so a failed unsubscribe is not retried.
        _inputMethodSubscribed = false;
        try
        {
            InputMethod.Current.StateChanged -= InputMethod_StateChanged;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // 창 정리 단계의 진단용 구독 해제 실패는 무시한다.
        }
    }

    private static bool IsNativeKoreanImeEnabled()
    {
        try
        {
            // True only when the IME is on and its conversion mode includes Native; IME errors
            // yield false.
            return InputMethod.Current.ImeState == InputMethodState.On &&
                   (InputMethod.Current.ImeConversionMode & ImeConversionModeValues.Native) != 0;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return false;
        }
    }

    private void RemoteKeyboard_TextInputStart(object sender, TextCompositionEventArgs e)
    {
        // A composition is tracked only while input may be sent. The sink text at its start is
        // kept as the fallback base for composition snapshots.
        _isTextCompositionActive = CanSendRemoteInput();
        _activeTextComposition = _isTextCompositionActive ? e.TextComposition : null;
        _lastImeCompositionSnapshot = _isTextCompositionActive
            ? RemoteKeyboardSink.Text ?? string.Empty
            : null;
        // Bumping the generation invalidates any sink clear queued earlier.
        Interlocked.Increment(ref _textCompositionGeneration);
        RefreshTelemetrySummary();
        QueueCurrentImeComposition(e);
    }

    private void RemoteKeyboard_TextInputUpdate(object sender, TextCompositionEventArgs e)
    {
        // Losing permission mid-composition drops composition tracking without mirroring.
        if (!CanSendRemoteInput())
        {
            _isTextCompositionActive = false;
            _activeTextComposition = null;
            _lastImeCompositionSnapshot = null;
            RefreshTelemetrySummary();
            return;
        }

        _isTextCompositionActive = true;
        _activeTextComposition = e.TextComposition;
        Interlocked.Increment(ref _textCompositionGeneration);
        RefreshTelemetrySummary();
        QueueCurrentImeComposition(e);
    }

    private void RemoteKeyboard_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Text produced by a forwarded command key, or any control text, is swallowed and ends the
        // transaction rather than being mirrored as typed text.
        if (_forwardedPhysicalTextKeys.Count > 0 || !string.IsNullOrEmpty(e.TextComposition.ControlText))
        {
            e.Handled = true;
            CompleteRemoteKeyboardTextTransaction();
            return;
        }

        if (!CanSendRemoteInput())
        {
            e.Handled = true;
            CompleteRemoteKeyboardTextTransaction();
        }
    }

    private void RemoteKeyboard_TextInput(object sender, TextCompositionEventArgs e)
    {
        // The final text is mirrored at once instead of waiting for the queued flush.
        if (CanSendRemoteInput() && _forwardedPhysicalTextKeys.Count == 0)
        {
            QueueRemoteKeyboardTextSnapshot(RemoteKeyboardSink.Text ?? string.Empty);
            FlushRemoteKeyboardTextSnapshot();
        }

        CompleteRemoteKeyboardTextTransaction();
    }

    /// <summary>
    /// The clear is tied to the new generation; any later text change or composition start bumps
    /// the counter again, so the clear is skipped.
    /// </summary>
    private void CompleteRemoteKeyboardTextTransaction()
    {
        long generation = Interlocked.Increment(ref _textCompositionGeneration);
        _isTextCompositionActive = false;
        _activeTextComposition = null;
        _lastImeCompositionSnapshot = null;
        RefreshTelemetrySummary();
        QueueRemoteKeyboardSinkClear(generation);
    }

    private void RemoteKeyboard_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressRemoteKeyboardTextChanged || _closing)
        {
            return;
        }

        // Bumped before the permission check, so even changes that are not mirrored cancel pending
        // sink clears.
        Interlocked.Increment(ref _textCompositionGeneration);

        if (!CanSendRemoteInput() || _forwardedPhysicalTextKeys.Count > 0)
        {
            return;
        }

        string snapshot = RemoteKeyboardSink.Text ?? string.Empty;

        // During composition, a change already covered by the last composition snapshot is skipped
        // to avoid sending the same delta twice.
        if (_isTextCompositionActive)
        {
            if (_activeTextComposition is FrameworkTextComposition composition &&
                _lastImeCompositionSnapshot is not null &&
                RemoteTextBufferDelta.IsCoveredByCompositionPreview(
                    snapshot,
                    composition.CompositionOffset,
                    composition.CompositionLength,
                    composition.CompositionText ?? string.Empty,
                    _lastImeCompositionSnapshot))
            {
                return;
            }

            _lastImeCompositionSnapshot = snapshot;
        }

        QueueRemoteKeyboardTextSnapshot(snapshot);
    }

    private void QueueCurrentImeComposition(TextCompositionEventArgs e)
    {
        if (!CanSendRemoteInput() ||
            e.TextComposition is not FrameworkTextComposition composition)
        {
            return;
        }

        // Applies the composition text to the current sink text; if that fails, it retries against
        // the last composition snapshot.
        bool created = RemoteTextBufferDelta.TryCreateCompositionSnapshot(
            RemoteKeyboardSink.Text ?? string.Empty,
            composition.CompositionOffset,
            composition.CompositionLength,
            composition.CompositionText ?? string.Empty,
            out string snapshot);

        if (!created &&
            _lastImeCompositionSnapshot is not null)
        {
            created = RemoteTextBufferDelta.TryCreateCompositionSnapshot(
                _lastImeCompositionSnapshot,
                composition.CompositionOffset,
                composition.CompositionLength,
                composition.CompositionText ?? string.Empty,
                out snapshot);
        }

        if (!created)
        {
            return;
        }

        _lastImeCompositionSnapshot = snapshot;
        QueueRemoteKeyboardTextSnapshot(snapshot);
    }

    private void QueueRemoteKeyboardTextSnapshot(string snapshot)
    {
        // Later snapshots overwrite earlier ones and only one flush is queued at Send priority, so
        // bursts of changes become one diff.
        _pendingRemoteKeyboardTextSnapshot = snapshot;

        if (_remoteKeyboardTextSnapshotQueued)
        {
            return;
        }

        _remoteKeyboardTextSnapshotQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Send, FlushRemoteKeyboardTextSnapshot);
    }

    private void FlushRemoteKeyboardTextSnapshot()
    {
        // Cleared first so any snapshot queued after this point schedules a new flush.
        _remoteKeyboardTextSnapshotQueued = false;

        if (_closing || _suppressRemoteKeyboardTextChanged)
        {
            _pendingRemoteKeyboardTextSnapshot = null;
            return;
        }

        if (!CanSendRemoteInput())
        {
            _pendingRemoteKeyboardTextSnapshot = null;
            return;
        }

        // Falls back to the current sink text when nothing is pending, as when called directly.
        string snapshot = _pendingRemoteKeyboardTextSnapshot ?? RemoteKeyboardSink.Text ?? string.Empty;
        _pendingRemoteKeyboardTextSnapshot = null;

        if (string.Equals(_mirroredRemoteKeyboardText, snapshot, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            // The mirror is updated only after every event is enqueued; if enqueueing fails, the
            // sender stops and the mirror keeps the last fully queued text.
            foreach (RemoteInputEvent remoteInput in RemoteTextBufferDelta.Create(_mirroredRemoteKeyboardText, snapshot))
            {
                if (!TryEnqueueRemoteInput(remoteInput))
                {
                    StopRemoteInputSender();
                    return;
                }
            }

            _mirroredRemoteKeyboardText = snapshot;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            ShowToast("한글 조합 입력을 보내지 못했습니다.");
        }
    }

    private void QueueRemoteKeyboardSinkClear(long compositionGeneration)
    {
        // Background priority lets queued input and Send-priority flushes run first; the
        // generation check drops the clear if anything changed since it was queued.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_closing ||
                _isTextCompositionActive ||
                compositionGeneration != Volatile.Read(ref _textCompositionGeneration))
            {
                return;
            }

            // Flushing first makes sure text not yet mirrored is sent before the sink is emptied.
            FlushRemoteKeyboardTextSnapshot();
            ClearRemoteKeyboardSink();
        });
    }

    private void CommitRemoteKeyboardBufferForPhysicalInput()
    {
        FlushRemoteKeyboardTextSnapshot();

        // During an active composition the sink is left intact so the IME keeps its text.
        if (_isTextCompositionActive)
        {
            return;
        }

        Interlocked.Increment(ref _textCompositionGeneration);
        ClearRemoteKeyboardSink();
    }

    /// <summary>
    /// Returns true when nothing is being composed and false when completion fails; otherwise it
    /// sends the committed text and ends composition tracking before the command key is forwarded.
    /// </summary>
    private bool TryCommitActiveCompositionForForwardedCommand()
    {
        if (!_isTextCompositionActive)
        {
            return true;
        }

        if (!TryCompleteActiveTextComposition())
        {
            return false;
        }

        QueueRemoteKeyboardTextSnapshot(RemoteKeyboardSink.Text ?? string.Empty);
        _isTextCompositionActive = false;
        _activeTextComposition = null;
        Interlocked.Increment(ref _textCompositionGeneration);
        RefreshTelemetrySummary();
        // Flushed synchronously so the text is queued before the key-down that follows; the flush
        // queued above later finds the text already mirrored and sends nothing.
        FlushRemoteKeyboardTextSnapshot();
        return true;
    }
}
