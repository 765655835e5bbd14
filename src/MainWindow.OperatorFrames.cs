/*
 * Drains the shared list of received remote screen frames and puts them on screen, one loop
 * instance at a time, with `_remoteFrameLoopRunning` marking that a loop is active. Under
 * `_remoteFrameGate` it takes the oldest frame and gathers following compatible frames into an
 * incremental tile batch or an H.264 batch; any other frame is handled on its own. Decoding runs
 * on the thread pool and presentation runs through the Dispatcher at
 * `RemoteFramePresentationPriority`. Prepared tile batches wait in a local ready queue emptied by
 * one UI flush at a time, while H.264 batches are presented by one tracked UI task at a time.
 * Frames that are dropped or fail have their payloads cleared and are usually acknowledged, often
 * with a resync request. The finally block waits for outstanding UI work, releases leftovers and
 * restarts the loop if frames arrived meanwhile.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using RemoteSupport.App.Services;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
        /// <summary>
        /// Each pass either handles one selection from the pending list or waits for outstanding UI
        /// work. The loop exits when the window is closing or when nothing is pending, queued or in
        /// flight. Every path clears the owner variables once it has disposed of the frames, so the
        /// catch block only releases frames that are still held.
        /// </summary>
        private async Task RenderRemoteFramesAsync()
        {
                // The frame taken from the pending list whose payload this loop currently holds.
                // If an exception escapes, the catch block clears and acknowledges it.
                ScreenFrameReceivedEventArgs? renderingPayloadOwner = null;
                // Set while a whole batch is held. The catch block checks it before
                // `renderingPayloadOwner`, and since the batch's first element is that same frame,
                // the batch is released only once.
                List<ScreenFrameReceivedEventArgs>? batchRenderingPayloadOwners = null;
                // Prepared incremental batches waiting for the UI thread. In this method it is
                // read and written only while `_remoteFrameGate` is held.
                var readyIncrementalQueue = new Queue<ReadyIncrementalRenderItem>();
                // The one UI flush of the ready queue that may be in flight; null means none has
                // been started or the last one has been awaited and cleared.
                Task? pendingIncrementalUiFlush = null;
                // The one H.264 present task that may be in flight; it is awaited before another
                // H.264 batch is decoded into place or presented.
                Task? pendingH264UiFlush = null;
                // Session and sequence of the last H.264 frame this loop handed to the UI. They
                // are updated before the UI task runs, so they can be ahead of
                // `_operator.LastPresentedFrameSequence` while a present is still queued.
                var lastPresentedH264SessionId = Guid.Empty;
                var lastPresentedH264FrameSequence = 0L;

                // A flush drains only what was queued when it ran, so a batch queued after that
                // gets a flush of its own. A finished flush is cleared, so the loop can end.
                Task StartIncrementalUiFlush() => Dispatcher.InvokeAsync(
                        () => FlushReadyIncrementalRenderItems(readyIncrementalQueue),
                        RemoteFramePresentationPriority).Task;

                // Returns only once no flush is outstanding and the queue was empty after the last
                // one. Example: flush A runs while batches B and C are enqueued; after A the count
                // is 2, so flush D starts; after D the count is 0 and the field becomes null.
                async Task EnsureCurrentIncrementalFlushAsync()
                {
                        while (pendingIncrementalUiFlush != null)
                        {
                                await pendingIncrementalUiFlush;
                                bool moreReady;
                                lock (_remoteFrameGate)
                                {
                                        moreReady = readyIncrementalQueue.Count > 0;
                                }

                                // The count is read under the gate because the enqueue below also
                                // runs under it; a stale zero could leave an item with no flush to
                                // present it.
                                pendingIncrementalUiFlush = moreReady ? StartIncrementalUiFlush() : null;
                        }
                }

                // H.264 batches are not queued, so a single await is enough; clearing the field
                // lets the exit check see that no H.264 work remains.
                async Task EnsureCurrentH264FlushAsync()
                {
                        if (pendingH264UiFlush != null)
                        {
                                await pendingH264UiFlush;
                                pendingH264UiFlush = null;
                        }
                }

                try
                {
                        // Each iteration selects work while holding the gate, then awaits and
                        // presents without it, so new frames can be added during decoding and
                        // display.
                        while (true)
                        {
                                ScreenFrameReceivedEventArgs? receivedFrame = null;
                                List<ScreenFrameReceivedEventArgs>? incrementalBatch = null;
                                List<ScreenFrameReceivedEventArgs>? h264Batch = null;
                                var batchNeedsSerialFallback = false;

                                var hasMore = false;
                                lock (_remoteFrameGate)
                                {
                                        // Closing ends the loop at once; the finally block then
                                        // releases whatever is still pending or ready.
                                        if (_closing)
                                        {
                                                break;
                                        }

                                        // Nothing new to take, but UI work may still be in flight
                                        // or queued. The loop keeps going so it can await that
                                        // work and check again, because frames may arrive
                                        // meanwhile.
                                        if (_pendingRemoteFrames.Count == 0)
                                        {
                                                if (pendingIncrementalUiFlush == null
                                                        && pendingH264UiFlush == null
                                                        && readyIncrementalQueue.Count == 0)
                                                {
                                                        break;
                                                }

                                                hasMore = true;
                                        }
                                        if (!hasMore)
                                        {
                                                // The oldest frame is taken first, so frames are
                                                // processed in arrival order, and from here this
                                                // loop owns its payload.
                                                receivedFrame = _pendingRemoteFrames[0];
                                                _pendingRemoteFrames.RemoveAt(0);
                                                renderingPayloadOwner = receivedFrame;

                                                var firstTilePatch = receivedFrame.Frame.TilePatch;
                                                // An incremental tile patch starts a batch of
                                                // following patches that can all be applied to the
                                                // same base frame together.
                                                if (firstTilePatch != null && firstTilePatch.IsIncremental)
                                                {
                                                        incrementalBatch = new List<ScreenFrameReceivedEventArgs>(1) { receivedFrame };

                                                        // The batch grows only from the front of the list
                                                        // and stops at the first frame that does not match,
                                                        // so order is kept. Example: pending [P1 base 10, P2
                                                        // base 10, K, P3 base 10] gives the batch {P1, P2}
                                                        // and leaves K first in the list.
                                                        while (_pendingRemoteFrames.Count > 0)
                                                        {
                                                                var nextFrame = _pendingRemoteFrames[0];
                                                                if (nextFrame.SessionId != receivedFrame.SessionId)
                                                                {
                                                                        break;
                                                                }

                                                                var nextTilePatch = nextFrame.Frame.TilePatch;
                                                                // A frame joins only if it is an incremental patch
                                                                // with the same base sequence, pixel size and tile
                                                                // size as the first. Any change in those would need
                                                                // a different surface or base.
                                                                if (nextTilePatch == null
                                                                        || !nextTilePatch.IsIncremental
                                                                        || nextTilePatch.BaseFrameSequence != firstTilePatch.BaseFrameSequence
                                                                        || nextFrame.Frame.PixelWidth != receivedFrame.Frame.PixelWidth
                                                                        || nextFrame.Frame.PixelHeight != receivedFrame.Frame.PixelHeight
                                                                        || nextTilePatch.TileSize != firstTilePatch.TileSize)
                                                                {
                                                                        break;
                                                                }

                                                                incrementalBatch.Add(nextFrame);
                                                                _pendingRemoteFrames.RemoveAt(0);
                                                        }

                                                        batchRenderingPayloadOwners = incrementalBatch;

                                                        // Looks past the batch for a queued frame that
                                                        // carries neither a tile patch nor an H.264 patch.
                                                        // If one exists, the batch is dropped without
                                                        // drawing and that later frame is handled on its
                                                        // own.
                                                        for (var i = 0; i < _pendingRemoteFrames.Count; i++)
                                                        {
                                                                var queuedFrame = _pendingRemoteFrames[i].Frame;
                                                                if (queuedFrame.TilePatch == null && queuedFrame.H264Patch == null)
                                                                {
                                                                        batchNeedsSerialFallback = true;
                                                                        break;
                                                                }
                                                        }
                                                }
                                                else if (receivedFrame.Frame.H264Patch != null)
                                                {
                                                        // H.264 batches group frames of the same session and
                                                        // pixel size that all carry an H.264 patch. Unlike
                                                        // tile batches, they have no base-sequence
                                                        // condition.
                                                        h264Batch = new List<ScreenFrameReceivedEventArgs>(1) { receivedFrame };

                                                        while (_pendingRemoteFrames.Count > 0)
                                                        {
                                                                var next = _pendingRemoteFrames[0];
                                                                if (next.SessionId != receivedFrame.SessionId
                                                                        || next.Frame.H264Patch == null
                                                                        || next.Frame.PixelWidth != receivedFrame.Frame.PixelWidth
                                                                        || next.Frame.PixelHeight != receivedFrame.Frame.PixelHeight)
                                                                {
                                                                        break;
                                                                }
                                                                h264Batch.Add(next);
                                                                _pendingRemoteFrames.RemoveAt(0);
                                                        }

                                                        batchRenderingPayloadOwners = h264Batch;

                                                        // Same check as for tile batches: a later frame with
                                                        // no patch of either kind makes this batch be
                                                        // dropped without decoding.
                                                        for (var i = 0; i < _pendingRemoteFrames.Count; i++)
                                                        {
                                                                var queuedFrame = _pendingRemoteFrames[i].Frame;
                                                                if (queuedFrame.TilePatch == null
                                                                        && queuedFrame.H264Patch == null)
                                                                {
                                                                        batchNeedsSerialFallback = true;
                                                                        break;
                                                                }
                                                        }
                                                }
                                        }
                                }

                                // Waiting for both kinds of flush gives frames time to arrive and
                                // lets the exit check at the top see cleared fields.
                                if (hasMore)
                                {
                                        await EnsureCurrentIncrementalFlushAsync();
                                        await EnsureCurrentH264FlushAsync();
                                        continue;
                                }

                                if (h264Batch != null)
                                {
                                        // Tile batches queued earlier are flushed first, so they
                                        // reach the screen before H.264 output from frames that
                                        // came after them.
                                        await EnsureCurrentIncrementalFlushAsync();

                                        // The batch is dropped but still acknowledged, so its
                                        // frames are accounted for without being decoded.
                                        if (!CanDisplayRemoteFrame(receivedFrame!) || batchNeedsSerialFallback)
                                        {
                                                await EnsureCurrentH264FlushAsync();

                                                foreach (var h264Frame in h264Batch)
                                                {
                                                        ClearTilePayload(h264Frame.Frame);
                                                        h264Frame.MarkAccepted();
                                                }

                                                batchRenderingPayloadOwners = null;
                                                renderingPayloadOwner = null;
                                                continue;
                                        }

                                        // Within one session the higher of the operator's and the
                                        // loop's own sequence is used; a new session uses only the
                                        // operator's value. Example: same session, operator 40,
                                        // local 45 gives 45; a different session gives 40.
                                        var minPresentSequence = receivedFrame!.SessionId == lastPresentedH264SessionId
                                                ? Math.Max(
                                                        _operator.LastPresentedFrameSequence,
                                                        lastPresentedH264FrameSequence)
                                                : _operator.LastPresentedFrameSequence;
                                        // Decoding runs on the thread pool while the batch owners
                                        // stay set, so a throw during decoding releases and
                                        // acknowledges the whole batch in the catch block.
                                        var decodeResult = await Task.Run(() =>
                                                DecodeRemoteH264Batch(h264Batch, minPresentSequence));

                                        // From here the paths below release these frames
                                        // themselves.
                                        batchRenderingPayloadOwners = null;
                                        renderingPayloadOwner = null;

                                        // The previous present task must finish before the scratch
                                        // buffers are swapped below and before a new present task
                                        // replaces the field.
                                        await EnsureCurrentH264FlushAsync();

                                        // A failed decode drops the batch. A resync is skipped
                                        // while closing or when a full replacement frame is
                                        // already pending. It asks for a full screen when
                                        // `_remoteTileBitmap` is null and otherwise asks for an
                                        // H.264-only resync.
                                        if (!decodeResult.Succeeded)
                                        {
                                                foreach (var h264Frame in h264Batch)
                                                {
                                                        ClearTilePayload(h264Frame.Frame);
                                                        h264Frame.MarkAccepted();
                                                }

                                                if (!_closing && !HasPendingFullReplacementFrame())
                                                {
                                                        if (_remoteTileBitmap == null)
                                                        {
                                                                _ = RequestRemoteScreenResyncAsync();
                                                        }
                                                        else
                                                        {
                                                                _ = RequestRemoteH264ResyncAsync();
                                                        }
                                                }

                                                continue;
                                        }

                                        // A successful decode resets the count of consecutive
                                        // H.264-only resync failures.
                                        Interlocked.Exchange(ref _consecutiveH264OnlyResyncFailures, 0);

                                        // Every frame in the batch is recorded as decoded,
                                        // including those that will not be shown.
                                        for (var i = 0; i < h264Batch.Count; i++)
                                        {
                                                _operator.RecordFrameDecoded(h264Batch[i].Frame.Sequence);
                                        }

                                        // A negative index means the decode result has no frame to
                                        // show; the bookkeeping loops below still acknowledge the
                                        // batch.
                                        if (decodeResult.LastDisplayableIndex >= 0)
                                        {
                                                var mergedDirtyRects = decodeResult.MergedDirtyRects;
                                                // The two scratch buffers are swapped instead of
                                                // copied: the freshly decoded pixels become the
                                                // present buffer and the old present buffer becomes
                                                // the next decode target. Both gates are held for
                                                // the swap, decode gate first.
                                                if (mergedDirtyRects is { Length: > 0 })
                                                {
                                                        lock (_remoteH264DecodeGate)
                                                        lock (_remoteH264PresentGate)
                                                        {
                                                                (_remoteH264DecodeScratchBgr24, _remoteH264PresentScratchBgr24) =
                                                                        (_remoteH264PresentScratchBgr24, _remoteH264DecodeScratchBgr24);
                                                        }

                                                        // Once decoding has finished, the compressed
                                                        // payloads are cleared before the UI task runs;
                                                        // acknowledgement happens later, inside that task.
                                                        foreach (var h264Frame in h264Batch)
                                                        {
                                                                ClearTilePayload(h264Frame.Frame);
                                                        }

                                                        var batchToPresent = h264Batch;
                                                        var lastDisplayableIndex = decodeResult.LastDisplayableIndex;
                                                        var tileCount = decodeResult.ModifiedTileCount;

                                                        // A new session resets the local record. Within the
                                                        // same session the maximum is kept, so an older
                                                        // batch never lowers it.
                                                        if (lastPresentedH264SessionId != batchToPresent[lastDisplayableIndex].SessionId)
                                                        {
                                                                lastPresentedH264SessionId =
                                                                        batchToPresent[lastDisplayableIndex].SessionId;
                                                                lastPresentedH264FrameSequence =
                                                                        batchToPresent[lastDisplayableIndex].Frame.Sequence;
                                                        }
                                                        else
                                                        {
                                                                lastPresentedH264FrameSequence =
                                                                        Math.Max(
                                                                                lastPresentedH264FrameSequence,
                                                                                batchToPresent[lastDisplayableIndex].Frame.Sequence);
                                                        }

                                                        // The present task draws the batch, requests a full
                                                        // resync if that fails, and only then acknowledges
                                                        // every frame. The `continue` below skips the shared
                                                        // bookkeeping after this branch, so this path does
                                                        // not call `RecordFramePresented` here.
                                                        var presentTask = Dispatcher.InvokeAsync(() =>
                                                        {
                                                                // False means the surface was not seeded or no
                                                                // longer matches, so a fresh frame is requested.
                                                                if (!DisplayRemoteH264Batch(batchToPresent, lastDisplayableIndex, mergedDirtyRects, tileCount)
                                                                        && !_closing)
                                                                {
                                                                        _ = RequestRemoteScreenResyncAsync();
                                                                }

                                                                foreach (var patch in batchToPresent)
                                                                {
                                                                        patch.MarkAccepted();
                                                                }
                                                        }, RemoteFramePresentationPriority);

                                                        // Stored so the next H.264 batch, the idle wait or
                                                        // the finally block awaits it.
                                                        pendingH264UiFlush = presentTask.Task;
                                                        continue;
                                                }
                                                else
                                                {
                                                        // No dirty rectangles means no pixels changed, so
                                                        // the last displayable frame is recorded as
                                                        // presented with an empty draw callback instead of a
                                                        // UI task.
                                                        var lastDisplayed = h264Batch[decodeResult.LastDisplayableIndex];

                                                        if (lastPresentedH264SessionId != lastDisplayed.SessionId)
                                                        {
                                                                lastPresentedH264SessionId = lastDisplayed.SessionId;
                                                                lastPresentedH264FrameSequence =
                                                                        lastDisplayed.Frame.Sequence;
                                                        }
                                                        else
                                                        {
                                                                lastPresentedH264FrameSequence =
                                                                        Math.Max(
                                                                                lastPresentedH264FrameSequence,
                                                                                lastDisplayed.Frame.Sequence);
                                                        }

                                                        _operator.TryPresentIncrementalPatch(
                                                                lastDisplayed.SessionId,
                                                                lastDisplayed.Frame.Sequence,
                                                                () => { });
                                                }
                                        }

                                        // Reached when nothing needed drawing: every frame in the
                                        // batch is recorded as presented, then cleared and
                                        // acknowledged here.
                                        for (var i = 0; i < h264Batch.Count; i++)
                                        {
                                                _operator.RecordFramePresented(h264Batch[i].Frame);
                                        }

                                        foreach (var h264Frame in h264Batch)
                                        {
                                                ClearTilePayload(h264Frame.Frame);
                                                h264Frame.MarkAccepted();
                                        }

                                        continue;
                                }

                                if (incrementalBatch != null)
                                {
                                        // Any H.264 present in flight finishes first, so it
                                        // reaches the screen before tiles from later frames.
                                        await EnsureCurrentH264FlushAsync();

                                        // Same drop rule as for H.264 batches: the frames are
                                        // cleared and acknowledged without being prepared.
                                        if (!CanDisplayRemoteFrame(receivedFrame!) || batchNeedsSerialFallback)
                                        {
                                                foreach (var queuedFrame in incrementalBatch)
                                                {
                                                        ClearTilePayload(queuedFrame.Frame);
                                                        queuedFrame.MarkAccepted();
                                                }

                                                batchRenderingPayloadOwners = null;
                                                renderingPayloadOwner = null;
                                                continue;
                                        }

                                        // Preparation is moved to the thread pool only when some
                                        // frame carries JPEG tile bytes. Without them the batch is
                                        // prepared inline, without switching threads.
                                        var batchHasJpegPatch = false;
                                        for (var i = 0; i < incrementalBatch.Count; i++)
                                        {
                                                var frame = incrementalBatch[i].Frame;
                                                if (frame.ImageFormat == WirePayloadKind.JpegTiles
                                                        && frame.ImageBytes.Length > 0)
                                                {
                                                        batchHasJpegPatch = true;
                                                        break;
                                                }
                                        }

                                        // The flag is read once before preparation, so the whole
                                        // batch is prepared with the same setting.
                                        var allowHalfScale =
                                                _operator.JpegTileMotionHalfScaleV1Enabled;
                                        PreparedIncrementalTileBatch prepared;
                                        if (batchHasJpegPatch)
                                        {
                                                prepared = await Task.Run(() =>
                                                        PrepareIncrementalTileBatch(incrementalBatch, allowHalfScale));
                                        }
                                        else
                                        {
                                                prepared = PrepareIncrementalTileBatch(incrementalBatch, allowHalfScale);
                                        }

                                        // The ready item now holds the batch's payloads. If it is
                                        // never flushed, the finally block releases it.
                                        var readyItem = new ReadyIncrementalRenderItem(incrementalBatch, prepared);

                                        batchRenderingPayloadOwners = null;
                                        renderingPayloadOwner = null;

                                        // Only JPEG tile frames are recorded as decoded here.
                                        for (var i = 0; i < incrementalBatch.Count; i++)
                                        {
                                                if (incrementalBatch[i].Frame.ImageFormat == WirePayloadKind.JpegTiles)
                                                {
                                                        _operator.RecordFrameDecoded(incrementalBatch[i].Frame.Sequence);
                                                }
                                        }

                                        // A flush that has already finished is cleared, or
                                        // followed up if items are left; otherwise the check below
                                        // would treat it as still running and start no flush for
                                        // this item.
                                        if (pendingIncrementalUiFlush?.IsCompleted == true)
                                        {
                                                await EnsureCurrentIncrementalFlushAsync();
                                        }

                                        var shouldStartFlush = false;
                                        var readyQueueCount = 0;
                                        // The item is enqueued under the gate. A new flush is
                                        // started only if none is outstanding; otherwise the
                                        // running flush, or the follow-up started when it is
                                        // awaited, presents it.
                                        lock (_remoteFrameGate)
                                        {
                                                readyIncrementalQueue.Enqueue(readyItem);
                                                readyQueueCount = readyIncrementalQueue.Count;
                                                if (pendingIncrementalUiFlush == null)
                                                {
                                                        shouldStartFlush = true;
                                                }
                                        }

                                        if (shouldStartFlush)
                                        {
                                                pendingIncrementalUiFlush = StartIncrementalUiFlush();
                                        }

                                        // With two or more prepared batches waiting, the loop
                                        // stops and waits for the UI to drain them. This limits
                                        // how far preparation can run ahead of presentation.
                                        if (readyQueueCount >= 2)
                                        {
                                                await EnsureCurrentIncrementalFlushAsync();
                                        }

                                        continue;
                                }

                                // Frames handled one at a time wait for all batch output ahead of
                                // them to be presented first.
                                await EnsureCurrentIncrementalFlushAsync();
                                await EnsureCurrentH264FlushAsync();

                                // A frame that cannot be displayed has its full payload cleared
                                // and is acknowledged without decoding.
                                if (!CanDisplayRemoteFrame(receivedFrame!))
                                {
                                        ClearFramePayload(receivedFrame!.Frame);
                                        receivedFrame.MarkAccepted();
                                        renderingPayloadOwner = null;
                                        continue;
                                }

                                // Only a non-incremental tile patch gets here, since incremental
                                // ones were batched above. If a newer frame is already pending,
                                // this patch is skipped.
                                if (receivedFrame!.Frame.TilePatch != null)
                                {
                                        if (HasNewerPendingRemoteFrame(receivedFrame.Frame.Sequence))
                                        {
                                                ClearTilePayload(receivedFrame.Frame);
                                                renderingPayloadOwner = null;
                                                continue;
                                        }

                                        var patchApplied = false;
                                        // The result is written on the UI thread and read only
                                        // after this await has returned.
                                        await Dispatcher.InvokeAsync(() => patchApplied = DisplayRemoteTilePatch(receivedFrame), RemoteFramePresentationPriority);

                                        ClearTilePayload(receivedFrame.Frame);

                                        // A patch that was not applied leaves the screen out of
                                        // step with the sender, so a full refresh is requested.
                                        if (!patchApplied && !_closing)
                                        {
                                                _ = RequestRemoteScreenResyncAsync();
                                        }

                                        renderingPayloadOwner = null;
                                        continue;
                                }

                                // The key-frame path handles non-preview frames that need a
                                // display acknowledgement, and all non-preview frames while the
                                // transfer mode is `TileDeltaBgr24V1`.
                                if (!receivedFrame.Frame.IsMotionPreview
                                        && (receivedFrame.Frame.RequiresDisplayAcknowledgement
                                                || _operator.ScreenTransferMode == ScreenTransferMode.TileDeltaBgr24V1))
                                {
                                        // A key frame without an acknowledgement requirement is
                                        // skipped when a full replacement frame is already
                                        // pending.
                                        if (!receivedFrame.Frame.RequiresDisplayAcknowledgement
                                                && HasPendingFullReplacementFrame())
                                        {
                                                ClearFramePayload(receivedFrame.Frame);
                                                renderingPayloadOwner = null;
                                                continue;
                                        }

                                        // Decoding runs off the UI thread; key-frame pixels are
                                        // kept for the surface only when
                                        // `IncrementalTileDeltaV2Enabled` is off.
                                        var decodedKeyFrame = await Task.Run(() => DecodeRemoteKeyFrame(receivedFrame.Frame));
                                        _operator.RecordFrameDecoded(receivedFrame.Frame.Sequence);
                                        var retainKeyFramePixels = !_operator.IncrementalTileDeltaV2Enabled;
                                        var installed = false;
                                        await Dispatcher.InvokeAsync(() => installed = DisplayRemoteTileKeyFrame(receivedFrame, decodedKeyFrame, retainKeyFramePixels), RemoteFramePresentationPriority);
                                        // The key frame is acknowledged whether or not it was
                                        // installed; a failed install is followed by a full screen
                                        // resync.
                                        receivedFrame.MarkAccepted();

                                        if (!installed && !_closing)
                                        {
                                                _ = RequestRemoteScreenResyncAsync();
                                        }

                                        renderingPayloadOwner = null;
                                        continue;
                                }

                                // A motion preview is skipped when a newer frame is already
                                // pending.
                                if (receivedFrame.Frame.IsMotionPreview && HasNewerPendingRemoteFrame(receivedFrame.Frame.Sequence))
                                {
                                        ClearTilePayload(receivedFrame.Frame);
                                        renderingPayloadOwner = null;
                                        continue;
                                }

                                // After the decode, the list is checked again, since a newer frame
                                // may have arrived while decoding ran; the presentation policy
                                // decides from that whether this frame is still shown.
                                var decodedImage = await Task.Run(() => DecodeRemoteFrame(receivedFrame.Frame));
                                _operator.RecordFrameDecoded(receivedFrame.Frame.Sequence);
                                if (!RemoteFramePresentationPolicy.ShouldPresent(HasNewerPendingRemoteFrame(receivedFrame.Frame.Sequence)))
                                {
                                        renderingPayloadOwner = null;
                                        continue;
                                }

                                await Dispatcher.InvokeAsync(() => DisplayRemoteFrame(receivedFrame, decodedImage), RemoteFramePresentationPriority);
                                renderingPayloadOwner = null;
                        }
                }
                catch (Exception ex) when (!IsFatalException(ex))
                {
                        // A held batch is cleared and acknowledged frame by frame, and a full
                        // resync is always requested, since the surface may now be partly updated.
                        if (batchRenderingPayloadOwners != null)
                        {
                                foreach (var queuedFrame in batchRenderingPayloadOwners)
                                {
                                        ClearTilePayload(queuedFrame.Frame);
                                        queuedFrame.MarkAccepted();
                                }

                                _ = RequestRemoteScreenResyncAsync();
                        }
                        else if (renderingPayloadOwner != null)
                        {
                                ClearFramePayload(renderingPayloadOwner.Frame);
                                renderingPayloadOwner.MarkAccepted();

                                // For a single frame, a resync is requested only when the screen
                                // depends on it: it needed an acknowledgement, it was a tile
                                // patch, or the tile-delta transfer mode is on.
                                if (renderingPayloadOwner.Frame.RequiresDisplayAcknowledgement
                                        || renderingPayloadOwner.Frame.TilePatch != null
                                        || _operator.ScreenTransferMode == ScreenTransferMode.TileDeltaBgr24V1)
                                {
                                        _ = RequestRemoteScreenResyncAsync();
                                }
                        }

                        // The failure toast is posted at Background priority and not awaited, so
                        // the loop can finish its cleanup first.
                        if (!_closing)
                        {
                                Dispatcher.BeginInvoke(
                                        new Action(ShowRemoteFrameDisplayFailedToast),
                                        DispatcherPriority.Background);
                        }
                }
                finally
                {
                        // Outstanding UI work is awaited before the ready queue is drained, so no
                        // flush is still reading it. Non-fatal errors are ignored so cleanup still
                        // runs.
                        if (pendingIncrementalUiFlush != null)
                        {
                                try
                                {
                                        await pendingIncrementalUiFlush;
                                }
                                catch (Exception ex) when (!IsFatalException(ex))
                                {
                                }
                        }

                        if (pendingH264UiFlush != null)
                        {
                                try
                                {
                                        await pendingH264UiFlush;
                                }
                                catch (Exception ex) when (!IsFatalException(ex))
                                {
                                }
                        }

                        List<ReadyIncrementalRenderItem>? drainedReady = null;
                        List<ScreenFrameReceivedEventArgs>? drainedPending = null;

                        bool continueRendering;
                        // Leftovers are collected under the gate; pending frames are taken only
                        // when closing, since otherwise they belong to the restarted loop.
                        lock (_remoteFrameGate)
                        {
                                if (readyIncrementalQueue.Count > 0)
                                {
                                        drainedReady = new List<ReadyIncrementalRenderItem>(readyIncrementalQueue.Count);
                                        foreach (var item in readyIncrementalQueue)
                                        {
                                                drainedReady.Add(item);
                                        }
                                        readyIncrementalQueue.Clear();
                                }

                                if (_closing && _pendingRemoteFrames.Count > 0)
                                {
                                        drainedPending = _pendingRemoteFrames.ToList();
                                        _pendingRemoteFrames.Clear();
                                }

                                // The running flag is cleared and, if needed, set again within one
                                // hold of the gate, so code that reads it under the gate never
                                // sees a gap before the restart.
                                _remoteFrameLoopRunning = false;
                                continueRendering = !_closing && _pendingRemoteFrames.Count > 0;
                                if (continueRendering)
                                {
                                        _remoteFrameLoopRunning = true;
                                }
                        }

                        // Prepared batches that were never flushed release their payloads outside
                        // the lock, without being acknowledged.
                        if (drainedReady != null)
                        {
                                foreach (var stale in drainedReady)
                                {
                                        stale.ReleaseAllPayloadsAndDispose(markAccepted: false);
                                }
                        }

                        // Frames still pending at close are cleared and acknowledged.
                        if (drainedPending != null)
                        {
                                foreach (var pending in drainedPending)
                                {
                                        ClearFramePayload(pending.Frame);
                                        pending.MarkAccepted();
                                }
                        }

                        // A fresh loop instance is started without awaiting it; the running flag
                        // was already set for it above.
                        if (continueRendering)
                        {
                                _ = RenderRemoteFramesAsync();
                        }
                }
        }
}
