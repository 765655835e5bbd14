/*
 * Takes received remote screen frames from the window's pending list in arrival order and shows
 * them, doing decode work on the thread pool and drawing on the WPF dispatcher. Each pass takes
 * one frame under _remoteFrameGate, or a run of matching incremental tile patches or H264 patches,
 * and handles it as an H264 batch, an incremental tile batch, or a single frame (tile patch, key
 * frame, motion preview or plain image). Prepared incremental batches go into a local queue that
 * one dispatcher flush at a time drains, and an H264 present is posted without being awaited. Each
 * path first waits for the other kind's outstanding flush, so frames reach the screen in order. On
 * failure the frames still in flight are released and a resync is requested; on exit the loop
 * releases leftover payloads and restarts itself if frames arrived and the window is not closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Views;

public partial class RemoteSessionWindow
{
    /// <summary>
    /// Returns when the window closes, when input and both flush kinds are drained, or when a
    /// non-fatal exception ends the loop; outstanding dispatcher work is awaited in the finally
    /// block before it returns.
    /// </summary>
    private async Task RenderRemoteFramesAsync()
    {
        var restartRenderLoop = false;
        // The frame or batch that has been dequeued but not yet handed off. The catch block
        // releases its payloads and requests a resync, so each path clears these once the frames
        // are owned elsewhere or finished.
        ScreenFrameReceivedEventArgs? currentRemoteFrame = null;
        List<ScreenFrameReceivedEventArgs>? currentRemoteBatch = null;
        // Prepared incremental batches waiting for the dispatcher, in producer order; this method
        // reads and writes it only under _remoteFrameGate.
        var readyIncrementalQueue = new Queue<ReadyIncrementalRenderItem>();
        Task? pendingIncrementalUiFlush = null;
        Task? pendingH264UiFlush = null;
        // Session and highest sequence of H264 frames already handed to a dispatcher present. That
        // present may not have run yet, so LastPresentedFrameSequence can lag behind these values.
        var pendingRemoteH264SessionId = Guid.Empty;
        var pendingRemoteH264MaxSequence = 0L;

        // Null means no flush has been started; it then counts as already complete. A finished
        // flush is cleared, so the loop can end and the next batch starts a new one. A flush drains
        // only what was queued when it ran, so a batch queued after that gets a flush of its own.
        Task StartIncrementalUiFlush() => Dispatcher.InvokeAsync(
            () => FlushReadyIncrementalRenderItems(readyIncrementalQueue),
            MainWindow.RemoteFramePresentationPriority).Task;

        // Loops instead of awaiting once: if a flush finished before a newer batch was enqueued,
        // that batch is still queued, so another flush is started and awaited until a completed
        // flush leaves the queue empty.
        async Task WaitForIncrementalUiFlushAsync()
        {
            while (pendingIncrementalUiFlush is not null)
            {
                await pendingIncrementalUiFlush;
                bool moreReady;
                lock (_remoteFrameGate)
                {
                    moreReady = readyIncrementalQueue.Count > 0;
                }

                pendingIncrementalUiFlush = moreReady ? StartIncrementalUiFlush() : null;
            }
        }

        // Only one H264 present is ever tracked, so a single await settles it; callers use this to
        // order H264 presents with later work.
        async Task WaitForH264UiFlushAsync()
        {
            if (pendingH264UiFlush is not null)
            {
                await pendingH264UiFlush;
                pendingH264UiFlush = null;
            }
        }

        try
        {
            while (true)
            {
                ScreenFrameReceivedEventArgs? receivedFrame = null;
                var incrementalBatch = default(List<ScreenFrameReceivedEventArgs>);
                var h264Batch = default(List<ScreenFrameReceivedEventArgs>);
                var abortRemainingIncrementalFrames = false;
                var abortRemainingH264Frames = false;
                var awaitPendingFlushes = false;
                lock (_remoteFrameGate)
                {
                    if (_closing)
                    {
                        // 창이 닫히는 중에는 대기 중인 모든 프레임을 폐기한다.
                        break;
                    }

                    if (_pendingRemoteFrames.Count == 0)
                    {
                        // The loop ends only when the input list, the ready queue and both
                        // dispatcher flushes are all empty; the finally block checks again for
                        // frames that arrived meanwhile.
                        if (pendingIncrementalUiFlush == null
                            && pendingH264UiFlush == null
                            && readyIncrementalQueue.Count == 0)
                        {
                            break;
                        }

                        // 생산은 끝났지만 아직 mailbox에서 프레임을 dequeue하지 않은 in-flight UI dispatcher가
                        // 남아 있다. 이를 단독 소유 경로로 가로채지 않고 순서대로 대기한다.
                        awaitPendingFlushes = true;
                    }
                    else
                    {
                        // The oldest frame is taken first, so frames are handled in arrival order.
                        receivedFrame = _pendingRemoteFrames[0];
                        _pendingRemoteFrames.RemoveAt(0);
                        currentRemoteFrame = receivedFrame;
                        var tilePatch = receivedFrame.Frame.TilePatch;
                        // Groups consecutive frames that share session, base frame sequence, pixel
                        // size and tile size; the first mismatch ends the batch. With the current
                        // patch on base 10 and queued patches on bases 10, 10, 11, the batch holds
                        // three frames and the base-11 patch waits for the next pass.
                        if (tilePatch is not null && tilePatch.IsIncremental)
                        {
                            incrementalBatch = new List<ScreenFrameReceivedEventArgs> { receivedFrame };
                            while (_pendingRemoteFrames.Count > 0
                                   && _pendingRemoteFrames[0].SessionId == receivedFrame.SessionId
                                   && _pendingRemoteFrames[0].Frame.TilePatch is { IsIncremental: true } nextTilePatch
                                   && nextTilePatch.BaseFrameSequence == tilePatch.BaseFrameSequence
                                   && _pendingRemoteFrames[0].Frame.PixelWidth == receivedFrame.Frame.PixelWidth
                                   && _pendingRemoteFrames[0].Frame.PixelHeight == receivedFrame.Frame.PixelHeight
                                   && nextTilePatch.TileSize == tilePatch.TileSize)
                            {
                                incrementalBatch.Add(_pendingRemoteFrames[0]);
                                _pendingRemoteFrames.RemoveAt(0);
                            }

                            currentRemoteBatch = incrementalBatch;
                            // If any frame still queued behind the batch carries neither a tile
                            // patch nor an H264 patch, the whole batch is marked to be dropped
                            // instead of drawn.
                            for (var i = 0; i < _pendingRemoteFrames.Count; i++)
                            {
                                if (_pendingRemoteFrames[i].Frame.TilePatch is null
                                    && _pendingRemoteFrames[i].Frame.H264Patch is null)
                                {
                                    abortRemainingIncrementalFrames = true;
                                    break;
                                }
                            }
                        }
                        else if (receivedFrame.Frame.H264Patch is not null)
                        {
                            // H264 patches are grouped only by session and pixel size, so one
                            // batch can cover several sequences.
                            h264Batch = new List<ScreenFrameReceivedEventArgs> { receivedFrame };
                            while (_pendingRemoteFrames.Count > 0
                                   && _pendingRemoteFrames[0].SessionId == receivedFrame.SessionId
                                   && _pendingRemoteFrames[0].Frame.H264Patch is not null
                                   && _pendingRemoteFrames[0].Frame.PixelWidth == receivedFrame.Frame.PixelWidth
                                   && _pendingRemoteFrames[0].Frame.PixelHeight == receivedFrame.Frame.PixelHeight)
                            {
                                h264Batch.Add(_pendingRemoteFrames[0]);
                                _pendingRemoteFrames.RemoveAt(0);
                            }

                            currentRemoteBatch = h264Batch;
                            for (var i = 0; i < _pendingRemoteFrames.Count; i++)
                            {
                                if (_pendingRemoteFrames[i].Frame.TilePatch is null
                                    && _pendingRemoteFrames[i].Frame.H264Patch is null)
                                {
                                    abortRemainingH264Frames = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Input is empty but flushes are still outstanding; waiting for them and then
                // looping lets the end check above see a settled state.
                if (awaitPendingFlushes)
                {
                    await WaitForIncrementalUiFlushAsync();
                    await WaitForH264UiFlushAsync();
                    continue;
                }

                if (h264Batch is { Count: > 0 })
                {
                    // Earlier incremental batches are flushed first so they are not drawn after
                    // this H264 batch.
                    await WaitForIncrementalUiFlushAsync();
                    // Dropped frames are still marked accepted, and the pending H264 present is
                    // awaited first so the drop does not run ahead of it.
                    if (!CanDisplayRemoteFrame(receivedFrame!) || abortRemainingH264Frames)
                    {
                        await WaitForH264UiFlushAsync();
                        // 창이 닫히는 중에는 취소된 세션 디코드요청을 발행하지 않고 payload만 폐기한다.
                        foreach (var receivedBatchFrame in h264Batch)
                        {
                            ClearTilePayload(receivedBatchFrame.Frame);
                            receivedBatchFrame.MarkAccepted();
                        }

                        currentRemoteBatch = null;
                        currentRemoteFrame = null;
                        continue;
                    }

                    // Within one session the floor also counts sequences already handed to an
                    // unfinished present. With last presented 100 and a pending present up to 105
                    // the floor is 105; after a session change only the presented 100 counts.
                    var minPresentSequence = receivedFrame!.SessionId == pendingRemoteH264SessionId
                        ? Math.Max(_operator.LastPresentedFrameSequence, pendingRemoteH264MaxSequence)
                        : _operator.LastPresentedFrameSequence;
                    // Decoding runs on the thread pool while an earlier H264 present may still be
                    // running on the dispatcher.
                    var decodeResult = await Task.Run(() => DecodeRemoteH264Batch(h264Batch, minPresentSequence));
                    // From here the catch block no longer releases this batch; each path below
                    // clears its payloads itself.
                    currentRemoteBatch = null;
                    currentRemoteFrame = null;

                    // Waiting here keeps at most one H264 present outstanding before
                    // pendingH264UiFlush is replaced and the scratch buffers are swapped.
                    await WaitForH264UiFlushAsync();
                    // 창이 종료된 후에는 decode가 실패해도 해제된 표면에 resync를 발행하지 않는다.
                    if (!decodeResult.Succeeded)
                    {
                        foreach (var receivedBatchFrame in h264Batch)
                        {
                            ClearTilePayload(receivedBatchFrame.Frame);
                            receivedBatchFrame.MarkAccepted();
                        }

                        // No resync is requested while closing or when
                        // HasPendingFullReplacementFrame reports a queued replacement.
                        if (_closing || HasPendingFullReplacementFrame())
                        {
                            continue;
                        }

                        // Without a tile bitmap the whole screen is requested again; otherwise
                        // only the H264 stream is resynced.
                        if (_remoteTileBitmap is null)
                        {
                            _ = RequestRemoteScreenResyncAsync();
                        }
                        else
                        {
                            _ = RequestRemoteH264ResyncAsync();
                        }

                        continue;
                    }
                    Interlocked.Exchange(ref _consecutiveH264OnlyResyncFailures, 0);

                    for (var i = 0; i < h264Batch.Count; i++)
                    {
                        // Every frame in the batch is recorded as decoded, including frames that
                        // are not displayable.
                        _operator.RecordFrameDecoded(h264Batch[i].Frame.Sequence);
                    }

                    if (decodeResult.LastDisplayableIndex >= 0
                        && decodeResult.MergedDirtyRects is { Length: > 0 })
                    {
                        // Both gates are taken, decode gate first, and the two buffer references
                        // are exchanged: the freshly decoded pixels become the present buffer, and
                        // the old present buffer is reused by the next decode.
                        lock (_remoteH264DecodeGate)
                        lock (_remoteH264PresentGate)
                        {
                            (_remoteH264DecodeScratchBgr24, _remoteH264PresentScratchBgr24) =
                                (_remoteH264PresentScratchBgr24, _remoteH264DecodeScratchBgr24);
                        }

                        // Payloads are cleared now because the pixels to show are in the scratch
                        // buffer; on this path the frames are not marked accepted here.
                        foreach (var receivedBatchFrame in h264Batch)
                        {
                            ClearTilePayload(receivedBatchFrame.Frame);
                        }

                        var batchToPresent = h264Batch;
                        var lastDisplayableIndex = decodeResult.LastDisplayableIndex;
                        var dirtyRects = decodeResult.MergedDirtyRects;
                        var tileCount = decodeResult.ModifiedTileCount;
                        // Tracking restarts on a session change and otherwise keeps the highest
                        // sequence, which sets the floor for the next batch. A pending 105
                        // followed by a batch ending at 103 keeps 105.
                        if (pendingRemoteH264SessionId != batchToPresent[lastDisplayableIndex].SessionId)
                        {
                            pendingRemoteH264SessionId = batchToPresent[lastDisplayableIndex].SessionId;
                            pendingRemoteH264MaxSequence = batchToPresent[lastDisplayableIndex].Frame.Sequence;
                        }
                        else
                        {
                            pendingRemoteH264MaxSequence = Math.Max(
                                pendingRemoteH264MaxSequence,
                                batchToPresent[lastDisplayableIndex].Frame.Sequence);
                        }

                        // Posted but not awaited, so the loop can dequeue and decode the next
                        // batch while this one is drawn; the task is awaited before the next H264
                        // present, before other kinds of work, or when the loop ends.
                        var presentOperation = Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                // False means the surface was not seeded or no longer matches,
                                // so the host is asked for a fresh frame.
                                if (!DisplayRemoteH264Batch(batchToPresent, lastDisplayableIndex, dirtyRects, tileCount) && !_closing)
                                {
                                    _ = RequestRemoteScreenResyncAsync();
                                }
                            }
                            catch (Exception ex) when (!IsFatalException(ex))
                            {
                                // A present failure forces a resync. The toast is skipped while
                                // closing.
                                _ = RequestRemoteScreenResyncAsync();
                                if (!_closing)
                                {
                                    ShowRemoteFrameDisplayFailedToast();
                                }
                            }
                        }, MainWindow.RemoteFramePresentationPriority);

                        pendingH264UiFlush = presentOperation.Task;
                        // Skips the presented-recording and accept steps below for this batch.
                        continue;
                    }
                    else if (decodeResult.LastDisplayableIndex >= 0)
                    {
                        var lastFrame = h264Batch[decodeResult.LastDisplayableIndex];
                        if (pendingRemoteH264SessionId != lastFrame.SessionId)
                        {
                            pendingRemoteH264SessionId = lastFrame.SessionId;
                            pendingRemoteH264MaxSequence = lastFrame.Frame.Sequence;
                        }
                        else
                        {
                            pendingRemoteH264MaxSequence = Math.Max(
                                pendingRemoteH264MaxSequence,
                                lastFrame.Frame.Sequence);
                        }

                        _operator.TryPresentIncrementalPatch(
                            lastFrame.SessionId,
                            lastFrame.Frame.Sequence,
                            () => { });
                    }

                    // Reached when no frame was displayable or nothing was dirty; all frames are
                    // recorded as presented and accepted without touching the UI.
                    for (var i = 0; i < h264Batch.Count; i++)
                    {
                        _operator.RecordFramePresented(h264Batch[i].Frame);
                    }

                    foreach (var receivedBatchFrame in h264Batch)
                    {
                        ClearTilePayload(receivedBatchFrame.Frame);
                        receivedBatchFrame.MarkAccepted();
                    }

                    continue;
                }

                if (incrementalBatch is { Count: > 0 })
                {
                    // Mirrors the H264 path: a pending H264 present finishes before this tile
                    // batch is processed.
                    await WaitForH264UiFlushAsync();

                    if (!CanDisplayRemoteFrame(receivedFrame!) || abortRemainingIncrementalFrames)
                    {
                        // 창이 닫히는 중에도 취소된 세션 디코드 요청을 발행하지 않고 payload만 폐기한다.
                        foreach (var receivedBatchFrame in incrementalBatch)
                        {
                            ClearTilePayload(receivedBatchFrame.Frame);
                            receivedBatchFrame.MarkAccepted();
                        }

                        currentRemoteBatch = null;
                        currentRemoteFrame = null;
                        continue;
                    }

                    // Only a non-empty JPEG tile payload moves preparation to the thread pool;
                    // otherwise it runs inline on the loop's context.
                    var hasJpegTiles = false;
                    for (var i = 0; i < incrementalBatch.Count; i++)
                    {
                        var captured = incrementalBatch[i].Frame;
                        if (captured.ImageFormat == WirePayloadKind.JpegTiles && captured.ImageBytes.Length > 0)
                        {
                            hasJpegTiles = true;
                            break;
                        }
                    }

                    // The flag is read on the loop's context and passed into preparation as a
                    // value.
                    var allowHalfScale = _operator.JpegTileMotionHalfScaleV1Enabled;
                    var preparedBatch = hasJpegTiles
                        ? await Task.Run(() => PrepareIncrementalTileBatch(incrementalBatch, allowHalfScale))
                        : PrepareIncrementalTileBatch(incrementalBatch, allowHalfScale);

                    // The ready item now owns the batch and its prepared data. Clearing the
                    // trackers keeps the catch block from releasing them again, and the finally
                    // block releases any item that was never flushed.
                    var readyItem = new ReadyIncrementalRenderItem(incrementalBatch, preparedBatch);
                    currentRemoteBatch = null;
                    currentRemoteFrame = null;

                    // Only JPEG tile frames are recorded as decoded here.
                    for (var i = 0; i < incrementalBatch.Count; i++)
                    {
                        if (incrementalBatch[i].Frame.ImageFormat == WirePayloadKind.JpegTiles)
                        {
                            _operator.RecordFrameDecoded(incrementalBatch[i].Frame.Sequence);
                        }
                    }

                    // mailbox는 producer 순서대로 배치를 유지하고, UI 측의 살아 있는 flush 하나가 순서대로 소비한다.
                    if (pendingIncrementalUiFlush is { IsCompleted: true })
                    {
                        await WaitForIncrementalUiFlushAsync();
                    }

                    var queueCount = 0;
                    var needsConsumerStart = false;
                    // If a running flush drained the queue before this enqueue, the new item stays
                    // queued until WaitForIncrementalUiFlushAsync sees it and starts another
                    // flush.
                    lock (_remoteFrameGate)
                    {
                        readyIncrementalQueue.Enqueue(readyItem);
                        queueCount = readyIncrementalQueue.Count;
                        if (pendingIncrementalUiFlush is null)
                        {
                            needsConsumerStart = true;
                        }
                    }

                    if (needsConsumerStart)
                    {
                        pendingIncrementalUiFlush = StartIncrementalUiFlush();
                    }

                    // backlog가 쌓이면 producer만 잠깐 늦춘다. 소비자/UI는 계속 진행하므로 데드락이 없다.
                    if (queueCount >= 2)
                    {
                        await WaitForIncrementalUiFlushAsync();
                    }

                    continue;
                }

                // A single frame waits for all earlier batch work so it is not drawn before frames
                // that arrived ahead of it.
                await WaitForIncrementalUiFlushAsync();
                await WaitForH264UiFlushAsync();

                // Frames that cannot be shown release their payload and are accepted without being
                // decoded.
                if (!CanDisplayRemoteFrame(receivedFrame!))
                {
                    ClearFramePayload(receivedFrame!.Frame);
                    receivedFrame.MarkAccepted();
                    currentRemoteFrame = null;
                    continue;
                }

                // Only non-incremental tile patches reach here, because incremental ones were
                // batched above.
                if (receivedFrame.Frame.TilePatch is not null)
                {
                    // A superseded patch is dropped before the dispatcher round trip; the check is
                    // repeated on the UI thread because frames keep arriving meanwhile.
                    if (HasNewerPendingRemoteFrame(receivedFrame.Frame.Sequence))
                    {
                        ClearTilePayload(receivedFrame.Frame);
                        currentRemoteFrame = null;
                        continue;
                    }

                    // 타일 패치는 비트맵 인스턴스를 공유하므로 WPF UI 스레드에서 적용한다
                    var patchApplied = false;
                    var patchSuperseded = false;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (HasNewerPendingRemoteFrame(receivedFrame.Frame.Sequence))
                        {
                            ClearTilePayload(receivedFrame.Frame);
                            patchSuperseded = true;
                            return;
                        }

                        patchApplied = DisplayRemoteTilePatch(receivedFrame);
                    }, MainWindow.RemoteFramePresentationPriority);
                    // The payload is cleared after the dispatcher call whether the patch was
                    // applied, superseded or refused.
                    ClearTilePayload(receivedFrame.Frame);
                    // A refused patch needs a resync; a superseded one does not, because a newer
                    // frame is already queued.
                    if (!patchApplied && !patchSuperseded && !_closing)
                    {
                        _ = RequestRemoteScreenResyncAsync();
                    }

                    currentRemoteFrame = null;
                    continue;
                }

                // Key frames here are non-preview frames that either need a display
                // acknowledgement or arrive while the transfer mode is TileDeltaBgr24V1.
                if (!receivedFrame.Frame.IsMotionPreview
                    && (receivedFrame.Frame.RequiresDisplayAcknowledgement
                        || _operator.ScreenTransferMode == ScreenTransferMode.TileDeltaBgr24V1))
                {
                    // A frame without an acknowledgement requirement is skipped when
                    // HasPendingFullReplacementFrame reports a queued replacement.
                    if (!receivedFrame.Frame.RequiresDisplayAcknowledgement && HasPendingFullReplacementFrame())
                    {
                        ClearFramePayload(receivedFrame.Frame);
                        currentRemoteFrame = null;
                        continue;
                    }

                    var decodedKeyFrame = await Task.Run(() => DecodeRemoteKeyFrame(receivedFrame.Frame));
                    _operator.RecordFrameDecoded(receivedFrame.Frame.Sequence);

                    // Key frame pixels are kept only when IncrementalTileDeltaV2Enabled is off.
                    var retainKeyFramePixels = !_operator.IncrementalTileDeltaV2Enabled;
                    var installed = false;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (HasNewerPendingRemoteFrame(receivedFrame.Frame.Sequence))
                        {
                            return false;
                        }

                        installed = DisplayRemoteTileKeyFrame(
                            receivedFrame,
                            decodedKeyFrame,
                            retainKeyFramePixels: retainKeyFramePixels);
                        return installed;
                    }, MainWindow.RemoteFramePresentationPriority);

                    // The frame is accepted whether or not it was installed; when it was not
                    // installed, a resync follows unless the window is closing.
                    receivedFrame.MarkAccepted();
                    if (!installed && !_closing)
                    {
                        _ = RequestRemoteScreenResyncAsync();
                    }

                    currentRemoteFrame = null;
                    continue;
                }

                // A motion preview that is already superseded is dropped before its decode runs.
                if (receivedFrame.Frame.IsMotionPreview && HasNewerPendingRemoteFrame(receivedFrame.Frame.Sequence))
                {
                    ClearTilePayload(receivedFrame.Frame);
                    currentRemoteFrame = null;
                    continue;
                }

                var image = await Task.Run(() => DecodeRemoteFrame(receivedFrame.Frame));
                _operator.RecordFrameDecoded(receivedFrame.Frame.Sequence);

                // 이미지 디코딩 중 더 새로운 프레임이 도착했으면 낡은 프레임 대신 최신 프레임을 선호한다
                if (!_framePresentationPolicy.ShouldPresent(HasNewerPendingRemoteFrame(receivedFrame.Frame.Sequence)))
                {
                    currentRemoteFrame = null;
                    continue;
                }

                // Plain images are awaited on the dispatcher, so the next frame is not taken until
                // this one is shown.
                await Dispatcher.InvokeAsync(() => DisplayRemoteFrame(receivedFrame, image), MainWindow.RemoteFramePresentationPriority);
                currentRemoteFrame = null;
            }
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            // Releases whatever the failed pass still owned; a failed batch always leads to a
            // resync request.
            if (currentRemoteBatch is not null)
            {
                foreach (var receivedBatchFrame in currentRemoteBatch)
                {
                    ClearTilePayload(receivedBatchFrame.Frame);
                    receivedBatchFrame.MarkAccepted();
                }

                _ = RequestRemoteScreenResyncAsync();
            }
            else if (currentRemoteFrame is not null)
            {
                ClearFramePayload(currentRemoteFrame.Frame);
                currentRemoteFrame.MarkAccepted();
                // A single frame leads to a resync only if it needed acknowledgement, carried a
                // tile patch, or the mode is TileDeltaBgr24V1.
                if (currentRemoteFrame.Frame.RequiresDisplayAcknowledgement
                    || currentRemoteFrame.Frame.TilePatch is not null
                    || _operator.ScreenTransferMode == ScreenTransferMode.TileDeltaBgr24V1)
                {
                    _ = RequestRemoteScreenResyncAsync();
                }
            }

            // The toast is posted at Background priority and not awaited; after a caught exception
            // the loop stops, and the finally block decides whether to restart it.
            if (!_closing)
            {
                Dispatcher.BeginInvoke(
                    new Action(ShowRemoteFrameDisplayFailedToast),
                    DispatcherPriority.Background);
            }
        }
        finally
        {
            // Outstanding flushes are awaited first and their non-fatal errors are dropped, so no
            // flush is still draining the ready queue when it is read below.
            if (pendingIncrementalUiFlush is not null)
            {
                try
                {
                    await pendingIncrementalUiFlush;
                }
                catch (Exception ex) when (!IsFatalException(ex))
                {
                }
            }

            if (pendingH264UiFlush is not null)
            {
                try
                {
                    await pendingH264UiFlush;
                }
                catch (Exception ex) when (!IsFatalException(ex))
                {
                }
            }

            // 창이 닫히는 중 mailbox에 남은 payload도 폐기해 백킹 스토어/디코더 버퍼를 영구 고정시키지 않는다.
            List<ReadyIncrementalRenderItem>? discardedReadyItems = null;
            List<ScreenFrameReceivedEventArgs>? discardedFrames = null;
            lock (_remoteFrameGate)
            {
                // Ready items are copied out under the gate and released outside it, without being
                // marked accepted.
                if (readyIncrementalQueue.Count > 0)
                {
                    discardedReadyItems = new List<ReadyIncrementalRenderItem>(readyIncrementalQueue.Count);
                    foreach (var item in readyIncrementalQueue)
                    {
                        discardedReadyItems.Add(item);
                    }

                    readyIncrementalQueue.Clear();
                }

                // Input frames are discarded only while closing; otherwise they stay for the
                // restarted loop.
                if (_closing && _pendingRemoteFrames.Count > 0)
                {
                    discardedFrames = _pendingRemoteFrames.ToList();
                    _pendingRemoteFrames.Clear();
                }

                // Clearing and re-setting the flag under the same gate as the frame list means a
                // frame that arrived after the loop's last empty check is seen here, and the loop
                // restarts for it.
                _remoteFrameLoopRunning = false;
                restartRenderLoop = !_closing && _pendingRemoteFrames.Count > 0;
                if (restartRenderLoop)
                {
                    _remoteFrameLoopRunning = true;
                }
            }

            if (discardedReadyItems is not null)
            {
                foreach (var item in discardedReadyItems)
                {
                    item.ReleaseAllPayloadsAndDispose(markAccepted: false);
                }
            }

            if (discardedFrames is not null)
            {
                foreach (var receivedBatchFrame in discardedFrames)
                {
                    ClearFramePayload(receivedBatchFrame.Frame);
                    receivedBatchFrame.MarkAccepted();
                }
            }

            if (restartRenderLoop)
            {
                // The restart is not awaited; the new call runs its own loop with fresh local
                // state.
                _ = RenderRemoteFramesAsync();
            }
        }
    }
}
