using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice;
using Vortice.DXGI;

namespace RemoteSupport.App.Services;

/// <summary>
/// DXGI desktop duplication of every output attached to the desktop, composed into one packed
/// BGR24 frame that covers the union of the outputs. Dirty and move rectangles come from the
/// duplication metadata. Any loss of access (mode change, secure desktop, device removal) throws
/// <see cref="DesktopCaptureUnavailableException"/> so the caller can fall back to GDI.
/// </summary>
internal sealed class DxgiDesktopDuplicationCaptureSession : IAsyncDisposable
{
    private readonly List<DuplicatedOutput> _outputs;
    private readonly List<ID3D11Device> _devices;
    private readonly DesktopCaptureGeometry _geometry;
    private byte[]? _composite;
    private RawRect[] _dirtyRects = new RawRect[64];
    private OutduplMoveRect[] _moveRects = new OutduplMoveRect[16];
    private long _sequence;
    private bool _sentFirstFrame;
    private int _disposed;

    private DxgiDesktopDuplicationCaptureSession(
        List<ID3D11Device> devices,
        List<DuplicatedOutput> outputs,
        DesktopCaptureGeometry geometry)
    {
        _devices = devices;
        _outputs = outputs;
        _geometry = geometry;
        _composite = new byte[geometry.PixelLength];
    }

