/*
 * Bridges the operator's local keyboard, mouse and clipboard to a remote session. Local key and
 * mouse-button state is tracked in sets so that matching releases can be sent to the remote side
 * when input is reset or a paste or chord needs a clean modifier state. All outgoing events go
 * through one LowLatencyInputSender, which StartRemoteInputSender creates for each session and
 * StopRemoteInputSender disposes. Clipboard text is pushed by a polling timer keyed on the
 * clipboard service's sequence number, while images and explicit pastes are sent on demand and
 * followed by a synthesized Ctrl chord. Incoming remote clipboard data is written locally and
 * recorded as both last-applied and last-sent, so the next poll does not echo it back.
 */
using System.IO.Compression;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using WpfImage = System.Windows.Controls.Image;
using WpfCursors = System.Windows.Input.Cursors;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Views;

public partial class RemoteSessionWindow : Window
{
    private void ClearRemoteKeyboardSink()
    {
        // Pending snapshots are dropped before clearing, so nothing captured from the old sink
        // text survives the reset.
        _pendingRemoteKeyboardTextSnapshot = null;
        _lastImeCompositionSnapshot = null;
        // The suppression flag is raised only for the duration of Clear, and the finally block
        // lowers it even if Clear throws, so it cannot stay stuck on.
        _suppressRemoteKeyboardTextChanged = true;
        try
        {
            RemoteKeyboardSink.Clear();
            // The mirror is reset together with the sink, so both start from empty.
            _mirroredRemoteKeyboardText = string.Empty;
        }
        finally
        {
            _suppressRemoteKeyboardTextChanged = false;
        }
    }

    private void FocusRemoteKeyboard()
    {
        // Without control permission, the sink is not focused at all, so no local typing is
        // captured.
        if (!CanSendRemoteInput()) return;
        TrySubscribeInputMethodStateChanged();
        try
        {
            // Enabling and un-suspending the input method on the sink lets composed text, such as
            // Hangul, be typed into it.
            InputMethod.SetIsInputMethodEnabled(RemoteKeyboardSink, true);
            InputMethod.SetIsInputMethodSuspended(RemoteKeyboardSink, false);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // The input method may refuse the attach; keyboard focus is still applied.
        }
        Keyboard.Focus(RemoteKeyboardSink);
        RefreshTelemetrySummary();
    }

    private bool TryCompleteActiveTextComposition()
    {
        // The field is read once into a local, so the null check and the completion call use the
        // same handle.
        TextComposition? composition = _activeTextComposition;
        // No active composition counts as already completed.
        if (composition is null) return true;
        try
        {
            // If the framework declines to complete the composition, this returns false and
            // callers leave the composition and sink text untouched.
            return TextCompositionManager.CompleteComposition(composition);
        }
        catch (ArgumentException)
        {
            // The IME framework may already have completed or destroyed this retained handle.
            _activeTextComposition = null;
            _isTextCompositionActive = false;
            Interlocked.Increment(ref _textCompositionGeneration);
            return true;
        }
    }

    private void ResetRemoteKeyboardState()
    {
        // State tied to the composition is cleared only when it actually completed; otherwise the
        // composition stays live while the other tracking sets are still reset.
        bool compositionCompleted = TryCompleteActiveTextComposition();
        if (compositionCompleted)
        {
            _isTextCompositionActive = false;
            _activeTextComposition = null;
        }
        // The generation advances on every reset, whether or not completion succeeded.
        Interlocked.Increment(ref _textCompositionGeneration);
        _localTextKeys.Clear();
        _forwardedPhysicalTextKeys.Clear();
        _forwardedRemoteKeys.Clear();
        _forwardedRemoteMouseButtons.Clear();
        // Releasing mouse capture lets a drag in progress stop being routed to this window.
        Mouse.Capture(null);
        // The sink is cleared last, after the composition has been completed, so the completed
        // text is not lost mid-composition.
        if (compositionCompleted) ClearRemoteKeyboardSink();
    }

