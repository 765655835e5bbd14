/*
 * Converts BGR24 desktop frames to NV12 and encodes them into H.264 Annex B access units through a
 * Media Foundation transform. A synchronous hardware encoder is tried first and the software
 * encoder is the fallback. Every public encode call funnels into TryEncodeCore, which first calls
 * EnsureConfigured (building the transform when none exists or the frame size changed). It then
 * converts the changed regions into a persistent NV12 shadow buffer, copies that buffer into the
 * input sample, submits it and drains exactly one output sample. Dirty rectangles from skipped
 * frames pile up in a shared list until the next encode. An epoch counter and a per-epoch frame
 * index stamp each access unit.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RemoteSupport.App.Services;

/// <summary>
/// H.264 encoding pipeline for hardware and software paths.
/// </summary>
internal sealed class MediaFoundationH264Encoder : IDisposable
{
    /// <summary>
    /// One frame at 60 fps in 100 ns units (10,000,000 / 60 ≈ 166,667), matching the 60/1 frame
    /// rate written into the media types.
    /// </summary>
    private const long SampleDuration100Ns = 166_667;
    /// <summary>
    /// Static, so the hardware probe outcome is shared by every instance in the process; once it
    /// holds -1, EnsureConfigured goes straight to the software encoder.
    /// </summary>
    private static int _syncHwProbeStatus; // 0 not tried, 1 working, -1 not working

    /// <summary>
    /// Activation object of the hardware transform, kept so ResetNativeResources can shut it down;
    /// 0 when the software encoder is in use.
    /// </summary>
    private nint _hwActivate;
    /// <summary>
    /// Non-zero only while a transform is configured; EnsureConfigured reuses it as long as the
    /// frame size is unchanged.
    /// </summary>
    private nint _mft;
    /// <summary>
    /// Zero when the transform exposes no ICodecAPI; rate-control and key-frame requests are then
    /// skipped, but the chosen bitrates are still recorded.
    /// </summary>
    private nint _codecApi;
    private nint _inputSample;
    private nint _inputBuffer;
    /// <summary>
    /// Used only when the transform expects the caller to supply output samples; allocated once per
    /// configuration and reused for every frame.
    /// </summary>
    private nint _callerOutputSample;
    private nint _callerOutputBuffer;
    private bool _mftProvidesOutputSamples;
    private bool _isHardwareAccelerated;
    /// <summary>
    /// Holds the previous frame's NV12 conversion between calls, so a partial conversion only
    /// rewrites the dirty rectangles while the rest keeps earlier pixels; size is codedWidth *
    /// codedHeight * 3 / 2.
    /// </summary>
    private byte[]? _nv12Shadow;
    /// <summary>
    /// Starts true so the very first encode converts the whole frame; also set by RequestKeyFrame,
    /// size changes, dirty-list overflow and every native reset.
    /// </summary>
    private bool _fullRefreshRequired = true;
    private int _sourceWidth;
    private int _sourceHeight;
    private int _codedWidth;
    private int _codedHeight;
    /// <summary>
    /// Incremented whenever a new keyframe sequence starts after frames were already emitted,
    /// letting receivers tell which frame indices belong together.
    /// </summary>
    private int _streamEpoch;
    private long _frameIndex;
    private long _sampleTimestamp100Ns;
    private uint _configuredTargetBitrate;
    private uint _configuredMaxBitrate;
    private uint _configuredRateControlMode;
    /// <summary>
    /// Survives reconfiguration: TryConfigureTransformCore uses it instead of the resolution-based
    /// default once TryAdjustBitrate has stored a value.
    /// </summary>
    private uint _dynamicTargetBitrateOverride;
    /// <summary>
    /// Set when the platform cannot be initialized or no encoder could be configured; nothing in
    /// this class clears it again.
    /// </summary>
    private bool _unavailable;
    private bool _disposed;
    /// <summary>
    /// Dirty rectangles reported for frames that were captured but not encoded, merged into the
    /// next partial conversion and cleared after it.
    /// </summary>
    private readonly List<ScreenDirtyRect> _accumulatedDirtySinceEncode = new();

    /// <summary>
    /// True before any configuration attempt; turns false permanently after a failed setup or
    /// Dispose.
    /// </summary>
    public bool IsAvailable =>
        !_unavailable &&
        !_disposed &&
        OperatingSystem.IsWindows();

    public bool IsHardwareAccelerated => _isHardwareAccelerated;

    public int StreamEpoch => _streamEpoch;

    public long NextFrameIndex => _frameIndex;

    internal uint ConfiguredTargetBitrate => _configuredTargetBitrate;

    internal uint ConfiguredMaxBitrate => _configuredMaxBitrate;

    internal uint ConfiguredRateControlMode => _configuredRateControlMode;

    /// <summary>
    /// Besides forcing the next encode to be a full-conversion keyframe, this makes both
    /// RecordSkippedFrame methods no-ops until that encode happens.
    /// </summary>
    public void RequestKeyFrame() => _fullRefreshRequired = true;

    /// <summary>
    /// Stores the requested bitrate as an override and pushes it to the live encoder only when the
    /// change is large enough. Example: configured 5,000,000 gives a minimum delta of max(120,000,
    /// 300,000) = 300,000. A request of 5,200,000 returns false but is still kept for the next
    /// reconfiguration. A request of 6,000,000 is applied with max 8,400,000 and buffer
    /// max(393,216, 350,000) = 393,216.
    /// </summary>
    public bool TryAdjustBitrate(uint targetBitrateBps)
    {
        if (_disposed || _unavailable)
        {
            return false;
        }

        // Requests outside 1.5–11.5 Mbps are pinned to the nearest bound, the same range
        // TryConfigureTransformCore applies to the override.
        var clampedTarget = Math.Clamp(targetBitrateBps, 1_500_000u, 11_500_000u);
        _dynamicTargetBitrateOverride = clampedTarget;

        // With no encoder configured yet, or no codec API, the override is only remembered, and
        // the call reports success because the next configuration will use it.
        if (_codecApi == 0 || _configuredTargetBitrate == 0u)
        {
            return true;
        }

        var delta = Math.Abs((long)clampedTarget - _configuredTargetBitrate);
        // The threshold is the larger of 120 kbps or 6% of the current target, which avoids
        // churning encoder settings on small fluctuations.
        var minimumDelta = Math.Max(120_000L, (long)_configuredTargetBitrate * 6u / 100L);
        if (delta < minimumDelta)
        {
            return false;
        }

        // Peak is 140% of the new target within 2.4–16 Mbps, the same formula
        // TryConfigureTransformCore uses for an override, so live and rebuilt encoders agree.
        var nextMaxBitrate = Math.Clamp(clampedTarget * 140u / 100u, 2_400_000u, 16_000_000u);
        var nextBufferSizeBytes = Math.Max(393216u, nextMaxBitrate / 24u);

        // Mean, peak and buffer size are written to the running encoder in that order; the
        // rate-control mode chosen at configuration is left alone.
        MediaFoundationH264Interop.CodecApiSetValue(
            _codecApi,
            MediaFoundationH264Interop.CODECAPI_AVEncCommonMeanBitRate,
            MediaFoundationH264Interop.PropVariantData.UInt32(clampedTarget));
        MediaFoundationH264Interop.CodecApiSetValue(
            _codecApi,
            MediaFoundationH264Interop.CODECAPI_AVEncCommonMaxBitRate,
            MediaFoundationH264Interop.PropVariantData.UInt32(nextMaxBitrate));
        MediaFoundationH264Interop.CodecApiSetValue(
            _codecApi,
            MediaFoundationH264Interop.CODECAPI_AVEncCommonBufferSize,
            MediaFoundationH264Interop.PropVariantData.UInt32(nextBufferSizeBytes));

        // The rate-control mode stays as configured; only the target and max fields are updated.
        _configuredTargetBitrate = clampedTarget;
        // The recorded values are what later delta checks and the
        // ConfiguredTargetBitrate/ConfiguredMaxBitrate properties report.
        _configuredMaxBitrate = nextMaxBitrate;
        return true;
    }

    /// <summary>
    /// Records dirty regions of a frame that was skipped before the next encoded frame,
    /// so the next partial NV12 conversion still covers them.
    /// </summary>
    public void RecordSkippedFrameDirtyRegions(
        IReadOnlyList<DesktopCaptureRect> regions,
        int width,
        int height)
    {
        // When a full refresh is already pending the whole frame will be converted anyway, so
        // tracking individual regions would be wasted work.
        if (_disposed || _fullRefreshRequired)
        {
            return;
        }

        // Rectangles from a different frame size would not line up with the current shadow buffer,
        // so a full refresh replaces them; EnsureConfigured rebuilds the encoder on the next
        // encode.
        if (width != _sourceWidth || height != _sourceHeight)
        {
            _fullRefreshRequired = true;
            _accumulatedDirtySinceEncode.Clear();
            return;
        }

        // Empty regions are dropped; the rest are stored as-is, without clipping or macroblock
        // expansion, which happens later in CoalesceDirtyRectList.
        for (var i = 0; i < regions.Count; i++)
        {
            var region = regions[i];
            if (region.IsEmpty)
            {
                continue;
            }

            _accumulatedDirtySinceEncode.Add(
                new ScreenDirtyRect(region.X, region.Y, region.Width, region.Height));
            // More than 64 pending rectangles switch to a full refresh instead. For example, 60
            // stored plus 10 new regions triggers it on the fifth addition, and the rest are
            // ignored.
            if (_accumulatedDirtySinceEncode.Count > 64)
            {
                _fullRefreshRequired = true;
                _accumulatedDirtySinceEncode.Clear();
                return;
            }
        }
    }

    /// <summary>
    /// Same accumulation rules as RecordSkippedFrameDirtyRegions for callers that already hold
    /// ScreenDirtyRect values; rectangles with a non-positive width or height are skipped.
    /// </summary>
    public void RecordSkippedFrameDirtyRects(
        IReadOnlyList<ScreenDirtyRect> rects,
        int width,
        int height)
    {
        // A pending full refresh makes tracking unnecessary, as in the region overload.
        if (_disposed || _fullRefreshRequired)
        {
            return;
        }

        // A size mismatch discards the list and forces a full refresh, as in the region overload.
        if (width != _sourceWidth || height != _sourceHeight)
        {
            _fullRefreshRequired = true;
            _accumulatedDirtySinceEncode.Clear();
            return;
        }

        for (var i = 0; i < rects.Count; i++)
        {
            var rect = rects[i];
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }

            _accumulatedDirtySinceEncode.Add(rect);
            // Overflow beyond 64 entries forces a full refresh and stops processing the remaining
            // rectangles.
            if (_accumulatedDirtySinceEncode.Count > 64)
            {
                _fullRefreshRequired = true;
                _accumulatedDirtySinceEncode.Clear();
                return;
            }
        }
    }

    /// <summary>
    /// Adapts capture regions to ScreenDirtyRect and forwards to the ScreenDirtyRect overload. A
    /// null or empty input passes null. A list whose regions are all empty passes an empty list.
    /// TryEncodeCore turns both cases into a single whole-frame hint.
    /// </summary>
    public bool TryEncode(
        ReadOnlySpan<byte> bgr24Pixels,
        int width,
        int height,
        IReadOnlyList<DesktopCaptureRect>? currentDirtyRegions,
        bool forceKeyFrame,
        out EncodedH264AccessUnit accessUnit)
    {
        List<ScreenDirtyRect>? currentDirtyRects = null;
        if (currentDirtyRegions is { Count: > 0 })
        {
            currentDirtyRects = new List<ScreenDirtyRect>(currentDirtyRegions.Count);
            for (var i = 0; i < currentDirtyRegions.Count; i++)
            {
                var region = currentDirtyRegions[i];
                if (!region.IsEmpty)
                {
                    currentDirtyRects.Add(new ScreenDirtyRect(region.X, region.Y, region.Width, region.Height));
                }
            }
        }

        return TryEncode(
            bgr24Pixels,
            width,
            height,
            currentDirtyRects,
            forceKeyFrame,
            out accessUnit);
    }

    /// <summary>
    /// Encodes a full-frame IDR used as reference for later partial updates; it carries no dirty rects.
    /// </summary>
    public bool TryEncodeSilentReferenceSeed(
        ReadOnlySpan<byte> bgr24Pixels,
        int width,
        int height,
        out EncodedH264AccessUnit accessUnit)
    {
        // Seeds smaller than 128 in either dimension are refused before the core checks run; the
        // seed always converts the whole frame, forces a keyframe and is flagged as silent in the
        // result.
        accessUnit = default;
        if (width < 128 || height < 128)
        {
            return false;
        }

        return TryEncodeCore(
            bgr24Pixels,
            width,
            height,
            currentDirtyRects: null,
            forceKeyFrame: true,
            silentReferenceSeed: true,
            out accessUnit);
    }

    /// <summary>
    /// Normal encode path; the dirty rectangles become both the conversion region (merged with
    /// skipped-frame rectangles) and the hints carried on the access unit.
    /// </summary>
    public bool TryEncode(
        ReadOnlySpan<byte> bgr24Pixels,
        int width,
        int height,
        IReadOnlyList<ScreenDirtyRect>? currentDirtyRects,
        bool forceKeyFrame,
        out EncodedH264AccessUnit accessUnit)
    {
        return TryEncodeCore(
            bgr24Pixels,
            width,
            height,
            currentDirtyRects,
            forceKeyFrame,
            silentReferenceSeed: false,
            out accessUnit);
    }

    /// <summary>
    /// Decides between a full and a partial conversion, updates epoch and frame index, then pushes
    /// one NV12 frame through the transform and collects one encoded sample. Any native failure
    /// tears down the transform and returns false. The next call rebuilds the transform rather than
    /// marking the encoder unavailable.
    /// </summary>
    private unsafe bool TryEncodeCore(
        ReadOnlySpan<byte> bgr24Pixels,
        int width,
        int height,
        IReadOnlyList<ScreenDirtyRect>? currentDirtyRects,
        bool forceKeyFrame,
        bool silentReferenceSeed,
        out EncodedH264AccessUnit accessUnit)
    {
        accessUnit = default;
        // Rejects work after disposal or permanent failure, and for frames below the interop's
        // minimum size, before touching native state.
        if (_disposed || _unavailable || width < MediaFoundationH264Interop.MinSupportedDimension || height < MediaFoundationH264Interop.MinSupportedDimension)
        {
            return false;
        }

        // Must run before fullRefreshThisFrame is computed, because a rebuild resets the frame
        // index to 0 and sets _fullRefreshRequired.
        if (!EnsureConfigured(width, height))
        {
            return false;
        }

        // Index 0 means a fresh stream or epoch, so the first frame of every epoch is a full
        // conversion even without an explicit request.
        var fullRefreshThisFrame =
            silentReferenceSeed ||
            forceKeyFrame ||
            _fullRefreshRequired ||
            _frameIndex == 0;
        ScreenDirtyRect[] sampleDirtyRectsForThisEncode;

        // The seed carries no hints. Otherwise rectangles with a positive size are coalesced. When
        // none remain, the hint is the whole frame, so a receiver always gets at least one
        // rectangle for a normal frame.
        if (silentReferenceSeed)
        {
            sampleDirtyRectsForThisEncode = Array.Empty<ScreenDirtyRect>();
        }
        else
        {
            var currentList = new List<ScreenDirtyRect>(currentDirtyRects?.Count ?? 1);
            if (currentDirtyRects is { Count: > 0 })
            {
                for (var i = 0; i < currentDirtyRects.Count; i++)
                {
                    var r = currentDirtyRects[i];
                    if (r.Width > 0 && r.Height > 0)
                    {
                        currentList.Add(r);
                    }
                }
            }

            sampleDirtyRectsForThisEncode = currentList.Count > 0
                ? CoalesceDirtyRectList(currentList, width, height)
                : new[] { new ScreenDirtyRect(0, 0, width, height) };
        }

        // The whole-frame branch ignores the hint list entirely; only the partial branch uses
        // accumulated rectangles.
        if (fullRefreshThisFrame)
        {
            // On a keyframe the whole frame is converted and accumulated dirty regions are dropped.
            Nv12Bgr24Converter.ConvertBgr24ToNv12(
                bgr24Pixels,
                width,
                height,
                _nv12Shadow!,
                _codedWidth,
                _codedHeight,
                dirtyRects: null);
            // Rectangles from skipped frames are already covered by the full conversion, and the
            // pending refresh request has now been satisfied.
            _accumulatedDirtySinceEncode.Clear();
            _fullRefreshRequired = false;
        }
        else
        {
            // Current rectangles join those from skipped frames, so the conversion covers every
            // pixel changed since the last encoded frame, not just this frame's changes.
            for (var i = 0; i < sampleDirtyRectsForThisEncode.Length; i++)
            {
                _accumulatedDirtySinceEncode.Add(sampleDirtyRectsForThisEncode[i]);
            }

            if (_accumulatedDirtySinceEncode.Count == 0)
            {
                Nv12Bgr24Converter.ConvertBgr24ToNv12(
                    bgr24Pixels,
                    width,
                    height,
                    _nv12Shadow!,
                    _codedWidth,
                    _codedHeight,
                    dirtyRects: null);
            }
            else
            {
                // A second coalescing pass: more than 16 accumulated rectangles collapse into one
                // bounding box, and each result is widened to 16-pixel macroblock edges before
                // conversion.
                var coreDirty = CoalesceDirtyRectList(_accumulatedDirtySinceEncode, width, height);
                _accumulatedDirtySinceEncode.Clear();
                Nv12Bgr24Converter.ConvertBgr24ToNv12(
                    bgr24Pixels,
                    width,
                    height,
                    _nv12Shadow!,
                    _codedWidth,
                    _codedHeight,
                    coreDirty);
            }
        }

        // The epoch advances if frames were already emitted in it, or on the very first keyframe
        // of a fresh encoder. Trace: a new instance has epoch 0 and index 0, and its first
        // keyframe gives epoch 1, index 0. A keyframe at index 50 then gives epoch 2. A keyframe
        // right after reconfiguration finds index 0 with a non-zero epoch and does not bump again.
        if (fullRefreshThisFrame)
        {
            if (_frameIndex > 0 || _streamEpoch == 0)
            {
                _streamEpoch++;
                _frameIndex = 0;
            }

            // Forcing the keyframe needs the codec API. Without it the access unit is still
            // flagged as a keyframe here, because fullRefreshThisFrame feeds bitstreamKeyFrame.
            if (_codecApi != 0)
            {
                MediaFoundationH264Interop.CodecApiSetValue(
                    _codecApi,
                    MediaFoundationH264Interop.CODECAPI_AVEncVideoForceKeyFrame,
                    MediaFoundationH264Interop.PropVariantData.UInt32(1));
            }
        }

        var converted = _nv12Shadow!;

        // The input buffer was created with exactly the shadow size. If locking fails or the
        // buffer is smaller, all native objects are released and _mft becomes 0, so
        // EnsureConfigured rebuilds on the next call.
        if (MediaFoundationH264Interop.BufferLock(_inputBuffer, out var data, out var maxLen, out _) < 0 ||
            maxLen < (uint)converted.Length)
        {
            ResetNativeResources();
            return false;
        }

        try
        {
            unsafe
            {
                fixed (byte* source = converted)
                {
                    // Buffer.MemoryCopy throws if the source length exceeds maxLen, which the
                    // check above rules out.
                    Buffer.MemoryCopy(source, data, maxLen, converted.Length);
                }
            }
        }
        finally
        {
            MediaFoundationH264Interop.BufferUnlock(_inputBuffer);
        }

        // The current length tells the transform how many bytes of the buffer form this frame.
        MediaFoundationH264Interop.BufferSetCurrentLength(_inputBuffer, (uint)converted.Length);
        // Timestamps restart at 0 after each configuration and grow by one frame duration per
        // submitted sample; the third frame gets 333,334.
        MediaFoundationH264Interop.SampleSetTime(_inputSample, _sampleTimestamp100Ns);
        MediaFoundationH264Interop.SampleSetDuration(_inputSample, SampleDuration100Ns);
        _sampleTimestamp100Ns += SampleDuration100Ns;

        var inputHr = MediaFoundationH264Interop.MftProcessInput(_mft, 0, _inputSample, 0);
        if (inputHr < 0)
        {
            ResetNativeResources();
            return false;
        }

        // Exactly one output is expected per input. A transform that holds frames back gets a
        // failing result from ProcessOutput, which is treated like any other failure and causes a
        // rebuild.
        if (!TryDrainEncodedSample(out var encoded, out var cleanPoint))
        {
            ResetNativeResources();
            return false;
        }

        // A frame counts as a keyframe if it was forced, if the transform marked the sample as a
        // clean point, or if the bitstream contains an IDR slice, covering encoders that insert
        // keyframes on their own.
        var bitstreamKeyFrame =
            fullRefreshThisFrame ||
            cleanPoint ||
            ContainsIdrNal(encoded);

        // The stamp is the index before the increment, so the first access unit of an epoch
        // carries index 0.
        var stamp = _frameIndex++;
        accessUnit = new EncodedH264AccessUnit(
            encoded,
            _streamEpoch,
            stamp,
            bitstreamKeyFrame,
            sampleDirtyRectsForThisEncode,
            IsSilentReferenceSeed: silentReferenceSeed);
        return true;
    }

    /// <summary>
    /// Coalesced partial-update hints sent with this frame. Copies into a new array.
    /// </summary>
    private static ScreenDirtyRect[] BuildCoalescedDirtyRects(
        IReadOnlyList<DesktopCaptureRect>? regions,
        int width,
        int height)
    {
        if (regions is not { Count: > 0 })
        {
            return new[] { new ScreenDirtyRect(0, 0, width, height) };
        }

        var list = new List<ScreenDirtyRect>(regions.Count);
        for (var i = 0; i < regions.Count; i++)
        {
            var r = regions[i];
            if (!r.IsEmpty)
            {
                list.Add(new ScreenDirtyRect(r.X, r.Y, r.Width, r.Height));
            }
        }

        if (list.Count == 0)
        {
            return new[] { new ScreenDirtyRect(0, 0, width, height) };
        }

        return CoalesceDirtyRectList(list, width, height);
    }

    private static ScreenDirtyRect[] CoalesceDirtyRectList(
        List<ScreenDirtyRect> list,
        int width,
        int height)
    {
        // Small lists keep their individual rectangles; larger ones collapse into one
        // bounding box.
        if (list.Count <= 16)
        {
            // At 16 rectangles or fewer, each is expanded independently; overlapping rectangles
            // are not merged, so the output can overlap.
            var expanded = new ScreenDirtyRect[list.Count];
            for (var j = 0; j < list.Count; j++)
            {
                expanded[j] = ExpandToMacroblock(list[j], width, height);
            }

            return expanded;
        }

        // Minima start at the frame size and maxima at 0, so the first rectangle always replaces
        // them. For (10,10,5,5) and (100,40,20,8) the box spans 10..120 × 10..48 and expands to
        // (0,0,128,48).
        var minX = width;
        var minY = height;
        var maxX = 0;
        var maxY = 0;
        for (var i = 0; i < list.Count; i++)
        {
            var r = list[i];
            if (r.X < minX)
            {
                minX = r.X;
            }

            if (r.Y < minY)
            {
                minY = r.Y;
            }

            var rightExcl = r.X + r.Width;
            var bottomExcl = r.Y + r.Height;
            if (rightExcl > maxX)
            {
                maxX = rightExcl;
            }

            if (bottomExcl > maxY)
            {
                maxY = bottomExcl;
            }
        }

        // Clamping keeps the box inside the frame. If nothing of it remains, for example when all
        // rectangles lie outside the frame, the whole frame is returned instead of an empty box.
        minX = Math.Clamp(minX, 0, width);
        minY = Math.Clamp(minY, 0, height);
        maxX = Math.Clamp(maxX, minX, width);
        maxY = Math.Clamp(maxY, minY, height);
        if (maxX <= minX || maxY <= minY)
        {
            return new[] { new ScreenDirtyRect(0, 0, width, height) };
        }

        var union = new ScreenDirtyRect(minX, minY, maxX - minX, maxY - minY);
        return new[] { ExpandToMacroblock(union, width, height) };
    }

    /// <summary>Widen dirty region to 16×16 macroblock boundaries for H264 partial updates.</summary>
    private static ScreenDirtyRect ExpandToMacroblock(ScreenDirtyRect rect, int width, int height)
    {
        const int mb = 16;
        // Masking with ~15 rounds the left and top edges down to a multiple of 16; Math.Max also
        // clamps negative coordinates to 0.
        var x0 = Math.Max(0, rect.X & ~(mb - 1));
        var y0 = Math.Max(0, rect.Y & ~(mb - 1));
        // Adding 15 before masking rounds the exclusive right and bottom edges up, then the frame
        // size caps them. On a 1920×1080 frame, (20,5,10,10) becomes (16,0,16,16).
        var x1 = Math.Min(width, (rect.X + rect.Width + mb - 1) & ~(mb - 1));
        var y1 = Math.Min(height, (rect.Y + rect.Height + mb - 1) & ~(mb - 1));
        // A rectangle lying wholly beyond the frame would get a zero or negative size, so width
        // and height are kept at least 1.
        return new ScreenDirtyRect(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
    }

    /// <summary>Detect H.264 IDR NALs (type 5) in Annex B, regardless of NAL order.</summary>
    private static bool ContainsIdrNal(ReadOnlySpan<byte> annexB)
    {
        // Stopping at Length - 4 keeps the index i + 3 readable for the four-byte start code
        // check.
        for (var i = 0; i + 4 < annexB.Length; i++)
        {
            if (annexB[i] != 0 || annexB[i + 1] != 0)
            {
                continue;
            }

            int nalStart;
            // Accepts both the three-byte (00 00 01) and four-byte (00 00 00 01) Annex B start
            // codes.
            if (annexB[i + 2] == 1)
            {
                nalStart = i + 3;
            }
            else if (annexB[i + 2] == 0 && annexB[i + 3] == 1)
            {
                nalStart = i + 4;
            }
            else
            {
                continue;
            }

            if (nalStart >= annexB.Length)
            {
                continue;
            }

            // The low five bits of the NAL header byte are nal_unit_type, and type 5 is a coded
            // slice of an IDR picture in H.264.
            if ((annexB[nalStart] & 0x1f) == 5)
            {
                return true;
            }

            // Jumps to the header byte; the loop increment then moves past it, so scanning resumes
            // inside the NAL payload.
            i = nalStart;
        }

        return false;
    }

    /// <summary>
    /// Pulls one encoded sample from the transform and copies its bytes into a managed array. It
    /// handles both ownership models: transform-allocated samples are released here, while
    /// caller-owned samples stay alive for reuse. It returns false on any failure or on an empty
    /// payload; cleanPoint reports the sample's clean-point attribute.
    /// </summary>
    private unsafe bool TryDrainEncodedSample(out byte[] annexB, out bool cleanPoint)
    {
        annexB = Array.Empty<byte>();
        cleanPoint = false;

        if (!_mftProvidesOutputSamples)
        {
            // The reused caller buffer is emptied first so the length read later reflects only
            // this frame's output.
            MediaFoundationH264Interop.BufferSetCurrentLength(_callerOutputBuffer, 0);
        }

        var outputBuffer = new MediaFoundationH264Interop.MFT_OUTPUT_DATA_BUFFER
        {
            dwStreamID = 0,
            pSample = _mftProvidesOutputSamples ? 0 : _callerOutputSample
        };

        var hr = MediaFoundationH264Interop.MftProcessOutput(
            _mft,
            0,
            ref outputBuffer,
            out _);

        // Event collections the transform may attach are released on every path, including
        // failures.
        if (outputBuffer.pEvents != 0)
        {
            MediaFoundationH264Interop.SafeRelease(ref outputBuffer.pEvents);
        }

        if (hr < 0)
        {
            // A sample allocated by the transform must be released even when the call failed.
            if (_mftProvidesOutputSamples && outputBuffer.pSample != 0)
            {
                MediaFoundationH264Interop.SafeRelease(ref outputBuffer.pSample);
            }

            return false;
        }

        var sample = outputBuffer.pSample;
        try
        {
            // A missing clean-point attribute is not an error; the flag simply stays false.
            if (MediaFoundationH264Interop.AttrGetUInt32(
                    sample,
                    MediaFoundationH264Interop.MFSampleExtension_CleanPoint,
                    out var cleanFlag) >= 0 && cleanFlag != 0)
            {
                cleanPoint = true;
            }

            // Collapses a possibly multi-buffer sample into one buffer so a single lock yields the
            // whole access unit; the buffer is released in the finally block.
            if (MediaFoundationH264Interop.SampleConvertToContiguousBuffer(
                    sample,
                    out var contiguous) < 0)
            {
                return false;
            }

            try
            {
                uint len = 0;
                uint cur = 0;
                unsafe
                {
                    byte* source;
                    // A successful lock with a current length of 0 means no bitstream was
                    // produced, which counts as failure.
                    if (MediaFoundationH264Interop.BufferLock(contiguous, out source, out len, out cur) < 0 ||
                        cur == 0)
                    {
                        return false;
                    }

                    try
                    {
                        // The managed copy lets the native buffer be unlocked and the sample
                        // reused or released before the caller sees the data.
                        annexB = new byte[cur];
                        Marshal.Copy((nint)source, annexB, 0, (int)cur);
                        return true;
                    }
                    finally
                    {
                        MediaFoundationH264Interop.BufferUnlock(contiguous);
                    }
                }
            }
            finally
            {
                MediaFoundationH264Interop.SafeRelease(ref contiguous);
            }
        }
        finally
        {
            if (_mftProvidesOutputSamples && sample != 0)
            {
                MediaFoundationH264Interop.SafeRelease(ref sample);
            }
        }
    }

    /// <summary>
    /// Reuses the live transform while the size matches; anything else triggers a full rebuild. The
    /// bitrate override, epoch and frame index survive the rebuild.
    /// </summary>
    private bool EnsureConfigured(int width, int height)
    {
        if (_mft != 0 && width == _sourceWidth && height == _sourceHeight)
        {
            return true;
        }

        // Releases the previous transform and buffers before the new encoder is chosen; this also
        // drops the NV12 shadow.
        ResetNativeResources();

        if (!MediaFoundationH264Interop.EnsureInitialized())
        {
            _unavailable = true;
            return false;
        }

        var (codedWidth, codedHeight) =
            MediaFoundationH264Interop.ComputeCodedDimensions(width, height);

        // Hardware is attempted unless a previous attempt in this process recorded -1; success
        // marks it working for all instances.
        if (Volatile.Read(ref _syncHwProbeStatus) >= 0 &&
            TryConfigureHardwareSyncMft(width, height, codedWidth, codedHeight))
        {
            Volatile.Write(ref _syncHwProbeStatus, 1);
            return true;
        }

        // Only a first-ever failure records -1. If another configuration already succeeded (status
        // 1), a later hardware failure leaves hardware eligible for future rebuilds.
        if (Volatile.Read(ref _syncHwProbeStatus) == 0)
        {
            Volatile.Write(ref _syncHwProbeStatus, -1);
        }

        // Falls back to the in-process software H.264 encoder; failure here or in configuration
        // makes this instance permanently unavailable.
        var hr = MediaFoundationH264Interop.CoCreateInstance(
            MediaFoundationH264Interop.CLSID_CMSH264EncoderMFT,
            0,
            MediaFoundationH264Interop.CLSCTX_INPROC_SERVER,
            MediaFoundationH264Interop.IID_IMFTransform,
            out var mft);

        if (hr < 0 || mft == 0)
        {
            _unavailable = true;
            return false;
        }

        if (!TryConfigureTransformCore(mft, hwActivate: 0, isHardware: false, width, height, codedWidth, codedHeight))
        {
            _unavailable = true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Enumerates synchronous hardware encoders that accept NV12 and produce H.264, in the
    /// platform's sorted order. Each candidate is activated, asynchronous ones are rejected, and
    /// the first that configures and passes the canary encode is kept. Every other activation
    /// object is released.
    /// </summary>
    private unsafe bool TryConfigureHardwareSyncMft(
        int width,
        int height,
        int codedWidth,
        int codedHeight)
    {
        var input = new MediaFoundationH264Interop.MFT_REGISTER_TYPE_INFO
        {
            guidMajorType = MediaFoundationH264Interop.MFMediaType_Video,
            guidSubtype = MediaFoundationH264Interop.MFVideoFormat_NV12
        };
        var output = new MediaFoundationH264Interop.MFT_REGISTER_TYPE_INFO
        {
            guidMajorType = MediaFoundationH264Interop.MFMediaType_Video,
            guidSubtype = MediaFoundationH264Interop.MFVideoFormat_H264
        };

        nint* activateList = null;
        uint activateCount = 0;
        var enumHr = MediaFoundationH264Interop.MFTEnumEx(
            MediaFoundationH264Interop.MFT_CATEGORY_VIDEO_ENCODER,
            MediaFoundationH264Interop.MFT_ENUM_FLAG_SYNCMFT | MediaFoundationH264Interop.MFT_ENUM_FLAG_HARDWARE | MediaFoundationH264Interop.MFT_ENUM_FLAG_SORTANDFILTER,
            input,
            output,
            out activateList,
            out activateCount);

        // The enumeration array is freed even when it holds no entries.
        if (enumHr < 0 || activateList == null || activateCount == 0)
        {
            if (activateList != null)
            {
                MediaFoundationH264Interop.CoTaskMemFree((nint)activateList);
            }

            return false;
        }

        var configured = false;
        try
        {
            for (uint index = 0; index < activateCount; index++)
            {
                var activate = activateList[index];
                if (activate == 0)
                {
                    continue;
                }

                // Once one candidate is in use, the remaining activation objects are only
                // released.
                if (configured)
                {
                    MediaFoundationH264Interop.SafeRelease(ref activate);
                    activateList[index] = 0;
                    continue;
                }

                var activateHr = MediaFoundationH264Interop.ActivateObject(
                    activate,
                    MediaFoundationH264Interop.IID_IMFTransform,
                    out var transformPtr);

                // A candidate that fails to activate is released and its slot cleared, so no entry
                // is released twice.
                if (activateHr < 0 || transformPtr == 0)
                {
                    MediaFoundationH264Interop.SafeRelease(ref activate);
                    activateList[index] = 0;
                    continue;
                }

                // This class calls ProcessInput and then ProcessOutput once per frame. An
                // asynchronous transform expects event-driven calls instead, so one flagged
                // MF_TRANSFORM_ASYNC is shut down and skipped.
                var asyncTransform = false;
                var attrHr = MediaFoundationH264Interop.MftGetAttributes(
                    transformPtr,
                    out var transformAttributes);
                if (attrHr >= 0 && transformAttributes != 0)
                {
                    if (MediaFoundationH264Interop.AttrGetUInt32(
                            transformAttributes,
                            MediaFoundationH264Interop.MF_TRANSFORM_ASYNC,
                            out var asyncValue) >= 0 && asyncValue != 0)
                    {
                        asyncTransform = true;
                    }

                    MediaFoundationH264Interop.SafeRelease(ref transformAttributes);
                }

                if (asyncTransform)
                {
                    MediaFoundationH264Interop.SafeRelease(ref transformPtr);
                    MediaFoundationH264Interop.ActivateShutdownObject(activate);
                    MediaFoundationH264Interop.SafeRelease(ref activate);
                    activateList[index] = 0;
                    continue;
                }

                // Clearing the slot hands ownership of the activation object to
                // TryConfigureTransformCore, which stores it in _hwActivate for
                // ResetNativeResources to shut down.
                activateList[index] = 0;
                if (TryConfigureTransformCore(
                        transformPtr,
                        activate,
                        isHardware: true,
                        width,
                        height,
                        codedWidth,
                        codedHeight) &&
                    VerifyZeroDelayCanaryEncode())
                {
                    configured = true;
                }
                else
                {
                    // On failure both the transform and its activation are released through the
                    // fields, and the loop moves on to the next candidate.
                    ResetNativeResources();
                }
            }
        }
        finally
        {
            // Frees only the array itself; every entry has been released, cleared or handed over
            // by this point.
            MediaFoundationH264Interop.CoTaskMemFree((nint)activateList);
        }

        return configured;
    }

    /// <summary>
    /// Runs a throwaway black IDR before any real session frame and rejects encoders
    /// that produce no output for it.
    /// </summary>
    private unsafe bool VerifyZeroDelayCanaryEncode()
    {
        // Requires the buffers that TryConfigureTransformCore created; without them the candidate
        // is rejected.
        if (_mft == 0 || _nv12Shadow is null || _inputBuffer == 0 || _inputSample == 0)
        {
            return false;
        }

        // Luma 0x10 and chroma 0x80 form black in limited-range NV12. The chroma fill covers
        // everything after the luma plane, which is half the luma size.
        var lumaBytes = _codedWidth * _codedHeight;
        _nv12Shadow.AsSpan(0, lumaBytes).Fill(0x10);
        _nv12Shadow.AsSpan(lumaBytes).Fill(0x80);

        if (MediaFoundationH264Interop.BufferLock(
                _inputBuffer,
                out var data,
                out var maxLen,
                out _) < 0 ||
            maxLen < (uint)_nv12Shadow.Length)
        {
            return false;
        }

        try
        {
            fixed (byte* source = _nv12Shadow)
            {
                Buffer.MemoryCopy(source, data, maxLen, _nv12Shadow.Length);
            }
        }
        finally
        {
            MediaFoundationH264Interop.BufferUnlock(_inputBuffer);
        }

        MediaFoundationH264Interop.BufferSetCurrentLength(_inputBuffer, (uint)_nv12Shadow.Length);
        // The canary is submitted at time 0 without advancing _sampleTimestamp100Ns.
        MediaFoundationH264Interop.SampleSetTime(_inputSample, 0);
        MediaFoundationH264Interop.SampleSetDuration(_inputSample, SampleDuration100Ns);

        var inputHr = MediaFoundationH264Interop.MftProcessInput(_mft, 0, _inputSample, 0);
        if (inputHr < 0)
        {
            return false;
        }

        // An encoder that cannot return output for its first input immediately would fail every
        // real frame in TryEncodeCore, so it is rejected here.
        if (!TryDrainEncodedSample(out var encoded, out _) || encoded.Length == 0)
        {
            return false;
        }

        // Flush, then restart streaming so the canary output does not reach the session.
        _ = MediaFoundationH264Interop.MftProcessMessage(_mft, MediaFoundationH264Interop.MFT_MESSAGE_COMMAND_FLUSH, 0);
        // Streaming is restarted on the same transform with its configured types and buffers.
        _ = MediaFoundationH264Interop.MftProcessMessage(
            _mft,
            MediaFoundationH264Interop.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING,
            0);
        _ = MediaFoundationH264Interop.MftProcessMessage(
            _mft,
            MediaFoundationH264Interop.MFT_MESSAGE_NOTIFY_START_OF_STREAM,
            0);
        // Leaves the state of a freshly configured stream, so the first real frame is a full
        // keyframe at index 0 and time 0.
        _fullRefreshRequired = true;
        _frameIndex = 0;
        _sampleTimestamp100Ns = 0;
        return true;
    }

    /// <summary>
    /// Takes ownership of the transform and activation by storing them in fields at once, so every
    /// failure path's ResetNativeResources releases them. It then sets codec properties, output and
    /// input media types, buffers and streaming state. Session fields are updated only after all
    /// steps succeed.
    /// </summary>
    private bool TryConfigureTransformCore(
        nint mft,
        nint hwActivate,
        bool isHardware,
        int width,
        int height,
        int codedWidth,
        int codedHeight)
    {
        _mft = mft;
        _hwActivate = hwActivate;
        _isHardwareAccelerated = isHardware;

        // Low-latency mode is requested through the transform's attribute store as well as through
        // the codec API below.
        if (MediaFoundationH264Interop.MftGetAttributes(_mft, out var mftAttributes) >= 0 &&
            mftAttributes != 0)
        {
            MediaFoundationH264Interop.AttrSetUInt32(
                mftAttributes,
                MediaFoundationH264Interop.CODECAPI_AVLowLatencyMode,
                1);
            MediaFoundationH264Interop.SafeRelease(ref mftAttributes);
        }

        // The default target is 5.5 bits per coded pixel per second within 2.5–11.5 Mbps. For
        // 1920×1088 that is 2,088,960 × 5.5 = 11,489,280. The peak of 16,711,680 is capped at
        // 16,000,000, and the buffer becomes 16,000,000 / 24 = 666,666 bytes.
        var defaultTargetBitrate = (uint)Math.Clamp(
            (long)codedWidth * codedHeight * 11L / 2L,
            2_500_000L,
            11_500_000L);
        // A stored override replaces the default target, and its peak follows the same 140% rule
        // as TryAdjustBitrate.
        var targetBitrate = _dynamicTargetBitrateOverride > 0
            ? Math.Clamp(_dynamicTargetBitrateOverride, 1_500_000u, 11_500_000u)
            : defaultTargetBitrate;
        var maxBitrate = _dynamicTargetBitrateOverride > 0
            ? Math.Clamp(targetBitrate * 140u / 100u, 2_400_000u, 16_000_000u)
            : (uint)Math.Clamp(
                (long)codedWidth * codedHeight * 8L,
                4_000_000L,
                16_000_000L);
        var bufferSizeBytes = Math.Max(524_288u, maxBitrate / 24u);
        // Worker threads follow the processor count but stay within 2–8.
        var workerThreads = (uint)Math.Clamp(Environment.ProcessorCount, 2, 8);
        var selectedRateControlMode = 0u;

        // Captures the computed bitrates and writes selectedRateControlMode. It runs once right
        // after the codec API is obtained and again after the media types are set. The mode from
        // the second run is the one recorded.
        void ApplyCodecRateControl()
        {
            if (_codecApi == 0)
            {
                return;
            }

            MediaFoundationH264Interop.CodecApiSetValue(
                _codecApi,
                MediaFoundationH264Interop.CODECAPI_AVLowLatencyMode,
                MediaFoundationH264Interop.PropVariantData.Bool(true));
            // No B-frames, so each frame can be output as soon as it is encoded; the Baseline
            // profile set below is consistent with this.
            MediaFoundationH264Interop.CodecApiSetValue(
                _codecApi,
                MediaFoundationH264Interop.CODECAPI_AVEncMPVDefaultBPictureCount,
                MediaFoundationH264Interop.PropVariantData.UInt32(0));
            // Worker threads are set only for the software encoder.
            if (!isHardware)
            {
                MediaFoundationH264Interop.CodecApiSetValue(
                    _codecApi,
                    MediaFoundationH264Interop.CODECAPI_AVEncNumWorkerThreads,
                    MediaFoundationH264Interop.PropVariantData.UInt32(workerThreads));
            }

            // Quality-versus-speed runs from 0 to 100, where lower values favor speed; hardware
            // gets 33 and software 25.
            MediaFoundationH264Interop.CodecApiSetValue(
                _codecApi,
                MediaFoundationH264Interop.CODECAPI_AVEncCommonQualityVsSpeed,
                MediaFoundationH264Interop.PropVariantData.UInt32((uint)(isHardware ? 33 : 25)));
            // A 600-frame GOP is 10 seconds at 60 fps, so keyframes come mostly from explicit
            // requests rather than the encoder's schedule.
            MediaFoundationH264Interop.CodecApiSetValue(
                _codecApi,
                MediaFoundationH264Interop.CODECAPI_AVEncMPVGOPSize,
                MediaFoundationH264Interop.PropVariantData.UInt32(600));

            // Unconstrained VBR, then peak-constrained VBR, then CBR.
            if (MediaFoundationH264Interop.CodecApiSetValue(
                    _codecApi,
                    MediaFoundationH264Interop.CODECAPI_AVEncCommonRateControlMode,
                    MediaFoundationH264Interop.PropVariantData.UInt32(MediaFoundationH264Interop.eAVEncCommonRateControlMode_UnconstrainedVBR)) >= 0)
            {
                // Each mode is tried only if the previous one was rejected; CBR is the last option
                // and is recorded without checking its result.
                selectedRateControlMode = MediaFoundationH264Interop.eAVEncCommonRateControlMode_UnconstrainedVBR;
            }
            else if (MediaFoundationH264Interop.CodecApiSetValue(
                         _codecApi,
                         MediaFoundationH264Interop.CODECAPI_AVEncCommonRateControlMode,
                         MediaFoundationH264Interop.PropVariantData.UInt32(MediaFoundationH264Interop.eAVEncCommonRateControlMode_PeakConstrainedVBR)) >= 0)
            {
                selectedRateControlMode = MediaFoundationH264Interop.eAVEncCommonRateControlMode_PeakConstrainedVBR;
            }
            else
            {
                MediaFoundationH264Interop.CodecApiSetValue(
                    _codecApi,
                    MediaFoundationH264Interop.CODECAPI_AVEncCommonRateControlMode,
                    MediaFoundationH264Interop.PropVariantData.UInt32(MediaFoundationH264Interop.eAVEncCommonRateControlMode_CBR));
                selectedRateControlMode = MediaFoundationH264Interop.eAVEncCommonRateControlMode_CBR;
            }

            MediaFoundationH264Interop.CodecApiSetValue(
                _codecApi,
                MediaFoundationH264Interop.CODECAPI_AVEncCommonMeanBitRate,
                MediaFoundationH264Interop.PropVariantData.UInt32(targetBitrate));
            MediaFoundationH264Interop.CodecApiSetValue(
                _codecApi,
                MediaFoundationH264Interop.CODECAPI_AVEncCommonMaxBitRate,
                MediaFoundationH264Interop.PropVariantData.UInt32(maxBitrate));
            MediaFoundationH264Interop.CodecApiSetValue(
                _codecApi,
                MediaFoundationH264Interop.CODECAPI_AVEncCommonBufferSize,
                MediaFoundationH264Interop.PropVariantData.UInt32(bufferSizeBytes));
        }

        // If the transform has no ICodecAPI, ApplyCodecRateControl returns immediately, and
        // bitrates still reach the encoder through the output type's average bitrate.
        if (MediaFoundationH264Interop.QueryInterface(
                _mft,
                MediaFoundationH264Interop.IID_ICodecAPI,
                out _codecApi) >= 0 &&
            _codecApi != 0)
        {
            ApplyCodecRateControl();
        }

        nint outputType = 0;
        nint partialInputType = 0;
        try
        {
            // The output type is set before the input type, because Media Foundation encoders
            // derive their acceptable input types from the chosen output.
            var mediaTypeHr = MediaFoundationH264Interop.MFCreateMediaType(out outputType);
            if (mediaTypeHr < 0)
            {
                ResetNativeResources();
                return false;
            }

            MediaFoundationH264Interop.AttrSetGuid(
                outputType,
                MediaFoundationH264Interop.MF_MT_MAJOR_TYPE,
                MediaFoundationH264Interop.MFMediaType_Video);
            MediaFoundationH264Interop.AttrSetGuid(
                outputType,
                MediaFoundationH264Interop.MF_MT_SUBTYPE,
                MediaFoundationH264Interop.MFVideoFormat_H264);
            MediaFoundationH264Interop.AttrSetUInt32(
                outputType,
                MediaFoundationH264Interop.MF_MT_AVG_BITRATE,
                targetBitrate);
            MediaFoundationH264Interop.AttrSetUInt32(
                outputType,
                MediaFoundationH264Interop.MF_MT_INTERLACE_MODE,
                MediaFoundationH264Interop.MFVideoInterlace_Progressive);
            // Frame size uses the coded dimensions, which match the NV12 buffer layout produced by
            // the converter.
            MediaFoundationH264Interop.AttrSetUInt64(
                outputType,
                MediaFoundationH264Interop.MF_MT_FRAME_SIZE,
                MediaFoundationH264Interop.PackHighLow(codedWidth, codedHeight));
            MediaFoundationH264Interop.AttrSetUInt64(
                outputType,
                MediaFoundationH264Interop.MF_MT_FRAME_RATE,
                MediaFoundationH264Interop.PackHighLow(60, 1));
            MediaFoundationH264Interop.AttrSetUInt64(
                outputType,
                MediaFoundationH264Interop.MF_MT_PIXEL_ASPECT_RATIO,
                MediaFoundationH264Interop.PackHighLow(1, 1));
            // Baseline profile, which carries no B-frames.
            MediaFoundationH264Interop.AttrSetUInt32(
                outputType,
                MediaFoundationH264Interop.MF_MT_MPEG2_PROFILE,
                MediaFoundationH264Interop.eAVEncH264VProfile_Base);

            var outputTypeHr = MediaFoundationH264Interop.MftSetOutputType(
                _mft,
                streamId: 0,
                outputType,
                flags: 0);

            if (outputTypeHr < 0)
            {
                ResetNativeResources();
                return false;
            }

            var inputConfigured = false;
            // Walks the transform's advertised input types (at most 32) and takes the first NV12
            // type it accepts; an error from the enumeration ends the walk.
            for (uint typeIndex = 0; typeIndex < 32; typeIndex++)
            {
                var availableHr = MediaFoundationH264Interop.MftGetInputAvailableType(
                    _mft,
                    streamId: 0,
                    typeIndex,
                    out var candidateType);

                if (availableHr < 0)
                {
                    break;
                }

                try
                {
                    var subtypeHr = MediaFoundationH264Interop.AttrGetGuid(
                        candidateType,
                        MediaFoundationH264Interop.MF_MT_SUBTYPE,
                        out var subtype);

                    if (subtypeHr < 0 ||
                        subtype != MediaFoundationH264Interop.MFVideoFormat_NV12)
                    {
                        continue;
                    }

                    inputConfigured = MediaFoundationH264Interop.MftSetInputType(
                        _mft,
                        streamId: 0,
                        candidateType,
                        flags: 0) >= 0;

                    if (inputConfigured)
                    {
                        break;
                    }
                }
                finally
                {
                    // Each candidate type is released whether or not it was chosen.
                    MediaFoundationH264Interop.SafeRelease(ref candidateType);
                }
            }

            // If no advertised type worked, a hand-built NV12 type with the same geometry and
            // frame rate as the output is tried; rejection fails the configuration.
            if (!inputConfigured)
            {
                var inputTypeHr = MediaFoundationH264Interop.MFCreateMediaType(out partialInputType);
                if (inputTypeHr < 0)
                {
                    ResetNativeResources();
                    return false;
                }

                MediaFoundationH264Interop.AttrSetGuid(
                    partialInputType,
                    MediaFoundationH264Interop.MF_MT_MAJOR_TYPE,
                    MediaFoundationH264Interop.MFMediaType_Video);
                MediaFoundationH264Interop.AttrSetGuid(
                    partialInputType,
                    MediaFoundationH264Interop.MF_MT_SUBTYPE,
                    MediaFoundationH264Interop.MFVideoFormat_NV12);
                MediaFoundationH264Interop.AttrSetUInt32(
                    partialInputType,
                    MediaFoundationH264Interop.MF_MT_INTERLACE_MODE,
                    MediaFoundationH264Interop.MFVideoInterlace_Progressive);
                MediaFoundationH264Interop.AttrSetUInt64(
                    partialInputType,
                    MediaFoundationH264Interop.MF_MT_FRAME_SIZE,
                    MediaFoundationH264Interop.PackHighLow(codedWidth, codedHeight));
                MediaFoundationH264Interop.AttrSetUInt64(
                    partialInputType,
                    MediaFoundationH264Interop.MF_MT_FRAME_RATE,
                    MediaFoundationH264Interop.PackHighLow(60, 1));
                MediaFoundationH264Interop.AttrSetUInt64(
                    partialInputType,
                    MediaFoundationH264Interop.MF_MT_PIXEL_ASPECT_RATIO,
                    MediaFoundationH264Interop.PackHighLow(1, 1));

                var inputTypeHr2 = MediaFoundationH264Interop.MftSetInputType(
                    _mft,
                    streamId: 0,
                    partialInputType,
                    flags: 0);

                if (inputTypeHr2 < 0)
                {
                    ResetNativeResources();
                    return false;
                }
            }
        }
        finally
        {
            MediaFoundationH264Interop.SafeRelease(ref outputType);
            MediaFoundationH264Interop.SafeRelease(ref partialInputType);
        }

        // Second application after the media types are set; its selected mode is what
        // ConfiguredRateControlMode reports.
        ApplyCodecRateControl();
        _configuredTargetBitrate = targetBitrate;
        _configuredMaxBitrate = maxBitrate;
        _configuredRateControlMode = selectedRateControlMode;

        var outputInfoHr = MediaFoundationH264Interop.MftGetOutputStreamInfo(
            _mft,
            streamId: 0,
            out var outputInfo);

        if (outputInfoHr < 0)
        {
            ResetNativeResources();
            return false;
        }

        // This flag decides whether TryDrainEncodedSample passes its own sample or lets the
        // transform allocate one per frame.
        _mftProvidesOutputSamples =
            (outputInfo.dwFlags &
             MediaFoundationH264Interop.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES) != 0;

        // NV12 is a full-size luma plane plus a half-size interleaved chroma plane; 1920×1088
        // needs 3,133,440 bytes.
        var bufferSize = codedWidth * codedHeight * 3 / 2;

        // The input buffer has exactly the shadow size, which is the size TryEncodeCore checks
        // before copying.
        if (MediaFoundationH264Interop.MFCreateAlignedMemoryBuffer(
                (uint)bufferSize,
                MediaFoundationH264Interop.MF_16_BYTE_ALIGNMENT,
                out _inputBuffer) < 0 ||
            MediaFoundationH264Interop.MFCreateSample(out _inputSample) < 0 ||
            MediaFoundationH264Interop.SampleAddBuffer(
                _inputSample,
                _inputBuffer) < 0)
        {
            ResetNativeResources();
            return false;
        }

        if (!_mftProvidesOutputSamples)
        {
            // The caller-owned output buffer takes the larger of the transform's reported size and
            // max(256 KiB, NV12 frame size).
            if (MediaFoundationH264Interop.MFCreateMemoryBuffer(
                    Math.Max(outputInfo.cbSize, (uint)Math.Max(262_144, bufferSize)),
                    out _callerOutputBuffer) < 0 ||
                MediaFoundationH264Interop.MFCreateSample(out _callerOutputSample) < 0 ||
                MediaFoundationH264Interop.SampleAddBuffer(
                    _callerOutputSample,
                    _callerOutputBuffer) < 0)
            {
                ResetNativeResources();
                return false;
            }
        }

        // Streaming is started before the first ProcessInput; return values are ignored.
        _ = MediaFoundationH264Interop.MftProcessMessage(
            _mft,
            MediaFoundationH264Interop.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING,
            0);

        _ = MediaFoundationH264Interop.MftProcessMessage(
            _mft,
            MediaFoundationH264Interop.MFT_MESSAGE_NOTIFY_START_OF_STREAM,
            0);

        // Dimensions are recorded only now, so a failed configuration leaves them at the zeros
        // ResetNativeResources wrote and EnsureConfigured retries.
        _sourceWidth = width;
        _sourceHeight = height;
        _codedWidth = codedWidth;
        _codedHeight = codedHeight;
        // A fresh, zeroed shadow needs a full conversion before any partial update can rely on it,
        // hence the forced refresh.
        _nv12Shadow = new byte[bufferSize];
        _accumulatedDirtySinceEncode.Clear();
        _fullRefreshRequired = true;
        // A new stream starts a new epoch once frames were emitted in the current one.
        if (_frameIndex > 0)
        {
            // After a reconfiguration this bump means TryEncodeCore does not bump again, because
            // it sees index 0 with a non-zero epoch.
            _streamEpoch++;
        }

        _frameIndex = 0;
        // Sample timestamps restart from 0 for the new stream.
        _sampleTimestamp100Ns = 0;
        return true;
    }

    /// <summary>
    /// Releases every native object of the current configuration. The epoch, frame index, bitrate
    /// override, unavailable flag and skipped-frame list are kept. The pending full refresh makes
    /// the next encode clear that list and convert the whole frame.
    /// </summary>
    private void ResetNativeResources()
    {
        if (_nv12Shadow is not null)
        {
            // The shadow holds screen pixels, so it is wiped with a call that is not optimized
            // away before the array is dropped.
            CryptographicOperations.ZeroMemory(_nv12Shadow);
            _nv12Shadow = null;
        }

        // Samples go before the buffers they contain, and the codec API before the transform it
        // was queried from.
        MediaFoundationH264Interop.SafeRelease(ref _callerOutputSample);
        MediaFoundationH264Interop.SafeRelease(ref _callerOutputBuffer);
        MediaFoundationH264Interop.SafeRelease(ref _inputSample);
        MediaFoundationH264Interop.SafeRelease(ref _inputBuffer);
        MediaFoundationH264Interop.SafeRelease(ref _codecApi);
        MediaFoundationH264Interop.SafeRelease(ref _mft);

        // The activation object is shut down before its last reference is released.
        if (_hwActivate != 0)
        {
            MediaFoundationH264Interop.ActivateShutdownObject(_hwActivate);
            MediaFoundationH264Interop.SafeRelease(ref _hwActivate);
        }

        _isHardwareAccelerated = false;

        _sourceWidth = 0;
        _sourceHeight = 0;
        _codedWidth = 0;
        _codedHeight = 0;
        _fullRefreshRequired = true;
    }

    /// <summary>
    /// Idempotent: later calls return at once. Afterwards IsAvailable is false and every encode or
    /// bitrate call returns false.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ResetNativeResources();
    }
}
