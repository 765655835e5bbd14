/*
 * Runs the host's screen streaming loop for one session. Each pass captures desktop changes,
 * projects them onto the selected monitor, and sends the result as one of five things: an H.264
 * motion frame, a reduced JPEG motion preview, a cursor-only patch, a tile delta patch, or a full
 * JPEG key frame. A Bgr24TileDeltaEncoder holds the installed key frame and committed patches, and
 * H.264 frames are only tried once it has one. Shared trackers carry acknowledgements, processed
 * input and resync requests, and every wire sequence comes from one counter. The loop ends on
 * cancellation, a failed send, a lost connection or ViewScreen permission, or an oversized frame
 * exception.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using System.Security.Cryptography;

namespace RemoteSupport.App.Services;

public sealed partial class HostSessionEngine : IAsyncDisposable
{
    /// <summary>
    /// Each outer pass produces at most one visual response and ends with a cadence delay. The
    /// inner loop exists so that `continue` can recapture within the same pass, keeping loopStarted
    /// and inputCaptureAttempts, while `break` finishes the frame and starts a new pass. The flags
    /// select wire features and are fixed for the session. monitorSelection is read on every
    /// capture, so a monitor change takes effect on the next projection without restarting the
    /// loop.
    /// </summary>
    private async Task CaptureDesktopChangeLoopAsync(
        SslStream stream,
        Guid sessionId,
        IDesktopChangeCaptureFactory captureFactory,
        FrameAcknowledgementTracker frameAcknowledgements,
        ProcessedInputTracker processedInputs,
        ScreenResyncSignal resyncSignal,
        bool motionPreviewJpegV1Enabled,
        bool incrementalTileDeltaV2Enabled,
        bool jpegTileDeltaV3Enabled,
        bool jpegTileMotionHalfScaleV1Enabled,
        bool desktopCopyRectV1Enabled,
        bool h264HybridStreamV1Enabled,
        bool webRtcTransportV1Enabled,
        SessionUdpMediaState udpMediaState,
        bool remoteCursorV1Enabled,
        SessionMonitorSelectionState monitorSelection,
        CancellationToken cancellationToken)
    {
        // The tile-delta capture settings win when configured; otherwise the general screen
        // capture settings are used for both capture and full key frame JPEGs.
        var captureSettings = _options.TileDeltaScreenCapture ?? _options.ScreenCapture;
        await using var capture = await captureFactory.CreateDesktopChangeCaptureSessionAsync(
            captureSettings,
            cancellationToken)
            .ConfigureAwait(false);
        // The projector is reused across captures and disposed with the loop, so every frame goes
        // through the same instance.
        using var monitorProjector = new MonitorSubregionProjector();
        // Under v3 the encoder uses the v3 tile size and a key frame dirty ratio of 1.00. Under v2
        // alone it uses the incremental ratio, and otherwise the default ratio. For example, v2 on
        // and v3 off gives DefaultTileSize with DefaultIncrementalKeyFrameDirtyRatio.
        using var encoder = new Bgr24TileDeltaEncoder(
            jpegTileDeltaV3Enabled
                ? Bgr24TileDeltaEncoder.DefaultV3TileSize
                : Bgr24TileDeltaEncoder.DefaultTileSize,
            jpegTileDeltaV3Enabled
                ? 1.00
                : incrementalTileDeltaV2Enabled
                    ? Bgr24TileDeltaEncoder.DefaultIncrementalKeyFrameDirtyRatio
                    : Bgr24TileDeltaEncoder.DefaultKeyFrameDirtyRatio,
            incrementalTileDeltaV2Enabled,
            jpegTileDeltaV3Enabled,
            _timeProvider,
            jpegTileMotionHalfScaleV1Enabled,
            desktopCopyRectV1Enabled);
        // The H.264 encoder exists only when the hybrid stream is enabled. Every later use is
        // guarded by a null-conditional or an IsAvailable/StreamEpoch pattern, and a null `using`
        // variable is simply not disposed.
        using var h264Encoder = h264HybridStreamV1Enabled
            ? new MediaFoundationH264Encoder()
            : null;
        // Preview frames reuse the capture settings but are capped at MotionPreviewMaxDimension
        // and encoded at MotionPreviewJpegQuality. For example, a configured maximum of 4000 with
        // a smaller preview cap yields the cap, and a configured maximum below the cap is kept.
        var motionPreviewOptions = captureSettings with
        {
            MaxEncodedDimension = Math.Min(
                captureSettings.MaxEncodedDimension,
                MotionPreviewMaxDimension),
            JpegQuality = MotionPreviewJpegQuality
        };
        // Stays true while reduced previews are being sent. Leaving that state forces a key frame
        // further down.
        var motionPreviewActive = false;
        var cursorSyncState = new CursorSyncState();
        // Epoch, geometry and backend describe the capture behind the last installed key frame.
        // Any difference in a new capture forces a new key frame. They are updated only after a
        // key frame is installed.
        long capturedDesktopEpoch = 0;
        var capturedGeometry = default(DesktopCaptureGeometry);
        DesktopCaptureBackend? capturedBackend = null;
        // The default wait handed to the capture when nothing calls for a faster or longer wait.
        var minimumHotIdleInterval = TimeSpan.FromMilliseconds(4);
        // Set from the result of DelayForFrameCadenceAsync and cleared right before the next
        // capture. A true value therefore shortens only one following capture wait, to zero.
        var hotSkipIdleBypass = false;
        // Passed by reference to NextWireSequence for every frame kind, so H.264, preview, patch
        // and key frame messages share one sequence counter.
        var lastWireFrameSequence = 0L;

        while (!cancellationToken.IsCancellationRequested)
        {
            if (incrementalTileDeltaV2Enabled)
            {
                // Consume every queued acknowledgement before checking throttles or resyncs.
                frameAcknowledgements.DrainAcknowledged();
            }

            // Taken once per outer pass and handed to every DelayForFrameCadenceAsync call, so
            // time spent on input-settle retries counts against the same frame's cadence.
            var loopStarted = _timeProvider.GetTimestamp();
            // Without v2, several checks require this to be zero before they delay for input to
            // settle. As a result, at most one settle retry happens per outer pass, even though
            // three places can request it.
            var inputCaptureAttempts = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                // Derived from the backend recorded at the last key frame install, not from the
                // capture about to happen. Before the first key frame it is false.
                var dxgiBackend = capturedBackend == DesktopCaptureBackend.DxgiDesktopDuplication;
                var inputCaptureSnapshot = await PrepareInputCaptureAsync(
                        processedInputs,
                        cancellationToken,
                        dxgiBackend)
                    .ConfigureAwait(false);
                var observedInput = inputCaptureSnapshot.ProcessedInputSequence;
                var captureHintGeneration = inputCaptureSnapshot.CaptureHintGeneration;
                // The WAN condition only has an effect when v3 is enabled; otherwise it is false
                // regardless of what the tracker reports.
                var highLatencyOrCongestedWan = jpegTileDeltaV3Enabled
                    && frameAcknowledgements.IsHighLatencyOrCongestedWan;
                var refinementDelay = ComputeEffectiveRefinementDelay(
                    encoder,
                    processedInputs,
                    highLatencyOrCongestedWan);
                var recentWheelInput = processedInputs.HasRecentWheelInput(
                    ScrollH264MotionWindow);
                // Order matters. First, v3 with no refinement delay waits zero. Next, a DXGI
                // backend with input in the last 64 ms, recent scroll or drag, or a recent wheel
                // waits DxgiInteractiveVSyncCaptureWait. Then a pending bypass waits zero, and
                // otherwise the wait is 4 ms. For example, v3 off, a non-DXGI backend and no
                // bypass gives 4 ms.
                var captureWaitBudget = jpegTileDeltaV3Enabled
                    && refinementDelay == TimeSpan.Zero
                    ? TimeSpan.Zero
                    : dxgiBackend
                      && (processedInputs.HasRecentInteractiveInput(TimeSpan.FromMilliseconds(64))
                          || processedInputs.HasRecentScrollOrDragMotion(MotionPreviewRestoreDelay)
                          || recentWheelInput)
                    ? DxgiInteractiveVSyncCaptureWait
                    : hotSkipIdleBypass
                        ? TimeSpan.Zero
                        : minimumHotIdleInterval;
                hotSkipIdleBypass = false;
                var captured = await capture.CaptureAsync(captureWaitBudget, cancellationToken)
                    .ConfigureAwait(false);
                // Changes are reduced to the currently selected monitor before the encoder sees
                // them. Geometry, pixels and changed regions below all refer to that projection.
                var changes = monitorProjector.Project(captured, monitorSelection.SelectedMonitorIndex);
                // The encoder observes every capture, including ones that are then discarded by an
                // input-settle retry.
                encoder.Observe(changes);

                // Without v2, if the processed input sequence moved after the snapshot, the
                // capture is dropped once. The loop waits for input to settle and recaptures, so
                // the frame reports an input sequence its pixels reflect.
                if (!incrementalTileDeltaV2Enabled
                    && inputCaptureAttempts == 0
                    && processedInputs.Current != observedInput)
                {
                    inputCaptureAttempts++;
                    await DelayForInputSettleAsync(
                        processedInputs,
                        cancellationToken,
                        dxgiBackend).ConfigureAwait(false);
                    continue;
                }

                // Both resync snapshots are taken before any send and are passed to Complete or
                // CompleteH264 only after the matching frame was sent.
                var resyncSnapshot = resyncSignal.Snapshot;
                var resyncPending = resyncSignal.IsPending(resyncSnapshot);
                // Consuming the expired unacknowledged key frame flag forces an H.264 recovery key
                // frame and is passed on to the H.264 send. With no UDP channel it is false.
                var bypassTransportHold = udpMediaState.Channel?.ConsumeExpiredUnackedKeyFrame() ?? false;
                var h264ResyncSnapshot = resyncSignal.H264Snapshot;
                // An H.264 recovery is requested only when no full resync is pending, because a
                // full resync goes through a JPEG key frame instead.
                var needsH264RecoveryKeyFrame = !resyncPending
                                                && (resyncSignal.IsH264Pending(h264ResyncSnapshot)
                                                    || bypassTransportHold);
                // A tile key frame is needed when none is installed, when the capture demands one,
                // or when the capture epoch, geometry or backend differs from the one recorded at
                // the last install.
                var needsTileKeyFrame = !encoder.HasKeyFrame
                    || changes.RequiresKeyFrame
                    || changes.CaptureEpoch != capturedDesktopEpoch
                    || changes.Geometry != capturedGeometry
                    || changes.Backend != capturedBackend;
                var recentMouseWheel = processedInputs.HasRecentWheelInput(
                    ScrollH264MotionWindow);
                // Under v2, motion means recent scroll or drag within MotionPreviewRestoreDelay or
                // a recent wheel event; without v2, only a recent drag counts.
                var recentMotion = incrementalTileDeltaV2Enabled
                    ? (processedInputs.HasRecentScrollOrDragMotion(MotionPreviewRestoreDelay)
                       || recentMouseWheel)
                    : processedInputs.HasRecentDrag(MotionPreviewRestoreDelay);
                // The cadence hint is set for WebRTC, for an active UDP channel, or during recent
                // motion, and it is passed to the H.264 motion inspection.
                var hostCadenceHint = webRtcTransportV1Enabled
                                      || udpMediaState.Channel is { IsActive: true }
                                      || recentMotion;
                ScreenDirtyRect[]? h264DirtyRects = null;
                var h264MotionEligible = false;
                // The H.264 path is only considered on top of an installed tile key frame with no
                // resync or key frame demand. Otherwise control falls through to the tile path
                // below.
                if (h264Encoder is { IsAvailable: true }
                    && encoder.HasKeyFrame
                    && !resyncPending
                    && !needsTileKeyFrame)
                {
                    // A recovery key frame is built from the encoder's recovery dirty rects after
                    // an inspection pass with forced flags whose outputs are discarded. If the
                    // rect list is empty, the frame is not eligible and the tile path handles this
                    // capture.
                    if (needsH264RecoveryKeyFrame)
                    {
                        encoder.TryInspectMotionForH264(
                            changes,
                            true,
                            out _,
                            out _,
                            true,
                            webRtcTransportV1Enabled);
                        h264DirtyRects = encoder.BuildH264RecoveryDirtyRects();
                        h264MotionEligible = h264DirtyRects.Length > 0;
                    }
                    else if (encoder.TryInspectMotionForH264(
                                 changes,
                                 recentMotion,
                                 out var inspectedDirtyRects,
                                 out _,
                                 hostCadenceHint,
                                 webRtcTransportV1Enabled))
                    {
                        h264DirtyRects = inspectedDirtyRects;
                        h264MotionEligible = true;
                    }
                }

                // Bitrate is retuned for the transport only when an H.264 frame is actually going
                // to be encoded over WebRTC.
                if (h264MotionEligible && webRtcTransportV1Enabled)
                {
                    AdjustH264BitrateForTransport(
                        h264Encoder,
                        udpMediaState,
                        frameAcknowledgements);
                }

                if (h264MotionEligible)
                {
                    // The frame is sent only if encoding succeeds and yields a non-empty Annex B
                    // payload whose length plus one byte fits MaxFrameBytes. When any check fails,
                    // execution continues into the tile path with the same capture.
                    if (h264Encoder!.TryEncode(
                            changes.Pixels.Span,
                            changes.Geometry.PixelWidth,
                            changes.Geometry.PixelHeight,
                            h264DirtyRects!,
                            needsH264RecoveryKeyFrame,
                            out var h264Frame)
                        && h264Frame.AnnexBBytes.Length > 0
                        && h264Frame.AnnexBBytes.Length + 1 <= _options.MaxFrameBytes)
                    {
                        var h264StreamFrameSequence = NextWireSequence(changes.Sequence, ref lastWireFrameSequence);
                        var h264Sent = await SendH264FrameAsync(
                                stream,
                                sessionId,
                                h264StreamFrameSequence,
                                changes.CapturedAt,
                                changes.Geometry.PixelWidth,
                                changes.Geometry.PixelHeight,
                                h264Frame,
                                observedInput,
                                frameAcknowledgements,
                                udpMediaState,
                                remoteCursorV1Enabled,
                                cursorSyncState,
                                cancellationToken,
                                bypassTransportHold)
                            .ConfigureAwait(false);
                        // A failed H.264 send ends the whole streaming loop, not just this frame.
                        if (!h264Sent.sent)
                        {
                            return;
                        }

                        // The H.264 resync is marked complete only for a recovery frame, using the
                        // snapshot taken before sending.
                        if (needsH264RecoveryKeyFrame)
                        {
                            resyncSignal.CompleteH264(h264ResyncSnapshot);
                        }
                        // The tile encoder records the region covered by the H.264 frame so its
                        // state keeps following what the viewer has received.
                        encoder.RecordH264StreamedFrame(changes, h264Frame.DirtyRects);
                        processedInputs.MarkVisualResponseSent(observedInput);
                        // The minimum interval is MinimumUdpMotionFrameInterval when the H.264 key
                        // lane was delivered or WebRTC is on. On a high-latency WAN it is the
                        // half-scale WAN interval, and otherwise there is none. The refinement
                        // delay is recomputed after the send.
                        hotSkipIdleBypass = await DelayForFrameCadenceAsync(
                                loopStarted,
                                processedInputs,
                                observedInput,
                                captureHintGeneration,
                                cancellationToken,
                                capturedBackend == DesktopCaptureBackend.DxgiDesktopDuplication,
                                ComputeEffectiveRefinementDelay(
                                    encoder,
                                    processedInputs,
                                    highLatencyOrCongestedWan),
                                h264Sent.h264KeyLaneDelivered || webRtcTransportV1Enabled
                                    ? MinimumUdpMotionFrameInterval
                                    : frameAcknowledgements.IsHighLatencyWan
                                        ? MinimumHalfScaleWanMotionFrameInterval
                                        : null)
                            .ConfigureAwait(false);
                        break;
                    }
                }

                // Continuing a preview requires v3 off, a preview already active, ongoing motion,
                // and no resync or key frame demand. It skips delta preparation entirely.
                var useMotionPreview = !jpegTileDeltaV3Enabled
                                       && motionPreviewActive
                                       && recentMotion
                                       && !resyncPending
                                       && !needsTileKeyFrame;
                // Recomputed here, after any H.264 attempt, and used to tell PrepareObserved
                // whether refinement is pending.
                var refinementDelayForCadence = ComputeEffectiveRefinementDelay(
                    encoder,
                    processedInputs,
                    highLatencyOrCongestedWan);
                PreparedBgr24TilePatch? preparedPatch = null;
                // With a pending resync, no delta is prepared and preparedPatch stays null,
                // so the key-frame branch is taken below.
                var preparation = useMotionPreview || resyncPending
                    ? TileDeltaPreparationKind.KeyFrameRequired
                    : encoder.PrepareObserved(
                        changes,
                        jpegTileDeltaV3Enabled && recentMotion,
                        highLatencyOrCongestedWan,
                        recentMotion || refinementDelayForCadence > TimeSpan.Zero,
                        highLatencyOrCongestedWan
                            ? Bgr24TileDeltaEncoder.MaxCompactWanScrollRefinementTilesPerFrame
                            : null,
                        out preparedPatch);
                // The finally block disposes the prepared patch on every exit from this frame,
                // including break, continue, return and exceptions.
                try
                {
                    // A new preview starts only without v3, with preview enabled, not yet active,
                    // with a key frame installed, no resync or key frame demand, and recent
                    // motion. The delta must also need a key frame, or under v2 the preview must
                    // be judged beneficial for the prepared patch. An already active preview with
                    // continuing motion also enters.
                    if ((!jpegTileDeltaV3Enabled
                         && motionPreviewJpegV1Enabled
                         && !motionPreviewActive
                         && encoder.HasKeyFrame
                         && !resyncPending
                         && !needsTileKeyFrame
                         && recentMotion
                         && (preparation == TileDeltaPreparationKind.KeyFrameRequired
                             || incrementalTileDeltaV2Enabled
                             && IsV2MotionPreviewBeneficial(encoder, preparedPatch)))
                        || useMotionPreview)
                    {
                        // When a preview is already running and nothing changed, no preview is
                        // encoded or sent, but the frame still paces and ends.
                        var shouldRestoreMotionPreview = motionPreviewActive;
                        motionPreviewActive = true;
                        if (!shouldRestoreMotionPreview || changes.ChangedRegions.Count > 0)
                        {
                            var (previewJpeg, previewWidth, previewHeight) =
                                WindowsScreenCaptureService.EncodeJpegWithDimensions(
                                    changes,
                                    motionPreviewOptions);
                            try
                            {
                                // An empty preview or one whose length plus one byte exceeds
                                // MaxFrameBytes throws, which ends the loop.
                                if (previewJpeg.Length == 0
                                    || previewJpeg.Length + 1 > _options.MaxFrameBytes)
                                {
                                    throw new RemoteProtocolException(
                                        "Captured motion preview exceeds the configured frame limit.");
                                }

                                var previewFrameSequence =
                                    NextWireSequence(changes.Sequence, ref lastWireFrameSequence);
                                // A false result ends the streaming loop.
                                if (!await SendMotionPreviewAsync(
                                        stream,
                                        sessionId,
                                        previewFrameSequence,
                                        changes.CapturedAt,
                                        previewWidth,
                                        previewHeight,
                                        previewJpeg,
                                        observedInput,
                                        frameAcknowledgements,
                                        remoteCursorV1Enabled,
                                        cursorSyncState,
                                        cancellationToken)
                                        .ConfigureAwait(false))
                                {
                                    return;
                                }

                                processedInputs.MarkVisualResponseSent(observedInput);
                            }
                            finally
                            {
                                // The preview JPEG is wiped after the send attempt, including when
                                // the size check throws.
                                CryptographicOperations.ZeroMemory(previewJpeg);
                            }
                        }

                        // Previews pace without the DXGI flag, refinement delay or minimum
                        // interval.
                        hotSkipIdleBypass = await DelayForFrameCadenceAsync(
                            loopStarted,
                            processedInputs,
                            observedInput,
                            captureHintGeneration,
                            cancellationToken,
                            false,
                            null,
                            null)
                            .ConfigureAwait(false);
                        break;
                    }

                    // Leaving preview mode always forces a full key frame, replacing whatever the
                    // prepared delta would have sent.
                    if (motionPreviewActive)
                    {
                        motionPreviewActive = false;
                        preparation = TileDeltaPreparationKind.KeyFrameRequired;
                    }

                    // An unchanged screen still paces; under v2 with remote cursor it may first
                    // send a cursor-only patch.
                    if (preparation == TileDeltaPreparationKind.Unchanged)
                    {
                        // A cursor-only patch needs an installed key frame, hard credit, and a
                        // changed cursor shape. It also needs the candidate sequence, the larger
                        // of lastWireFrameSequence + 1 and the capture sequence, to be above
                        // BaseFrameSequence. For example, last 41, capture 40 and base 41 give 42,
                        // which passes.
                        if (incrementalTileDeltaV2Enabled
                            && remoteCursorV1Enabled
                            && encoder.HasKeyFrame
                            && Math.Max(lastWireFrameSequence + 1, changes.Sequence) > encoder.BaseFrameSequence
                            && frameAcknowledgements.HasHardCredit
                            && SampleCursorShapeDelta(
                                remoteCursorV1Enabled,
                                cursorSyncState.LastSentShape,
                                out _) is not null)
                        {
                            var cursorOnlyFrameSequence = NextWireSequence(changes.Sequence, ref lastWireFrameSequence);
                            // The patch references the encoder's base frame and tile size; a false
                            // result ends the loop.
                            if (!await TrySendCursorOnlyTilePatchAsync(
                                    stream,
                                    sessionId,
                                    cursorOnlyFrameSequence,
                                    encoder.BaseFrameSequence,
                                    changes.CapturedAt,
                                    changes.Geometry.PixelWidth,
                                    changes.Geometry.PixelHeight,
                                    encoder.TileSize,
                                    observedInput,
                                    frameAcknowledgements,
                                    remoteCursorV1Enabled,
                                    cursorSyncState,
                                    cancellationToken)
                                    .ConfigureAwait(false))
                            {
                                return;
                            }
                        }

                        hotSkipIdleBypass = await DelayForFrameCadenceAsync(
                            loopStarted,
                            processedInputs,
                            observedInput,
                            captureHintGeneration,
                            cancellationToken,
                            dxgiBackend,
                            ComputeEffectiveRefinementDelay(
                                encoder,
                                processedInputs,
                                highLatencyOrCongestedWan),
                            null).ConfigureAwait(false);
                        break;
                    }

                    var inputSettleRetry = false;
                    // This second input-settle check runs before any credit is reserved or any
                    // bytes are encoded.
                    if (!incrementalTileDeltaV2Enabled && inputCaptureAttempts == 0
                        && processedInputs.Current != observedInput)
                    {
                        inputCaptureAttempts++;
                        await DelayForInputSettleAsync(
                            processedInputs,
                            cancellationToken,
                            dxgiBackend).ConfigureAwait(false);
                        continue;
                    }

                    var useWanMotionCadence = false;
                    // A patch needs a prepared delta and no key-frame demand. It must also stay
                    // within the uncompressed limit, the Bgr24Tiles compressed limit and
                    // MaxFrameBytes. Under v2 without v3, a patch larger than
                    // V2KeyFramePromotionPatchBytesThreshold is promoted to a key frame.
                    var sendTilePatch = preparation != TileDeltaPreparationKind.KeyFrameRequired
                                        && preparedPatch is not null
                                        && ((!incrementalTileDeltaV2Enabled
                                             || jpegTileDeltaV3Enabled
                                             || preparedPatch.CompressedBytes.Length
                                             <= V2KeyFramePromotionPatchBytesThreshold)
                                            && preparedPatch.UncompressedLength <= Bgr24TileDeltaCodec.MaxUncompressedBytes
                                            && (preparedPatch.PayloadFormat != WirePayloadKind.DeflateBgr24Tiles
                                                || preparedPatch.CompressedBytes.Length
                                                <= Bgr24TileDeltaCodec.MaxCompressedBytes)
                                            && preparedPatch.CompressedBytes.Length + 1
                                            <= _options.MaxFrameBytes);
                    // If no patch can be sent, a full JPEG key frame is encoded at capture
                    // settings and installed as the new base.
                    if (!sendTilePatch)
                    {
                        // Credit is reserved before encoding and before taking the send gate.
                        await ReserveKeyFrameCreditAsync(frameAcknowledgements, cancellationToken)
                            .ConfigureAwait(false);
                        // Stays zero when the send is abandoned for an input-settle retry.
                        long keyFrameSequence = 0;
                        var keyFrameJpeg = WindowsScreenCaptureService.EncodeJpeg(changes, captureSettings);
                        try
                        {
                            // An empty key frame, or one whose length plus one byte exceeds
                            // MaxFrameBytes, throws and ends the loop.
                            if (keyFrameJpeg.Length == 0
                                || keyFrameJpeg.Length + 1 > _options.MaxFrameBytes)
                            {
                                throw new RemoteProtocolException(
                                    "Captured keyframe exceeds the configured frame limit.");
                            }

                            // Connection state and ViewScreen permission are checked only after
                            // the gate is held. If either fails, no frame is written and the loop
                            // returns.
                            await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                            try
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                if (State != RemoteSessionState.Connected
                                    || (GrantedPermissions & SessionPermissions.ViewScreen) == 0)
                                {
                                    return;
                                }

                                // A third input check under the gate only sets a flag. The retry
                                // itself runs after the gate is released and the buffer is wiped.
                                if (!incrementalTileDeltaV2Enabled
                                    && inputCaptureAttempts == 0
                                    && processedInputs.Current != observedInput)
                                {
                                    inputSettleRetry = true;
                                }
                                else
                                {
                                    keyFrameSequence = NextWireSequence(changes.Sequence, ref lastWireFrameSequence);
                                    var frameCursorShape = SampleCursorShapeDelta(
                                        remoteCursorV1Enabled,
                                        cursorSyncState.LastSentShape,
                                        out var nextCursorShape);
                                    // The key frame is registered as an acknowledgement barrier
                                    // under its wire sequence before it is written.
                                    frameAcknowledgements.Expect(
                                        keyFrameSequence,
                                        keyFrameJpeg.Length,
                                        isBarrier: true);
                                    var keyFrameMessage = new ControlMessage
                                    {
                                        Type = ControlMessageType.ScreenFrameInfo,
                                        SessionId = sessionId,
                                        FrameSequence = keyFrameSequence,
                                        ProcessedInputSequence = observedInput,
                                        CapturedAtUnixMilliseconds = changes.CapturedAt.ToUnixTimeMilliseconds(),
                                        PixelWidth = changes.Geometry.PixelWidth,
                                        PixelHeight = changes.Geometry.PixelHeight,
                                        ImageLength = keyFrameJpeg.Length,
                                        CursorShape = frameCursorShape
                                    };
                                    await _protocol.WriteJsonAndImageAsync(
                                            stream,
                                            keyFrameMessage,
                                            WirePayloadKind.JpegImage,
                                            keyFrameJpeg,
                                            cancellationToken)
                                        .ConfigureAwait(false);
                                    // The cursor shape counts as sent only after the write
                                    // completes, so a failed write does not record it.
                                    cursorSyncState.LastSentShape = nextCursorShape;
                                }
                            }
                            finally
                            {
                                _sendGate.Release();
                            }
                        }
                        finally
                        {
                            // The key frame JPEG is wiped on every exit, including the early
                            // return and exceptions.
                            CryptographicOperations.ZeroMemory(keyFrameJpeg);
                        }

                        if (inputSettleRetry)
                        {
                            inputCaptureAttempts++;
                            await DelayForInputSettleAsync(
                                processedInputs,
                                cancellationToken,
                                false).ConfigureAwait(false);
                            continue;
                        }

                        // Without v2, the key frame must be acknowledged before it is installed
                        // and the loop moves on.
                        if (!incrementalTileDeltaV2Enabled)
                        {
                            await WaitForFrameAcknowledgementAsync(
                                frameAcknowledgements,
                                keyFrameSequence,
                                cancellationToken).ConfigureAwait(false);
                        }

                        // The install uses the wire sequence as the base that later patches
                        // reference. It also records the capture epoch, geometry and backend, asks
                        // the H.264 encoder for a key frame, and completes both resync snapshots.
                        encoder.InstallKeyFrame(
                            changes,
                            wireBaseFrameSequence: keyFrameSequence);
                        h264Encoder?.RequestKeyFrame();
                        capturedDesktopEpoch = changes.CaptureEpoch;
                        capturedGeometry = changes.Geometry;
                        capturedBackend = changes.Backend;
                        resyncSignal.Complete(resyncSnapshot, h264ResyncSnapshot);
                        processedInputs.MarkVisualResponseSent(observedInput);
                        // If H.264 is available, a silent reference seed is encoded from the same
                        // pixels. It is sent when non-empty and its length plus one byte fits
                        // MaxFrameBytes, without the transport-hold bypass. A failed send ends the
                        // loop.
                        if (h264Encoder is { IsAvailable: true }
                            && h264Encoder.TryEncodeSilentReferenceSeed(
                                changes.Pixels.Span,
                                changes.Geometry.PixelWidth,
                                changes.Geometry.PixelHeight,
                                out var silentSeedFrame)
                            && silentSeedFrame.AnnexBBytes.Length > 0
                            && silentSeedFrame.AnnexBBytes.Length + 1 <= _options.MaxFrameBytes)
                        {
                            var silentSeedStreamFrameSequence =
                                NextWireSequence(changes.Sequence, ref lastWireFrameSequence);
                            if (!(await SendH264FrameAsync(
                                    stream,
                                    sessionId,
                                    silentSeedStreamFrameSequence,
                                    changes.CapturedAt,
                                    changes.Geometry.PixelWidth,
                                    changes.Geometry.PixelHeight,
                                    silentSeedFrame,
                                    observedInput,
                                    frameAcknowledgements,
                                    udpMediaState,
                                    remoteCursorV1Enabled,
                                    cursorSyncState,
                                    cancellationToken,
                                    false)
                                .ConfigureAwait(false)).sent)
                            {
                                return;
                            }
                        }
                        // Under v2, the loop waits here for acknowledgements until patch
                        // throttling lifts.
                        if (incrementalTileDeltaV2Enabled)
                        {
                            while (frameAcknowledgements.ShouldThrottlePatches)
                            {
                                await WaitForNextFrameAcknowledgementAsync(
                                    frameAcknowledgements,
                                    cancellationToken).ConfigureAwait(false);
                            }
                        }
                    }
                    else
                    {
                        // Patches reserve the same credit as key frames before taking the send
                        // gate.
                        await ReserveKeyFrameCreditAsync(frameAcknowledgements, cancellationToken)
                            .ConfigureAwait(false);
                        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (State != RemoteSessionState.Connected
                                || (GrantedPermissions & SessionPermissions.ViewScreen) == 0)
                            {
                                return;
                            }

                            if (!incrementalTileDeltaV2Enabled
                                && inputCaptureAttempts == 0
                                && processedInputs.Current != observedInput)
                            {
                                inputSettleRetry = true;
                            }
                            else
                            {
                                var patchFrameSequence = NextWireSequence(changes.Sequence, ref lastWireFrameSequence);
                                var wireCursorShape = SampleCursorShapeDelta(
                                    remoteCursorV1Enabled,
                                    cursorSyncState.LastSentShape,
                                    out var wireNextCursorShape);
                                // The patch is registered as a barrier when v2 is off or it
                                // carries copy rects.
                                frameAcknowledgements.Expect(
                                    patchFrameSequence,
                                    preparedPatch!.CompressedBytes.Length,
                                    !incrementalTileDeltaV2Enabled
                                    || preparedPatch.CopyRects.Length != 0);
                                var patchMessage = new ControlMessage
                                {
                                    Type = ControlMessageType.ScreenTilePatchInfo,
                                    SessionId = sessionId,
                                    FrameSequence = patchFrameSequence,
                                    BaseFrameSequence = encoder.BaseFrameSequence,
                                    ProcessedInputSequence = observedInput,
                                    CapturedAtUnixMilliseconds = changes.CapturedAt.ToUnixTimeMilliseconds(),
                                    PixelWidth = changes.Geometry.PixelWidth,
                                    PixelHeight = changes.Geometry.PixelHeight,
                                    TileSize = encoder.TileSize,
                                    TileIndices = preparedPatch.TileIndices,
                                    CopyRects = preparedPatch.CopyRects.Length == 0
                                        ? null
                                        : preparedPatch.CopyRects,
                                    UncompressedLength = preparedPatch.UncompressedLength,
                                    ImageLength = preparedPatch.CompressedBytes.Length,
                                    IsIncrementalTilePatch = incrementalTileDeltaV2Enabled,
                                    CursorShape = wireCursorShape
                                };
                                // A patch with no compressed bytes is sent as JSON only, with no
                                // image payload.
                                if (preparedPatch.CompressedBytes.Length == 0)
                                {
                                    await _protocol.WriteJsonAsync(
                                            stream,
                                            patchMessage,
                                            cancellationToken)
                                        .ConfigureAwait(false);
                                }
                                else
                                {
                                    await _protocol.WriteJsonAndImageAsync(
                                            stream,
                                            patchMessage,
                                            preparedPatch.PayloadFormat,
                                            preparedPatch.CompressedBytes,
                                            cancellationToken)
                                        .ConfigureAwait(false);
                                }
                                cursorSyncState.LastSentShape = wireNextCursorShape;
                            }
                        }
                        finally
                        {
                            _sendGate.Release();
                        }

                        if (inputSettleRetry)
                        {
                            inputCaptureAttempts++;
                            await DelayForInputSettleAsync(
                                processedInputs,
                                cancellationToken,
                                dxgiBackend).ConfigureAwait(false);
                            continue;
                        }

                        // The patch is committed to the encoder only after it was written, and not
                        // on an input-settle retry.
                        encoder.CommitPatch(changes, preparedPatch!);
                        // Once the H.264 stream has started, pixels changed by a non-refinement
                        // patch are reported to the H.264 encoder as skipped dirty rects.
                        if (h264Encoder is { StreamEpoch: > 0 }
                            && !preparedPatch!.IsRefinementOnly)
                        {
                            h264Encoder.RecordSkippedFrameDirtyRects(
                                encoder.BuildPatchDirtyRects(preparedPatch),
                                changes.Geometry.PixelWidth,
                                changes.Geometry.PixelHeight);
                        }
                        processedInputs.MarkVisualResponseSent(observedInput);

                        // A patch still needs refinement when it is not crisp quality or when it
                        // contains copy rects.
                        var patchNeedsFinalRefinement =
                            !preparedPatch!.IsCrispQuality
                            || preparedPatch.CopyRects.Length != 0;
                        useWanMotionCadence = jpegTileDeltaV3Enabled
                                              && recentMotion
                                              && frameAcknowledgements.IsHighLatencyWan;
                        // The motion throttle is relaxed only under v3 during motion while
                        // refinement is pending. The loop waits for one acknowledgement at a time
                        // until the throttle lifts.
                        while (frameAcknowledgements.ShouldThrottlePatchesForMotion(
                                   jpegTileDeltaV3Enabled
                                   && recentMotion
                                   && patchNeedsFinalRefinement))
                        {
                            await WaitForNextFrameAcknowledgementAsync(
                                frameAcknowledgements,
                                cancellationToken).ConfigureAwait(false);
                        }
                    }

                    // With WAN motion cadence, the minimum interval is the half-scale WAN interval
                    // when half-scale is enabled, and the plain WAN interval otherwise. Without
                    // it, there is no minimum.
                    hotSkipIdleBypass = await DelayForFrameCadenceAsync(
                        loopStarted,
                        processedInputs,
                        observedInput,
                        captureHintGeneration,
                        cancellationToken,
                        capturedBackend == DesktopCaptureBackend.DxgiDesktopDuplication,
                        ComputeEffectiveRefinementDelay(
                            encoder,
                            processedInputs,
                            highLatencyOrCongestedWan),
                        useWanMotionCadence
                            ? jpegTileMotionHalfScaleV1Enabled
                                ? MinimumHalfScaleWanMotionFrameInterval
                                : MinimumWanMotionFrameInterval
                            : null).ConfigureAwait(false);
                    break;
                }
                finally
                {
                    // Disposal runs after the send, the commit or the retry, so the patch is not
                    // used beyond this frame.
                    preparedPatch?.Dispose();
                }
            }
        }
    }
}