    private async Task ReleaseForwardedRemoteInputsAsync()
    {
        bool compositionCompleted = TryCompleteActiveTextComposition();
        if (compositionCompleted)
        {
            // Any text already in the sink is flushed before the keys are released, so it reaches
            // the remote side ahead of the key-up events.
            FlushRemoteKeyboardTextSnapshot();
        }
        // The held keys and buttons are copied before the sets are cleared, because the releases
        // below are sent after local tracking has already been reset.
        int[] virtualKeys = _forwardedRemoteKeys.ToArray();
        RemoteMouseButton[] forwardedMouseButtons = _forwardedRemoteMouseButtons.ToArray();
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
        if (compositionCompleted) ClearRemoteKeyboardSink();

        // Local state is reset even when sending is no longer allowed; in that case, no releases
        // are sent.
        if (!CanSendRemoteInput()) return;
        foreach (int virtualKey in virtualKeys)
            await SendRemoteInputAsync(RemoteInputEvent.Key(virtualKey, false));
        foreach (RemoteMouseButton button in forwardedMouseButtons)
        {
            // Button releases use the last known remote pointer position, since there is no new
            // pointer event to take coordinates from.
            await SendRemoteInputAsync(RemoteInputEvent.MouseButtonEvent(
                _lastRemotePointerX, _lastRemotePointerY, button, false));
        }
    }