    /// <summary>
    /// Fails, with the reason, when no output can be duplicated, when an output is rotated, or
    /// when the desktop is larger than <paramref name="maxEncodedDimension"/> (GDI scales it).
    /// </summary>
    public static bool TryCreate(
        int maxEncodedDimension,
        out DxgiDesktopDuplicationCaptureSession? session,
        out string? failureReason)
    {
        session = null;
        var devices = new List<ID3D11Device>();
        var outputs = new List<DuplicatedOutput>();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++)
            {
                using (adapter)
                {
                    ID3D11Device? device = null;
                    for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var output).Success; outputIndex++)
                    {
                        using (output)
                        {
                            var description = output.Description;
                            if (!description.AttachedToDesktop)
                            {
                                continue;
                            }

                            if (description.Rotation is not (ModeRotation.Identity or ModeRotation.Unspecified))
                            {
                                failureReason = "A rotated display is not supported by desktop duplication capture.";
                                Release(devices, outputs);
                                return false;
                            }

                            if (device is null)
                            {
                                var created = D3D11.D3D11CreateDevice(
                                    adapter,
                                    DriverType.Unknown,
                                    DeviceCreationFlags.BgraSupport,
                                    [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0],
                                    out device);
                                if (created.Failure || device is null)
                                {
                                    failureReason = "Direct3D 11 device creation failed: " + created;
                                    Release(devices, outputs);
                                    return false;
                                }

                                devices.Add(device);
                            }

                            using var output1 = output.QueryInterface<IDXGIOutput1>();
                            var duplication = output1.DuplicateOutput(device);
                            var bounds = description.DesktopCoordinates;
                            var staging = device.CreateTexture2D(new Texture2DDescription
                            {
                                Width = (uint)(bounds.Right - bounds.Left),
                                Height = (uint)(bounds.Bottom - bounds.Top),
                                MipLevels = 1,
                                ArraySize = 1,
                                Format = Format.B8G8R8A8_UNorm,
                                SampleDescription = new SampleDescription(1, 0),
                                Usage = ResourceUsage.Staging,
                                BindFlags = BindFlags.None,
                                CPUAccessFlags = CpuAccessFlags.Read,
                                MiscFlags = ResourceOptionFlags.None
                            });
                            outputs.Add(new DuplicatedOutput(device, duplication, staging, bounds));
                        }
                    }
                }
            }

            if (outputs.Count == 0)
            {
                failureReason = "No display output could be duplicated.";
                Release(devices, outputs);
                return false;
            }

            var left = outputs.Min(o => o.Bounds.Left);
            var top = outputs.Min(o => o.Bounds.Top);
            var geometry = new DesktopCaptureGeometry(
                left,
                top,
                outputs.Max(o => o.Bounds.Right) - left,
                outputs.Max(o => o.Bounds.Bottom) - top);
            if (!geometry.IsValid || Math.Max(geometry.PixelWidth, geometry.PixelHeight) > maxEncodedDimension)
            {
                failureReason = "The desktop is larger than the encoder limit.";
                Release(devices, outputs);
                return false;
            }

            session = new DxgiDesktopDuplicationCaptureSession(devices, outputs, geometry);
            failureReason = null;
            return true;
        }
        catch (Exception exception) when (exception is SharpGenException or COMException or DllNotFoundException or EntryPointNotFoundException)
        {
            failureReason = exception.Message;
            Release(devices, outputs);
            return false;
        }
    }

    /// <summary>
    /// Returns the composed desktop with the regions changed since the previous call. Every output
    /// is polled without waiting; when none changed, the first output is waited on for up to
    /// <paramref name="maximumWait"/>. The returned pixels are this session's buffer and stay valid
    /// until the next call.
    /// </summary>
    public ValueTask<CapturedDesktopChangeSet> CaptureAsync(TimeSpan maximumWait, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        cancellationToken.ThrowIfCancellationRequested();
        var waitMilliseconds = maximumWait == Timeout.InfiniteTimeSpan
            ? uint.MaxValue
            : (uint)Math.Min(maximumWait.TotalMilliseconds, int.MaxValue);
        return new ValueTask<CapturedDesktopChangeSet>(Task.Run(() =>
        {
            try
            {
                return Capture(waitMilliseconds);
            }
            catch (SharpGenException exception)
            {
                // A lost device or texture fails inside Direct3D; the caller treats it like lost
                // access and falls back to GDI.
                throw new DesktopCaptureUnavailableException("Desktop duplication failed: " + exception.Message);
            }
        }, cancellationToken));
    }

    private CapturedDesktopChangeSet Capture(uint waitMilliseconds)
    {
        var composite = _composite ?? throw new ObjectDisposedException(nameof(DxgiDesktopDuplicationCaptureSession));
        var changed = new List<DesktopCaptureRect>();
        var moved = new List<DesktopCopyRect>();
        var firstFrame = !_sentFirstFrame;
        var anyFrame = false;
        foreach (var output in _outputs)
        {
            anyFrame |= TryCaptureOutput(output, 0, composite, changed, moved);
        }

        if (!anyFrame && waitMilliseconds > 0 && !firstFrame)
        {
            TryCaptureOutput(_outputs[0], waitMilliseconds, composite, changed, moved);
        }

        // The first frame must hold every output, so outputs that have not presented yet are
        // read from their current desktop image.
        if (firstFrame)
        {
            foreach (var output in _outputs.Where(o => !o.HasImage))
            {
                TryCaptureOutput(output, 500, composite, changed, moved);
            }

            _sentFirstFrame = true;
            changed.Clear();
            changed.Add(new DesktopCaptureRect(0, 0, _geometry.PixelWidth, _geometry.PixelHeight));
            moved.Clear();
        }

        return new CapturedDesktopChangeSet(
            ++_sequence,
            DateTimeOffset.UtcNow,
            1,
            _geometry,
            composite,
            changed,
            firstFrame,
            DesktopCaptureBackend.DxgiDesktopDuplication)
        {
            MovedRegions = moved
        };
    }

    /// <summary>
    /// Acquires one frame of an output, copies its changed areas into the composite and adds them,
    /// in composite coordinates, to the lists. False when the output had no new image.
    /// </summary>
    private bool TryCaptureOutput(
        DuplicatedOutput output,
        uint waitMilliseconds,
        byte[] composite,
        List<DesktopCaptureRect> changed,
        List<DesktopCopyRect> moved)
    {
        var result = output.Duplication.AcquireNextFrame(waitMilliseconds, out var frameInfo, out var resource);
        if (result.Code == Vortice.DXGI.ResultCode.WaitTimeout.Code)
        {
            return false;
        }

        if (result.Failure)
        {
            throw new DesktopCaptureUnavailableException("Desktop duplication stopped: " + result);
        }

        try
        {
            // A frame that only moved the pointer carries no new desktop image.
            if (frameInfo.LastPresentTime == 0 && output.HasImage)
            {
                return false;
            }

            using var texture = resource.QueryInterface<ID3D11Texture2D>();
            output.Device.ImmediateContext.CopyResource(output.Staging, texture);

            var offsetX = output.Bounds.Left - _geometry.Left;
            var offsetY = output.Bounds.Top - _geometry.Top;
            var width = output.Bounds.Right - output.Bounds.Left;
            var height = output.Bounds.Bottom - output.Bounds.Top;
            var regions = new List<RawRect>();
            if (!output.HasImage || !TryReadMetadata(output, frameInfo, regions, moved, offsetX, offsetY))
            {
                regions.Clear();
                regions.Add(new RawRect(0, 0, width, height));
            }

            var mapped = output.Device.ImmediateContext.Map(output.Staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                foreach (var region in regions)
                {
                    var rect = Clip(region, width, height);
                    if (rect.IsEmpty)
                    {
                        continue;
                    }

                    CopyBgraToBgr(mapped.DataPointer, (int)mapped.RowPitch, rect, composite, offsetX, offsetY);
                    changed.Add(rect with { X = rect.X + offsetX, Y = rect.Y + offsetY });
                }
            }
            finally
            {
                output.Device.ImmediateContext.Unmap(output.Staging, 0);
            }

            output.HasImage = true;
            return true;
        }
        finally
        {
            resource?.Dispose();
            output.Duplication.ReleaseFrame();
        }
    }

    /// <summary>
    /// Reads move and dirty rectangles. Move destinations are returned as regions too, because
    /// the moved pixels must be copied into the composite; the moves themselves are reported in
    /// composite coordinates.
    /// </summary>
    private bool TryReadMetadata(
        DuplicatedOutput output,
        OutduplFrameInfo frameInfo,
        List<RawRect> regions,
        List<DesktopCopyRect> moved,
        int offsetX,
        int offsetY)
    {
        if (frameInfo.TotalMetadataBufferSize == 0)
        {
            return true;
        }

        var moveRectSize = (uint)Marshal.SizeOf<OutduplMoveRect>();
        var dirtyRectSize = (uint)Marshal.SizeOf<RawRect>();
        if (_moveRects.Length * moveRectSize < frameInfo.TotalMetadataBufferSize)
        {
            _moveRects = new OutduplMoveRect[frameInfo.TotalMetadataBufferSize / moveRectSize + 1];
        }

        if (_dirtyRects.Length * dirtyRectSize < frameInfo.TotalMetadataBufferSize)
        {
            _dirtyRects = new RawRect[frameInfo.TotalMetadataBufferSize / dirtyRectSize + 1];
        }

        if (output.Duplication.GetFrameMoveRects((uint)_moveRects.Length * moveRectSize, _moveRects, out var moveBytes).Failure ||
            output.Duplication.GetFrameDirtyRects((uint)_dirtyRects.Length * dirtyRectSize, _dirtyRects, out var dirtyBytes).Failure)
        {
            return false;
        }

        var firstMove = moved.Count;
        for (var i = 0; i < moveBytes / moveRectSize; i++)
        {
            var move = _moveRects[i];
            var destination = move.DestinationRect;
            regions.Add(destination);
            moved.Add(new DesktopCopyRect(
                move.SourcePoint.X + offsetX,
                move.SourcePoint.Y + offsetY,
                destination.Left + offsetX,
                destination.Top + offsetY,
                destination.Right - destination.Left,
                destination.Bottom - destination.Top));
        }

        // Moves are kept only while they fit one patch and lie inside the composite; otherwise
        // their destinations are simply sent as changed regions.
        if (moved.Count > DesktopCopyRect.MaxPerPatch ||
            moved.Skip(firstMove).Any(m => !m.IsWithinBounds(_geometry.PixelWidth, _geometry.PixelHeight)))
        {
            moved.RemoveRange(firstMove, moved.Count - firstMove);
        }

        for (var i = 0; i < dirtyBytes / dirtyRectSize; i++)
        {
            regions.Add(_dirtyRects[i]);
        }

        return true;
    }

    private static DesktopCaptureRect Clip(RawRect rect, int width, int height)
    {
        var left = Math.Clamp(rect.Left, 0, width);
        var top = Math.Clamp(rect.Top, 0, height);
        var right = Math.Clamp(rect.Right, 0, width);
        var bottom = Math.Clamp(rect.Bottom, 0, height);
        return new DesktopCaptureRect(left, top, right - left, bottom - top);
    }

    private unsafe void CopyBgraToBgr(IntPtr source, int sourcePitch, DesktopCaptureRect rect, byte[] composite, int offsetX, int offsetY)
    {
        var compositeStride = _geometry.PixelWidth * 3;
        for (var row = 0; row < rect.Height; row++)
        {
            var sourceRow = (byte*)source + (long)(rect.Y + row) * sourcePitch + rect.X * 4;
            var target = (rect.Y + row + offsetY) * compositeStride + (rect.X + offsetX) * 3;
            for (var column = 0; column < rect.Width; column++)
            {
                composite[target] = sourceRow[0];
                composite[target + 1] = sourceRow[1];
                composite[target + 2] = sourceRow[2];
                sourceRow += 4;
                target += 3;
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return ValueTask.CompletedTask;
        }

        Release(_devices, _outputs);
        var composite = Interlocked.Exchange(ref _composite, null);
        if (composite is not null)
        {
            CryptographicOperations.ZeroMemory(composite);
        }

        return ValueTask.CompletedTask;
    }

    private static void Release(List<ID3D11Device> devices, List<DuplicatedOutput> outputs)
    {
        foreach (var output in outputs)
        {
            output.Staging.Dispose();
            output.Duplication.Dispose();
        }

        foreach (var device in devices)
        {
            device.Dispose();
        }

        outputs.Clear();
        devices.Clear();
    }

    private sealed class DuplicatedOutput(
        ID3D11Device device,
        IDXGIOutputDuplication duplication,
        ID3D11Texture2D staging,
        RawRect bounds)
    {
        public ID3D11Device Device { get; } = device;

        public IDXGIOutputDuplication Duplication { get; } = duplication;

        public ID3D11Texture2D Staging { get; } = staging;

        public RawRect Bounds { get; } = bounds;

        public bool HasImage { get; set; }
    }
}
