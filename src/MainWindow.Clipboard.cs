/*
 * Connects the operator's local clipboard, file picks and special-key menu to a remote session,
 * and manages the remote-monitor selector. Local clipboard text is pushed to the remote through
 * the current remote input sender, either when the clipboard sequence number changes or on demand
 * before a paste. Clipboard data arriving from the remote is written locally. The sent, applied
 * and observed-sequence fields record what is already in sync, so each side does not echo back
 * what it just received. Files are sent one at a time while `_fileTransferInProgress` blocks
 * overlapping transfers, and most UI work is marshalled onto the dispatcher.
 */
using RemoteSupport.App.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tears down clipboard sync and the input sender at session end. All sync-tracking fields are
    /// reset, so the next session's first poll treats its clipboard as never sent.
    /// </summary>
    private void StopRemoteInputSender()
    {
        // Cancel any pending movement first.
        CancelPendingTrailingRemoteMouseMove();

        _operatorClipboardSyncTimer.Stop();
        _hasSyncedOperatorClipboardInSession = false;
        _lastSentOperatorClipboardText = null;
        _lastAppliedRemoteClipboardText = null;
        _lastSentOperatorClipboardImageSha256 = null;
        _lastAppliedRemoteClipboardImageSha256 = null;

        // Interlocked.Exchange hands the sender to exactly one caller, so concurrent stops cannot
        // dispose it twice. Disposal is started but not awaited.
        var sender = Interlocked.Exchange(ref _remoteInputSender, null);
        if (sender is not null)
        {
            _ = sender.DisposeAsync().AsTask();
        }
    }

    /// <summary>
    /// Returns true only when a sender exists and accepted the text. A missing sender or a
    /// non-fatal exception from the enqueue gives false, so callers update their "last sent" state
    /// only on success.
    /// </summary>
    private bool TryEnqueueRemoteClipboardText(string clipboardText)
    {
        try
        {
            var sender = _remoteInputSender;
            if (sender is null)
            {
                return false;
            }

            sender.EnqueueClipboardText(clipboardText);
            return true;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Same contract as the text variant: false when there is no sender or the enqueue throws a
    /// non-fatal exception.
    /// </summary>
    private bool TryEnqueueRemoteClipboardImage(byte[] pngBytes)
    {
        try
        {
            var sender = _remoteInputSender;
            if (sender is null)
            {
                return false;
            }

            sender.EnqueueClipboardImage(pngBytes);
            return true;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Pushes changed local clipboard text to the remote. The clipboard sequence number gates the
    /// work, so an unchanged clipboard costs one call. forceInitialSync skips the sequence check
    /// and the applied-remote check, but text equal to the last sent value is still skipped once
    /// this session has synced.
    /// </summary>
    private void PollLocalClipboardForRemoteSync(bool forceInitialSync = false)
    {
        if (_closing || !CanSendRemoteInput() || !_operator.ClipboardSyncV1Enabled)
        {
            return;
        }

        var seq = _clipboardService.GetSequenceNumber();
        if (!forceInitialSync && seq == _lastObservedOperatorClipboardSeq)
        {
            return;
        }
        // The sequence is recorded before reading text, so a clipboard holding non-text data is
        // checked only once per change.
        _lastObservedOperatorClipboardSeq = seq;

        string clipboardText;
        if (!_clipboardService.TryGetUnicodeText(out clipboardText))
        {
            return;
        }

        // Text is sanitized and then newline-normalized here, as in every other sync path, so the
        // equality checks below compare like with like.
        var sanitized = RemoteClipboardTextValidator.NormalizeWindowsNewlines(
            RemoteClipboardTextValidator.SanitizeOutgoing(clipboardText));
        if (string.IsNullOrEmpty(sanitized))
        {
            return;
        }

        // Text we just wrote from the remote must not be sent straight back to it.
        if (!forceInitialSync &&
            string.Equals(sanitized, _lastAppliedRemoteClipboardText, StringComparison.Ordinal))
        {
            return;
        }

        // A newer local clipboard seq invalidates a remote text we previously
        // applied — it must not be treated as the current clipboard anymore.
        _lastAppliedRemoteClipboardText = null;
        _lastAppliedRemoteClipboardImageSha256 = null;

        // Repeated polls after the same copy do not resend. Example: the operator copies "abc", it
        // is sent, and a later change of clipboard format back to "abc" is skipped.
        if (_hasSyncedOperatorClipboardInSession &&
            string.Equals(sanitized, _lastSentOperatorClipboardText, StringComparison.Ordinal))
        {
            return;
        }

        // Text and image tracking are exclusive: sending text clears the last sent image hash, so
        // a later paste of that same image is sent again.
        if (TryEnqueueRemoteClipboardText(sanitized))
        {
            _lastSentOperatorClipboardText = sanitized;
            _lastSentOperatorClipboardImageSha256 = null;
            _hasSyncedOperatorClipboardInSession = true;
        }
    }

    /// <summary>
    /// Makes sure the remote clipboard holds the operator's text before a paste. The return value
    /// reports that the text path applied (sync enabled, text present and non-empty after
    /// sanitizing), not that the enqueue succeeded.
    /// </summary>
    private bool TrySyncOperatorClipboardTextBeforePaste()
    {
        if (!CanSendRemoteInput() || !_operator.ClipboardSyncV1Enabled)
        {
            return false;
        }

        if (!_clipboardService.TryGetUnicodeText(out var clipboardText))
        {
            return false;
        }

        var seqNow = _clipboardService.GetSequenceNumber();
        // A sequence change since the last poll means a real copy or cut happened, which forces a
        // resend even of identical text.
        var explicitCopyOrCutSinceLastPoll = seqNow != _lastObservedOperatorClipboardSeq;
        _lastObservedOperatorClipboardSeq = seqNow;

        var sanitized = RemoteClipboardTextValidator.NormalizeWindowsNewlines(
            RemoteClipboardTextValidator.SanitizeOutgoing(clipboardText));
        if (string.IsNullOrEmpty(sanitized))
        {
            return false;
        }

        // Avoid resending identical bytes on every Ctrl+V, but always resend after
        // an explicit local copy/cut, even of the same string.
        if (_hasSyncedOperatorClipboardInSession &&
            !explicitCopyOrCutSinceLastPoll &&
            string.Equals(sanitized, _lastSentOperatorClipboardText, StringComparison.Ordinal))
        {
            return true;
        }

        if (TryEnqueueRemoteClipboardText(sanitized))
        {
            _lastSentOperatorClipboardText = sanitized;
            _lastSentOperatorClipboardImageSha256 = null;
            _hasSyncedOperatorClipboardInSession = true;
        }
        return true;
    }

    /// <summary>
    /// Handles a paste when the local clipboard holds an image: releases held modifiers, sends the
    /// PNG if it differs from the last one sent, then sends Ctrl+V so the remote pastes it.
    /// </summary>
    private async Task PasteOperatorClipboardImageAsync(int triggerVirtualKey)
    {
        // The trigger key is dropped from the tracked set without an explicit key-up here.
        _forwardedRemoteKeys.Remove(triggerVirtualKey);
        // A remote may also be holding Shift/Alt; release it so the remote
        // Ctrl+V command below is not interpreted as Ctrl+Shift+V etc.
        foreach (var remoteKey in _forwardedRemoteKeys
            .Where(vk => vk is 0x10 or 0x11 or 0x12 or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5)
            .ToArray())
        {
            _forwardedRemoteKeys.Remove(remoteKey);
            TryEnqueueRemoteInput(RemoteInputEvent.Key(remoteKey, isDown: false));
        }

        // Captured before the await so a session that ends or changes while the image is read is
        // detected afterwards.
        var expectedSessionId = _operator.SessionId;
        // Reading, validating and hashing the PNG runs on the thread pool. Any failure yields a
        // null payload, which ends the paste below.
        var encoded = await Task.Run(() =>
        {
            if (!_clipboardService.TryGetPngImage(out var png))
            {
                return ((byte[]?)null, string.Empty);
            }
            if (!RemoteClipboardImageValidator.TryValidatePng(
                    png, out _, out _))
            {
                return ((byte[]?)null, string.Empty);
            }
            return (png, Convert.ToHexStringLower(SHA256.HashData(png)));
        });
        // Re-checked after the await, because the window, input rights, session or feature flag
        // may have changed meanwhile.
        if (_closing || !CanSendRemoteInput() || _operator.SessionId != expectedSessionId ||
            !_operator.ClipboardImageV1Enabled || encoded.Item1 is null)
        {
            return;
        }

        // The lowercase hex SHA-256 identifies the image, so pasting the same image twice sends
        // the bytes once. The Ctrl+V below is sent either way.
        if (!string.Equals(encoded.Item2, _lastSentOperatorClipboardImageSha256, StringComparison.OrdinalIgnoreCase) &&
            TryEnqueueRemoteClipboardImage(encoded.Item1))
        {
            _lastSentOperatorClipboardImageSha256 = encoded.Item2;
            _lastSentOperatorClipboardText = null;
            _hasSyncedOperatorClipboardInSession = true;
        }

        // Ctrl down, V down, V up, Ctrl up: a full chord, so no key is left held on the remote.
        TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, isDown: true));
        TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, isDown: true));
        TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, isDown: false));
        TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, isDown: false));
    }

    /// <summary>
    /// Types clipboard text on the remote as keystroke input rather than syncing the remote
    /// clipboard. Newlines are left as they are, because EnqueueUnicodeTextChunks turns CR, LF and
    /// CRLF into Return itself. Returns false only when there is no text or the sanitized text is
    /// empty.
    /// </summary>
    private bool TryPasteClipboardViaLegacyTextInput(int triggerVirtualKey)
    {
        if (!_clipboardService.TryGetUnicodeText(out var clipboardText))
        {
            return false;
        }

        var sanitized = RemoteClipboardTextValidator.SanitizeOutgoing(clipboardText);
        if (string.IsNullOrEmpty(sanitized))
        {
            return false;
        }

        // Do not send Ctrl/Shift above a large Unicode string; otherwise the remote
        // can interpret it as a keyboard shortcut.
        _forwardedRemoteKeys.Remove(triggerVirtualKey);
        foreach (var remoteKey in _forwardedRemoteKeys
            .Where(vk => vk is 0x10 or 0x11 or 0x12 or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5)
            .ToArray())
        {
            _forwardedRemoteKeys.Remove(remoteKey);
            TryEnqueueRemoteInput(RemoteInputEvent.Key(remoteKey, isDown: false));
        }

        EnqueueUnicodeTextChunks(sanitized);
        return true;
    }

    /// <summary>
    /// Converts text into a stream of input events. Printable runs go as UnicodeText batches of at
    /// most WindowsRemoteInputService.MaxTextLength characters, line breaks and tabs go as key
    /// presses, and other control characters are dropped. The input is cut to
    /// MaxRenderedFrameDimension characters first. Example: "a\r\nb\tc" yields UnicodeText("a"),
    /// Return, UnicodeText("b"), Tab, UnicodeText("c").
    /// </summary>
    private void EnqueueUnicodeTextChunks(string text)
    {
        var textLength = Math.Min(text.Length, MaxRenderedFrameDimension);
        var runBuilder = new StringBuilder(Math.Min(textLength, WindowsRemoteInputService.MaxTextLength));

        // Sends the pending run and empties it. Every key event below flushes first so text and
        // keys keep their original order.
        void FlushPrintableRun()
        {
            if (runBuilder.Length == 0)
            {
                return;
            }

            TryEnqueueRemoteInput(RemoteInputEvent.UnicodeText(runBuilder.ToString()));
            runBuilder.Clear();
        }

        for (var i = 0; i < textLength; i++)
        {
            var ch = text[i];
            // Windows clipboard/edit controls commonly use CRLF. Send a single
            // Return for the pair instead of two Return key events.
            // A bare \r (old Mac editors) is still normalized to Return.
            if (ch == '\r')
            {
                FlushPrintableRun();
                // The i + 1 < textLength bound means a CRLF split by the length cap sends Return for
                // the CR, and the LF is never read.
                if (i + 1 < textLength && text[i + 1] == '\n')
                {
                    // Consumes the LF so CRLF produces one Return.
                    i++;
                }
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x0D, isDown: true));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x0D, isDown: false));
                continue;
            }
            if (ch == '\n')
            {
                FlushPrintableRun();
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x0D, isDown: true));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x0D, isDown: false));
                continue;
            }
            if (ch == '\t')
            {
                FlushPrintableRun();
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x09, isDown: true));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x09, isDown: false));
                continue;
            }
            if (char.IsControl(ch))
            {
                // Never inject other C0/C1 controls into the remote app.
                continue;
            }
            // A high surrogate without a following low surrogate is dropped, as is the orphan
            // low-surrogate case below.
            if (char.IsHighSurrogate(ch))
            {
                // Keep a complete surrogate pair in one run; flush first if the
                // run cannot fit it.
                if (i + 1 < textLength && char.IsLowSurrogate(text[i + 1]))
                {
                    if (runBuilder.Length + 2 > WindowsRemoteInputService.MaxTextLength)
                    {
                        FlushPrintableRun();
                    }
                    runBuilder.Append(ch);
                    runBuilder.Append(text[i + 1]);
                    i++;
                }
                continue;
            }
            if (char.IsLowSurrogate(ch))
            {
                // Orphan low surrogate. Skip rather than send a malformed scalar.
                continue;
            }

            // Flushes before the run would exceed MaxTextLength, so no batch ever goes over the
            // limit.
            if (runBuilder.Length + 1 > WindowsRemoteInputService.MaxTextLength)
            {
                FlushPrintableRun();
            }
            runBuilder.Append(ch);
        }
        // The final run has no terminating control character, so it is flushed here.
        FlushPrintableRun();
    }

    /// <summary>
    /// Applies text copied on the remote to the local clipboard. The event may be raised off the UI
    /// thread, so the work is queued to the dispatcher at Background priority.
    /// </summary>
    private void Operator_ClipboardReceived(object? sender, RemoteClipboardReceivedEventArgs e)
    {
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Checked again inside the callback, because the session can end or be replaced
            // between the event and its dispatch. Text from an old session id is discarded.
            if (_closing ||
                _operator.State != RemoteSessionState.Connected ||
                _operator.SessionId != e.SessionId)
            {
                return;
            }

            // Incoming text goes through the same sanitize and normalize steps as outgoing text,
            // so the stored values match what the poll computes from this clipboard.
            var normalized = RemoteClipboardTextValidator.NormalizeWindowsNewlines(
                RemoteClipboardTextValidator.SanitizeOutgoing(e.Text));
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            if (_clipboardService.TrySetUnicodeText(normalized, out var newSeq))
            {
                // Recording the new sequence and marking the text as both applied and sent stops
                // the next poll from sending it straight back to the remote.
                _lastObservedOperatorClipboardSeq = newSeq;
                _lastAppliedRemoteClipboardText = normalized;
                _lastSentOperatorClipboardText = normalized;
                _lastAppliedRemoteClipboardImageSha256 = null;
                _lastSentOperatorClipboardImageSha256 = null;
                _hasSyncedOperatorClipboardInSession = true;

                var nowUtc = DateTimeOffset.UtcNow;
                // Toasts are limited to one per 1.5 s. Example: three remote copies 0.5 s apart
                // show a single toast.
                if (nowUtc - _lastRemoteClipboardToastUtc >= TimeSpan.FromSeconds(1.5))
                {
                    _lastRemoteClipboardToastUtc = nowUtc;
                    ShowToast("📋 원격 PC에서 복사한 텍스트를 내 클립보드로 가져왔습니다.");
                }
            }
        }));
    }

    /// <summary>
    /// Applies an image copied on the remote. Writing the PNG and hashing it run on the thread
    /// pool, and only the state updates and toast go back to the dispatcher.
    /// </summary>
    private void Operator_ClipboardImageReceived(object? sender, RemoteClipboardImageReceivedEventArgs e)
    {
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            // Session checks run before the clipboard write and again on the dispatcher, because
            // the session can change during either hop.
            if (_closing ||
                _operator.State != RemoteSessionState.Connected ||
                _operator.SessionId != e.SessionId)
            {
                return;
            }

            if (!_clipboardService.TrySetPngImage(e.PngBytes, out var newSeq))
            {
                return;
            }

            // The hash uses the same lowercase hex SHA-256 form as the outgoing path, so pasting
            // this image back is recognised as already sent.
            var sha = Convert.ToHexStringLower(SHA256.HashData(e.PngBytes));
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (_closing ||
                    _operator.State != RemoteSessionState.Connected ||
                    _operator.SessionId != e.SessionId)
                {
                    return;
                }

                // The sequence returned by the write is stored, so the next poll sees no local
                // change and does not echo the image.
                _lastObservedOperatorClipboardSeq = newSeq;
                _lastAppliedRemoteClipboardImageSha256 = sha;
                _lastSentOperatorClipboardImageSha256 = sha;
                _lastAppliedRemoteClipboardText = null;
                _lastSentOperatorClipboardText = null;
                _hasSyncedOperatorClipboardInSession = true;

                var nowUtc = DateTimeOffset.UtcNow;
                if (nowUtc - _lastRemoteClipboardToastUtc >= TimeSpan.FromSeconds(1.5))
                {
                    _lastRemoteClipboardToastUtc = nowUtc;
                    ShowToast("🖼 원격 PC에서 복사한 이미지를 내 클립보드로 가져왔습니다.");
                }
            }));
        });
    }

    /// <summary>
    /// Monitor-list changes can arrive off the UI thread, so the selector rebuild is queued to the
    /// dispatcher.
    /// </summary>
    private void Operator_MonitorsChanged(object? sender, EventArgs e)
    {
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(UpdateRemoteMonitorSelector));
    }

    /// <summary>
    /// Rebuilds the monitor combo: an "all monitors" entry tagged -1 followed by one entry per
    /// remote monitor tagged with its index. Example: two monitors give three items. It is shown
    /// only when connected with multi-monitor support and more than one monitor.
    /// </summary>
    private void UpdateRemoteMonitorSelector()
    {
        if (_closing)
        {
            return;
        }

        var monitors = _operator.Monitors;
        var visible = _operator.State == RemoteSessionState.Connected &&
                      _operator.MultiMonitorV1Enabled &&
                      monitors.Count > 1;

        // Clearing items and setting SelectedItem raise SelectionChanged. The flag makes the
        // handler ignore these so a rebuild does not trigger SelectMonitorAsync. The finally block
        // resets it even on the early return.
        _suppressRemoteMonitorSelectionChanged = true;
        try
        {
            RemoteMonitorCombo.Items.Clear();
            if (!visible)
            {
                RemoteMonitorCombo.Visibility = Visibility.Collapsed;
                return;
            }

            var active = _operator.SelectedMonitorIndex;
            var all = new ComboBoxItem
            {
                Tag = -1,
                Content = $"전체 모니터 ({monitors.Count}대)"
            };
            RemoteMonitorCombo.Items.Add(all);
            // Falls back to "all monitors" when the active index matches no listed monitor.
            var selected = all;
            foreach (var monitor in monitors)
            {
                var item = new ComboBoxItem
                {
                    Tag = monitor.Index,
                    Content = monitor.Name
                };
                RemoteMonitorCombo.Items.Add(item);
                if (monitor.Index == active)
                {
                    selected = item;
                }
            }
            RemoteMonitorCombo.SelectedItem = selected;
            RemoteMonitorCombo.Visibility = Visibility.Visible;
            // The combo stays visible but disabled while the session is ending, auto-reconnecting
            // or showing an end message.
            RemoteMonitorCombo.IsEnabled = !_operatorEnding &&
                                           !_operatorAutoReconnecting &&
                                           _operatorLocalEndCompletionMessage is null;
        }
        finally
        {
            _suppressRemoteMonitorSelectionChanged = false;
        }
    }

    /// <summary>
    /// Switches the remote view to the chosen monitor. A tag that is not an int is treated as -1,
    /// meaning all monitors. Failures are reported as a toast rather than thrown from this async
    /// void handler.
    /// </summary>
    private async void RemoteMonitorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressRemoteMonitorSelectionChanged ||
            _closing ||
            _operator.State != RemoteSessionState.Connected ||
            RemoteMonitorCombo.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        var targetIndex = item.Tag is int index ? index : -1;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the focus and toast calls need.
            await _operator.SelectMonitorAsync(targetIndex).ConfigureAwait(true);
            FocusRemoteKeyboard();
            ShowToast(targetIndex < 0
                ? "전체 모니터 화면으로 전환했습니다."
                : $"원격 화면을 {item.Content}로 전환했습니다.");
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            ShowToast("모니터 전환에 실패했습니다: " + FriendlyError(ex));
        }
    }

    /// <summary>
    /// Only reports a completed incoming file, formatting its size with FormatByteSize on the UI
    /// thread.
    /// </summary>
    private void Host_FileReceived(object? sender, RemoteFileTransferReceivedEventArgs e)
    {
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            ShowToast($"📁 원격 파일 수신 완료: {e.SavedDisplayPath} ({FormatByteSize(e.TotalBytes)})");
        }));
    }

    /// <summary>
    /// Accepts the drag as a copy only when a file transfer could start right now. Otherwise it
    /// shows a no-drop cursor. Handled stops the control's default drag handling.
    /// </summary>
    private void RemoteScreenSurface_PreviewDragOver(object sender, DragEventArgs e)
    {
        var allow = !_closing &&
                    _operator.State == RemoteSessionState.Connected &&
                    CanSendRemoteInput() &&
                    _operator.FileTransferV1Enabled &&
                    !_fileTransferInProgress &&
                    e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = allow ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Repeats the drag-over checks at drop time, because state may have changed. Unlike drag-over,
    /// it explains each refusal with a toast.
    /// </summary>
    private async void RemoteScreenSurface_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (_closing || _operator.State != RemoteSessionState.Connected)
        {
            return;
        }
        if (!CanSendRemoteInput())
        {
            ShowToast("입력 제어 권한이 활성화된 상태에서만 파일을 전송할 수 있습니다.");
            return;
        }
        if (!_operator.FileTransferV1Enabled)
        {
            ShowToast("원격 PC가 파일 전송 기능(v0.9.2+)을 아직 지원하지 않습니다.");
            return;
        }
        if (_fileTransferInProgress)
        {
            ShowToast("현재 진행 중인 파일 전송이 끝난 뒤 다시 시도해 주세요.");
            return;
        }
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }
        // File.Exists is false for directories, so dropped folders are silently filtered out. Only
        // a drop with no files at all gets the folder hint.
        var files = paths.Where(File.Exists).ToArray();
        if (files.Length == 0)
        {
            ShowToast("폴더는 직접 전송할 수 없습니다. 파일을 선택하거나 압축(.zip)해 끌어다 놓아 주세요.");
            return;
        }
        await SendFilesToRemoteHostAsync(files).ConfigureAwait(true);
    }

    /// <summary>
    /// Button path for sending files, with the same permission, feature and busy checks as a drop.
    /// Cancelling the dialog only returns focus to the remote view.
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
            ShowToast("원격 PC가 파일 전송 기능(v0.9.2+)을 아직 지원하지 않습니다.");
            return;
        }
        if (_fileTransferInProgress)
        {
            ShowToast("이미 파일 전송이 진행 중입니다.");
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "원격 PC로 전송할 파일 선택 (최대 100 MB/파일)",
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true || dialog.FileNames.Length == 0)
        {
            FocusRemoteKeyboard();
            return;
        }
        await SendFilesToRemoteHostAsync(dialog.FileNames).ConfigureAwait(true);
    }

    /// <summary>
    /// Sends files one after another, showing per-file progress on the button, and ends with one
    /// summary toast. `_fileTransferInProgress` blocks re-entry from the button or a drop, and the
    /// finally block always clears it and restores the button and focus.
    /// </summary>
    private async Task SendFilesToRemoteHostAsync(IReadOnlyList<string> filePaths)
    {
        if (filePaths.Count == 0 || _fileTransferInProgress)
        {
            return;
        }

        _fileTransferInProgress = true;
        SetOperatorPermissionDisplay();
        RemoteSendFileButton.Content = "⏳ 전송 중…";

        // Throttle noisy per-chunk progress to ~8 UI updates/sec.
        var lastUiUpdateTicks = 0L;
        var successCount = 0;
        string? lastSavedDisplay = null;
        string? firstFailureReason = null;
        try
        {
            // The loop stops at the first sign of closing or disconnect. An exception from
            // SendFileAsync skips all remaining files and goes to the catch below.
            for (var index = 0; index < filePaths.Count; index++)
            {
                if (_closing || _operator.State != RemoteSessionState.Connected)
                {
                    break;
                }

                var filePath = filePaths[index];
                var fileOrdinalPrefix = filePaths.Count > 1 ? $"{index + 1}/{filePaths.Count} " : string.Empty;
                // Progress is created on the UI thread, so its callback runs there and may update
                // the button directly. The throttle timestamp is shared across files.
                var progress = new Progress<RemoteFileTransferProgress>(p =>
                {
                    var now = Environment.TickCount64;
                    // Intermediate updates within 120 ms of the last one are dropped. The final
                    // update, with BytesSent at TotalBytes, always gets through.
                    if (p.BytesSent < p.TotalBytes && now - Interlocked.Read(ref lastUiUpdateTicks) < 120)
                    {
                        return;
                    }
                    Interlocked.Exchange(ref lastUiUpdateTicks, now);
                    // Example: 50 of 200 bytes gives 25%. A zero or negative total shows 100%
                    // instead of dividing by zero.
                    var percent = p.TotalBytes <= 0
                        ? 100
                        : (int)Math.Clamp((p.BytesSent * 100L) / p.TotalBytes, 0L, 100L);
                    RemoteSendFileButton.Content = $"⏳ {fileOrdinalPrefix}{percent}%";
                });

                var ack = await _operator.SendFileAsync(filePath, progress).ConfigureAwait(true);
                if (ack.Succeeded)
                {
                    successCount++;
                    lastSavedDisplay = ack.SavedDisplayPath;
                }
                else
                {
                    // Only the first failure message is kept for the summary. Later failures are
                    // counted implicitly as missing successes.
                    firstFailureReason ??= ack.ErrorMessage ?? "원격 PC에서 파일 저장을 거부했습니다.";
                }
            }

            // Summary cases: one success, all of several succeeded, some succeeded (e.g. "2/3"),
            // or all failed. If the loop stopped early with no successes and no failures, no toast
            // is shown.
            if (successCount == filePaths.Count && successCount == 1)
            {
                ShowToast($"📁 전송 완료 · 원격 PC [{lastSavedDisplay}]에 저장되었습니다.");
            }
            else if (successCount == filePaths.Count && successCount > 1)
            {
                ShowToast($"📁 파일 {successCount}건 전송 완료 · 원격 PC '바탕화면\\FenveBex 원격수신'에 저장되었습니다.");
            }
            else if (successCount > 0)
            {
                ShowToast($"📁 {successCount}/{filePaths.Count}건 전송 완료 (일부 오류: {firstFailureReason})");
            }
            else if (firstFailureReason is not null)
            {
                ShowToast("파일 전송 실패: " + firstFailureReason);
            }
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            ShowToast("파일 전송 실패: " + FriendlyError(ex));
        }
        finally
        {
            _fileTransferInProgress = false;
            RemoteSendFileButton.Content = "📁 파일 전송";
            SetOperatorPermissionDisplay();
            FocusRemoteKeyboard();
        }
    }

    /// <summary>
    /// Binary units with one decimal. Example: 1536 gives "1.5 KB", 1048576 gives "1.0 MB", and 500
    /// gives "500 B".
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }
        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:F1} KB";
        }
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    /// <summary>
    /// Explicit paste button. Text is used before an image, and held remote inputs are released
    /// before anything is sent. With clipboard sync, the text goes to the remote clipboard and
    /// Ctrl+V follows. Without it, the text is typed as Unicode input.
    /// </summary>
    private async void RemotePasteClipboard_Click(object sender, RoutedEventArgs e)
    {
        if (!CanSendRemoteInput())
        {
            ShowToast("제어 권한이 활성화된 상태에서만 붙여넣을 수 있습니다.");
            return;
        }

        // Text wins when both exist.
        if (_clipboardService.TryGetUnicodeText(out var rawText))
        {
            var normalized = RemoteClipboardTextValidator.NormalizeWindowsNewlines(
                RemoteClipboardTextValidator.SanitizeOutgoing(rawText));
            if (!string.IsNullOrEmpty(normalized))
            {
                await ReleaseForwardedRemoteInputsAsync().ConfigureAwait(true);
                FocusRemoteKeyboard();
                if (_operator.ClipboardSyncV1Enabled)
                {
                    // Recording the sequence marks this clipboard content as seen, so the next
                    // poll does not send the same text again.
                    _lastObservedOperatorClipboardSeq = _clipboardService.GetSequenceNumber();
                    if (TryEnqueueRemoteClipboardText(normalized))
                    {
                        _lastSentOperatorClipboardText = normalized;
                        _lastSentOperatorClipboardImageSha256 = null;
                        _hasSyncedOperatorClipboardInSession = true;
                    }
                    TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, isDown: true));
                    TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, isDown: true));
                    TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, isDown: false));
                    TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, isDown: false));
                }
                else
                {
                    EnqueueUnicodeTextChunks(normalized);
                }
                ShowToast("📋 내 클립보드 텍스트를 원격 PC에 붙여넣었습니다.");
                return;
            }
        }

        // The image path runs only when no usable text was found above.
        if (_operator.ClipboardImageV1Enabled && _clipboardService.HasImage())
        {
            var expectedSessionId = _operator.SessionId;
            var encoded = await Task.Run(() =>
            {
                if (!_clipboardService.TryGetPngImage(out var png))
                {
                    return ((byte[]?)null, string.Empty);
                }
                if (!RemoteClipboardImageValidator.TryValidatePng(
                        png, out _, out _))
                {
                    return ((byte[]?)null, string.Empty);
                }
                return (png, Convert.ToHexStringLower(SHA256.HashData(png)));
            });
            // The image is pasted only if it was read and validated and the window, input rights
            // and session are unchanged since before the background read. Otherwise the method
            // falls through to the "nothing to paste" toast.
            if (encoded.Item1 is not null &&
                !_closing &&
                CanSendRemoteInput() &&
                _operator.SessionId == expectedSessionId)
            {
                await ReleaseForwardedRemoteInputsAsync().ConfigureAwait(true);
                FocusRemoteKeyboard();
                _lastObservedOperatorClipboardSeq = _clipboardService.GetSequenceNumber();
                if (!string.Equals(
                        encoded.Item2,
                        _lastSentOperatorClipboardImageSha256,
                        StringComparison.OrdinalIgnoreCase) &&
                    TryEnqueueRemoteClipboardImage(encoded.Item1))
                {
                    _lastSentOperatorClipboardImageSha256 = encoded.Item2;
                    _lastSentOperatorClipboardText = null;
                    _hasSyncedOperatorClipboardInSession = true;
                }
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, isDown: true));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, isDown: true));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x56, isDown: false));
                TryEnqueueRemoteInput(RemoteInputEvent.Key(0x11, isDown: false));
                ShowToast("🖼 내 클립보드 이미지를 원격 PC에 붙여넣었습니다.");
                return;
            }
        }

        ShowToast("내 PC 클립보드에 붙여넣을 텍스트나 이미지가 없습니다.");
        FocusRemoteKeyboard();
    }

    /// <summary>
    /// Opens the special-keys menu under its button. "RefreshScreen" stays enabled without input
    /// control. Every other item needs it.
    /// </summary>
    private void RemoteSpecialKeys_Click(object sender, RoutedEventArgs e)
    {
        if (_operator.State != RemoteSessionState.Connected)
        {
            return;
        }

        var canSendKeys = CanSendRemoteInput();
        foreach (var item in RemoteSpecialKeysMenu.Items.OfType<MenuItem>())
        {
            var tag = item.Tag as string;
            item.IsEnabled = string.Equals(tag, "RefreshScreen", StringComparison.Ordinal) || canSendKeys;
        }

        RemoteSpecialKeysMenu.PlacementTarget = RemoteSpecialKeysButton;
        RemoteSpecialKeysMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        RemoteSpecialKeysMenu.IsOpen = true;
    }

    /// <summary>
    /// Runs the chosen special-key action. The screen refresh needs no input control. The others
    /// send a fixed key chord: Alt+Tab, Ctrl+Shift+Esc, the Win key, or Ctrl+C. An unknown tag only
    /// returns focus to the remote view.
    /// </summary>
    private async void RemoteSpecialKeyMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not string specialKeysTag)
        {
            return;
        }

        if (string.Equals(specialKeysTag, "RefreshScreen", StringComparison.Ordinal))
        {
            await RequestRemoteScreenResyncAsync().ConfigureAwait(true);
            FocusRemoteKeyboard();
            ShowToast("원격 화면 선명도를 새로고침했습니다.");
            return;
        }

        if (!CanSendRemoteInput())
        {
            ShowToast("제어 권한이 활성화된 상태에서만 원격 키를 보낼 수 있습니다.");
            return;
        }

        switch (specialKeysTag)
        {
            case "AltTab":
                await SendRemoteKeyChordAsync(new[] { 0x12, 0x09 }).ConfigureAwait(true);
                ShowToast("원격 PC에서 창 전환(Alt + Tab)을 실행했습니다.");
                break;
            case "TaskManager":
                await SendRemoteKeyChordAsync(new[] { 0x11, 0x10, 0x1B }).ConfigureAwait(true);
                ShowToast("원격 PC에 작업 관리자(Ctrl + Shift + Esc) 키를 보냈습니다.");
                break;
            case "WindowsKey":
                await SendRemoteKeyChordAsync(new[] { 0x5B }).ConfigureAwait(true);
                ShowToast("원격 PC에 시작 메뉴(Win 키)를 보냈습니다.");
                break;
            case "RemoteCopy":
                await SendRemoteKeyChordAsync(new[] { 0x11, 0x43 }).ConfigureAwait(true);
                ShowToast("원격 PC 선택 항목 복사(Ctrl + C)를 요청했습니다.");
                break;
        }
        FocusRemoteKeyboard();
    }
}
