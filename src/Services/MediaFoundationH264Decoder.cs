using System.Runtime.InteropServices;

using static RemoteSupport.App.Services.MediaFoundationH264Interop;

namespace RemoteSupport.App.Services;

// Pooled synchronous Media Foundation H.264 decoder. Holds a single COM decoder
// instance and its configuration across calls to avoid recreating the MFT for
// every incoming video frame.
//
// Reconfigures only when the target dimensions change.
internal sealed class MediaFoundationH264Decoder : IDisposable
{
    /// <summary>
    /// Fed after an access unit that produced no picture, to mark that picture as complete before
    /// pulling again.
    /// </summary>
    private static readonly byte[] AnnexBAccessUnitDelimiter = [0, 0, 0, 1, 0x09, 0xF0];

    /// <summary>
    /// COM pointers owned by this instance. ResetNativeResources releases and zeroes each one. A
    /// zero _mft tells the next key frame to reconfigure.
    /// </summary>
    private nint _mft;
    private nint _codecApi;
    /// <summary>
    /// Caller-owned output sample and buffer, used only when the MFT does not allocate its own
    /// output samples. The buffer only grows: it is reallocated when a format needs more than
    /// _callerOutputBufferCapacity bytes.
    /// </summary>
    private nint _callerOutputSample;
    private nint _callerOutputBuffer;
    private uint _callerOutputBufferCapacity;
    private bool _mftProvidesOutputSamples;

    // Output dimensions from the negotiated decoder. Cached so the BGR
    // conversion knows the true pitch and plane height.
    private int _targetWidth;
    private int _targetHeight;
    private int _codedWidth;
    private int _codedHeight;
    /// <summary>
    /// NV12 row pitch and luma plane height of the decoded surface. They start from the coded size,
    /// and RefreshDecodedSurfaceMetrics refines them after each output type change.
    /// </summary>
    private int _nv12Stride;
    private int _nv12PlaneHeight;
    // Tracks each captured screen's independent temporal stream. A stream can
    // restart its epoch at zero when another display is selected, so equal
    // frame numbers alone are not sufficient to prove that decoder reference
    // state still belongs to the same encoded bitstream.
    public int ActiveStreamEpoch => _activeStreamEpoch;
    public long ExpectedFrameIndex => _expectedFrameIndex;
    /// <summary>
    /// -1 means no stream is tracked, so every delta frame is refused until a key frame sets the
    /// epoch.
    /// </summary>
    private int _activeStreamEpoch = -1;
    private long _expectedFrameIndex;

    // Monotonic PTS for submitted samples. MFT decoders expect strictly
    // increasing timestamps per stream.
    private long _sampleTimestamp100Ns;

    /// <summary>
    /// Set only when COM setup or decoder creation fails. Nothing in this class clears it, so the
    /// instance stays unusable afterwards.
    /// </summary>
    private bool _unavailable;
    private bool _disposed;

    public bool IsAvailable => !_unavailable && !_disposed && OperatingSystem.IsWindows();

    public MediaFoundationH264Decoder() { }

    /// <summary>
    /// Forgets the tracked stream epoch and expected frame index and flushes the
    /// decoder, so decoding can only resume at the next key frame.
    /// </summary>
    public void ResetStreamTracking()
    {
        _activeStreamEpoch = -1;
        _expectedFrameIndex = 0;
        // The flush is skipped when no decoder exists, and its result is ignored.
        if (_mft != nint.Zero)
            _ = MftProcessMessage(_mft, MFT_MESSAGE_COMMAND_FLUSH, 0);
    }

