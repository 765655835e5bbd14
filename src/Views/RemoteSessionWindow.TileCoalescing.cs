/*
 * Operator-side handling for a dropped or live remote session. It retries a managed session's
 * connection with fresh relay grants, switches the window between its ending overlay and its
 * connected controls, and records one history row per session. Incoming frames are queued under
 * _remoteFrameGate, where a newer full frame replaces pending work, and a single render loop is
 * started to draw them. Key frames are decoded to packed BGR24 and set the tile bitmap, base
 * sequence and per-tile sequence map. Incremental tile batches must then match that base;
 * compatible batches are merged into one bitmap update, and a failed update asks for a screen
 * resync.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using RemoteSupport.App.Models;
using RemoteSupport.App.Services;
using FileInfo = System.IO.FileInfo;
using InputKey = System.Windows.Input.Key;
using UiApplication = System.Windows.Application;
using Path = System.IO.Path;


namespace RemoteSupport.App.Views;

public partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Returns true only when an attempt ends with an approved result and a Connected operator
    /// state. Each of up to AutoReconnectPolicy.MaxAttempts attempts first waits the policy's
    /// delay, then fetches a new grant and connects. It returns false on cancellation, window
    /// closing, running out of attempts, or an error the policy marks as non-retryable.
    /// </summary>
    private async Task<bool> TryAutoReconnectManagedSessionAsync()
    {
        // A fresh relay grant can't be obtained without both of these, so no reconnect is tried
        // and the UI is left as it is.
        if (_managedDevice is null || _managedGrantProvider is null)
        {
            return false;
        }

        // The source is also stored in _operatorAutoReconnectCancellation so it can be reached
        // outside this method. The using disposes it when the method exits, and the finally block
        // clears the field first.
        using var reconnectCancellation = new CancellationTokenSource();
        _operatorAutoReconnecting = true;
        _operatorAutoReconnectCancellation = reconnectCancellation;
        NotifyActivityChanged();
        // Input sending, keyboard state and the tile surface are reset before any attempt, so the
        // new session starts from a fresh surface with no held keys.
        StopRemoteInputSender();
        ResetRemoteKeyboardState();
        ResetRemoteTileSurface();
        SessionStatusDot.Fill = PendingDotBrush;
        RemoteScaleModeCombo.IsEnabled = false;
        RemoteMonitorCombo.IsEnabled = false;
        RemoteFullScreenButton.IsEnabled = false;
        RemotePasteClipboardButton.IsEnabled = false;
        RemoteSendFileButton.IsEnabled = false;
        RemoteSpecialKeysButton.IsEnabled = false;
        // The end button stays enabled during the retries, relabelled as a cancel action, while
        // every other session control is disabled.
        OperatorEndSessionButton.IsEnabled = true;
        OperatorEndSessionButton.Content = "■ 취소";
        OperatorEndingSubtext.Text = "일시적인 네트워크 순단을 자동 복구하는 중입니다.";
        OperatorEndingProgressBar.Visibility = Visibility.Visible;
        OverlayActionPanel.Visibility = Visibility.Collapsed;
        OperatorEndingOverlay.Visibility = Visibility.Visible;
        SetOperatorPermissionDisplay();

        try
        {
            // Attempt numbering starts at 1 and is passed to GetRetryDelay, so even the first
            // attempt waits before connecting.
            for (var attempt = 1; attempt <= AutoReconnectPolicy.MaxAttempts; attempt++)
            {
                // Checked before every delay so closing the window or cancelling stops the loop
                // without waiting again.
                if (_closing || reconnectCancellation.IsCancellationRequested)
                {
                    return false;
                }

                OperatorEndingText.Text =
                    $"자동 재연결 중 ({attempt}/{AutoReconnectPolicy.MaxAttempts})…";
                // This delay sits outside the inner try, so a cancellation here is handled by the
                // outer OperationCanceledException catch and the method returns false.
                await Task.Delay(
                        AutoReconnectPolicy.GetRetryDelay(attempt),
                        reconnectCancellation.Token)
                    .ConfigureAwait(true);

                try
                {
                    var grant = await _managedGrantProvider(reconnectCancellation.Token)
                        .ConfigureAwait(true);
                    var fallbackPort = grant.RelayUri.IsDefaultPort
                        ? string.Equals(grant.RelayUri.Scheme, "wss", StringComparison.OrdinalIgnoreCase)
                            ? 443
                            : 80
                        : grant.RelayUri.Port;
                    // Screen viewing is always requested. Control input is added only when this
                    // window asked for control and the new grant also allows it.
                    var requestedPermissions = SessionPermissions.ViewScreen |
                        (_managedRequestControl && grant.ControlGranted
                            ? SessionPermissions.ControlInput
                            : SessionPermissions.None);
                    var result = await _operator.ConnectAsync(MainWindow.CreateOperatorConnectionOptions(
                            SessionTransportKind.InternetRelay,
                            grant.RelayUri.Host,
                            fallbackPort,
                            grant.RelayUri,
                            grant.RouteId,
                            grant.AccessCode,
                            new OperatorIdentity(
                                _supporterName,
                                _deviceFingerprint),
                            requestedPermissions),
                        reconnectCancellation.Token).ConfigureAwait(true);
                    // An approved result whose state is not Connected is neither logged nor
                    // returned. The loop simply moves on to the next attempt.
                    if (result.Approved &&
                        _operator.State == RemoteSessionState.Connected)
                    {
                        _operatorSessionPermissions = result.GrantedPermissions;
                        // Zeroes the last-frame tick stamp so the timing left over from the
                        // dropped session does not carry into the new one.
                        Interlocked.Exchange(ref _lastRemoteFrameReceivedUtcTicks, 0L);
                        // Cleared here, before the display updates that follow, and again in
                        // finally for every other exit path.
                        _operatorAutoReconnecting = false;
                        SessionStatusDot.Fill = ConnectedDotBrush;
                        RestoreOperatorConnectedVisuals();
                        StartRemoteInputSender(
                            result.SessionId,
                            result.GrantedPermissions);
                        SetOperatorPermissionDisplay();
                        UpdateRemoteMonitorSelector();
                        UpdateOperatorTransferModeDisplay();
                        UpdateRemoteScreenViewport();
                        QueueRemoteViewportRefresh(true);
                        ShowToast($"✓ {_peerDisplayName} 연결이 자동으로 복구되었습니다.");
                        NotifyActivityChanged();
                        return true;
                    }
                }
                catch (OperationCanceledException) when (reconnectCancellation.IsCancellationRequested)
                {
                    return false;
                }
                catch (Exception exception) when (!IsFatalException(exception))
                {
                    AgentDiagnosticsLog.WriteException(
                        "OperatorAutoReconnectAttempt",
                        exception,
                        $"Attempt={attempt}/{AutoReconnectPolicy.MaxAttempts}, Device={_managedDevice.Id}");
                    if (AutoReconnectPolicy.IsNonRetryableReconnectError(exception))
                    {
                        return false;
                    }
                }
            }
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            // The field is cleared only if it still refers to this attempt's source. This keeps a
            // newer reconnect that replaced it from losing its handle.
            _operatorAutoReconnecting = false;
            if (ReferenceEquals(_operatorAutoReconnectCancellation, reconnectCancellation))
            {
                _operatorAutoReconnectCancellation = null;
            }
            NotifyActivityChanged();
        }
    }

    /// <summary>
    /// Moves the window into the ending state. It stops input, blanks the screen, disables session
    /// controls and shows the overlay. When showActions is true the action panel is shown and the
    /// progress bar hidden; when false, only the progress bar is shown.
    /// </summary>
    private void ShowOperatorEndingVisuals(string message, bool showActions)
    {
        StopRemoteInputSender();
        ClearLocalInputFeedback();
        ResetRemoteKeyboardState();
        RemoteScreenImage.Source = null;
        RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
        OperatorEndSessionButton.IsEnabled = false;
        OperatorEndSessionButton.Content = "종료 중…";
        RemoteScaleModeCombo.IsEnabled = false;
        RemoteMonitorCombo.IsEnabled = false;
        RemoteFullScreenButton.IsEnabled = false;
        RemotePasteClipboardButton.IsEnabled = false;
        RemoteSendFileButton.IsEnabled = false;
        RemoteSpecialKeysButton.IsEnabled = false;
        RemoteScreenImage.Cursor = Cursors.Wait;
        OperatorEndingText.Text = message;
        OperatorEndingSubtext.Text = "화면과 입력 권한을 정리하고 있습니다.";
        OperatorEndingProgressBar.Visibility = showActions ? Visibility.Collapsed : Visibility.Visible;
        OverlayActionPanel.Visibility = showActions ? Visibility.Visible : Visibility.Collapsed;
        OperatorEndingOverlay.Visibility = Visibility.Visible;
        RefreshTelemetrySummary();
    }

    /// <summary>
    /// Undoes the ending overlay for a live session. The monitor selector is enabled only when the
    /// operator reports multi-monitor support.
    /// </summary>
    private void RestoreOperatorConnectedVisuals()
    {
        OperatorEndingOverlay.Visibility = Visibility.Collapsed;
        OverlayActionPanel.Visibility = Visibility.Collapsed;
        OperatorEndSessionButton.IsEnabled = true;
        OperatorEndSessionButton.Content = "■ 종료";
        RemoteScaleModeCombo.IsEnabled = true;
        RemoteMonitorCombo.IsEnabled = _operator.MultiMonitorV1Enabled;
        RemoteFullScreenButton.IsEnabled = true;
        SetOperatorPermissionDisplay();
    }

    /// <summary>
    /// Records at most one row per window, and only after a start time has been set. A duration
    /// under one minute reads "1분 미만"; otherwise whole minutes are used with the fraction dropped,
    /// so 2m59s becomes "2분".
    /// </summary>
    private void RecordOperatorHistory(string status)
    {
        if (_operatorHistoryRecorded || _operatorSessionStartedAt is null)
        {
            return;
        }

        _operatorHistoryRecorded = true;
        var elapsed = DateTimeOffset.Now - _operatorSessionStartedAt.Value;
        var duration = elapsed.TotalMinutes < 1
            ? "1분 미만"
            : $"{Math.Max(1, (int)elapsed.TotalMinutes)}분";
        // Uses the most recently granted permissions. Control is listed only when the ControlInput
        // flag is present.
        var permissions = _operatorSessionPermissions.HasFlag(SessionPermissions.ControlInput)
            ? "보기 · 제어"
            : "보기";
        var row = new MainWindow.HistoryRow(
            _operatorSessionStartedAt.Value.LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
            "지원하기",
            _peerDisplayName,
            permissions,
            duration,
            status);
        // Null-conditional, so having no subscriber is not an error.
        HistoryRecorded?.Invoke(this, row);
    }

    private void NotifyActivityChanged()
    {
        SessionActivityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Entry point for frames from the operator. Frames arriving while closing, while disconnected,
    /// or tagged with another session id are cleared and marked accepted instead of being queued.
    /// </summary>
    private void Operator_FrameReceived(object? sender, ScreenFrameReceivedEventArgs e)
    {
        if (_closing ||
            _operator.State != RemoteSessionState.Connected ||
            e.SessionId != _operator.SessionId)
        {
            ClearTilePayload(e.Frame);
            e.MarkAccepted();
            return;
        }

        var scheduleLoop = false;
        List<ScreenFrameReceivedEventArgs>? stale = null;
        // Coalescing under the gate follows three rules. A full frame (no tile or H264 patch)
        // supersedes every pending frame. A non-incremental tile frame replaces the last pending
        // item only if that item is also non-incremental with the same base sequence. Everything
        // else is appended. For example, with pending [keyframe A, incremental B, incremental C],
        // a full frame F leaves [F] and marks A, B and C as stale.
        lock (_remoteFrameGate)
        {
            if (e.Frame.TilePatch is null && e.Frame.H264Patch is null)
            {
                if (_pendingRemoteFrames.Count > 0)
                {
                    stale = [.. _pendingRemoteFrames];
                    _pendingRemoteFrames.Clear();
                }
                _pendingRemoteFrames.Add(e);
            }
            else
            {
                var tile = e.Frame.TilePatch;
                if (tile is not null && !tile.IsIncremental)
                {
                    if (_pendingRemoteFrames.Count > 0)
                    {
                        var previousFrame = _pendingRemoteFrames[^1].Frame;
                        var previousTile = previousFrame.TilePatch;
                        if (previousTile is not null &&
                            !previousTile.IsIncremental &&
                            previousTile.BaseFrameSequence == tile.BaseFrameSequence)
                        {
                            stale = [_pendingRemoteFrames[^1]];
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
            }

            // Only one render loop runs at a time. The flag is set under the gate, and the loop is
            // started after the lock is released, and only by the caller that found it stopped.
            if (!_remoteFrameLoopRunning)
            {
                _remoteFrameLoopRunning = true;
                scheduleLoop = true;
            }
        }

        // Stale frames are cleared and accepted outside the lock, so the gate is not held during
        // that work.
        if (stale is not null)
        {
            foreach (var item in stale)
            {
                ClearFramePayload(item.Frame);
                item.MarkAccepted();
            }
        }
        // Frames that don't need a display acknowledgement are accepted right away. The others
        // stay unaccepted in the queue until they are handled later.
        if (!e.Frame.RequiresDisplayAcknowledgement)
        {
            e.MarkAccepted();
        }
        if (scheduleLoop)
        {
            // Fire-and-forget; the task is intentionally discarded.
            _ = RenderRemoteFramesAsync();
        }
    }

    /// <summary>
    /// Decodes a key frame's image bytes into tightly packed BGR24. The decoded size must equal the
    /// frame's declared width and height; otherwise, or if there are no frames, it throws
    /// InvalidDataException. OnLoad makes the decoder read everything before the stream is
    /// disposed.
    /// </summary>
    private static DecodedBgr24Frame DecodeRemoteKeyFrame(CapturedScreenFrame frame)
    {
        using var stream = new MemoryStream(frame.ImageBytes, writable: false);
        var decoder = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0 ||
            decoder.Frames[0].PixelWidth != frame.PixelWidth ||
            decoder.Frames[0].PixelHeight != frame.PixelHeight)
        {
            throw new InvalidDataException("The remote keyframe dimensions are invalid.");
        }

        BitmapSource source = decoder.Frames[0];
        if (source.Format != PixelFormats.Bgr24)
        {
            source = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0.0);
        }

        // The stride has no row padding, and checked arithmetic turns overflow into an exception.
        // For 1920x1080 the stride is 5760 and the buffer is 6,220,800 bytes.
        var stride = checked(frame.PixelWidth * 3);
        var pixels = GC.AllocateUninitializedArray<byte>(
            checked(stride * frame.PixelHeight));
        try
        {
            source.CopyPixels(pixels, stride, 0);
            return new DecodedBgr24Frame(
                frame.PixelWidth,
                frame.PixelHeight,
                stride,
                pixels);
        }
        catch
        {
            // The uninitialized buffer may hold partly copied pixels, so it is zeroed before the
            // error is rethrown.
            CryptographicOperations.ZeroMemory(pixels);
            throw;
        }
    }

    /// <summary>
    /// Paints a decoded key frame through TryPresentCurrentFrame, and its return value becomes the
    /// result. The callback resets tile state: the base sequence becomes this frame's sequence, the
    /// sequence map is seeded with it, and both dirty sets are cleared. When retainKeyFramePixels
    /// is true, the decoded buffer is kept, and any earlier kept buffer is zeroed first.
    /// </summary>
    private bool DisplayRemoteTileKeyFrame(
        ScreenFrameReceivedEventArgs receivedFrame,
        DecodedBgr24Frame decoded,
        bool retainKeyFramePixels)
    {
        if (_closing)
        {
            return false;
        }

        var layoutChanged = false;
        var painted = _operator.TryPresentCurrentFrame(
            receivedFrame.SessionId,
            receivedFrame.Frame.Sequence,
            () =>
            {
                if (_remoteTileKeyFramePixels is not null)
                {
                    CryptographicOperations.ZeroMemory(_remoteTileKeyFramePixels);
                    _remoteTileKeyFramePixels = null;
                }
                // The existing bitmap is reused when its size matches. A new one is created
                // otherwise, which also forces a Source swap and a layout change.
                var sizeChanged = _remoteTileBitmap is null ||
                    _remoteTileBitmap.PixelWidth != decoded.Width ||
                    _remoteTileBitmap.PixelHeight != decoded.Height;
                var bitmap = sizeChanged
                    ? new WriteableBitmap(
                        decoded.Width,
                        decoded.Height,
                        96,
                        96,
                        PixelFormats.Bgr24,
                        null)
                    : _remoteTileBitmap!;
                _remoteTileBitmap = bitmap;
                bitmap.WritePixels(
                    new Int32Rect(0, 0, decoded.Width, decoded.Height),
                    decoded.Pixels,
                    decoded.Stride,
                    0);
                _remoteTileKeyFramePixels = retainKeyFramePixels
                    ? decoded.Pixels
                    : null;
                _remoteTileBaseFrameSequence = receivedFrame.Frame.Sequence;
                _remoteTileLastSequence = null;
                _remoteTileLastSequenceTileSize = 0;
                // Seeding every tile with the key frame's sequence means the coalesced path only
                // writes tiles from frames with a higher sequence.
                EnsureRemoteTileSequenceMap(
                    decoded.Width,
                    decoded.Height,
                    64,
                    receivedFrame.Frame.Sequence);
                _remoteTileDirtyIndices.Clear();
                _remoteTileNextDirtyIndices.Clear();
                layoutChanged = _displayedRemoteFrameWidth != decoded.Width ||
                    _displayedRemoteFrameHeight != decoded.Height;
                _displayedRemoteFrameWidth = decoded.Width;
                _displayedRemoteFrameHeight = decoded.Height;
                if (!ReferenceEquals(RemoteScreenImage.Source, bitmap))
                {
                    RemoteScreenImage.Source = bitmap;
                    layoutChanged = true;
                }
                RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
            });
        // The viewport is recomputed after the callback, and only when the size or the image
        // source changed.
        if (layoutChanged)
        {
            UpdateRemoteScreenViewport();
        }
        if (painted)
        {
            // int.MaxValue is passed where the coalesced path passes its merged tile count.
            MarkRemoteFramePresented(receivedFrame.Frame, int.MaxValue);
        }
        return painted;
    }

    /// <summary>
    /// Drains the ready queue under the gate and renders outside it. If the window is closing or a
    /// full replacement frame is pending, the whole batch is dropped. A single item is shown
    /// directly; several items are split greedily into runs and displayed run by run.
    /// </summary>
    private void FlushReadyIncrementalRenderItems(
        Queue<ReadyIncrementalRenderItem> readyQueue)
    {
        List<ReadyIncrementalRenderItem>? items = null;
        lock (_remoteFrameGate)
        {
            if (readyQueue.Count > 0)
            {
                items = [.. readyQueue];
                readyQueue.Clear();
            }
        }
        if (items is null || items.Count == 0)
        {
            return;
        }

        try
        {
            if (_closing || HasPendingFullReplacementFrame())
            {
                return;
            }

            if (items.Count == 1)
            {
                if (!DisplayRemoteIncrementalTileBatch(
                        items[0].Frames,
                        items[0].PreparedBatch) &&
                    !_closing &&
                    !HasPendingFullReplacementFrame())
                {
                    _ = RequestRemoteScreenResyncAsync();
                }
                return;
            }

            var referenceIndex = 0;
            while (referenceIndex < items.Count)
            {
                var runEnd = referenceIndex + 1;
                var referenceFrame = items[referenceIndex].Frames[0];
                var referencePatch = referenceFrame.Frame.TilePatch;
                // An item with copy rects is always rendered alone. A run grows only while the
                // next item has no copy rects and its first frame matches the reference frame's
                // session, base sequence, size and tile size. For compatible items [A, B, C(copy),
                // D], the runs are [A, B], [C] and [D].
                if (!items[referenceIndex].PreparedBatch.HasCopyRects)
                {
                    while (runEnd < items.Count && referencePatch is not null)
                    {
                        if (items[runEnd].PreparedBatch.HasCopyRects)
                        {
                            break;
                        }
                        var candidate = items[runEnd].Frames[0];
                        var candidatePatch = candidate.Frame.TilePatch;
                        if (candidatePatch is null ||
                            candidate.SessionId != referenceFrame.SessionId ||
                            candidatePatch.BaseFrameSequence !=
                                referencePatch.BaseFrameSequence ||
                            candidate.Frame.PixelWidth !=
                                referenceFrame.Frame.PixelWidth ||
                            candidate.Frame.PixelHeight !=
                                referenceFrame.Frame.PixelHeight ||
                            candidatePatch.TileSize != referencePatch.TileSize)
                        {
                            break;
                        }
                        runEnd++;
                    }
                }

                var displayed = runEnd - referenceIndex == 1
                    ? DisplayRemoteIncrementalTileBatch(
                        items[referenceIndex].Frames,
                        items[referenceIndex].PreparedBatch)
                    : DisplayCoalescedIncrementalRenderGroup(
                        items,
                        referenceIndex,
                        runEnd - referenceIndex);

                // On the first failed run a resync is requested and rendering stops. The remaining
                // items are not displayed but are still released in finally.
                if (!displayed &&
                    !_closing &&
                    !HasPendingFullReplacementFrame())
                {
                    _ = RequestRemoteScreenResyncAsync();
                    return;
                }

                referenceIndex = runEnd;
            }
        }
        finally
        {
            // Every drained item is released here, whatever path was taken, including the early
            // returns.
            foreach (var item in items)
            {
                item.ReleaseAllPayloadsAndDispose(false);
            }
        }
    }

    /// <summary>
    /// Merges the tile batches of count items into one bitmap update. Every frame must be
    /// incremental and share the bitmap's size and current base sequence, plus the first patch's
    /// tile size; any mismatch returns false, which leads the caller to request a resync.
    /// </summary>
    private bool DisplayCoalescedIncrementalRenderGroup(
        IReadOnlyList<ReadyIncrementalRenderItem> items,
        int startIndex,
        int count)
    {
        if (_closing || count <= 0 || _remoteTileBitmap is null)
        {
            return false;
        }
        var firstFrame = items[startIndex].Frames[0].Frame;
        var firstPatch = firstFrame.TilePatch;
        if (firstPatch is null ||
            firstPatch.BaseFrameSequence != _remoteTileBaseFrameSequence ||
            firstFrame.PixelWidth != _remoteTileBitmap.PixelWidth ||
            firstFrame.PixelHeight != _remoteTileBitmap.PixelHeight)
        {
            return false;
        }

        // Keyed by tile index, so a later item's winner overwrites an earlier one. If tile 7 wins
        // in item 0 frame 1 and again in item 2 frame 0, only (2, 0, source) is kept.
        var mergedWinners = new Dictionary<int, (int Position, int FrameIndex, int SourceTileIndex)>();
        ScreenFrameReceivedEventArgs? latest = null;
        for (var position = 0; position < count; position++)
        {
            var item = items[startIndex + position];
            for (var frameIndex = 0; frameIndex < item.Frames.Count; frameIndex++)
            {
                var received = item.Frames[frameIndex];
                var frame = received.Frame;
                var patch = frame.TilePatch;
                if (patch is null ||
                    !patch.IsIncremental ||
                    patch.BaseFrameSequence != _remoteTileBaseFrameSequence ||
                    frame.PixelWidth != _remoteTileBitmap.PixelWidth ||
                    frame.PixelHeight != _remoteTileBitmap.PixelHeight ||
                    patch.TileSize != firstPatch.TileSize)
                {
                    return false;
                }
                latest = received;
            }

            var winningTiles = item.PreparedBatch.WinningTiles;
            for (var i = 0; i < winningTiles.Count; i++)
            {
                var (tileIndex, frameIndex, sourceTileIndex) = winningTiles[i];
                mergedWinners[tileIndex] = (position, frameIndex, sourceTileIndex);
            }
        }
        if (latest is null)
        {
            return false;
        }

        var mergedList = new (int TileIndex, int Position, int FrameIndex, int SourceTileIndex)[mergedWinners.Count];
        var m = 0;
        foreach (var kvp in mergedWinners)
        {
            mergedList[m++] = (kvp.Key, kvp.Value.Position, kvp.Value.FrameIndex, kvp.Value.SourceTileIndex);
        }
        // Sorted so tiles are copied in ascending index order regardless of the dictionary's
        // enumeration order.
        Array.Sort(mergedList, (a, b) => a.TileIndex.CompareTo(b.TileIndex));

        // This is the number of tile columns, rounded up. A width of 1920 with 64-pixel tiles
        // gives 30 columns; a width of 1366 gives 22.
        var tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(
            firstFrame.PixelWidth,
            firstPatch.TileSize);
        var applied = false;
        try
        {
            _operator.TryPresentIncrementalPatch(
                latest.SessionId,
                latest.Frame.Sequence,
                () =>
                {
                    if (mergedList.Length != 0)
                    {
                        var tileSequenceMap = EnsureRemoteTileSequenceMap(
                            firstFrame.PixelWidth,
                            firstFrame.PixelHeight,
                            firstPatch.TileSize,
                            _remoteTileBaseFrameSequence);

                        var bitmap = _remoteTileBitmap;
                        bitmap.Lock();
                        try
                        {
                            // Above 16 tiles, one enclosing dirty rect is added instead of one per
                            // tile. Tiles at (0,0,64,64) and (128,64,64,64) produce the single
                            // rect (0,0,192,128).
                            var deferBatchDirtyMarking =
                                mergedList.Length > 16;
                            var enclosedAny = false;
                            var enclosedMinX = int.MaxValue;
                            var enclosedMinY = int.MaxValue;
                            var enclosedMaxX = 0;
                            var enclosedMaxY = 0;
                            for (var i = 0; i < mergedList.Length; i++)
                            {
                                var (tileIndex, position, frameIndex, sourceTileIndex) = mergedList[i];
                                var targetItem = items[startIndex + position];
                                var capturedFrame = targetItem.Frames[frameIndex].Frame;
                                // A tile is written only when its index lies outside the map or
                                // its frame is newer than the sequence stored for it. This stops
                                // an older frame from overwriting a tile that a newer one already
                                // painted.
                                if ((uint)tileIndex >= (uint)tileSequenceMap.Length ||
                                    capturedFrame.Sequence > tileSequenceMap[tileIndex])
                                {
                                    var tile = Bgr24TileDeltaEncoder.GetTileDimensions(
                                        capturedFrame.PixelWidth,
                                        capturedFrame.PixelHeight,
                                        firstPatch.TileSize,
                                        tileIndex,
                                        tileColumns);
                                    // JPEG tiles are copied from the decoded atlas at the source
                                    // tile's offset, using the atlas stride. Raw BGR24 tiles are
                                    // copied from the frame bytes at a precomputed offset with
                                    // stride tile.Width*3. A missing atlas or offset table throws
                                    // InvalidDataException.
                                    if (capturedFrame.ImageFormat ==
                                        WirePayloadKind.JpegTiles)
                                    {
                                        var atlas = targetItem.PreparedBatch
                                                .DecodedJpegAtlases[frameIndex]
                                            ?? throw new InvalidDataException(
                                                "Missing decoded JPEG tile atlas.");
                                        CopyBgr24RectToRemoteBackBuffer(
                                            bitmap,
                                            atlas.Buffer,
                                            atlas.GetTileByteOffset(sourceTileIndex),
                                            atlas.Stride,
                                            tile);
                                    }
                                    else
                                    {
                                        var frameOffsets =
                                            targetItem.PreparedBatch.Bgr24TileOffsets[frameIndex] ??
                                            throw new InvalidDataException(
                                                "Missing BGR24 tile offsets.");
                                        CopyBgr24RectToRemoteBackBuffer(
                                            bitmap,
                                            capturedFrame.ImageBytes,
                                            frameOffsets[sourceTileIndex],
                                            checked(tile.Width * 3),
                                            tile);
                                    }
                                    // The sequence is recorded only for indices inside the map.
                                    if ((uint)tileIndex < (uint)tileSequenceMap.Length)
                                    {
                                        tileSequenceMap[tileIndex] = capturedFrame.Sequence;
                                    }
                                    enclosedAny = true;
                                    if (deferBatchDirtyMarking)
                                    {
                                        if (tile.X < enclosedMinX)
                                        {
                                            enclosedMinX = tile.X;
                                        }
                                        if (tile.Y < enclosedMinY)
                                        {
                                            enclosedMinY = tile.Y;
                                        }
                                        var maxX = tile.X + tile.Width;
                                        var maxY = tile.Y + tile.Height;
                                        if (maxX > enclosedMaxX)
                                        {
                                            enclosedMaxX = maxX;
                                        }
                                        if (maxY > enclosedMaxY)
                                        {
                                            enclosedMaxY = maxY;
                                        }
                                    }
                                    else
                                    {
                                        bitmap.AddDirtyRect(new Int32Rect(
                                            tile.X,
                                            tile.Y,
                                            tile.Width,
                                            tile.Height));
                                    }
                                }
                            }
                            // The enclosing rect is added only if at least one tile was written
                            // and it has a positive width and height.
                            if (deferBatchDirtyMarking &&
                                enclosedAny &&
                                enclosedMaxX > enclosedMinX &&
                                enclosedMaxY > enclosedMinY)
                            {
                                bitmap.AddDirtyRect(new Int32Rect(
                                    enclosedMinX,
                                    enclosedMinY,
                                    enclosedMaxX - enclosedMinX,
                                    enclosedMaxY - enclosedMinY));
                            }
                        }
                        finally
                        {
                            bitmap.Unlock();
                        }
                    }

                    // If the image is showing something else, it is pointed back at the tile
                    // bitmap and the viewport is recomputed.
                    if (!ReferenceEquals(RemoteScreenImage.Source, _remoteTileBitmap))
                    {
                        RemoteScreenImage.Source = _remoteTileBitmap;
                        UpdateRemoteScreenViewport();
                    }
                    RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
                    applied = true;
                });
        }
        catch
        {
            // On any failure, the tile surface is reset, the image is cleared and the placeholder
            // is shown before the exception is rethrown.
            ResetRemoteTileSurface();
            RemoteScreenImage.Source = null;
            RemoteScreenPlaceholder.Visibility = Visibility.Visible;
            throw;
        }

        // Each frame of the group is recorded as presented except the last frame of the final
        // item. That frame, the same one tracked in latest, goes through MarkRemoteFramePresented
        // together with the merged tile count.
        if (applied)
        {
            for (var position = 0; position < count; position++)
            {
                var frames = items[startIndex + position].Frames;
                var framesToRecord = position == count - 1
                    ? frames.Count - 1
                    : frames.Count;
                for (var frameIndex = 0; frameIndex < framesToRecord; frameIndex++)
                {
                    _operator.RecordFramePresented(frames[frameIndex].Frame);
                }
            }
            MarkRemoteFramePresented(
                latest.Frame,
                mergedList.Length);
        }
        return applied;
    }
}