    private static Key ResolveKey(KeyEventArgs e)
    {
        // WPF reports Alt combinations as Key.System and IME or dead-key input as wrapper keys, so
        // the underlying key is taken from SystemKey, ImeProcessedKey or DeadCharProcessedKey. For
        // example, Alt+F4 arrives as Key.System with SystemKey F4 and resolves to F4.
        return e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed when e.ImeProcessedKey != Key.None => e.ImeProcessedKey,
            Key.DeadCharProcessed when e.DeadCharProcessedKey != Key.None => e.DeadCharProcessedKey,
            _ => e.Key
        };
    }

    private static bool TrackableLocalKey(Key key)
    {
        // Wrapper keys and None are not trackable, because they do not name a physical key.
        if (key == Key.None || key is Key.ImeProcessed or Key.System or Key.DeadCharProcessed)
        {
            return false;
        }

        // Modifiers are excluded, so only non-modifier keys are trackable.
        return !IsModifierKey(key);
    }

    private static bool IsModifierKey(Key key)
    {
        return key is Key.LWin or Key.RWin or Key.LeftAlt or Key.RightAlt or Key.LeftCtrl or Key.RightCtrl or
            Key.LeftShift or Key.RightShift;
    }

    private static bool HasCommandModifier()
    {
        ModifierKeys modifiers = Keyboard.Modifiers;
        // Shift on its own does not count; only Ctrl, Alt or Windows make this true.
        return (modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0;
    }

    private static bool IsInputMethodKey(Key key)
    {
        return key is Key.HangulMode or Key.HanjaMode or Key.ImeConvert or
            Key.ImeNonConvert or Key.ImeAccept or Key.ImeModeChange;
    }

    private static bool IsTextProducingKey(Key key)
    {
        // Ranges rely on WPF Key enum ordering. The OEM range covers punctuation keys from Oem1
        // through Oem102, and Multiply through Divide covers the numeric keypad operators.
        return (key is >= Key.D0 and <= Key.D9) ||
            (key is >= Key.A and <= Key.Z) ||
            (key is >= Key.NumPad0 and <= Key.NumPad9) ||
            (key is >= Key.Oem1 and <= Key.Oem102) ||
            key is Key.Space or (>= Key.Multiply and <= Key.Divide);
    }

    private bool CanSendRemoteInput()
    {
        // All five conditions must hold: the window is not closing, no operator end is in progress
        // or completed locally, the session is connected, and the ControlInput permission is
        // granted.
        return !_closing && !_operatorEnding && _operatorLocalEndCompletionMessage is null &&
            _operator.State == RemoteSessionState.Connected &&
            _operator.GrantedPermissions.HasFlag(SessionPermissions.ControlInput);
    }

    private Task SendRemoteInputAsync(RemoteInputEvent input)
    {
        // Enqueueing is synchronous, so the returned task is already complete; enqueue failures
        // are reported by toast, not through the task.
        TryEnqueueRemoteInput(input);
        return Task.CompletedTask;
    }

    private bool TryEnqueueRemoteInput(RemoteInputEvent input)
    {
        try
        {
            (_remoteInputSender ?? throw new InvalidOperationException(
                "The remote input sender is unavailable.")).Enqueue(input);
            return true;
        }
        catch (Exception exception) when (!IsFatalException(exception))
        {
            ShowToast("원격 입력을 보내지 못했습니다.");
            return false;
        }
    }

    private void StartRemoteInputSender(Guid sessionId, SessionPermissions permissions)
    {
        // Any earlier sender is stopped first, so at most one sender is stored in the field.
        StopRemoteInputSender();
        // Without ControlInput, no sender is created and the clipboard timer is not started, so
        // clipboard sync also stays off for the session.
        if (!permissions.HasFlag(SessionPermissions.ControlInput))
        {
            return;
        }

        LowLatencyInputSender sender = new(async (actions, cancellationToken) =>
        {
            // The session id is captured when the sender is created, so batches from a sender that
            // outlived its session throw instead of reaching a newer session.
            if (_operator.State != RemoteSessionState.Connected || _operator.SessionId != sessionId)
            {
                throw new OperationCanceledException("The remote input session has changed.");
            }

            await _operator.SendActionBatchAsync(actions, cancellationToken).ConfigureAwait(false);
        }, LowLatencyInputSender.DefaultMaxReliableEvents);
        // Failure is handled on the dispatcher, because the timer and toast belong to the UI
        // thread.
        sender.Failed += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // The reference check ignores a failure from a sender that has already been replaced
            // or stopped, so it cannot tear down the current one.
            if (!ReferenceEquals(_remoteInputSender, sender) || _closing) return;
            _operatorClipboardSyncTimer.Stop();
            _remoteInputSender = null;
            // Disposal is not awaited; the sender is already detached from the field.
            _ = sender.DisposeAsync().AsTask();
            ShowToast("원격 입력 전송이 중단됐습니다.");
        }, DispatcherPriority.Background);
        _remoteInputSender = sender;
        // The current sequence number is recorded as the baseline, so the first timer tick does
        // not treat the existing clipboard as a new change.
        _lastObservedOperatorClipboardSeq = _clipboardService.GetSequenceNumber();
        _lastSentOperatorClipboardText = null;
        _lastAppliedRemoteClipboardText = null;
        _lastSentOperatorClipboardImageSha256 = null;
        _lastAppliedRemoteClipboardImageSha256 = null;
        _hasSyncedOperatorClipboardInSession = false;
        if (_operator.ClipboardSyncV1Enabled)
        {
            // The forced initial sync pushes whatever text is on the local clipboard once at
            // session start, bypassing both the sequence check and the echo check.
            PollLocalClipboardForRemoteSync(forceInitialSync: true);
            _operatorClipboardSyncTimer.Start();
        }
    }

    private void StopRemoteInputSender()
    {
        // The pending trailing mouse move is cancelled before the sender goes away.
        CancelPendingTrailingRemoteMouseMove();
        _operatorClipboardSyncTimer.Stop();
        _hasSyncedOperatorClipboardInSession = false;
        _lastSentOperatorClipboardText = null;
        _lastAppliedRemoteClipboardText = null;
        _lastSentOperatorClipboardImageSha256 = null;
        _lastAppliedRemoteClipboardImageSha256 = null;
        // Interlocked.Exchange takes the sender and nulls the field in one step, so only one
        // caller gets the instance to dispose.
        if (Interlocked.Exchange(ref _remoteInputSender, null) is { } sender)
            _ = sender.DisposeAsync().AsTask();
    }

    private bool TryEnqueueRemoteClipboardText(string clipboardText)
    {
        try
        {
            // The field is read once into a local, so a concurrent stop that nulls it cannot
            // change the sender between the check and the call.
            LowLatencyInputSender? sender = _remoteInputSender;
            if (sender is null)
            {
                return false;
            }
            sender.EnqueueClipboardText(clipboardText);
            return true;
        }
        catch (Exception exception) when (!IsFatalException(exception))
        {
            // Unlike TryEnqueueRemoteInput, a clipboard enqueue failure shows no toast; callers
            // only see false.
            return false;
        }
    }

    private bool TryEnqueueRemoteClipboardImage(byte[] pngBytes)
    {
        try
        {
            LowLatencyInputSender? sender = _remoteInputSender;
            if (sender is null)
            {
                return false;
            }
            sender.EnqueueClipboardImage(pngBytes);
            return true;
        }
        catch (Exception exception) when (!IsFatalException(exception))
        {
            return false;
        }
    }

    private void PollLocalClipboardForRemoteSync(bool forceInitialSync = false)
    {
        if (_closing || !CanSendRemoteInput() || !_operator.ClipboardSyncV1Enabled)
        {
            return;
        }

        // The sequence number changes whenever the clipboard is written, so an unchanged value
        // means there is nothing to read.
        uint sequence = _clipboardService.GetSequenceNumber();
        if (!forceInitialSync && sequence == _lastObservedOperatorClipboardSeq)
        {
            return;
        }
        // The sequence is recorded before reading, so a clipboard without text, or with text that
        // sanitizes to empty, is not re-read on every tick.
        _lastObservedOperatorClipboardSeq = sequence;

        if (!_clipboardService.TryGetUnicodeText(out string current))
        {
            return;
        }

        string normalized = RemoteClipboardTextValidator.NormalizeWindowsNewlines(
            RemoteClipboardTextValidator.SanitizeOutgoing(current));
        if (string.IsNullOrEmpty(normalized))
        {
            return;
        }

        // Echo suppression: text equal to what was just applied from the remote side is not sent
        // back. For example, when the remote sends "abc" and the local clipboard is then recopied
        // as "abc", the new sequence passes the check above but stops here.
        if (!forceInitialSync &&
            string.Equals(normalized, _lastAppliedRemoteClipboardText, StringComparison.Ordinal))
        {
            return;
        }
        // After the first local change that differs from the applied value, both applied markers
        // are cleared, so the echo check only guards the first change after a remote write.
        _lastAppliedRemoteClipboardText = null;
        _lastAppliedRemoteClipboardImageSha256 = null;

        // Duplicate suppression: identical text already sent in this session is not sent again.
        if (_hasSyncedOperatorClipboardInSession &&
            string.Equals(normalized, _lastSentOperatorClipboardText, StringComparison.Ordinal))
        {
            return;
        }

        // The sent markers change only when the enqueue succeeds, so a failed send is retried on
        // the next change.
        if (TryEnqueueRemoteClipboardText(normalized))
        {
            _lastSentOperatorClipboardText = normalized;
            _lastSentOperatorClipboardImageSha256 = null;
            _hasSyncedOperatorClipboardInSession = true;
        }
    }

    private bool TrySyncOperatorClipboardTextBeforePaste()
    {
        if (!CanSendRemoteInput() || !_operator.ClipboardSyncV1Enabled)
        {
            return false;
        }

        // The text is read before the sequence number, so the comparison below refers to a
        // sequence at least as new as the text.
        if (!_clipboardService.TryGetUnicodeText(out string current))
        {
            return false;
        }

        uint currentSeq = _clipboardService.GetSequenceNumber();
        // A changed sequence forces a resend, even when the text equals what was last sent.
        bool clipboardChanged = currentSeq != _lastObservedOperatorClipboardSeq;
        _lastObservedOperatorClipboardSeq = currentSeq;

        string normalized = RemoteClipboardTextValidator.NormalizeWindowsNewlines(
            RemoteClipboardTextValidator.SanitizeOutgoing(current));
        if (string.IsNullOrEmpty(normalized))
        {
            return false;
        }

        // When nothing has changed since the last send, the remote clipboard already holds this
        // text and no resend is needed.
        if (_hasSyncedOperatorClipboardInSession &&
            !clipboardChanged &&
            string.Equals(normalized, _lastSentOperatorClipboardText, StringComparison.Ordinal))
        {
            return true;
        }

        if (TryEnqueueRemoteClipboardText(normalized))
        {
            _lastSentOperatorClipboardText = normalized;
            _lastSentOperatorClipboardImageSha256 = null;
            _hasSyncedOperatorClipboardInSession = true;
        }

        // The result says whether text was available to sync, not whether the enqueue succeeded.
        return true;
    }

    private async Task PasteOperatorClipboardImageAsync(int triggerVirtualKey)
    {
        // The trigger key is dropped from tracking, so no later release is sent for it.
        _forwardedRemoteKeys.Remove(triggerVirtualKey);
        // Held Shift, Ctrl and Alt codes, including the left and right forms, are released on the
        // remote side, so the synthesized Ctrl chord is not combined with the operator's own
        // modifiers.
        foreach (int virtualKey in _forwardedRemoteKeys
            .Where(static vk => vk is 0x10 or 0x11 or 0x12 or 0xA0 or 0xA1
                or 0xA2 or 0xA3 or 0xA4 or 0xA5)
            .ToArray())
        {
            _forwardedRemoteKeys.Remove(virtualKey);
            TryEnqueueRemoteInput(RemoteInputEvent.Key(virtualKey, false));
        }

        // The session id is captured before the await, so a session switch during the background
        // read can be detected.
        Guid sessionId = _operator.SessionId;
        (byte[]? pngBytes, string imageSha256) = await Task.Run(() =>
        {
            if (_clipboardService.TryGetPngImage(out byte[]? encoded)
                && RemoteClipboardImageValidator.TryValidatePng(encoded, out _, out _))
            {
                return (encoded, Convert.ToHexStringLower(SHA256.HashData(encoded)));
            }
            return ((byte[]?)null, string.Empty);
        });
        // Every check is repeated after the await, because the window, permission or session may
        // have changed in the meantime.
        if (_closing || !CanSendRemoteInput() || _operator.SessionId != sessionId ||
            !_operator.ClipboardImageV1Enabled || pngBytes is null)
        {
            return;
        }
        // The hash deduplicates uploads: an image already sent is not resent, but the Ctrl chord
        // below is still sent so the remote side pastes what it already holds.
        if (!string.Equals(imageSha256, _lastSentOperatorClipboardImageSha256,
                StringComparison.OrdinalIgnoreCase) && TryEnqueueRemoteClipboardImage(pngBytes))
        {
            _lastSentOperatorClipboardImageSha256 = imageSha256;
            _lastSentOperatorClipboardText = null;
            _hasSyncedOperatorClipboardInSession = true;
        }
        // Ctrl is pressed, 0x56 is pressed and released, then Ctrl is released, giving a paste
        // chord with Ctrl held around the key.
        TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, true));
        TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, true));
        TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, false));
        TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, false));
    }

    private bool TryPasteClipboardViaLegacyTextInput(int triggerVirtualKey)
    {
        if (!_clipboardService.TryGetUnicodeText(out string current))
        {
            return false;
        }

        // Newlines are not normalized here, because EnqueueUnicodeTextChunks turns CR, LF and CRLF
        // each into a single Enter press.
        string normalized = RemoteClipboardTextValidator.SanitizeOutgoing(current);
        if (string.IsNullOrEmpty(normalized))
        {
            return false;
        }

        _forwardedRemoteKeys.Remove(triggerVirtualKey);
        foreach (int virtualKey in _forwardedRemoteKeys
            .Where(static vk => vk is 0x10 or 0x11 or 0x12 or 0xA0 or 0xA1
                or 0xA2 or 0xA3 or 0xA4 or 0xA5)
            .ToArray())
        {
            _forwardedRemoteKeys.Remove(virtualKey);
            TryEnqueueRemoteInput(RemoteInputEvent.Key(virtualKey, false));
        }

        // Modifiers are released before the text is typed, so characters are not turned into
        // shortcuts on the remote side.
        EnqueueUnicodeTextChunks(normalized);
        return true;
    }

    private void EnqueueUnicodeTextChunks(string text)
    {
        // Only the first MaxRenderedFrameDimension characters are typed.
        int textLength = Math.Min(text.Length, MaxRenderedFrameDimension);
        StringBuilder runBuilder = new(Math.Min(textLength, WindowsRemoteInputService.MaxTextLength));

        // Printable characters collect into a run that is sent as one UnicodeText event; the run
        // is flushed before each control key, so order is preserved.
        void FlushPrintableRun()
        {
            if (runBuilder.Length == 0)
            {
                return;
            }
            TryEnqueueRemoteInput(RemoteInputEvent.UnicodeText(runBuilder.ToString()));
            runBuilder.Clear();
        }

        for (int index = 0; index < textLength; index++)
        {
            char current = text[index];
            if (current == '\r')
            {
                FlushPrintableRun();
                // A CR followed by LF counts as one line break; for example, "a\r\nb" gives "a",
                // Enter, then "b".
                if (index + 1 < textLength && text[index + 1] == '\n')
                {
                    index++;
                }
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x0D, true));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x0D, false));
            }
            else if (current == '\n')
            {
                FlushPrintableRun();
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x0D, true));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x0D, false));
            }
            else if (current == '\t')
            {
                FlushPrintableRun();
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x09, true));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x09, false));
            }
            else if (char.IsControl(current))
            {
                // Other control characters are dropped without being sent.
                continue;
            }
            else if (char.IsHighSurrogate(current))
            {
                // A surrogate pair is kept whole and flushed early if it would push the run past
                // MaxTextLength, so a pair is never split across two events. A high surrogate
                // without a following low surrogate is dropped.
                if (index + 1 < textLength && char.IsLowSurrogate(text[index + 1]))
                {
                    if (runBuilder.Length + 2 > WindowsRemoteInputService.MaxTextLength)
                    {
                        FlushPrintableRun();
                    }
                    runBuilder.Append(current);
                    runBuilder.Append(text[index + 1]);
                    index++;
                }
            }
            else if (char.IsLowSurrogate(current))
            {
                // A low surrogate reaching this point has no preceding high surrogate, so it is
                // skipped.
                continue;
            }
            else
            {
                // A run that has reached MaxTextLength is sent before the next character is added.
                if (runBuilder.Length + 1 > WindowsRemoteInputService.MaxTextLength)
                {
                    FlushPrintableRun();
                }
                runBuilder.Append(current);
            }
        }

        // The final flush sends any characters left after the last control key.
        FlushPrintableRun();
    }

    private void Operator_ClipboardReceived(object? sender, RemoteClipboardReceivedEventArgs e)
    {
        // The event can arrive off the UI thread, so work is posted to the dispatcher only while
        // it is still running.
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // State is checked again on the dispatcher, and clipboard data for any other session
            // id is ignored.
            if (_closing || _operator.State != RemoteSessionState.Connected ||
                _operator.SessionId != e.SessionId)
            {
                return;
            }
            string normalized = RemoteClipboardTextValidator.NormalizeWindowsNewlines(
                RemoteClipboardTextValidator.SanitizeOutgoing(e.Text));
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            // Only a successful write updates the bookkeeping.
            if (_clipboardService.TrySetUnicodeText(normalized, out uint sequence))
            {
                // The sequence produced by this write becomes the baseline, so the poll does not
                // see the local write as a new operator copy.
                _lastObservedOperatorClipboardSeq = sequence;
                _lastAppliedRemoteClipboardText = normalized;
                // The text is marked both applied and sent, so neither the echo check nor the
                // duplicate check sends it back to the remote side.
                _lastSentOperatorClipboardText = normalized;
                _lastAppliedRemoteClipboardImageSha256 = null;
                _lastSentOperatorClipboardImageSha256 = null;
                _hasSyncedOperatorClipboardInSession = true;
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Toasts are throttled to one per 1.5 seconds; for example, two remote copies 1
                // second apart show only the first toast.
                if (now - _lastRemoteClipboardToastUtc >= TimeSpan.FromSeconds(1.5))
                {
                    _lastRemoteClipboardToastUtc = now;
                    ShowToast("📋 원격 PC 텍스트를 내 클립보드로 가져왔습니다.");
                }
            }
        });
    }

    private void Operator_ClipboardImageReceived(object? sender,
        RemoteClipboardImageReceivedEventArgs e)
    {
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        // The clipboard write and the SHA-256 hash run on the thread pool, and only the
        // bookkeeping is posted back to the dispatcher.
        _ = Task.Run(() =>
        {
            if (_closing || _operator.State != RemoteSessionState.Connected ||
                _operator.SessionId != e.SessionId)
            {
                return;
            }
            if (!_clipboardService.TrySetPngImage(e.PngBytes, out uint newSeq))
            {
                return;
            }

            string sha = Convert.ToHexStringLower(SHA256.HashData(e.PngBytes));
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // If the session changes between the write and this callback, the local clipboard
                // keeps the image but the sequence and hash bookkeeping are not updated.
                if (_closing || _operator.State != RemoteSessionState.Connected ||
                    _operator.SessionId != e.SessionId)
                {
                    return;
                }
                _lastObservedOperatorClipboardSeq = newSeq;
                // Recording the hash as both applied and sent stops a paste of this same image
                // from uploading it back.
                _lastAppliedRemoteClipboardImageSha256 = sha;
                _lastSentOperatorClipboardImageSha256 = sha;
                _lastAppliedRemoteClipboardText = null;
                _lastSentOperatorClipboardText = null;
                _hasSyncedOperatorClipboardInSession = true;
                DateTimeOffset now = DateTimeOffset.UtcNow;
                if (now - _lastRemoteClipboardToastUtc >= TimeSpan.FromSeconds(1.5))
                {
                    _lastRemoteClipboardToastUtc = now;
                    ShowToast("🖼 원격 PC 이미지를 내 클립보드로 가져왔습니다.");
                }
            });
        });
    }

    private async void RemotePasteClipboard_Click(object sender, RoutedEventArgs e)
    {
        if (!CanSendRemoteInput())
        {
            ShowToast("제어 권한이 활성화된 상태에서만 붙여넣을 수 있습니다.");
            return;
        }

        // Text takes priority: an image is considered only when there is no text or the text
        // sanitizes to empty.
        if (_clipboardService.TryGetUnicodeText(out string clipboardText))
        {
            string normalized = RemoteClipboardTextValidator.NormalizeWindowsNewlines(
                RemoteClipboardTextValidator.SanitizeOutgoing(clipboardText));
            if (!string.IsNullOrEmpty(normalized))
            {
                // Held remote keys are released and the sink is refocused before anything is sent,
                // so the paste lands in a neutral input state.
                await ReleaseForwardedRemoteInputsAsync();
                FocusRemoteKeyboard();
                if (_operator.ClipboardSyncV1Enabled)
                {
                    // The sequence is recorded before the enqueue, so the next poll does not
                    // resend this text.
                    _lastObservedOperatorClipboardSeq = _clipboardService.GetSequenceNumber();
                    if (TryEnqueueRemoteClipboardText(normalized))
                    {
                        _lastSentOperatorClipboardText = normalized;
                        _lastSentOperatorClipboardImageSha256 = null;
                        _hasSyncedOperatorClipboardInSession = true;
                    }
                    TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, true));
                    TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, true));
                    TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, false));
                    TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, false));
                }
                else
                {
                    // Without clipboard sync, the text is typed as Unicode input and Enter or Tab
                    // keys instead of being pasted.
                    EnqueueUnicodeTextChunks(normalized);
                }
                ShowToast("📋 내 클립보드 텍스트를 붙여넣었습니다.");
                return;
            }
        }

        if (_operator.ClipboardImageV1Enabled && _clipboardService.HasImage())
        {
            Guid sessionId = _operator.SessionId;
            (byte[]? pngBytes, string imageSha256) = await Task.Run(() =>
            {
                if (_clipboardService.TryGetPngImage(out byte[]? encoded)
                    && RemoteClipboardImageValidator.TryValidatePng(encoded, out _, out _))
                {
                    return (encoded, Convert.ToHexStringLower(SHA256.HashData(encoded)));
                }
                return ((byte[]?)null, string.Empty);
            });
            // The session and permission are checked again after the background read; if the image
            // is invalid or the session changed, control falls through to the no-content toast.
            if (pngBytes is not null && !_closing && CanSendRemoteInput() && _operator.SessionId == sessionId)
            {
                await ReleaseForwardedRemoteInputsAsync();
                FocusRemoteKeyboard();
                _lastObservedOperatorClipboardSeq = _clipboardService.GetSequenceNumber();
                if (!string.Equals(imageSha256, _lastSentOperatorClipboardImageSha256,
                        StringComparison.OrdinalIgnoreCase) && TryEnqueueRemoteClipboardImage(pngBytes))
                {
                    _lastSentOperatorClipboardImageSha256 = imageSha256;
                    _lastSentOperatorClipboardText = null;
                    _hasSyncedOperatorClipboardInSession = true;
                }
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, true));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, true));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, false));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, false));
                ShowToast("🖼 내 클립보드 이미지를 붙여넣었습니다.");
                return;
            }
        }

        // This is also reached when image reading or validation fails, so the toast covers both
        // empty and unreadable clipboards.
        ShowToast("내 클립보드에 붙여넣을 텍스트나 이미지가 없습니다.");
        FocusRemoteKeyboard();
    }

    private void RemoteSpecialKeys_Click(object sender, RoutedEventArgs e)
    {
        if (_operator.State != RemoteSessionState.Connected)
        {
            return;
        }

        // The menu still opens without control permission; only the RefreshScreen item stays
        // enabled.
        bool canSend = CanSendRemoteInput();
        foreach (MenuItem item in RemoteSpecialKeysMenu.Items.OfType<MenuItem>())
        {
            string? tag = item.Tag as string;
            item.IsEnabled = string.Equals(tag, "RefreshScreen", StringComparison.Ordinal) || canSend;
        }
        RemoteSpecialKeysMenu.PlacementTarget = RemoteSpecialKeysButton;
        RemoteSpecialKeysMenu.Placement = PlacementMode.Bottom;
        RemoteSpecialKeysMenu.IsOpen = true;
    }

    private async void RemoteSpecialKeyMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not string action)
        {
            return;
        }

        // RefreshScreen is handled before the permission check, so it works with view-only access.
        if (string.Equals(action, "RefreshScreen", StringComparison.Ordinal))
        {
            await RequestRemoteScreenResyncAsync();
            FocusRemoteKeyboard();
            ShowToast("원격 화면 선명도를 새로고침했습니다.");
            return;
        }

        if (!CanSendRemoteInput())
        {
            ShowToast("제어 권한이 활성화된 상태에서만 원격 키를 보낼 수 있습니다.");
            return;
        }

        // An unknown tag sends nothing and only refocuses the sink.
        switch (action)
        {
            case "AltTab":
                await SendRemoteKeyChordAsync(0x12, 0x09);
                ShowToast("창 전환(Alt + Tab)을 보냈습니다.");
                break;
            case "TaskManager":
                await SendRemoteKeyChordAsync(0x11, 0x10, 0x1B);
                ShowToast("작업 관리자(Ctrl + Shift + Esc)를 보냈습니다.");
                break;
            case "WindowsKey":
                await SendRemoteKeyChordAsync(0x5B);
                ShowToast("시작 메뉴(Win 키)를 보냈습니다.");
                break;
            case "RemoteCopy":
                await SendRemoteKeyChordAsync(0x11, 0x43);
                ShowToast("선택 항목 복사(Ctrl + C)를 요청했습니다.");
                break;
        }

        FocusRemoteKeyboard();
    }

    private async Task SendRemoteKeyChordAsync(params int[] virtualKeys)
    {
        // Empty chords and sessions without control permission send nothing.
        if (virtualKeys.Length == 0 || !CanSendRemoteInput())
        {
            return;
        }

        // Forwarded keys are released first, so the chord is not combined with keys the operator
        // is still holding.
        await ReleaseForwardedRemoteInputsAsync();
        for (int index = 0; index < virtualKeys.Length; index++)
        {
            TryEnqueueRemoteInput(RemoteInputEvent.Key(virtualKeys[index], true));
        }

        // Keys are released in reverse order; for example, 0x11, 0x10, 0x1B gives downs in that
        // order and ups for 0x1B, 0x10, 0x11.
        for (int index = virtualKeys.Length - 1; index >= 0; index--)
        {
            TryEnqueueRemoteInput(RemoteInputEvent.Key(virtualKeys[index], false));
        }
    }

    private void ShowToast(string message)
    {
        // Toasts are skipped while the window is closing or hidden.
        if (_closing || !IsVisible)
        {
            return;
        }
        ToastText.Text = message;
        ToastBorder.Visibility = Visibility.Visible;
        // Restarting the timer gives each new message the full display time, even when it replaces
        // a visible toast.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private static void CancelQuietly(CancellationTokenSource? cancellation)
    {
        // A null source is a no-op, and cancelling an already disposed source is ignored.
        try { cancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private static bool IsFatalException(Exception exception)
    {
        // These exception types are left to propagate out of the catch filters in this class.
        return exception is OutOfMemoryException or AccessViolationException;
    }
}
