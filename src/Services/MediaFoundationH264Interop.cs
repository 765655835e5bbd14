/*
 * Wraps the Windows COM and Media Foundation calls needed to drive an H.264 transform from managed
 * code. Native objects are held as raw nint interface pointers. Each wrapper calls one vtable slot
 * through an unmanaged function pointer and returns the raw HRESULT, so callers check for negative
 * values and release every pointer they receive with SafeRelease. COM initialization is per
 * thread, so EnsureInitialized has to succeed on a thread before the other calls are made there.
 * ComputeCodedDimensions and the size limits define the frame-size range, and Nv12Bgr24Converter
 * uses the same limits to choose between 1:1 and scaled copying.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RemoteSupport.App.Services;

internal static class MediaFoundationH264Interop
{
    /// <summary>
    /// Coded frames never exceed 3840x2160 and never go below 64 in either dimension. Both maxima
    /// are multiples of 16, so rounding a size that already fits up to 16 cannot push it past the
    /// limit.
    /// </summary>
    public const int MaxSupportedCodedWidth = 3840;
    public const int MaxSupportedCodedHeight = 2160;
    public const int MinSupportedDimension = 64;
    public const int S_OK = 0;
    /// <summary>
    /// EnsureInitialized treats RPC_E_CHANGED_MODE as success. The MF_E_ values are kept for
    /// comparison against wrapper results, such as the end of type enumeration or a format change
    /// during output.
    /// </summary>
    public const int RPC_E_CHANGED_MODE = unchecked((int)0x80010106);
    public const int MF_E_NO_MORE_TYPES = unchecked((int)0xC00D36B9);
    public const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    public const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    public const uint COINIT_MULTITHREADED = 0x0;
    public const uint CLSCTX_INPROC_SERVER = 0x1;
    public const uint MF_VERSION = 0x00020070;
    public const uint MFSTARTUP_LITE = 0x00000001;
    public const uint MFVideoInterlace_Progressive = 2;

    /// <summary>
    /// Values written through CodecApiSetValue as UInt32 variants. The rate-control constants are
    /// alternative values for CODECAPI_AVEncCommonRateControlMode.
    /// </summary>
    public const uint eAVEncH264VProfile_Base = 66;
    public const uint eAVEncCommonRateControlMode_CBR = 0;
    public const uint eAVEncCommonRateControlMode_UnconstrainedVBR = 2;
    public const uint eAVEncCommonRateControlMode_PeakConstrainedVBR = 1;
    public const uint eAVEncCommonRateControlMode_Quality = 3;
    public const uint eAVEncCommonRateControlMode_LowDelayVBR = 4;
    /// <summary>
    /// Message and flag values for MftProcessMessage, MftGetOutputStreamInfo's dwFlags and
    /// MFTEnumEx. The enumeration flags are bits and can be combined with OR.
    /// </summary>
    public const uint MFT_MESSAGE_COMMAND_FLUSH = 0;
    public const uint MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    public const uint MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;
    public const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x00000100;
    public const uint MFT_ENUM_FLAG_SYNCMFT = 0x00000001;
    public const uint MFT_ENUM_FLAG_HARDWARE = 0x00000004;
    public const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x00000040;
    public const uint MF_16_BYTE_ALIGNMENT = 0x0000000F;

    /// <summary>
    /// Identifiers passed by in-reference into the wrappers, which pin them with fixed for the
    /// duration of each native call.
    /// </summary>
    public static readonly Guid CLSID_CMSH264EncoderMFT = new("6ca50344-051a-4ded-9779-a43305165e35");
    public static readonly Guid CLSID_CMSH264DecoderMFT = new("62ce7e72-4c71-4d20-b15d-452831a87d9d");
    public static readonly Guid IID_IMFTransform = new("bf94c121-5b05-4e6f-8000-ba598961414d");
    public static readonly Guid IID_ICodecAPI = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00aa00389b71");
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MFSampleExtension_CleanPoint = new("9CDF01D8-A0F0-43BA-B077-EAA06CBD728A");

    /// <summary>
    /// Property keys for CodecApiSetValue on an encoder's ICodecAPI, each paired with a value built
    /// by PropVariantData.Bool or UInt32.
    /// </summary>
    public static readonly Guid CODECAPI_AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid CODECAPI_AVEncMPVDefaultBPictureCount = new("bfd33fa2-fff9-443d-9e63-e2e7e2f7c4af");
    public static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid CODECAPI_AVEncCommonQuality = new("fcbf57a3-7ea5-4b0c-9644-69b40c39c391");
    public static readonly Guid CODECAPI_AVEncCommonQualityVsSpeed = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
    public static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid CODECAPI_AVEncCommonMaxBitRate = new("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
    public static readonly Guid CODECAPI_AVEncCommonBufferSize = new("0db96574-b6a4-4c8b-8106-3773de0310cd");
    public static readonly Guid CODECAPI_AVEncVideoMaxQP = new("71a8b7a6-2a2e-4a31-a06f-6a60e52f0c95");
    public static readonly Guid CODECAPI_AVEncNumWorkerThreads = new("b0c8bf6d-57f7-458c-abcb-710d9d0e3d55");

    public static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    public static readonly Guid MF_TRANSFORM_ASYNC = new("F81A699A-649A-497D-8C73-29F8FED6AD7A");

    /// <summary>
    /// Hand-laid PROPVARIANT: a variant type tag, three reserved words, then the value area. Only
    /// the low bytes of ullVal matter for the two variant kinds built here, and ullPad reserves
    /// further space after the value. It is passed to native code by address, so field order must
    /// not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PropVariantData
    {
        public ushort vt;
        public ushort wReserved1;
        public ushort wReserved2;
        public ushort wReserved3;
        public ulong ullVal;
        public ulong ullPad;

        /// <summary>
        /// A VARIANT_BOOL true has all sixteen bits set, so true is written as 0xFFFF rather than
        /// 1.
        /// </summary>
        public static PropVariantData Bool(bool value) =>
            new() { vt = 0x000B, ullVal = value ? 0xFFFFUL : 0UL };

        public static PropVariantData UInt32(uint value) =>
            new() { vt = 0x0013, ullVal = value };
    }

    /// <summary>
    /// The caller fills this in before MftProcessOutput, and the transform writes into it. pSample
    /// is left zero when the transform allocates output samples itself. On return, pSample and any
    /// pEvents are references the caller must release.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MFT_OUTPUT_DATA_BUFFER
    {
        public uint dwStreamID;
        public nint pSample;
        public uint dwStatus;
        public nint pEvents;
    }

    /// <summary>
    /// cbSize and cbAlignment give the minimum size and alignment of a caller-allocated output
    /// buffer. dwFlags is tested against MFT_OUTPUT_STREAM_PROVIDES_SAMPLES to see whether the
    /// caller has to allocate at all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MFT_OUTPUT_STREAM_INFO
    {
        public uint dwFlags;
        public uint cbSize;
        public uint cbAlignment;
    }

    /// <summary>
    /// Major type and subtype pair used as the input and output filters of MFTEnumEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MFT_REGISTER_TYPE_INFO
    {
        public Guid guidMajorType;
        public Guid guidSubtype;
    }

    /// <summary>
    /// Stays 0 until MFStartup first succeeds, then holds 1 for the life of the process. Volatile
    /// reads and writes let a thread that sees 1 skip MFStartup. Nothing resets it.
    /// </summary>
    private static int _mfInitialized;

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoInitializeEx(nint pvReserved, uint dwCoInit);

    [DllImport("ole32.dll", ExactSpelling = true)]
    public static extern int CoCreateInstance(in Guid rclsid, nint pUnkOuter, uint dwClsContext, in Guid riid, out nint ppv);

    [DllImport("ole32.dll", ExactSpelling = true)]
    public static extern void CoTaskMemFree(nint pv);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(uint version, uint dwFlags);

    /// <summary>
    /// Returns a CoTaskMem-allocated array of IMFActivate pointers and its count. Each element
    /// needs releasing, and the array itself is freed with CoTaskMemFree.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern unsafe int MFTEnumEx(Guid guidCategory, uint Flags,
        in MFT_REGISTER_TYPE_INFO pInputType, in MFT_REGISTER_TYPE_INFO pOutputType,
        out nint* pppMFTActivate, out uint pnumMFTActivate);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateMediaType(out nint ppMFType);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateSample(out nint ppIMFSample);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateMemoryBuffer(uint cbMaxLength, out nint ppBuffer);

    /// <summary>
    /// cbAligment takes the alignment minus one, in the form of MF_16_BYTE_ALIGNMENT.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateAlignedMemoryBuffer(uint cbMaxLength, uint cbAligment, out nint ppBuffer);

    /// <summary>
    /// Returns whether both COM and Media Foundation are usable on the current thread. It returns
    /// false on non-Windows, on a COM failure, on an MFStartup failure, or when mfplat.dll or its
    /// entry point is missing.
    /// </summary>
    public static bool EnsureInitialized()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // CoInitializeEx runs on every call, ahead of the flag check, because COM initialization
        // belongs to a thread while MFStartup covers the process. A thread arriving after another
        // has started Media Foundation still needs its own apartment.
        int coHr = CoInitializeEx(nint.Zero, COINIT_MULTITHREADED);
        // RPC_E_CHANGED_MODE means the thread already joined an apartment of another kind, so COM
        // is still usable there. Positive success codes, such as the one for an
        // already-initialized thread, also pass.
        if (coHr < 0 && coHr != RPC_E_CHANGED_MODE)
        {
            return false;
        }

        if (Volatile.Read(ref _mfInitialized) == 1)
        {
            return true;
        }

        try
        {
            // The flag is set only after success, so a failed startup is tried again on the next
            // call.
            int mfHr = MFStartup(MF_VERSION, MFSTARTUP_LITE);
            if (mfHr < 0)
            {
                return false;
            }

            Volatile.Write(ref _mfInitialized, 1);
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// A COM interface pointer points at an object whose first field is the vtable pointer. One
    /// dereference yields the slot array that every wrapper indexes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe nint* VTable(nint comPtr) => *(nint**)comPtr;

    // COM vtable wrappers. Slot numbers count the IUnknown methods (0-2) first. IMFAttributes
    // methods take slots 3-32, so IMFActivate and IMFSample continue from 33. Each returns the
    // HRESULT.

    /// <summary>
    /// Releases a non-zero interface pointer and clears it, so a second call does nothing.
    /// </summary>
    public static unsafe void SafeRelease(ref nint comPtr)
    {
        // The local copy lets the caller's field be cleared before Release runs, so each stored
        // pointer drops its reference at most once. Slot 2 is IUnknown::Release, and its returned
        // count is discarded.
        var pointer = comPtr;
        comPtr = 0;
        if (pointer != 0)
        {
            _ = ((delegate* unmanaged[Stdcall]<nint, uint>)VTable(pointer)[2])(pointer);
        }
    }

    /// <summary>
    /// Slot 0 is IUnknown::QueryInterface. On success, result holds an added reference the caller
    /// must release; otherwise it is zero unless the native side wrote a pointer.
    /// </summary>
    public static unsafe int QueryInterface(nint comPtr, in Guid iid, out nint result)
    {
        nint value = 0;
        int hr;
        // fixed pins the in-parameter, which may refer to a movable location such as a field of a
        // heap object, for the length of the native call.
        fixed (Guid* riid = &iid)
        {
            hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)VTable(comPtr)[0])(comPtr, riid, &value);
        }

        result = value;
        return hr;
    }

    // IMFActivate

    public static unsafe int ActivateObject(nint activate, in Guid iid, out nint result)
    {
        nint value = 0;
        int hr;
        fixed (Guid* riid = &iid)
        {
            // Slot 33 is IMFActivate::ActivateObject, the first method after the IUnknown and
            // IMFAttributes slots. It creates the object and returns it as the requested
            // interface, as a new reference.
            hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)VTable(activate)[33])(activate, riid, &value);
        }

        result = value;
        return hr;
    }

    /// <summary>
    /// Slot 34 is IMFActivate::ShutdownObject, which shuts down the object the activation created.
    /// The activation pointer itself still needs SafeRelease afterwards.
    /// </summary>
    public static unsafe int ActivateShutdownObject(nint activate) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)VTable(activate)[34])(activate);

    // IMFTransform

    public static unsafe int MftGetOutputStreamInfo(nint transform, uint streamId, out MFT_OUTPUT_STREAM_INFO info)
    {
        // Slot 7 is GetOutputStreamInfo. IMFTransform has no IMFAttributes base, so its methods
        // count from 3, directly after IUnknown.
        MFT_OUTPUT_STREAM_INFO value = default;
        var hr = ((delegate* unmanaged[Stdcall]<nint, uint, MFT_OUTPUT_STREAM_INFO*, int>)VTable(transform)[7])(transform, streamId, &value);
        info = value;
        return hr;
    }

    public static unsafe int MftGetAttributes(nint transform, out nint attributes)
    {
        nint value = 0;
        // Slot 8 is GetAttributes. The returned store is read with the Attr wrappers, for keys
        // such as MF_TRANSFORM_ASYNC, and then released.
        var hr = ((delegate* unmanaged[Stdcall]<nint, nint*, int>)VTable(transform)[8])(transform, &value);
        attributes = value;
        return hr;
    }

    /// <summary>
    /// Slots 13 and 14 take a type index. Callers enumerate by counting up from zero until
    /// MF_E_NO_MORE_TYPES comes back. Each returned media type is a new reference.
    /// </summary>
    public static unsafe int MftGetInputAvailableType(nint transform, uint streamId, uint typeIndex, out nint mediaType) =>
        GetTransformType(transform, 13, streamId, typeIndex, out mediaType);

    public static unsafe int MftGetOutputAvailableType(nint transform, uint streamId, uint typeIndex, out nint mediaType) =>
        GetTransformType(transform, 14, streamId, typeIndex, out mediaType);

    /// <summary>
    /// Slots 15 and 16 set the input and output media types. A flags value of zero applies the type
    /// rather than only testing it.
    /// </summary>
    public static unsafe int MftSetInputType(nint transform, uint streamId, nint mediaType, uint flags) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)VTable(transform)[15])(transform, streamId, mediaType, flags);

    public static unsafe int MftSetOutputType(nint transform, uint streamId, nint mediaType, uint flags) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)VTable(transform)[16])(transform, streamId, mediaType, flags);

    /// <summary>
    /// Slot 18 is GetOutputCurrentType. It reports the format now in force, which is what changes
    /// after MF_E_TRANSFORM_STREAM_CHANGE.
    /// </summary>
    public static unsafe int MftGetOutputCurrentType(nint transform, uint streamId, out nint mediaType)
    {
        nint value = 0;
        var hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)VTable(transform)[18])(transform, streamId, &value);
        mediaType = value;
        return hr;
    }

    /// <summary>
    /// Slot 23 is ProcessMessage. The flush and streaming notifications defined above take a param
    /// of zero.
    /// </summary>
    public static unsafe int MftProcessMessage(nint transform, uint message, nint param) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint, int>)VTable(transform)[23])(transform, message, param);

    /// <summary>
    /// Slot 24 is ProcessInput. A transform that keeps the sample holds its own reference, so the
    /// caller still releases its own reference afterwards.
    /// </summary>
    public static unsafe int MftProcessInput(nint transform, uint streamId, nint sample, uint flags) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)VTable(transform)[24])(transform, streamId, sample, flags);

    /// <summary>
    /// Processes exactly one output buffer.
    /// </summary>
    public static unsafe int MftProcessOutput(nint transform, uint flags, ref MFT_OUTPUT_DATA_BUFFER outputBuffer, out uint status)
    {
        // Slot 25 is ProcessOutput, called with a count of one so a single struct can be pinned
        // instead of an array. The transform writes pSample, dwStatus and pEvents back into
        // outputBuffer, hence the ref parameter. Conditions such as MF_E_TRANSFORM_NEED_MORE_INPUT
        // and MF_E_TRANSFORM_STREAM_CHANGE arrive as the HRESULT.
        uint value = 0;
        int hr;
        fixed (MFT_OUTPUT_DATA_BUFFER* buffers = &outputBuffer)
        {
            hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint, MFT_OUTPUT_DATA_BUFFER*, uint*, int>)VTable(transform)[25])(transform, flags, 1, buffers, &value);
        }

        status = value;
        return hr;
    }

    /// <summary>
    /// Shared body for the two type getters, which have identical signatures and differ only in
    /// slot.
    /// </summary>
    private static unsafe int GetTransformType(nint transform, int slot, uint streamId, uint typeIndex, out nint mediaType)
    {
        nint value = 0;
        var hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)VTable(transform)[slot])(transform, streamId, typeIndex, &value);
        mediaType = value;
        return hr;
    }

    // IMFAttributes (also media types and samples)

    public static unsafe int AttrGetUInt32(nint attributes, in Guid key, out uint value)
    {
        // Slots 7, 8 and 10 are IMFAttributes GetUINT32, GetUINT64 and GetGUID. A missing key
        // gives a failing HRESULT, and the out value then stays zero.
        uint result = 0;
        int hr;
        fixed (Guid* guid = &key)
        {
            hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)VTable(attributes)[7])(attributes, guid, &result);
        }

        value = result;
        return hr;
    }

    /// <summary>
    /// MF_MT_FRAME_SIZE and MF_MT_FRAME_RATE are stored as one UINT64 with the first number in the
    /// high half, split again with UnpackHighLow.
    /// </summary>
    public static unsafe int AttrGetUInt64(nint attributes, in Guid key, out ulong value)
    {
        ulong result = 0;
        int hr;
        fixed (Guid* guid = &key)
        {
            hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)VTable(attributes)[8])(attributes, guid, &result);
        }

        value = result;
        return hr;
    }

    public static unsafe int AttrGetGuid(nint attributes, in Guid key, out Guid value)
    {
        Guid result = default;
        int hr;
        fixed (Guid* guid = &key)
        {
            hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)VTable(attributes)[10])(attributes, guid, &result);
        }

        value = result;
        return hr;
    }

    /// <summary>
    /// Slots 21, 22 and 24 are SetUINT32, SetUINT64 and SetGUID on the same store layout. Media
    /// types and samples share this layout, so the same wrappers serve them.
    /// </summary>
    public static unsafe int AttrSetUInt32(nint attributes, in Guid key, uint value)
    {
        fixed (Guid* guid = &key)
        {
            return ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)VTable(attributes)[21])(attributes, guid, value);
        }
    }

    public static unsafe int AttrSetUInt64(nint attributes, in Guid key, ulong value)
    {
        fixed (Guid* guid = &key)
        {
            return ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)VTable(attributes)[22])(attributes, guid, value);
        }
    }

    public static unsafe int AttrSetGuid(nint attributes, in Guid key, in Guid value)
    {
        fixed (Guid* guid = &key)
        fixed (Guid* guidValue = &value)
        {
            return ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)VTable(attributes)[24])(attributes, guid, guidValue);
        }
    }

    // ICodecAPI

    public static unsafe int CodecApiSetValue(nint codecApi, in Guid api, PropVariantData value)
    {
        // Slot 9 is ICodecAPI::SetValue. value arrives as a copy on the stack, so its address can
        // be taken without pinning.
        fixed (Guid* guid = &api)
        {
            return ((delegate* unmanaged[Stdcall]<nint, Guid*, PropVariantData*, int>)VTable(codecApi)[9])(codecApi, guid, &value);
        }
    }

    // IMFMediaBuffer

    public static unsafe int BufferLock(nint buffer, out byte* data, out uint maxLength, out uint currentLength)
    {
        // Slot 3 is IMFMediaBuffer::Lock. data is valid only until BufferUnlock, and each
        // successful lock pairs with one unlock. maxLength is the capacity; currentLength counts
        // the valid bytes.
        byte* pointer = null;
        uint max = 0;
        uint current = 0;
        var hr = ((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)VTable(buffer)[3])(buffer, &pointer, &max, &current);
        data = pointer;
        maxLength = max;
        currentLength = current;
        return hr;
    }

    public static unsafe int BufferUnlock(nint buffer) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)VTable(buffer)[4])(buffer);

    /// <summary>
    /// Slot 6 is SetCurrentLength. After writing through a locked pointer, it records how many
    /// bytes are valid, and that count must stay within the capacity reported by BufferLock.
    /// </summary>
    public static unsafe int BufferSetCurrentLength(nint buffer, uint currentLength) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, int>)VTable(buffer)[6])(buffer, currentLength);

    // IMFSample

    public static unsafe int SampleSetTime(nint sample, long time100Ns) =>
        ((delegate* unmanaged[Stdcall]<nint, long, int>)VTable(sample)[36])(sample, time100Ns);

    /// <summary>
    /// Slots 36 and 38 are SetSampleTime and SetSampleDuration, both in 100-nanosecond units. At 30
    /// frames per second, a frame lasts 10,000,000 / 30 = 333,333 units.
    /// </summary>
    public static unsafe int SampleSetDuration(nint sample, long duration100Ns) =>
        ((delegate* unmanaged[Stdcall]<nint, long, int>)VTable(sample)[38])(sample, duration100Ns);

    /// <summary>
    /// Slot 41 is ConvertToContiguousBuffer, which returns one buffer holding all of the sample's
    /// data. The result is a new reference the caller releases.
    /// </summary>
    public static unsafe int SampleConvertToContiguousBuffer(nint sample, out nint buffer)
    {
        nint value = 0;
        var hr = ((delegate* unmanaged[Stdcall]<nint, nint*, int>)VTable(sample)[41])(sample, &value);
        buffer = value;
        return hr;
    }

    /// <summary>
    /// Slot 42 is AddBuffer. The sample takes its own reference, so the caller still releases its
    /// buffer.
    /// </summary>
    public static unsafe int SampleAddBuffer(nint sample, nint buffer) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, int>)VTable(sample)[42])(sample, buffer);

    /// <summary>
    /// Packs two 32-bit numbers the way Media Foundation stores sizes and ratios. Casting through
    /// uint stops a negative low value from sign-extending over the high half. Example:
    /// PackHighLow(1920, 1080) gives 0x0000078000000438.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong PackHighLow(int high, int low) =>
        ((ulong)(uint)high << 32) | (uint)low;

    /// <summary>
    /// Reverses PackHighLow, and the truncating casts return negative inputs unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void UnpackHighLow(ulong packed, out int high, out int low)
    {
        high = (int)(packed >> 32);
        low = (int)packed;
    }

    /// <summary>
    /// Returns a size that is a multiple of 16 in each dimension and inside the supported range. It
    /// scales down, keeping the aspect ratio, only when the source exceeds a maximum.
    /// </summary>
    public static (int CodedWidth, int CodedHeight) ComputeCodedDimensions(int sourceWidth, int sourceHeight)
    {
        int scaledWidth = sourceWidth;
        int scaledHeight = sourceHeight;
        if (scaledWidth > MaxSupportedCodedWidth || scaledHeight > MaxSupportedCodedHeight)
        {
            // The smaller ratio wins so that both dimensions fit. Example: 5120x2880 gives
            // min(0.75, 0.75) = 0.75 and becomes 3840x2160, while 7680x2160 gives min(0.5, 1.0) =
            // 0.5 and becomes 3840x1080.
            double scale = Math.Min((double)MaxSupportedCodedWidth / scaledWidth, (double)MaxSupportedCodedHeight / scaledHeight);
            scaledWidth = Math.Max(MinSupportedDimension, (int)Math.Round(scaledWidth * scale));
            scaledHeight = Math.Max(MinSupportedDimension, (int)Math.Round(scaledHeight * scale));
        }

        // Adding 15 and clearing the low four bits rounds up to a multiple of 16, so 1366x768
        // becomes 1376x768, and a zero or negative source becomes 64. A source inside the maxima
        // is only rounded up, never reduced, which the converter's 1:1 path relies on.
        int codedWidth = Math.Clamp((scaledWidth + 15) & ~15, MinSupportedDimension, MaxSupportedCodedWidth);
        int codedHeight = Math.Clamp((scaledHeight + 15) & ~15, MinSupportedDimension, MaxSupportedCodedHeight);
        return (codedWidth, codedHeight);
    }
}