    /// <summary>
    /// Decodes one Annex-B H.264 access unit. Returns false when no frame could
    /// be produced or any HRESULT fails. The caller must support a fallback path.
    /// </summary>
    public bool TryDecodeAccessUnit(
        ReadOnlySpan<byte> annexB,
        int streamEpoch,
        long frameIndex,
        bool isKeyFrame,
        int targetWidth,
        int targetHeight,
        bool convertToBgr24,
        Span<byte> destinationBgr24,
        IReadOnlyList<ScreenDirtyRect>? dirtyRects = null)
    {
        // Empty input, a disposed or unavailable decoder, and a target under 64 pixels in either
        // dimension are refused before any native work.
        if (_disposed || _unavailable || annexB.IsEmpty || targetWidth < MinSupportedDimension || targetHeight < MinSupportedDimension)
            return false;

        if (isKeyFrame)
        {
            // A key frame is a valid restart point for decode state. Reconfigure
            // on a size change; flush and restart the stream on a new epoch or
            // at frame zero.
            if (targetWidth != _targetWidth
                || targetHeight != _targetHeight
                || _mft == nint.Zero)
            {
                // A newly configured decoder needs no flush, because EnsureConfigured sends
                // begin-streaming and start-of-stream itself.
                if (!EnsureConfigured(targetWidth, targetHeight))
                    return false;
            }
            else if (_activeStreamEpoch != streamEpoch || frameIndex == 0)
            {
                _ = MftProcessMessage(_mft, MFT_MESSAGE_COMMAND_FLUSH, 0);
                _ = MftProcessMessage(_mft, MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0);
            }

            // A key frame's own index becomes the expected one. It advances only when a picture
            // comes out.
            _activeStreamEpoch = streamEpoch;
            _expectedFrameIndex = frameIndex;
        }
        else if (_mft == nint.Zero
            || targetWidth != _targetWidth
            || targetHeight != _targetHeight
            || streamEpoch != _activeStreamEpoch
            || frameIndex != _expectedFrameIndex)
        {
            // A delta frame is only decodable when it continues the current
            // stream without a gap. The caller must wait for the next key frame.
            return false;
        }

        // A failed submit drops the whole decoder. _mft becomes zero, so following delta frames
        // are refused and the next key frame rebuilds it.
        if (!FeedInputBytes(annexB))
        {
            ResetNativeResources();
            return false;
        }

        if (TryPullDecodedFrame(convertToBgr24, destinationBgr24, targetWidth, targetHeight, dirtyRects, out var needMoreInput))
        {
            // The next delta frame must carry exactly frameIndex + 1. When no picture is produced,
            // the expected index stays put, so that delta frame is refused until the next key
            // frame.
            _expectedFrameIndex = frameIndex + 1;
            return true;
        }

        if (needMoreInput)
        {
            // Append an access unit delimiter so the decoder treats the current
            // picture as complete, then try once more to pull it.
            if (!FeedInputBytes(AnnexBAccessUnitDelimiter))
            {
                ResetNativeResources();
                return false;
            }

            if (TryPullDecodedFrame(convertToBgr24, destinationBgr24, targetWidth, targetHeight, dirtyRects, out _))
            {
                _expectedFrameIndex = frameIndex + 1;
                return true;
            }
        }

        // Input was accepted but no picture came out. The decoder keeps its state.
        return false;
    }

    private unsafe bool FeedInputBytes(ReadOnlySpan<byte> data)
    {
        nint inputBuffer = nint.Zero, inputSample = nint.Zero;
        try
        {
            // The buffer may be larger than requested. The copy is bounded by bufMax, and the
            // current length is then set to the payload size.
            if (MFCreateMemoryBuffer((uint)data.Length, out inputBuffer) < 0)
                return false;
            if (BufferLock(inputBuffer, out var bufPtr, out var bufMax, out _) < 0)
                return false;
            if (bufMax < (uint)data.Length)
                return false;
            try
            {
                fixed (byte* src = &data.GetPinnableReference())
                    Buffer.MemoryCopy(src, bufPtr, bufMax, data.Length);
            }
            finally
            {
                BufferUnlock(inputBuffer);
            }

            BufferSetCurrentLength(inputBuffer, (uint)data.Length);

            if (MFCreateSample(out inputSample) < 0)
                return false;
            if (SampleAddBuffer(inputSample, inputBuffer) < 0)
                return false;
            // Every submit, the delimiter included, advances the timestamp by 166,667 ticks of 100
            // ns (10,000,000 / 60). The counter is never reset, so timestamps keep increasing
            // across flushes and reconfiguration.
            SampleSetTime(inputSample, _sampleTimestamp100Ns);
            SampleSetDuration(inputSample, 166_667L); // ~60 Hz
            _sampleTimestamp100Ns += 166_667L;

            return MftProcessInput(_mft, 0, inputSample, 0) >= 0;
        }
        finally
        {
            // Local references are released on every path, success or failure.
            SafeRelease(ref inputSample);
            SafeRelease(ref inputBuffer);
        }
    }

