/*
 * Runs the host's screen-streaming loop for one session. Each pass captures the desktop, projects
 * it onto the selected monitor, and sends exactly one of these: an H.264 access unit, a downscaled
 * JPEG motion preview, a tile patch against the installed reference, a full JPEG keyframe, or,
 * when the pixels are unchanged, an optional cursor-only patch. The tile encoder keeps the
 * reference frame that patches are built against; keyframe sends install it and patch sends commit
 * to it, so every send must stay paired with its encoder update. Every write holds _sendGate,
 * re-checks that the session is connected with ViewScreen permission, and registers the frame with
 * the acknowledgement tracker. Preview pixels and encoded JPEG buffers are zeroed once they are no
 * longer needed.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace RemoteSupport.App.Services;

public sealed partial class HostSessionEngine : IAsyncDisposable
{
    /// <summary>
    /// The outer loop runs once per output frame and the inner loop once per capture attempt. In
    /// the inner loop, continue means capture again and break means the frame is done. The method
    /// returns on cancellation, or when a send finds that the session is no longer connected or no
    /// longer has ViewScreen permission. The feature flags pick the tile size, the keyframe ratio,
    /// and which output lanes can be used.
    /// </summary>
    private async Task CaptureTileDeltaLoopAsync(
        SslStream stream,
        Guid sessionId,
        IBgr24ScreenCaptureService screenCapture,
        FrameAcknowledgementTracker frameAcknowledgements,
        ProcessedInputTracker processedInputs,
        ScreenResyncSignal resyncSignal,
        bool motionPreviewJpegV1Enabled,
        bool incrementalTileDeltaV2Enabled,
        bool jpegTileDeltaV3Enabled,
        bool jpegTileMotionHalfScaleV1Enabled,
        bool h264HybridStreamV1Enabled,
        bool webRtcTransportV1Enabled,
        SessionUdpMediaState udpMediaState,
        bool remoteCursorV1Enabled,
        SessionMonitorSelectionState monitorSelection,
        CancellationToken cancellationToken)
    {
        // Capture settings specific to tile deltas win when they are configured; otherwise the
        // general screen-capture settings are used for both capture and full keyframes.
        var captureSettings = _options.TileDeltaScreenCapture ?? _options.ScreenCapture;
        using var monitorProjector = new MonitorSubregionProjector();
        // With v3 on, the v3 tile size and a ratio of 1 are passed. Otherwise v2 passes the
        // incremental ratio and v1 the default ratio. The time provider and half-scale flag are
        // passed through unchanged.
        using var encoder = new Bgr24TileDeltaEncoder(
            jpegTileDeltaV3Enabled ? Bgr24TileDeltaEncoder.DefaultV3TileSize : Bgr24TileDeltaEncoder.DefaultTileSize,
            jpegTileDeltaV3Enabled ? 1d : incrementalTileDeltaV2Enabled ? Bgr24TileDeltaEncoder.DefaultIncrementalKeyFrameDirtyRatio : Bgr24TileDeltaEncoder.DefaultKeyFrameDirtyRatio,
            incrementalTileDeltaV2Enabled,
            jpegTileDeltaV3Enabled,
            _timeProvider,
            jpegTileMotionHalfScaleV1Enabled);
        // The H.264 encoder exists only when the hybrid flag is on. Every later use is guarded by
        // a null-conditional or a pattern such as IsAvailable, StreamEpoch, or useH264KeyLane,
        // which is only set after IsAvailable was checked.
        using var h264Encoder = h264HybridStreamV1Enabled ? new MediaFoundationH264Encoder() : null;
        // Previews reuse the capture settings but take the smaller of the configured and preview
        // dimension caps. For example, a configured maximum larger than MotionPreviewMaxDimension
        // is reduced to that cap. Previews also use their own JPEG quality.
        var previewSettings = captureSettings with
        {
            MaxEncodedDimension = Math.Min(captureSettings.MaxEncodedDimension, MotionPreviewMaxDimension),
            JpegQuality = MotionPreviewJpegQuality
        };
        // Preview mode survives across frames. Once it is entered it continues while
        // useMotionPreview holds, and leaving it forces a keyframe.
        var motionPreviewActive = false;
        var cursorSync = new CursorSyncState();
        // Holds a copy of the pixels last sent as a preview, so an identical surface is not
        // encoded and sent again.
        byte[]? lastMotionPreviewPixels = null;
        // The geometry and monitor of the installed keyframe. A change in any of the three sets
        // needsTileKeyFrame, because a patch against a reference of another size or monitor could
        // not apply.
        var installedPixelWidth = 0;
        var installedPixelHeight = 0;
        var installedMonitorIndex = -1;
        // Advanced by reference through NextWireSequence on every send. The cursor-only check
        // compares the larger of this value + 1 and the surface sequence against the encoder's
        // base sequence.
        var lastWireFrameSequence = 0L;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // In v2, acknowledgements are drained before this frame's decisions, so credit and
                // throttle checks see the viewer's latest progress.
                if (incrementalTileDeltaV2Enabled) frameAcknowledgements.DrainAcknowledged();
                // Taken outside the inner loop, so cadence is measured from the first capture
                // attempt and includes any recapture waits.
                var frameStartedAt = _timeProvider.GetTimestamp();
                // Every recapture check requires this to be zero and then increments it, so a
                // frame is captured at most twice.
                var recaptureAttempts = 0;

                while (!cancellationToken.IsCancellationRequested)
                {
                    // The processed-input sequence and capture hint are snapshotted before
                    // capture. Whatever gets sent reports this sequence, and it is passed to
                    // MarkVisualResponseSent and the cadence delay.
                    var inputCapture = await PrepareInputCaptureAsync(processedInputs, cancellationToken).ConfigureAwait(false);
                    var processedInputAtCaptureStart = inputCapture.ProcessedInputSequence;
                    var captureHintAtCaptureStart = inputCapture.CaptureHintGeneration;
                    // Read the selected monitor before grabbing pixels.
                    var currentMonitorIndex = monitorSelection.SelectedMonitorIndex;
                    var capturedSurface = await screenCapture
                        .CaptureVirtualDesktopBgr24Async(captureSettings, cancellationToken)
                        .ConfigureAwait(false);
                    // Project the monitor selection into a sub-region surface.
                    using var surface = monitorProjector.ProjectSurface(capturedSurface, monitorSelection);
                    // v1 only: if input was processed while the screen was being captured, the
                    // pixels may predate its effect. The loop waits for input to settle and
                    // captures once more.
                    if (!incrementalTileDeltaV2Enabled && recaptureAttempts == 0 && processedInputs.Current != processedInputAtCaptureStart)
                    {
                        recaptureAttempts++;
                        await DelayForInputSettleAsync(processedInputs, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // The generation is read once, so the IsPending check here and the Complete
                    // call after a keyframe refer to the same snapshot.
                    var resyncGeneration = resyncSignal.Snapshot;
                    var resyncPending = resyncSignal.IsPending(resyncGeneration);
                    // An expired, unacknowledged UDP keyframe forces an H.264 recovery frame.
                    var lossResync = udpMediaState.Channel?.ConsumeExpiredUnackedKeyFrame() ?? false;
                    var h264ResyncGeneration = resyncSignal.H264Snapshot;
                    // A pending full resync takes precedence, because it leads to a JPEG keyframe
                    // instead. An H.264 keyframe is forced only without one, and only on a pending
                    // H.264 resync or a UDP keyframe that expired unacknowledged.
                    var forceH264KeyFrame = !resyncPending && (resyncSignal.IsH264Pending(h264ResyncGeneration) || lossResync);
                    // For example, switching from a 1920x1080 monitor to a 2560x1440 one changes
                    // both dimensions and the index, so the next frame must be a tile keyframe.
                    var needsTileKeyFrame = !encoder.HasKeyFrame
                        || currentMonitorIndex != installedMonitorIndex
                        || surface.PixelWidth != installedPixelWidth
                        || surface.PixelHeight != installedPixelHeight;
                    // In v2, recentDrag also counts scroll or drag motion within
                    // MotionPreviewRestoreDelay, and wheel input within ScrollH264MotionWindow. v1
                    // counts drags only.
                    var recentMouseWheel = processedInputs.HasRecentWheelInput(ScrollH264MotionWindow);
                    var recentDrag = incrementalTileDeltaV2Enabled
                        ? processedInputs.HasRecentScrollOrDragMotion(MotionPreviewRestoreDelay) || recentMouseWheel
                        : processedInputs.HasRecentDrag(MotionPreviewRestoreDelay);
                    // Compact WAN handling applies only with v3, and only while the tracker
                    // reports high latency or congestion. It feeds Prepare, the refinement delay
                    // and the tile cap.
                    var preferCompactWan = jpegTileDeltaV3Enabled && frameAcknowledgements.IsHighLatencyOrCongestedWan;

                    // Passed to TryInspectMotionForH264; the lane counts as open with WebRTC, an
                    // active UDP channel, or a recent drag.
                    var h264LaneOpen = webRtcTransportV1Enabled || udpMediaState.Channel is { IsActive: true } || recentDrag;
                    ScreenDirtyRect[]? h264DirtyRects = null;
                    var useH264KeyLane = false;
                    // H.264 is considered only on top of an installed tile keyframe and when no
                    // full resync or tile keyframe is needed. Those cases fall through to the JPEG
                    // keyframe path below.
                    if (h264Encoder is { IsAvailable: true }
                        && encoder.HasKeyFrame
                        && !resyncPending
                        && !needsTileKeyFrame)
                    {
                        // On a forced H.264 keyframe the inspection result is discarded, and the
                        // recovery rects come from the encoder. If there are none, the lane is not
                        // used and the frame continues down the tile path.
                        if (forceH264KeyFrame)
                        {
                            encoder.TryInspectMotionForH264(surface, true, out _, out _, true, webRtcTransportV1Enabled);
                            h264DirtyRects = encoder.BuildH264RecoveryDirtyRects();
                            useH264KeyLane = h264DirtyRects.Length > 0;
                        }
                        else if (encoder.TryInspectMotionForH264(surface, recentDrag, out var inspectedDirtyRects, out _, h264LaneOpen, webRtcTransportV1Enabled))
                        {
                            h264DirtyRects = inspectedDirtyRects;
                            useH264KeyLane = true;
                        }
                    }

                    // Bitrate is adjusted only for WebRTC transport, and only when an H.264 frame
                    // is about to be encoded.
                    if (useH264KeyLane && webRtcTransportV1Enabled)
                    {
                        AdjustH264BitrateForTransport(h264Encoder!, udpMediaState, frameAcknowledgements);
                    }

                    if (useH264KeyLane)
                    {
                        // Every size check here leaves one byte beyond the payload within
                        // MaxFrameBytes. A failed, empty or oversized encode does not end the
                        // frame; it falls through to the preview and tile paths in the same pass.
                        if (h264Encoder!.TryEncode(surface.Pixels.Span, surface.PixelWidth, surface.PixelHeight, h264DirtyRects!, forceH264KeyFrame, out var accessUnit)
                            && accessUnit.AnnexBBytes.Length > 0
                            && accessUnit.AnnexBBytes.Length + 1 <= _options.MaxFrameBytes)
                        {
                            var wireSequence = NextWireSequence(surface.Sequence, ref lastWireFrameSequence);
                            var h264Send = await SendH264FrameAsync(
                                stream,
                                sessionId,
                                wireSequence,
                                surface.CapturedAt,
                                surface.PixelWidth,
                                surface.PixelHeight,
                                accessUnit,
                                processedInputAtCaptureStart,
                                frameAcknowledgements,
                                udpMediaState,
                                remoteCursorV1Enabled,
                                cursorSync,
                                cancellationToken,
                                includeRollingCopyRects: lossResync).ConfigureAwait(false);
                            // The H.264 resync is completed only when this frame was the forced
                            // keyframe. The tile encoder then receives the access unit's dirty
                            // rects, which keeps it in step with what H.264 covered.
                            if (!h264Send.sent) return; // session lost/permission changed
                            if (forceH264KeyFrame) resyncSignal.CompleteH264(h264ResyncGeneration);
                            encoder.RecordH264StreamedFrame(surface, accessUnit.DirtyRects);
                            processedInputs.MarkVisualResponseSent(processedInputAtCaptureStart);
                            // Input-urgent bypass is off here. The minimum interval is the UDP
                            // motion interval when the key lane delivered or WebRTC is in use. On
                            // a high-latency WAN it is the half-scale interval, otherwise there is
                            // none.
                            await DelayForFrameCadenceAsync(frameStartedAt, processedInputs, processedInputAtCaptureStart, captureHintAtCaptureStart, cancellationToken,
                                allowInputUrgentBypass: false,
                                refinementDelay: ComputeEffectiveRefinementDelay(encoder, processedInputs, preferCompactWan),
                                minimumFrameInterval: h264Send.h264KeyLaneDelivered || webRtcTransportV1Enabled
                                    ? MinimumUdpMotionFrameInterval
                                    : frameAcknowledgements.IsHighLatencyWan ? MinimumHalfScaleWanMotionFrameInterval : null).ConfigureAwait(false);
                            break;
                        }
                    }

                    // Preview mode continues only when v3 is off, preview is already active, a
                    // drag is recent, and no keyframe is needed. Prepare is skipped, and Unchanged
                    // is only a placeholder.
                    var useMotionPreview = !jpegTileDeltaV3Enabled && motionPreviewActive && recentDrag && !resyncPending && !needsTileKeyFrame;
                    // Computed before Prepare, because whether it is above zero is one of the
                    // flags Prepare receives.
                    var refinementDelayForCadence = ComputeEffectiveRefinementDelay(encoder, processedInputs, preferCompactWan);
                    PreparedBgr24TilePatch? preparedPatch = null;
                    // A pending resync maps straight to KeyFrameRequired, and preview mode to the
                    // Unchanged placeholder; in both cases Prepare is not called and preparedPatch
                    // stays null. Otherwise Prepare gets the v3-drag flag, the compact-WAN flag, a
                    // flag set by a drag or a positive refinement delay, and a tile cap only in
                    // compact WAN.
                    var preparation = resyncPending
                        ? TileDeltaPreparationKind.KeyFrameRequired
                        : useMotionPreview
                            ? TileDeltaPreparationKind.Unchanged
                            : encoder.Prepare(
                                surface,
                                jpegTileDeltaV3Enabled && recentDrag,
                                preferCompactWan,
                                recentDrag || refinementDelayForCadence > TimeSpan.Zero,
                                preferCompactWan ? Bgr24TileDeltaEncoder.MaxCompactWanScrollRefinementTilesPerFrame : null,
                                out preparedPatch);
                    // Disposes the prepared patch when the inner iteration ends; a null patch is
                    // allowed.
                    using var preparedPatchLease = preparedPatch;
                    // Once preview mode is active, it continues whenever useMotionPreview holds.
                    if ((motionPreviewJpegV1Enabled
                         && !jpegTileDeltaV3Enabled
                         && !motionPreviewActive
                         && encoder.HasKeyFrame
                         && !resyncPending
                         && !needsTileKeyFrame
                         && recentDrag
                         && (preparation == TileDeltaPreparationKind.KeyFrameRequired || (incrementalTileDeltaV2Enabled && IsV2MotionPreviewBeneficial(encoder, preparedPatch))))
                        || useMotionPreview)
                    {
                        motionPreviewActive = true;
                        var previewPixelLength = surface.Pixels.Length;
                        // When the surface matches the last preview byte for byte, nothing is
                        // encoded or sent; only the cadence delay runs.
                        if (lastMotionPreviewPixels is null || lastMotionPreviewPixels.Length != previewPixelLength
                            || !surface.Pixels.Span.SequenceEqual(lastMotionPreviewPixels))
                        {
                            // Windows captures encode directly and report the encoded dimensions.
                            var (previewBytes, previewWidth, previewHeight) = screenCapture is WindowsScreenCaptureService
                                ? WindowsScreenCaptureService.EncodeJpegWithDimensions(
                                    surface.Pixels,
                                    surface.PixelWidth,
                                    surface.PixelHeight,
                                    previewSettings)
                                : (screenCapture.EncodeJpeg(surface, previewSettings),
                                    surface.PixelWidth,
                                    surface.PixelHeight);
                            try
                            {
                                // An empty or oversized preview ends the loop with a protocol
                                // exception; the finally block still zeroes the JPEG bytes.
                                if (previewBytes.Length == 0 || previewBytes.Length + 1 > _options.MaxFrameBytes)
                                    throw new RemoteProtocolException("Captured motion preview exceeds the configured frame limit.");

                                var previewSequence = NextWireSequence(surface.Sequence, ref lastWireFrameSequence);
                                var previewSent = await SendMotionPreviewAsync(
                                    stream,
                                    sessionId,
                                    previewSequence,
                                    surface.CapturedAt,
                                    previewWidth,
                                    previewHeight,
                                    previewBytes,
                                    processedInputAtCaptureStart,
                                    frameAcknowledgements,
                                    remoteCursorV1Enabled,
                                    cursorSync,
                                    cancellationToken).ConfigureAwait(false);
                                // False means the session is no longer connected or no longer
                                // allows screen viewing, so streaming stops.
                                if (!previewSent) return; // session lost/permission changed
                            }
                            finally
                            {
                                CryptographicOperations.ZeroMemory(previewBytes);
                            }

                            processedInputs.MarkVisualResponseSent(processedInputAtCaptureStart);
                            // The copy buffer is reused while the surface length is unchanged. On
                            // a size change, the old buffer is zeroed and a new one allocated
                            // before the copy.
                            if (lastMotionPreviewPixels is null || lastMotionPreviewPixels.Length != previewPixelLength)
                            {
                                if (lastMotionPreviewPixels is not null)
                                    CryptographicOperations.ZeroMemory(lastMotionPreviewPixels);
                                lastMotionPreviewPixels = new byte[previewPixelLength];
                            }

                            surface.Pixels.Span.CopyTo(lastMotionPreviewPixels);
                        }

                        // Preview frames use the default cadence, with no refinement delay or
                        // minimum interval.
                        await DelayForFrameCadenceAsync(frameStartedAt, processedInputs, processedInputAtCaptureStart, captureHintAtCaptureStart, cancellationToken).ConfigureAwait(false);
                        break;
                    }

                    // Preview sends never touch the tile encoder, so its reference no longer
                    // matches the viewer after previews. Leaving preview mode therefore forces a
                    // full keyframe in this same pass.
                    if (motionPreviewActive)
                    {
                        motionPreviewActive = false;
                        if (lastMotionPreviewPixels is not null)
                        {
                            CryptographicOperations.ZeroMemory(lastMotionPreviewPixels);
                            lastMotionPreviewPixels = null;
                        }
                        preparation = TileDeltaPreparationKind.KeyFrameRequired;
                    }

                    // Pixels are unchanged. A cursor-only patch is sent only when v2 and the
                    // remote cursor are on, the next sequence is past the encoder's base, the
                    // tracker has hard credit, and the cursor shape differs from the last one
                    // sent.
                    if (preparation == TileDeltaPreparationKind.Unchanged)
                    {
                        // Cursor-only update when the cursor shape changed but the pixels did not.
                        if (incrementalTileDeltaV2Enabled && remoteCursorV1Enabled && encoder.HasKeyFrame
                            && Math.Max(lastWireFrameSequence + 1, surface.Sequence) > encoder.BaseFrameSequence
                            && frameAcknowledgements.HasHardCredit
                            && SampleCursorShapeDelta(remoteCursorV1Enabled, cursorSync.LastSentShape, out _) is not null)
                        {
                            var cursorOnlySequence = NextWireSequence(surface.Sequence, ref lastWireFrameSequence);
                            // The patch carries the encoder's current base sequence and tile size.
                            // A false result means the session was lost or the permission changed.
                            if (!await TrySendCursorOnlyTilePatchAsync(
                                stream,
                                sessionId,
                                cursorOnlySequence,
                                encoder.BaseFrameSequence,
                                surface.CapturedAt,
                                surface.PixelWidth,
                                surface.PixelHeight,
                                encoder.TileSize,
                                processedInputAtCaptureStart,
                                frameAcknowledgements,
                                remoteCursorV1Enabled,
                                cursorSync,
                                cancellationToken).ConfigureAwait(false)) return; // session lost/permission changed
                        }
                        // The unchanged path still honours the refinement delay, so refinement
                        // work keeps its pacing while the screen is idle.
                        await DelayForFrameCadenceAsync(
                            frameStartedAt,
                            processedInputs,
                            processedInputAtCaptureStart,
                            captureHintAtCaptureStart,
                            cancellationToken,
                            refinementDelay: ComputeEffectiveRefinementDelay(encoder, processedInputs, preferCompactWan)).ConfigureAwait(false);
                        break;
                    }

                    var recaptureBeforeSend = false;
                    // v1 checks again after Prepare, since input may have been processed while the
                    // patch was being built.
                    if (!incrementalTileDeltaV2Enabled && recaptureAttempts == 0 && processedInputs.Current != processedInputAtCaptureStart)
                    {
                        recaptureAttempts++;
                        await DelayForInputSettleAsync(processedInputs, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // Only the patch path sets this; keyframe frames never get WAN motion pacing.
                    var paceWanMotion = false;
                    // Any of these conditions replaces the patch with a full JPEG keyframe.
                    if (preparation == TileDeltaPreparationKind.KeyFrameRequired
                        || preparedPatch is null
                        || incrementalTileDeltaV2Enabled && !jpegTileDeltaV3Enabled && preparedPatch.CompressedBytes.Length > V2KeyFramePromotionPatchBytesThreshold
                        || preparedPatch.UncompressedLength > Bgr24TileDeltaCodec.MaxUncompressedBytes
                        || preparedPatch.PayloadFormat == WirePayloadKind.DeflateBgr24Tiles && preparedPatch.CompressedBytes.Length > Bgr24TileDeltaCodec.MaxCompressedBytes
                        || preparedPatch.CompressedBytes.Length + 1 > _options.MaxFrameBytes)
                    {
                        // Credit is reserved before encoding, so the JPEG is not built while the
                        // tracker has no room for it.
                        await ReserveKeyFrameCreditAsync(frameAcknowledgements, cancellationToken).ConfigureAwait(false);
                        long keyFrameWireSeq = 0;
                        // Keyframes use the full capture settings, not the reduced preview
                        // settings.
                        var keyFrameJpeg = screenCapture.EncodeJpeg(surface, captureSettings);
                        try
                        {
                            if (keyFrameJpeg.Length == 0 || keyFrameJpeg.Length + 1 > _options.MaxFrameBytes)
                                throw new RemoteProtocolException("Captured keyframe exceeds the configured frame limit.");

                            await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                            try
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                // The return ends streaming without sending; the finally blocks
                                // still release the gate and zero the JPEG.
                                if (State != RemoteSessionState.Connected || (GrantedPermissions & SessionPermissions.ViewScreen) == 0)
                                    return;
                                // This is the last v1 input check, made under the gate just before
                                // writing. On a hit, the encoded keyframe is discarded unsent and
                                // keyFrameWireSeq stays 0, but the continue below skips every use
                                // of it.
                                if (!incrementalTileDeltaV2Enabled && recaptureAttempts == 0 && processedInputs.Current != processedInputAtCaptureStart)
                                {
                                    recaptureBeforeSend = true;
                                }
                                else
                                {
                                    // The wire sequence is allocated only when the frame is really
                                    // written. The frame is registered as a barrier before the
                                    // write, carrying its JPEG length.
                                    keyFrameWireSeq = NextWireSequence(surface.Sequence, ref lastWireFrameSequence);
                                    var frameCursorShape = SampleCursorShapeDelta(remoteCursorV1Enabled, cursorSync.LastSentShape, out var nextCursorShape);
                                    frameAcknowledgements.Expect(keyFrameWireSeq, keyFrameJpeg.Length, isBarrier: true);
                                    await _protocol.WriteJsonAndImageAsync(
                                        stream,
                                        new ControlMessage
                                        {
                                            Type = ControlMessageType.ScreenFrameInfo,
                                            SessionId = sessionId,
                                            FrameSequence = keyFrameWireSeq,
                                            ProcessedInputSequence = processedInputAtCaptureStart,
                                            CapturedAtUnixMilliseconds = surface.CapturedAt.ToUnixTimeMilliseconds(),
                                            PixelWidth = surface.PixelWidth,
                                            PixelHeight = surface.PixelHeight,
                                            ImageLength = keyFrameJpeg.Length,
                                            CursorShape = frameCursorShape
                                        },
                                        WirePayloadKind.JpegImage,
                                        keyFrameJpeg,
                                        cancellationToken).ConfigureAwait(false);
                                    // The cursor shape is recorded as sent only after the write
                                    // returns, so a failed write leaves the delta to be sent
                                    // again.
                                    cursorSync.LastSentShape = nextCursorShape;
                                }
                            }
                            finally
                            {
                                _sendGate.Release();
                            }
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(keyFrameJpeg);
                        }

                        if (recaptureBeforeSend)
                        {
                            recaptureAttempts++;
                            await DelayForInputSettleAsync(processedInputs, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        // v1 waits for this keyframe's acknowledgement before installing it; v2
                        // installs at once and relies on throttling below.
                        if (!incrementalTileDeltaV2Enabled)
                            await WaitForFrameAcknowledgementAsync(frameAcknowledgements, keyFrameWireSeq, cancellationToken).ConfigureAwait(false);
                        // The reference is installed with this keyframe's wire sequence. Later
                        // patches send encoder.BaseFrameSequence as their base.
                        encoder.InstallKeyFrame(surface, keyFrameWireSeq);
                        // The H.264 stream is told to start a new keyframe after the JPEG
                        // reference change.
                        h264Encoder?.RequestKeyFrame();
                        // The installed geometry and monitor are recorded, to be compared on the
                        // next frame when deciding needsTileKeyFrame.
                        installedPixelWidth = surface.PixelWidth;
                        installedPixelHeight = surface.PixelHeight;
                        installedMonitorIndex = currentMonitorIndex;
                        // Completes both the full and the H.264 resync snapshots taken at the
                        // start of this attempt.
                        resyncSignal.Complete(resyncGeneration, h264ResyncGeneration);
                        processedInputs.MarkVisualResponseSent(processedInputAtCaptureStart);
                        // Seed the H.264 decoder reference with the new keyframe.
                        if (h264Encoder is { IsAvailable: true })
                        {
                            // A seed that fails to encode, is empty, or is too large is simply
                            // skipped; the JPEG keyframe already stands on its own.
                            if (h264Encoder.TryEncodeSilentReferenceSeed(
                                    surface.Pixels.Span,
                                    surface.PixelWidth,
                                    surface.PixelHeight,
                                    out var silentSeed)
                                && silentSeed.AnnexBBytes.Length > 0
                                && silentSeed.AnnexBBytes.Length + 1 <= _options.MaxFrameBytes)
                            {
                                var silentSeedWireSeq = NextWireSequence(surface.Sequence, ref lastWireFrameSequence);
                                var silentSeedSent = await SendH264FrameAsync(
                                    stream,
                                    sessionId,
                                    silentSeedWireSeq,
                                    surface.CapturedAt,
                                    surface.PixelWidth,
                                    surface.PixelHeight,
                                    silentSeed,
                                    processedInputAtCaptureStart,
                                    frameAcknowledgements,
                                    udpMediaState,
                                    remoteCursorV1Enabled,
                                    cursorSync,
                                    cancellationToken,
                                    includeRollingCopyRects: false).ConfigureAwait(false);
                                if (!silentSeedSent.sent) return; // session lost/permission changed
                            }
                        }
                        // v2 waits for acknowledgements while the tracker says patches should be
                        // throttled, before the next capture.
                        if (incrementalTileDeltaV2Enabled)
                        {
                            while (frameAcknowledgements.ShouldThrottlePatches)
                                await WaitForNextFrameAcknowledgementAsync(frameAcknowledgements, cancellationToken).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // Patches reserve credit through the same call as keyframes before taking
                        // the gate.
                        await ReserveKeyFrameCreditAsync(frameAcknowledgements, cancellationToken).ConfigureAwait(false);

                        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (State != RemoteSessionState.Connected || (GrantedPermissions & SessionPermissions.ViewScreen) == 0)
                                return;
                            // The same final v1 input check as the keyframe path. On a hit, the
                            // patch is dropped unsent and CommitPatch is skipped through the
                            // continue below.
                            if (!incrementalTileDeltaV2Enabled && recaptureAttempts == 0 && processedInputs.Current != processedInputAtCaptureStart)
                            {
                                recaptureBeforeSend = true;
                            }
                            else
                            {
                                var wireSequence = NextWireSequence(surface.Sequence, ref lastWireFrameSequence);
                                var wireCursorShape = SampleCursorShapeDelta(remoteCursorV1Enabled, cursorSync.LastSentShape, out var wireNextCursorShape);
                                // The third argument is isBarrier. In v1 every patch is tracked
                                // as one; in v2 only patches carrying copy rects are.
                                frameAcknowledgements.Expect(
                                    wireSequence,
                                    preparedPatch.CompressedBytes.Length,
                                    !incrementalTileDeltaV2Enabled || preparedPatch.CopyRects.Length > 0);
                                // The base sequence tells the viewer which reference the tile
                                // indices and copy rects apply to. An empty copy-rect array is
                                // sent as null.
                                var patchMessage = new ControlMessage
                                {
                                    Type = ControlMessageType.ScreenTilePatchInfo,
                                    SessionId = sessionId,
                                    FrameSequence = wireSequence,
                                    BaseFrameSequence = encoder.BaseFrameSequence,
                                    ProcessedInputSequence = processedInputAtCaptureStart,
                                    CapturedAtUnixMilliseconds = surface.CapturedAt.ToUnixTimeMilliseconds(),
                                    PixelWidth = surface.PixelWidth,
                                    PixelHeight = surface.PixelHeight,
                                    TileSize = encoder.TileSize,
                                    TileIndices = preparedPatch.TileIndices,
                                    CopyRects = preparedPatch.CopyRects.Length > 0 ? preparedPatch.CopyRects : null,
                                    UncompressedLength = preparedPatch.UncompressedLength,
                                    ImageLength = preparedPatch.CompressedBytes.Length,
                                    IsIncrementalTilePatch = incrementalTileDeltaV2Enabled,
                                    CursorShape = wireCursorShape
                                };
                                // A patch with no payload bytes is written as a JSON message
                                // alone, with ImageLength 0.
                                if (preparedPatch.CompressedBytes.Length > 0)
                                {
                                    await _protocol.WriteJsonAndImageAsync(
                                        stream,
                                        patchMessage,
                                        preparedPatch.PayloadFormat,
                                        preparedPatch.CompressedBytes,
                                        cancellationToken).ConfigureAwait(false);
                                }
                                else
                                {
                                    await _protocol.WriteJsonAsync(stream, patchMessage, cancellationToken).ConfigureAwait(false);
                                }
                                cursorSync.LastSentShape = wireNextCursorShape;
                            }
                        }
                        finally
                        {
                            _sendGate.Release();
                        }

                        if (recaptureBeforeSend)
                        {
                            recaptureAttempts++;
                            await DelayForInputSettleAsync(processedInputs, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        // The patch is committed only after a successful write, so the encoder's
                        // reference moves only when the viewer was sent the change.
                        encoder.CommitPatch(surface);
                        // Once an H.264 stream has started, each non-refinement patch's rects are
                        // passed to the H.264 encoder as skipped-frame dirty rects along with the
                        // frame size.
                        if (h264Encoder is { StreamEpoch: > 0 } && !preparedPatch.IsRefinementOnly)
                            h264Encoder.RecordSkippedFrameDirtyRects(encoder.BuildPatchDirtyRects(preparedPatch), surface.PixelWidth, surface.PixelHeight);
                        processedInputs.MarkVisualResponseSent(processedInputAtCaptureStart);

                        // While motion continues on a high-latency link, pace the capture cadence.
                        paceWanMotion = jpegTileDeltaV3Enabled && recentDrag && frameAcknowledgements.IsHighLatencyWan;
                        // The throttle condition includes motion only for a v3 drag patch that is
                        // not crisp quality; otherwise it uses the tracker's plain throttle test.
                        while (frameAcknowledgements.ShouldThrottlePatchesForMotion(jpegTileDeltaV3Enabled && recentDrag && !preparedPatch.IsCrispQuality))
                            await WaitForNextFrameAcknowledgementAsync(frameAcknowledgements, cancellationToken).ConfigureAwait(false);
                    }

                    // Shared by the keyframe and patch paths. WAN motion pacing uses the
                    // half-scale interval when half-scale motion is on, otherwise the WAN
                    // interval; with no pacing there is no minimum.
                    await DelayForFrameCadenceAsync(
                        frameStartedAt,
                        processedInputs,
                        processedInputAtCaptureStart,
                        captureHintAtCaptureStart,
                        cancellationToken,
                        refinementDelay: ComputeEffectiveRefinementDelay(encoder, processedInputs, preferCompactWan),
                        minimumFrameInterval: paceWanMotion ? jpegTileMotionHalfScaleV1Enabled ? MinimumHalfScaleWanMotionFrameInterval : MinimumWanMotionFrameInterval : null).ConfigureAwait(false);
                    break;
                }
            }
            // Reached only when the token is cancelled between frames or attempts.
            return;
        }
        finally
        {
            // Runs on every exit, including returns and exceptions, so the last preview copy never
            // outlives the loop.
            if (lastMotionPreviewPixels is not null)
                CryptographicOperations.ZeroMemory(lastMotionPreviewPixels);
        }
    }

    /// <summary>
    /// Returns false without a patch. Returns true when the compressed patch exceeds
    /// V2MotionPreviewPatchBytesThreshold. Otherwise it needs at least 16 tiles and at least max(4,
    /// ceil(TileCount/8)) dirty tiles. For example, 120 tiles need 15 dirty tiles, and 20 tiles
    /// need 4.
    /// </summary>
    private static bool IsV2MotionPreviewBeneficial(Bgr24TileDeltaEncoder encoder, PreparedBgr24TilePatch? preparedPatch)
    {
        if (preparedPatch is null)
            return false;

        if (preparedPatch.CompressedBytes.Length > V2MotionPreviewPatchBytesThreshold)
            return true;

        return encoder.TileCount >= 16 && preparedPatch.TileIndices.Length >= Math.Max(4, (encoder.TileCount + 7) / 8);
    }

    /// <summary>
    /// Returns false without writing when the session is no longer connected or lacks ViewScreen
    /// permission. Otherwise it reserves credit and sends the JPEG as a ScreenFrameInfo flagged as
    /// a motion preview and registered as a barrier. It then waits while previews are throttled.
    /// The caller owns the bytes and zeroes them.
    /// </summary>
    private async Task<bool> SendMotionPreviewAsync(
        SslStream stream,
        Guid sessionId,
        long frameSequence,
        DateTimeOffset capturedAt,
        int pixelWidth,
        int pixelHeight,
        byte[] jpegBytes,
        long processedInputSequence,
        FrameAcknowledgementTracker frameAcknowledgements,
        bool remoteCursorV1Enabled,
        CursorSyncState cursorSync,
        CancellationToken cancellationToken)
    {
        await ReserveKeyFrameCreditAsync(frameAcknowledgements, cancellationToken).ConfigureAwait(false);

        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (State != RemoteSessionState.Connected || (GrantedPermissions & SessionPermissions.ViewScreen) == 0)
                return false;

            // The cursor delta is sampled under the gate against the last shape sent, and recorded
            // as sent only after the write returns.
            var cursorShape = SampleCursorShapeDelta(remoteCursorV1Enabled, cursorSync.LastSentShape, out var nextCursorShape);
            frameAcknowledgements.Expect(frameSequence, jpegBytes.Length, isBarrier: true);
            await _protocol.WriteJsonAndImageAsync(
                stream,
                new ControlMessage
                {
                    Type = ControlMessageType.ScreenFrameInfo,
                    SessionId = sessionId,
                    FrameSequence = frameSequence,
                    ProcessedInputSequence = processedInputSequence,
                    CapturedAtUnixMilliseconds = capturedAt.ToUnixTimeMilliseconds(),
                    PixelWidth = pixelWidth,
                    PixelHeight = pixelHeight,
                    ImageLength = jpegBytes.Length,
                    IsMotionPreview = true,
                    CursorShape = cursorShape
                },
                WirePayloadKind.JpegImage,
                jpegBytes,
                cancellationToken).ConfigureAwait(false);
            cursorSync.LastSentShape = nextCursorShape;
        }
        finally
        {
            _sendGate.Release();
        }

        // Waiting happens after the gate is released, so other senders are not blocked while this
        // preview waits for acknowledgements.
        while (frameAcknowledgements.ShouldThrottlePreviews)
            await WaitForNextFrameAcknowledgementAsync(frameAcknowledgements, cancellationToken).ConfigureAwait(false);

        return true;
    }
}
