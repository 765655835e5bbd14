/*
 * Routes the operator's mouse, wheel and keyboard events on the remote screen view into a queued
 * remote input sender, turning pointer positions into normalized coordinates and keys into
 * virtual-key codes. Pressed keys and mouse buttons are tracked in sets so that a forwarded press
 * can be matched by a release, and losing focus sends releases for anything still held. IME and
 * text input go through a text sink: buffer snapshots are coalesced on the dispatcher and diffed
 * against the last mirrored text. A generation counter lets deferred sink clears skip themselves
 * when newer text activity has happened. CanSendRemoteInput gates most paths, and
 * StartRemoteInputSender sets up the per-session sender and clipboard-sync baseline.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Runtime.InteropServices;
using WpfColor = System.Windows.Media.Color;
using WpfDuration = System.Windows.Duration;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfQuadraticEase = System.Windows.Media.Animation.QuadraticEase;
using WpfDoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;
using WpfEasingMode = System.Windows.Media.Animation.EasingMode;
using WpfScaleTransform = System.Windows.Media.ScaleTransform;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using RemoteSupport.App.Services;

namespace RemoteSupport.App;

public partial class MainWindow
{
    /// <summary>
    /// A button-up is sent only when the same button's down was forwarded earlier and recorded in
    /// _forwardedRemoteMouseButtons, so releases of presses that began elsewhere stay local.
    /// </summary>
    private async void RemoteScreen_MouseUp(object sender, WpfMouseButtonEventArgs e)
    {
        // Buttons with no remote mapping only drop the capture and return, without touching the
        // forwarded-button set.
        if (!TryMapMouseButton(e.ChangedButton, out var button))
        {
            Mouse.Capture(null);
            return;
        }

        CancelPendingTrailingRemoteMouseMove();
        // The button is removed before the permission check so the tracked set stays accurate even
        // when sending is no longer allowed.
        var hadButtonDown = _forwardedRemoteMouseButtons.Remove(button);
        // If the release point does not map onto the image, the previous pointer fields are kept
        // and the up event reuses those coordinates.
        if (TryGetNormalizedPointer(e.GetPosition(RemoteScreenImage), out var normalizedX, out var normalizedY))
        {
            _lastRemotePointerX = normalizedX;
            _lastRemotePointerY = normalizedY;
        }

        try
        {
            if (!CanSendRemoteInput() || !hadButtonDown)
            {
                return;
            }

            // The hover fields and timestamp are updated as if this release were the latest
            // pointer report sent.
            _lastSentHoverPointerX = _lastRemotePointerX;
            _lastSentHoverPointerY = _lastRemotePointerY;
            _lastMouseMoveSentTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            e.Handled = true;
            await SendRemoteInputAsync(RemoteInputEvent.MouseButtonEvent(
                _lastRemotePointerX,
                _lastRemotePointerY,
                button,
                isDown: false));
        }
        finally
        {
            // Retain WPF mouse capture between presses so a drag that leaves the
            // image still reports its release. Release it only once no forwarded
            // button remains or when mapping fails before sending.
            if (_forwardedRemoteMouseButtons.Count == 0)
            {
                Mouse.Capture(null);
            }
        }
    }

    // Local click pulse: gives the operator immediate visual feedback for a click they can
    // see, without ever moving the operator's real cursor or driving the remote pointer.
    // Pure view state — no automation, no Dispatcher.Invoke, no synthesized input.
    private void ShowLocalClickPulse(Point canvasPoint, RemoteMouseButton button)
    {
        if (_closing || RemoteInputFeedbackCanvas is null)
        {
            return;
        }

        // When more than 12 children exist the oldest (index 0) is removed before adding, so the
        // canvas holds at most 13; normally each pulse removes itself when its fade completes.
        if (RemoteInputFeedbackCanvas.Children.Count > 12)
        {
            RemoteInputFeedbackCanvas.Children.RemoveAt(0);
        }

        // The left button gets one stroke color and every other button a second one; both use
        // alpha 232 of 255.
        var pulseColor = button == RemoteMouseButton.Left
            ? WpfColor.FromArgb(232, 56, 189, 248)
            : WpfColor.FromArgb(232, 245, 158, 11);
        var scale = new WpfScaleTransform(0.32, 0.32);
        var pulse = new Ellipse
        {
            Width = 26,
            Height = 26,
            Stroke = new WpfSolidColorBrush(pulseColor),
            StrokeThickness = 2,
            IsHitTestVisible = false,
            Opacity = 0.92,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = scale
        };
        // The ellipse is 26 by 26, so offsetting by 13 centres it on the click point; with
        // RenderTransformOrigin at 0.5,0.5 it scales about that centre, from 0.32 (about 8 px
        // wide) up to full size.
        Canvas.SetLeft(pulse, canvasPoint.X - 13);
        Canvas.SetTop(pulse, canvasPoint.Y - 13);
        RemoteInputFeedbackCanvas.Children.Add(pulse);

        var animationDuration = new WpfDuration(TimeSpan.FromMilliseconds(180));
        var ease = new WpfQuadraticEase { EasingMode = WpfEasingMode.EaseOut };
        var grow = new WpfDoubleAnimation(0.32, 1.0, animationDuration) { EasingFunction = ease };
        var fade = new WpfDoubleAnimation(0.92, 0.0, animationDuration) { EasingFunction = ease };
        // Grow and fade share the 180 ms duration and ease-out, so the ring reaches full size just
        // as it vanishes, and the fade's Completed handler removes it.
        fade.Completed += (_, _) => RemoteInputFeedbackCanvas?.Children.Remove(pulse);
        // The same grow animation drives both axes so the ring stays circular.
        scale.BeginAnimation(WpfScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(WpfScaleTransform.ScaleYProperty, grow);
        pulse.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Removes every pulse at once, including ones whose animations are still running.
    /// </summary>
    private void ClearLocalInputFeedback()
    {
        RemoteInputFeedbackCanvas?.Children.Clear();
    }

    /// <summary>
    /// Unlike MouseUp, a wheel event over a point that does not map onto the image is dropped
    /// entirely; e.Delta is forwarded unchanged (120 per notch on a standard wheel).
    /// </summary>
    private async void RemoteScreen_MouseWheel(object sender, WpfMouseWheelEventArgs e)
    {
        if (!CanSendRemoteInput())
        {
            return;
        }

        if (!TryGetNormalizedPointer(e.GetPosition(RemoteScreenImage), out var normalizedX, out var normalizedY))
        {
            return;
        }

        CancelPendingTrailingRemoteMouseMove();
        _lastRemotePointerX = normalizedX;
        _lastRemotePointerY = normalizedY;
        _lastSentHoverPointerX = normalizedX;
        _lastSentHoverPointerY = normalizedY;
        _lastMouseMoveSentTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        e.Handled = true;
        await SendRemoteInputAsync(RemoteInputEvent.MouseWheel(normalizedX, normalizedY, e.Delta));
    }

    /// <summary>
    /// The key behind System, IME and dead-char aliases is resolved first, then
    /// RemoteKeyboardInputRouting picks a route from the composition state, the modifier and IME
    /// flags and whether the key produces text.
    /// </summary>
    private async void RemoteKeyboard_KeyDown(object sender, KeyEventArgs e)
    {
        if (!CanSendRemoteInput())
        {
            return;
        }

        var key = ResolveKey(e);
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        var route = RemoteKeyboardInputRouting.DetermineKeyDownRoute(
            _isTextCompositionActive,
            virtualKey,
            IsModifierKey(key),
            e.Key is Key.ImeProcessed or Key.DeadCharProcessed,
            IsInputMethodKey(key),
            HasCommandModifier(),
            IsTextProducingKey(key));

        // If the active composition cannot be committed, the command key is not forwarded; it is
        // only recorded in _localTextKeys, the same as a local text-input key.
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

        // Before any physical key goes out, pending text snapshots are flushed and, outside a
        // composition, the sink is cleared, so typed text reaches the queue before the key and the
        // next diff starts from an empty buffer.
        CommitRemoteKeyboardBufferForPhysicalInput();

        // The first transport stores virtual keys as bytes. Extended keys are
        // not yet part of the protocol, and forwarding an out-of-range value
        // corrupts the entire input batch for the remote operating system.
        if (virtualKey is < 1 or > byte.MaxValue)
        {
            return;
        }

        // Handled is set even for repeats; auto-repeat and keys already in _forwardedRemoteKeys
        // are not resent, so the remote gets one down per physical press until its up.
        e.Handled = true;
        if (e.IsRepeat || !_forwardedRemoteKeys.Add(virtualKey))
        {
            return;
        }

        // Ctrl+V counts here even with Shift held, but not with Alt or Windows; Shift+Insert must
        // be exactly Shift. For example Ctrl+Shift+V sets isVPaste, yet the legacy branch below
        // requires modifiers to be exactly Control.
        var modifiers = Keyboard.Modifiers;
        var isVPaste = (modifiers & ModifierKeys.Control) != 0 &&
                       (modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) == 0 &&
                       key == Key.V;
        var isShiftInsertPaste = modifiers == ModifierKeys.Shift && key == Key.Insert;

        if (isVPaste || isShiftInsertPaste)
        {
            // Explicit sync toggle owns both directions: with it off the remote
            // host must work independently of our clipboard (legacy path only).
            if (_operator.ClipboardSyncV1Enabled)
            {
                // Prefer real text seeding for paste when connection has clipboard.sync.v1.
                if (TrySyncOperatorClipboardTextBeforePaste())
                {
                    // Forward the paste chord as normal below once seeding succeeds.
                }
                else if (_operator.ClipboardImageV1Enabled && _clipboardService.HasImage())
                {
                    // When text seeding fails but image sync is enabled and the clipboard holds an
                    // image, the image paste path takes over and this handler sends no key-down
                    // itself.
                    await PasteOperatorClipboardImageAsync(virtualKey);
                    return;
                }

                // else: fall through to forward Ctrl+V / Shift+Insert unchanged
            }
            else if (((modifiers == ModifierKeys.Control && key == Key.V) || isShiftInsertPaste) &&
                     TryPasteClipboardViaLegacyTextInput(virtualKey))
            {
                // Legacy text paste succeeded, so the raw chord is not forwarded.
                return;
            }
        }

        // Text keys pressed with Ctrl, Alt or Windows are marked so the matching preview text and
        // TextChanged events are suppressed instead of being sent a second time as text.
        if (IsTextProducingKey(key) && HasCommandModifier())
        {
            _forwardedPhysicalTextKeys.Add(virtualKey);
        }

        await SendRemoteInputAsync(RemoteInputEvent.Key(virtualKey, isDown: true));
    }

    /// <summary>
    /// Local text-key tracking is cleared for both the resolved and the raw key before any sending
    /// check, so it is updated even while input is blocked.
    /// </summary>
    private async void RemoteKeyboard_KeyUp(object sender, KeyEventArgs e)
    {
        var key = ResolveKey(e);
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        // The resolved key and the raw key may differ (IME-processed / dead-key
        // alias), so both are removed from the locally tracked text keys.
        var endedLocalTextKey = TrackableLocalKey(key) && _localTextKeys.Remove(key);
        if (TrackableLocalKey(e.Key))
        {
            endedLocalTextKey |= _localTextKeys.Remove(e.Key);
        }

        // Once input may no longer be sent, the forwarded-key bookkeeping is dropped without
        // sending releases.
        if (!CanSendRemoteInput())
        {
            _forwardedRemoteKeys.Clear();
            _forwardedPhysicalTextKeys.Clear();
            return;
        }

        // Only keys whose down was forwarded produce an up; an out-of-range code or an unmatched
        // release is ignored and left unhandled.
        if (virtualKey is < 1 or > byte.MaxValue || !_forwardedRemoteKeys.Remove(virtualKey))
        {
            return;
        }

        _forwardedPhysicalTextKeys.Remove(virtualKey);
        e.Handled = true;
        await SendRemoteInputAsync(RemoteInputEvent.Key(virtualKey, isDown: false));
    }

    /// <summary>
    /// Releases everything the remote still considers held, since the matching KeyUp and MouseUp
    /// events may no longer reach this element after focus moves.
    /// </summary>
    private async void RemoteKeyboard_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        await ReleaseForwardedRemoteInputsAsync();
        UpdateRemoteInputStatus();
    }

    private void RemoteKeyboard_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => UpdateRemoteInputStatus();

    /// <summary>
    /// The status refresh is posted to the dispatcher instead of run inline, and it is skipped once
    /// the window is closing or dispatcher shutdown has begun.
    /// </summary>
    private void InputMethod_StateChanged(object? sender, EventArgs e)
    {
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(UpdateRemoteInputStatus));
    }

    /// <summary>
    /// Checks run in priority order: session ending, not connected, no control permission, sink
    /// without focus, then keyboard language. The first match wins, and only the language state
    /// uses the primary brush.
    /// </summary>
    private void UpdateRemoteInputStatus()
    {
        if (_operatorEnding || _operatorLocalEndCompletionMessage is not null)
        {
            OperatorInputStatusText.Text = "입력 권한 정리 중";
            OperatorInputStatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedInkBrush");
            return;
        }

        if (_operator.State != RemoteSessionState.Connected)
        {
            OperatorInputStatusText.Text = "입력 대기";
            OperatorInputStatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedInkBrush");
            return;
        }

        if (!_operator.GrantedPermissions.HasFlag(SessionPermissions.ControlInput))
        {
            OperatorInputStatusText.Text = "보기 전용 · 입력 차단";
            OperatorInputStatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedInkBrush");
            return;
        }

        if (!RemoteKeyboardSink.IsKeyboardFocusWithin)
        {
            OperatorInputStatusText.Text = "화면 클릭 → 입력 활성";
            OperatorInputStatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedInkBrush");
            return;
        }

        // An active composition counts as Korean input even when the IME state query reports
        // otherwise or fails.
        var koreanActive = _isTextCompositionActive || IsNativeKoreanImeEnabled();
        OperatorInputStatusText.Text = koreanActive
            ? _isTextCompositionActive
                ? "내 키보드: 한글 조합 중"
                : "내 키보드: 한글"
            : "내 키보드: 영문";
        OperatorInputStatusText.Foreground = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
    }

    /// <summary>
    /// The flag prevents attaching the handler twice, and it is set only after the += succeeds, so
    /// a failed attempt is retried on a later FocusRemoteKeyboard call.
    /// </summary>
    private void TrySubscribeInputMethodStateChanged()
    {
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
            // 입력기가 아직 준비되지 않았다면 다음 포커스 때 다시 시도한다.
        }
    }

    /// <summary>
    /// The flag is cleared before the -=, so a failing unsubscribe is not retried.
    /// </summary>
    private void TryUnsubscribeInputMethodStateChanged()
    {
        if (!_inputMethodSubscribed)
        {
            return;
        }

        _inputMethodSubscribed = false;
        try
        {
            InputMethod.Current.StateChanged -= InputMethod_StateChanged;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// 현재 입력기(Windows IMM/TSF)가 한글 입력을 켜 두었는지 확인한다. 키 입력으로 조합이
    /// 시작되기 전에도 한/영 모드를 알려야 하므로 조합 이벤트에만 의존하지 않는다.
    /// </summary>
    private static bool IsNativeKoreanImeEnabled()
    {
        // An IME that is on is not enough: the conversion mode must include the Native flag. Any
        // COM or invalid-operation error while querying reports false.
        try
        {
            return InputMethod.Current.ImeState == InputMethodState.On &&
                   (InputMethod.Current.ImeConversionMode & ImeConversionModeValues.Native) != 0;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Composition counts as active only while input may be sent; the sink text at this moment
    /// becomes the baseline the preview is applied to, and the generation bump cancels any pending
    /// deferred sink clear.
    /// </summary>
    private void RemoteKeyboard_TextInputStart(object sender, TextCompositionEventArgs e)
    {
        _isTextCompositionActive = CanSendRemoteInput();
        _activeTextComposition = _isTextCompositionActive ? e.TextComposition : null;
        _lastImeCompositionSnapshot = _isTextCompositionActive ? RemoteKeyboardSink.Text ?? string.Empty : null;
        Interlocked.Increment(ref _textCompositionGeneration);
        UpdateRemoteInputStatus();
        QueueCurrentImeComposition(e);
    }

    /// <summary>
    /// If sending stops mid-composition, tracking of the composition is dropped, but the sink text
    /// is left as is.
    /// </summary>
    private void RemoteKeyboard_TextInputUpdate(object sender, TextCompositionEventArgs e)
    {
        if (!CanSendRemoteInput())
        {
            _isTextCompositionActive = false;
            _activeTextComposition = null;
            _lastImeCompositionSnapshot = null;
            UpdateRemoteInputStatus();
            return;
        }

        _isTextCompositionActive = true;
        _activeTextComposition = e.TextComposition;
        Interlocked.Increment(ref _textCompositionGeneration);
        UpdateRemoteInputStatus();
        QueueCurrentImeComposition(e);
    }

    private void RemoteKeyboard_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // English IME/system text normally arrives as KeyDown plus a preview text
        // event. Never forward both. ControlText is a real physical shortcut.
        if (_forwardedPhysicalTextKeys.Count > 0 ||
            !string.IsNullOrEmpty(e.TextComposition.ControlText))
        {
            e.Handled = true;
            CompleteRemoteKeyboardTextTransaction();
            return;
        }

        if (CanSendRemoteInput())
        {
            // Korean IME events construct and complete their own compositions.
            return;
        }

        // With input blocked, preview text is swallowed and the transaction closed so nothing
        // builds up in the sink.
        e.Handled = true;
        CompleteRemoteKeyboardTextTransaction();
    }

    /// <summary>
    /// On committed text with no shortcut key in flight, the final sink contents are queued and
    /// flushed at once instead of waiting for the posted flush, then the transaction ends.
    /// </summary>
    private void RemoteKeyboard_TextInput(object sender, TextCompositionEventArgs e)
    {
        if (CanSendRemoteInput() && _forwardedPhysicalTextKeys.Count == 0)
        {
            QueueRemoteKeyboardTextSnapshot(RemoteKeyboardSink.Text ?? string.Empty);
            FlushRemoteKeyboardTextSnapshot();
        }

        CompleteRemoteKeyboardTextTransaction();
    }

    /// <summary>
    /// Every completed transaction bumps the generation and schedules a sink clear tagged with the
    /// new value; any later text activity bumps it again, which turns that clear into a no-op.
    /// </summary>
    private void CompleteRemoteKeyboardTextTransaction()
    {
        var compositionGeneration = Interlocked.Increment(ref _textCompositionGeneration);
        _isTextCompositionActive = false;
        _activeTextComposition = null;
        _lastImeCompositionSnapshot = null;
        UpdateRemoteInputStatus();
        QueueRemoteKeyboardSinkClear(compositionGeneration);
    }

    /// <summary>
    /// Edits made by ClearRemoteKeyboardSink are ignored through the suppression flag. Every other
    /// edit bumps the generation, so a clear scheduled before this edit will not run.
    /// </summary>
    private void RemoteKeyboard_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressRemoteKeyboardTextChanged || _closing)
        {
            return;
        }

        Interlocked.Increment(ref _textCompositionGeneration);
        if (!CanSendRemoteInput() || _forwardedPhysicalTextKeys.Count > 0)
        {
            return;
        }

        var snapshot = RemoteKeyboardSink.Text ?? string.Empty;
        // When RemoteTextBufferDelta reports that the new text is covered by the composition
        // preview over the last snapshot, nothing is queued, because QueueCurrentImeComposition
        // already queued that state.
        if (_isTextCompositionActive &&
            _activeTextComposition is FrameworkTextComposition textComposition &&
            _lastImeCompositionSnapshot is not null &&
            RemoteTextBufferDelta.IsCoveredByCompositionPreview(
                snapshot,
                textComposition.CompositionOffset,
                textComposition.CompositionLength,
                textComposition.CompositionText ?? string.Empty,
                _lastImeCompositionSnapshot))
        {
            return;
        }

        // During composition this snapshot becomes the baseline for later preview checks and
        // snapshot building.
        if (_isTextCompositionActive)
        {
            _lastImeCompositionSnapshot = snapshot;
        }

        // Coalesce, never drop: each undo/IME edit is represented by the next
        // buffer snapshot, and that full replacement supersedes older ones.
        QueueRemoteKeyboardTextSnapshot(snapshot);
    }

    /// <summary>
    /// Only FrameworkTextComposition exposes the offset, length and preview text, so other
    /// composition types are ignored.
    /// </summary>
    private void QueueCurrentImeComposition(TextCompositionEventArgs e)
    {
        if (!CanSendRemoteInput() || e.TextComposition is not FrameworkTextComposition composition)
        {
            return;
        }

        // Build the displayed text from the current buffer plus the preview; when
        // that fails, fall back to the last composition snapshot.
        if (!RemoteTextBufferDelta.TryCreateCompositionSnapshot(
                RemoteKeyboardSink.Text ?? string.Empty,
                composition.CompositionOffset,
                composition.CompositionLength,
                composition.CompositionText ?? string.Empty,
                out var snapshot) &&
            (_lastImeCompositionSnapshot is null ||
             !RemoteTextBufferDelta.TryCreateCompositionSnapshot(
                 _lastImeCompositionSnapshot,
                 composition.CompositionOffset,
                 composition.CompositionLength,
                 composition.CompositionText ?? string.Empty,
                 out snapshot)))
        {
            return;
        }

        _lastImeCompositionSnapshot = snapshot;
        QueueRemoteKeyboardTextSnapshot(snapshot);
    }

    /// <summary>
    /// Only the newest snapshot is kept, and at most one flush is posted, at Send priority, until
    /// it runs and clears the flag. For example, three TextChanged events before the flush produce
    /// one diff covering all three.
    /// </summary>
    private void QueueRemoteKeyboardTextSnapshot(string snapshot)
    {
        _pendingRemoteKeyboardTextSnapshot = snapshot;
        if (_remoteKeyboardTextSnapshotQueued)
        {
            return;
        }

        _remoteKeyboardTextSnapshotQueued = true;
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Send,
            new Action(FlushRemoteKeyboardTextSnapshot));
    }

    /// <summary>
    /// The mirrored text is diffed against the replacement and the resulting events are enqueued;
    /// the mirror advances only when every event was enqueued, so on a failure or exception it
    /// keeps the old text.
    /// </summary>
    private void FlushRemoteKeyboardTextSnapshot()
    {
        // The flag is cleared first so that a snapshot queued during or after this flush posts a
        // fresh flush.
        _remoteKeyboardTextSnapshotQueued = false;
        if (_closing || _suppressRemoteKeyboardTextChanged || !CanSendRemoteInput())
        {
            _pendingRemoteKeyboardTextSnapshot = null;
            return;
        }

        // With nothing pending, as when KeyDown or a clear calls this directly, the sink's current
        // text is used.
        var replacement = _pendingRemoteKeyboardTextSnapshot ?? RemoteKeyboardSink.Text ?? string.Empty;
        _pendingRemoteKeyboardTextSnapshot = null;
        // Identical text sends nothing; for example, a mirror of "가" against a replacement of "가"
        // returns here.
        if (string.Equals(_mirroredRemoteKeyboardText, replacement, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            var events = RemoteTextBufferDelta.Create(_mirroredRemoteKeyboardText, replacement);
            foreach (var input in events)
            {
                if (!TryEnqueueRemoteInput(input))
                {
                    StopRemoteInputSender();
                    return;
                }
            }

            _mirroredRemoteKeyboardText = replacement;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            ShowToast("한글 조합 입력을 보내지 못했습니다. 입력기를 다시 선택해 주세요.");
        }
    }

    /// <summary>
    /// The clear runs only if no composition has restarted and the generation still matches the
    /// value captured when the transaction completed; any later TextChanged, composition start or
    /// update, or key commit changes the counter.
    /// </summary>
    private void QueueRemoteKeyboardSinkClear(long compositionGeneration)
    {
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                if (!_closing &&
                    !_isTextCompositionActive &&
                    compositionGeneration == Volatile.Read(ref _textCompositionGeneration))
                {
                    // Background priority lets pending input and text changes for
                    // the committed text run before the sink is cleared.
                    FlushRemoteKeyboardTextSnapshot();
                    // The final text is flushed first; the clear then resets the mirror to empty
                    // without sending deletions, because its own TextChanged is suppressed.
                    ClearRemoteKeyboardSink();
                }
            }));
    }

    private void CommitRemoteKeyboardBufferForPhysicalInput()
    {
        FlushRemoteKeyboardTextSnapshot();
        if (_isTextCompositionActive)
        {
            // Ordinary keys after an IME update are physical text replacements.
            // Exactly one transaction can cover the current preview; retaining
            // and replaying the snapshot would duplicate the character or erase
            // a previously committed Korean syllable.
            return;
        }

        // Outside composition the sink is emptied at once, and the generation bump keeps an
        // earlier deferred clear from running against the fresh buffer.
        Interlocked.Increment(ref _textCompositionGeneration);
        ClearRemoteKeyboardSink();
    }

    /// <summary>
    /// Returns true when nothing is being composed; otherwise WPF is asked to finish the
    /// composition, and the committed sink text is flushed right away so it is enqueued before the
    /// command key that triggered the commit.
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
        UpdateRemoteInputStatus();
        FlushRemoteKeyboardTextSnapshot();
        return true;
    }

    /// <summary>
    /// The suppression flag is reset in finally so an exception from Clear cannot leave TextChanged
    /// ignored for good; the mirror is reset only after Clear succeeds.
    /// </summary>
    private void ClearRemoteKeyboardSink()
    {
        _pendingRemoteKeyboardTextSnapshot = null;
        _lastImeCompositionSnapshot = null;
        _suppressRemoteKeyboardTextChanged = true;
        try
        {
            RemoteKeyboardSink.Clear();
            _mirroredRemoteKeyboardText = string.Empty;
        }
        finally
        {
            _suppressRemoteKeyboardTextChanged = false;
        }
    }

    /// <summary>
    /// Focus is taken only while input may be sent, after the IME subscription and the sink's IME
    /// settings are put in place.
    /// </summary>
    private void FocusRemoteKeyboard()
    {
        if (!CanSendRemoteInput())
        {
            return;
        }

        TrySubscribeInputMethodStateChanged();
        // Re-assert the native IME association just before the sink owns focus.
        try
        {
            InputMethod.SetIsInputMethodEnabled(RemoteKeyboardSink, true);
            InputMethod.SetIsInputMethodSuspended(RemoteKeyboardSink, false);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // The state-change subscription/status text still provides a fallback.
        }

        Keyboard.Focus(RemoteKeyboardSink);
        UpdateRemoteInputStatus();
    }

    /// <summary>
    /// Returns true when there is no composition or it is no longer attached to the input manager;
    /// otherwise it returns CompleteComposition's result, so false means the composition is still
    /// active.
    /// </summary>
    private bool TryCompleteActiveTextComposition()
    {
        var composition = _activeTextComposition;
        if (composition is null)
        {
            return true;
        }

        try
        {
            return TextCompositionManager.CompleteComposition(composition);
        }
        catch (ArgumentException)
        {
            // WPF raises this when the composition is no longer associated with
            // the input manager; treat it as completed and do not retry.
            _activeTextComposition = null;
            _isTextCompositionActive = false;
            Interlocked.Increment(ref _textCompositionGeneration);
            return true;
        }
    }

    /// <summary>
    /// Drops all local tracking without sending any releases to the remote side; the sink is
    /// cleared only when the composition completed, so an unfinished composition keeps its text.
    /// </summary>
    private void ResetRemoteKeyboardState()
    {
        var compositionCompleted = TryCompleteActiveTextComposition();
        if (compositionCompleted)
        {
            _isTextCompositionActive = false;
            _activeTextComposition = null;
        }

        Interlocked.Increment(ref _textCompositionGeneration);
        _localTextKeys.Clear();
        _forwardedPhysicalTextKeys.Clear();
        _forwardedRemoteKeys.Clear();
        _forwardedRemoteMouseButtons.Clear();
        Mouse.Capture(null);
        if (compositionCompleted)
        {
            ClearRemoteKeyboardSink();
        }
    }

    /// <summary>
    /// The held keys and buttons are copied before the sets are cleared, so all local state is
    /// reset first and the releases are sent afterwards, and only if sending is still allowed.
    /// </summary>
    private async Task ReleaseForwardedRemoteInputsAsync()
    {
        var compositionCompleted = TryCompleteActiveTextComposition();
        if (compositionCompleted)
        {
            FlushRemoteKeyboardTextSnapshot();
        }

        var forwardedKeys = _forwardedRemoteKeys.ToArray();
        var forwardedMouseButtons = _forwardedRemoteMouseButtons.ToArray();
        _forwardedRemoteKeys.Clear();
        _forwardedPhysicalTextKeys.Clear();
        _localTextKeys.Clear();
        _forwardedRemoteMouseButtons.Clear();
        if (compositionCompleted)
        {
            _isTextCompositionActive = false;
            _activeTextComposition = null;
        }

        Interlocked.Increment(ref _textCompositionGeneration);
        Mouse.Capture(null);
        if (compositionCompleted)
        {
            ClearRemoteKeyboardSink();
        }

        if (!CanSendRemoteInput())
        {
            return;
        }

        foreach (var virtualKey in forwardedKeys)
        {
            await SendRemoteInputAsync(RemoteInputEvent.Key(virtualKey, isDown: false));
        }

        foreach (var mouseButton in forwardedMouseButtons)
        {
            // Button releases use the last known normalized pointer position.
            await SendRemoteInputAsync(RemoteInputEvent.MouseButtonEvent(
                _lastRemotePointerX,
                _lastRemotePointerY,
                mouseButton,
                isDown: false));
        }
    }

    /// <summary>
    /// Key.System yields the real key behind Alt combinations, such as F for Alt+F; the IME and
    /// dead-char aliases fall back to the raw key when no underlying key is reported.
    /// </summary>
    private static Key ResolveKey(KeyEventArgs e)
    {
        return e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed when e.ImeProcessedKey != Key.None => e.ImeProcessedKey,
            Key.DeadCharProcessed when e.DeadCharProcessedKey != Key.None => e.DeadCharProcessedKey,
            _ => e.Key
        };
    }

    // Dead-character/IME aliases are not persistent physical keys. Tracking the
    // synthetic "no key" aliases would otherwise accumulate and suppress future tracking.
    private static bool TrackableLocalKey(Key key) =>
        key != Key.None &&
        key is not (Key.System or Key.ImeProcessed or Key.DeadCharProcessed) &&
        !IsModifierKey(key);

    private static bool IsModifierKey(Key key) =>
        key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or
            Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    /// <summary>
    /// True when Ctrl, Alt or Windows is held; Shift alone does not count, so Shift+A stays plain
    /// text.
    /// </summary>
    private static bool HasCommandModifier() =>
        (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != ModifierKeys.None;

    // Hangul/Hanja mode and the IME convert, non-convert, accept and mode-change
    // keys belong to the local input method.
    private static bool IsInputMethodKey(Key key) =>
        key is Key.HangulMode or Key.HanjaMode or Key.ImeConvert or Key.ImeNonConvert or
            Key.ImeAccept or Key.ImeModeChange;

    /// <summary>
    /// Covers letters, top-row and numpad digits, the Oem1 to Oem8 punctuation range, Space, the
    /// numpad operator range Multiply through Divide, and Oem102.
    /// </summary>
    private static bool IsTextProducingKey(Key key) =>
        key is >= Key.A and <= Key.Z or
            >= Key.D0 and <= Key.D9 or
            >= Key.NumPad0 and <= Key.NumPad9 or
            >= Key.Oem1 and <= Key.Oem8 or
            Key.Space or
            >= Key.Multiply and <= Key.Divide or
            Key.Oem102;

    /// <summary>
    /// All four conditions are read on every call, so a permission loss or session change takes
    /// effect at the next event.
    /// </summary>
    private bool CanSendRemoteInput() =>
        !_operatorEnding &&
        _operatorLocalEndCompletionMessage is null &&
        _operator.State == RemoteSessionState.Connected &&
        _operator.GrantedPermissions.HasFlag(SessionPermissions.ControlInput);

    /// <summary>
    /// Returns an already completed task: enqueue failures are shown as a toast inside
    /// TryEnqueueRemoteInput and are not reported back, so awaiting this never waits for network
    /// delivery.
    /// </summary>
    private Task SendRemoteInputAsync(RemoteInputEvent input)
    {
        TryEnqueueRemoteInput(input);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A missing sender is turned into an exception so it takes the same toast-and-false path as a
    /// failed enqueue; fatal exceptions still propagate.
    /// </summary>
    private bool TryEnqueueRemoteInput(RemoteInputEvent input)
    {
        try
        {
            (_remoteInputSender ?? throw new InvalidOperationException("The remote input sender is unavailable."))
                .Enqueue(input);
            return true;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            ShowToast("원격 입력을 보내지 못했습니다. 연결 상태를 확인하세요.");
            return false;
        }
    }

    /// <summary>
    /// Any previous sender is stopped first; without ControlInput no new sender is created, so
    /// later enqueues fail with a toast.
    /// </summary>
    private void StartRemoteInputSender(Guid sessionId, SessionPermissions permissions)
    {
        StopRemoteInputSender();
        if (!permissions.HasFlag(SessionPermissions.ControlInput))
        {
            return;
        }

        var sender = new LowLatencyInputSender(
            async (actions, cancellationToken) =>
            {
                // The callback captures sessionId, so a sender left over from an earlier session
                // cancels its batch instead of sending it to a new one.
                if (_operator.State != RemoteSessionState.Connected || _operator.SessionId != sessionId)
                {
                    throw new OperationCanceledException("The remote input session has changed.");
                }

                await _operator.SendActionBatchAsync(actions, cancellationToken).ConfigureAwait(false);
            },
            LowLatencyInputSender.DefaultMaxReliableEvents);
        // Failure is handled on the dispatcher; the ReferenceEquals check ignores a sender that
        // has already been replaced, and the current one stops clipboard sync, is dropped and is
        // disposed without being awaited.
        sender.Failed += (_, _) =>
        {
            _ = Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (!ReferenceEquals(_remoteInputSender, sender) || _closing)
                    {
                        return;
                    }

                    _operatorClipboardSyncTimer.Stop();
                    _remoteInputSender = null;
                    _ = sender.DisposeAsync().AsTask();
                    ShowToast("원격 입력 전송이 중단됐습니다. 연결 상태를 확인하세요.");
                }),
                System.Windows.Threading.DispatcherPriority.Background);
        };

        _remoteInputSender = sender;
        // The current clipboard sequence number becomes the baseline, and the last sent and
        // applied text and image hashes are cleared, so clipboard tracking starts fresh for this
        // sender.
        _lastObservedOperatorClipboardSeq = _clipboardService.GetSequenceNumber();
        _lastSentOperatorClipboardText = null;
        _lastAppliedRemoteClipboardText = null;
        _lastSentOperatorClipboardImageSha256 = null;
        _lastAppliedRemoteClipboardImageSha256 = null;
        _hasSyncedOperatorClipboardInSession = false;
        if (_operator.ClipboardSyncV1Enabled)
        {
            // When clipboard sync is on, one poll runs at once before the timer starts.
            PollLocalClipboardForRemoteSync(true);
            _operatorClipboardSyncTimer.Start();
        }
    }
}