    private unsafe bool TryPullDecodedFrame(
        bool convertToBgr24,
        Span<byte> destinationBgr24,
        int targetWidth,
        int targetHeight,
        IReadOnlyList<ScreenDirtyRect>? dirtyRects,
        out bool needMoreInput)
    {
        needMoreInput = false;
        bool success = false;

        // One access unit can yield more than one output picture. Pull every
        // completed picture before returning.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            // Each of at most six attempts re-arms the caller sample. A stream change uses up one
            // attempt.
            if (!EnsureCallerOutputSampleReady())
                return false;

            // When the MFT provides samples, pSample goes in as zero and comes back owned by this
            // method, which releases it on every branch.
            var outputBuffer = new MFT_OUTPUT_DATA_BUFFER
            {
                dwStreamID = 0,
                pSample = _mftProvidesOutputSamples ? nint.Zero : _callerOutputSample
            };

            int hr = MftProcessOutput(_mft, 0, ref outputBuffer, out _);
            // Events are released whatever the result.
            if (outputBuffer.pEvents != nint.Zero)
                SafeRelease(ref outputBuffer.pEvents);

            if (hr == MF_E_TRANSFORM_STREAM_CHANGE)
            {
                // The output format changed. Release an MFT-owned sample and
                // renegotiate NV12 output, which also resizes the caller buffer.
                if (_mftProvidesOutputSamples && outputBuffer.pSample != nint.Zero)
                    SafeRelease(ref outputBuffer.pSample);
                // After renegotiation the loop pulls again with the new surface metrics.
                if (SelectNv12OutputType())
                    continue;
                return false;
            }

            if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT)
            {
                if (_mftProvidesOutputSamples && outputBuffer.pSample != nint.Zero)
                    SafeRelease(ref outputBuffer.pSample);
                // needMoreInput is reported only when nothing was pulled in this call. If a
                // picture was already handled, success is returned instead.
                if (!success)
                    needMoreInput = true;
                return success;
            }

            if (hr < 0)
            {
                if (_mftProvidesOutputSamples && outputBuffer.pSample != nint.Zero)
                    SafeRelease(ref outputBuffer.pSample);
                return false;
            }

            // For caller-owned output this is _callerOutputSample, which is kept for reuse and not
            // released below.
            nint sample = outputBuffer.pSample;
            try
            {
                if (convertToBgr24)
                {
                    // Convert the NV12 sample into one contiguous buffer.
                    if (SampleConvertToContiguousBuffer(sample, out var nv12) < 0)
                        return false;
                    try
                    {
                        // An empty buffer counts as failure, so the converter is never handed zero
                        // bytes.
                        if (BufferLock(nv12, out var nv12Ptr, out _, out var nv12Length) < 0 || nv12Length == 0)
                            return false;
                        try
                        {
                            // Passes the negotiated pitch and plane height, which can exceed the
                            // target size, alongside the target size itself.
                            Nv12Bgr24Converter.ConvertNv12ToBgr24(
                                nv12Ptr,
                                nv12Length,
                                _nv12Stride,
                                _nv12PlaneHeight,
                                destinationBgr24,
                                targetWidth,
                                targetHeight,
                                dirtyRects);
                        }
                        finally
                        {
                            BufferUnlock(nv12);
                        }
                    }
                    finally
                    {
                        SafeRelease(ref nv12);
                    }
                }

                // Without conversion, a pulled sample still counts as a decoded frame.
                success = true;
            }
            finally
            {
                if (_mftProvidesOutputSamples && sample != nint.Zero)
                    SafeRelease(ref sample);
            }
        }

        return success;
    }

    private bool EnsureConfigured(int targetWidth, int targetHeight)
    {
        // Any previous decoder and caller buffers are dropped first, so reconfiguration always
        // starts from a fresh MFT.
        ResetNativeResources();

        if (!EnsureInitialized())
        {
            _unavailable = true;
            return false;
        }

        var (codedWidth, codedHeight) = ComputeCodedDimensions(targetWidth, targetHeight);

        if (CoCreateInstance(CLSID_CMSH264DecoderMFT, 0, CLSCTX_INPROC_SERVER, IID_IMFTransform, out _mft) < 0 || _mft == nint.Zero)
        {
            _unavailable = true;
            return false;
        }

        // Low-latency mode is requested through both the attribute store and ICodecAPI. Failures
        // of either are ignored, and decoding proceeds without it.
        if (MftGetAttributes(_mft, out var attrs) >= 0 && attrs != nint.Zero)
        {
            AttrSetUInt32(attrs, CODECAPI_AVLowLatencyMode, 1);
            SafeRelease(ref attrs);
        }

        if (QueryInterface(_mft, IID_ICodecAPI, out _codecApi) >= 0 && _codecApi != nint.Zero)
            CodecApiSetValue(_codecApi, CODECAPI_AVLowLatencyMode, PropVariantData.Bool(true));

        // Negotiate H.264 input before selecting the NV12 output type.
        {
            nint inType = nint.Zero;
            try
            {
                if (MFCreateMediaType(out inType) < 0)
                {
                    ResetNativeResources();
                    return false;
                }

                AttrSetGuid(inType, MF_MT_MAJOR_TYPE, MFMediaType_Video);
                AttrSetGuid(inType, MF_MT_SUBTYPE, MFVideoFormat_H264);
                AttrSetUInt32(inType, MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
                AttrSetUInt64(inType, MF_MT_FRAME_SIZE, PackHighLow(codedWidth, codedHeight));
                AttrSetUInt64(inType, MF_MT_FRAME_RATE, PackHighLow(60, 1));
                AttrSetUInt64(inType, MF_MT_PIXEL_ASPECT_RATIO, PackHighLow(1, 1));

                if (MftSetInputType(_mft, 0, inType, 0) < 0)
                {
                    ResetNativeResources();
                    return false;
                }
            }
            finally
            {
                SafeRelease(ref inType);
            }
        }

        _targetWidth = targetWidth;
        _targetHeight = targetHeight;
        _codedWidth = codedWidth;
        _codedHeight = codedHeight;
        // Provisional values. SelectNv12OutputType replaces them from the negotiated output type.
        _nv12Stride = codedWidth;
        _nv12PlaneHeight = codedHeight;

        if (!SelectNv12OutputType())
        {
            ResetNativeResources();
            return false;
        }

        _ = MftProcessMessage(_mft, MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0);
        _ = MftProcessMessage(_mft, MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0);

        return true;
    }

    /// <summary>
    /// Selects NV12 as the decoder's output type and refreshes the decoded
    /// surface metrics.
    /// </summary>
    private bool SelectNv12OutputType()
    {
        // The MFT advertises its supported output types through
        // GetOutputAvailableType. Walk the list looking for NV12.
        for (uint i = 0; i < 64; i++)
        {
            int hr = MftGetOutputAvailableType(_mft, 0, i, out nint outType);
            // Any failure ends the walk, not only the end-of-list code, and the cap of 64 bounds
            // it.
            if (hr == MF_E_NO_MORE_TYPES || hr < 0)
                break;

            try
            {
                if (AttrGetGuid(outType, MF_MT_SUBTYPE, out var subtype) >= 0
                    && subtype == MFVideoFormat_NV12)
                {
                    // A rejected NV12 type does not end the search; the next advertised type is
                    // tried.
                    if (MftSetOutputType(_mft, 0, outType, 0) < 0)
                        continue;
                    RefreshDecodedSurfaceMetrics();
                    return true;
                }
            }
            finally
            {
                SafeRelease(ref outType);
            }
        }

        return false;
    }

    private void RefreshDecodedSurfaceMetrics()
    {
        if (MftGetOutputCurrentType(_mft, 0, out var currentType) >= 0 && currentType != nint.Zero)
        {
            try
            {
                if (AttrGetUInt64(currentType, MF_MT_FRAME_SIZE, out var frameSize) >= 0)
                {
                    UnpackHighLow(frameSize, out var width, out var height);
                    if (width > 0 && height > 0)
                    {
                        // Plane height is rounded up to a multiple of 16, e.g. 1080 becomes 1088.
                        _nv12PlaneHeight = (height + 15) & ~15;
                        _nv12Stride = width;
                    }
                }

                // A non-positive default stride is ignored, and the frame width remains the pitch.
                if (AttrGetUInt32(currentType, MF_MT_DEFAULT_STRIDE, out var stride) >= 0)
                {
                    int s = (int)stride;
                    if (s > 0)
                        _nv12Stride = s;
                }
            }
            finally { SafeRelease(ref currentType); }
        }

        if (MftGetOutputStreamInfo(_mft, 0, out var info) >= 0)
        {
            _mftProvidesOutputSamples =
                (info.dwFlags & MFT_OUTPUT_STREAM_PROVIDES_SAMPLES) != 0;

            if (!_mftProvidesOutputSamples)
            {
                // One full NV12 frame (luma plus half-size chroma), or the MFT's stated minimum if
                // that is larger. Example: stride 1920 and plane height 1088 give 1920 * 1088 * 3
                // / 2 = 3,133,440 bytes.
                uint requiredBytes = (uint)Math.Max(
                    (int)info.cbSize,
                    (_nv12Stride * _nv12PlaneHeight * 3) / 2);

                if (_callerOutputBuffer == nint.Zero || _callerOutputBufferCapacity < requiredBytes)
                {
                    SafeRelease(ref _callerOutputSample);
                    SafeRelease(ref _callerOutputBuffer);
                    _callerOutputBufferCapacity = 0;

                    // On failure the capacity stays zero, so the next refresh reallocates.
                    if (MFCreateAlignedMemoryBuffer(requiredBytes, MF_16_BYTE_ALIGNMENT, out _callerOutputBuffer) >= 0
                        && MFCreateSample(out _callerOutputSample) >= 0
                        && SampleAddBuffer(_callerOutputSample, _callerOutputBuffer) >= 0)
                    {
                        _callerOutputBufferCapacity = requiredBytes;
                    }
                }
            }
        }
    }

    /// <summary>
    /// With caller-owned output, makes sure the sample exists, rebuilding it once from the current
    /// type if needed.
    /// </summary>
    private bool EnsureCallerOutputSampleReady()
    {
        if (_mftProvidesOutputSamples)
            return true;
        if (_callerOutputSample == nint.Zero || _callerOutputBuffer == nint.Zero)
        {
            RefreshDecodedSurfaceMetrics();
            if (_callerOutputSample == nint.Zero || _callerOutputBuffer == nint.Zero)
                return false;
        }

        // Present an empty caller-owned output buffer for each output call.
        BufferSetCurrentLength(_callerOutputBuffer, 0);
        return true;
    }

    private void ResetNativeResources()
    {
        SafeRelease(ref _callerOutputSample);
        SafeRelease(ref _callerOutputBuffer);
        _callerOutputBufferCapacity = 0;
        SafeRelease(ref _codecApi);
        SafeRelease(ref _mft);
        _targetWidth = 0;
        _targetHeight = 0;
        // Tracking is cleared together with the decoder, so after any reset only a key frame can
        // restart decoding.
        _activeStreamEpoch = -1;
        _expectedFrameIndex = 0;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
            return;
        _disposed = true;
        ResetNativeResources();
    }
}
