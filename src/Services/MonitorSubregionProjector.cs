using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RemoteSupport.App.Services;

/// <summary>
/// Crops whole-desktop captures to the monitor the operator selected. Index -1, or an index that
/// matches no current monitor, passes the whole desktop through unchanged. Monitor bounds come
/// from user32 and are mapped onto the captured pixels, which may be scaled down from the virtual
/// desktop.
/// </summary>
internal sealed class MonitorSubregionProjector : IDisposable
{
    private byte[]? _changeSetPixels;

    /// <summary>
    /// Takes ownership of <paramref name="surface"/>: it is returned as is, or disposed once its
    /// monitor region has been copied into a new pooled surface.
    /// </summary>
    public CapturedBgr24Surface ProjectSurface(CapturedBgr24Surface surface, SessionMonitorSelectionState selection)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(selection);
        var desktop = WindowsScreenCaptureService.GetVirtualDesktopBounds();
        if (!TryGetCrop(selection.SelectedMonitorIndex, desktop, desktop.Left, desktop.Top, surface.PixelWidth, surface.PixelHeight, out var crop, out _))
        {
            return surface;
        }

        var buffer = ArrayPool<byte>.Shared.Rent(checked(crop.Width * crop.Height * 3));
        CopyRegion(surface.Pixels.Span, surface.PixelWidth, crop, buffer);
        var projected = new CapturedBgr24Surface(
            buffer,
            crop.Width,
            crop.Height,
            surface.Sequence,
            surface.CapturedAt,
            surface.IsSecureDesktopFallback,
            pooled: true);
        surface.Dispose();
        return projected;
    }

    /// <summary>
    /// The projected set borrows this projector's buffer until the next call. Changed regions are
    /// clipped to the monitor; a move that crosses the monitor's edge becomes a changed region at
    /// its destination.
    /// </summary>
    public CapturedDesktopChangeSet Project(CapturedDesktopChangeSet changes, int monitorIndex)
    {
        ArgumentNullException.ThrowIfNull(changes);
        var geometry = changes.Geometry;
        var desktop = WindowsScreenCaptureService.GetVirtualDesktopBounds();
        if (!TryGetCrop(monitorIndex, desktop, geometry.Left, geometry.Top, geometry.PixelWidth, geometry.PixelHeight, out var crop, out var monitor))
        {
            return changes;
        }

        var length = checked(crop.Width * crop.Height * 3);
        if (_changeSetPixels?.Length != length)
        {
            if (_changeSetPixels is not null)
            {
                CryptographicOperations.ZeroMemory(_changeSetPixels);
            }

            _changeSetPixels = GC.AllocateUninitializedArray<byte>(length);
        }

        CopyRegion(changes.Pixels.Span, geometry.PixelWidth, crop, _changeSetPixels);

        var changed = new List<DesktopCaptureRect>(changes.ChangedRegions.Count);
        foreach (var region in changes.ChangedRegions)
        {
            AddClipped(changed, region, crop);
        }

        var moved = new List<DesktopCopyRect>(changes.MovedRegions.Count);
        foreach (var move in changes.MovedRegions)
        {
            var source = new DesktopCaptureRect(move.SourceX, move.SourceY, move.Width, move.Height);
            var destination = new DesktopCaptureRect(move.DestinationX, move.DestinationY, move.Width, move.Height);
            if (Contains(crop, source) && Contains(crop, destination))
            {
                moved.Add(move with
                {
                    SourceX = move.SourceX - crop.X,
                    SourceY = move.SourceY - crop.Y,
                    DestinationX = move.DestinationX - crop.X,
                    DestinationY = move.DestinationY - crop.Y
                });
            }
            else
            {
                AddClipped(changed, destination, crop);
            }
        }

        return changes with
        {
            Geometry = new DesktopCaptureGeometry(monitor.Left, monitor.Top, crop.Width, crop.Height),
            Pixels = _changeSetPixels,
            ChangedRegions = changed,
            MovedRegions = moved
        };
    }

    /// <summary>
    /// The current monitors in user32 enumeration order, in virtual-desktop coordinates.
    /// </summary>
    public static IReadOnlyList<RemoteMonitorInfo> EnumerateMonitors()
    {
        var monitors = new List<RemoteMonitorInfo>();
        MonitorEnumProc callback = (monitor, _, _, _) =>
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                var index = monitors.Count;
                var width = info.rcMonitor.Right - info.rcMonitor.Left;
                var height = info.rcMonitor.Bottom - info.rcMonitor.Top;
                var primary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0;
                monitors.Add(new RemoteMonitorInfo(
                    index,
                    $"모니터 {index + 1} ({width}x{height}){(primary ? " 주 모니터" : string.Empty)}",
                    info.rcMonitor.Left,
                    info.rcMonitor.Top,
                    width,
                    height,
                    primary));
            }

            return true;
        };
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
        GC.KeepAlive(callback);
        return monitors;
    }

    public void Dispose()
    {
        var pixels = Interlocked.Exchange(ref _changeSetPixels, null);
        if (pixels is not null)
        {
            CryptographicOperations.ZeroMemory(pixels);
        }
    }

    /// <summary>
    /// Maps the monitor onto captured pixels whose origin is (originLeft, originTop) and whose
    /// size covers the virtual desktop, scaled by pixelWidth / desktop width. False when the index
    /// selects no monitor or the crop would be the whole capture.
    /// </summary>
    private static bool TryGetCrop(
        int monitorIndex,
        DesktopCaptureGeometry desktop,
        int originLeft,
        int originTop,
        int pixelWidth,
        int pixelHeight,
        out DesktopCaptureRect crop,
        out RemoteMonitorInfo monitor)
    {
        crop = default;
        monitor = null!;
        if (monitorIndex < 0 || !desktop.IsValid)
        {
            return false;
        }

        var monitors = EnumerateMonitors();
        if (monitorIndex >= monitors.Count)
        {
            return false;
        }

        monitor = monitors[monitorIndex];
        var scaleX = (double)pixelWidth / desktop.PixelWidth;
        var scaleY = (double)pixelHeight / desktop.PixelHeight;
        var left = Math.Clamp((int)Math.Floor((monitor.Left - originLeft) * scaleX), 0, pixelWidth);
        var top = Math.Clamp((int)Math.Floor((monitor.Top - originTop) * scaleY), 0, pixelHeight);
        var right = Math.Clamp((int)Math.Ceiling((monitor.Left + monitor.PixelWidth - originLeft) * scaleX), 0, pixelWidth);
        var bottom = Math.Clamp((int)Math.Ceiling((monitor.Top + monitor.PixelHeight - originTop) * scaleY), 0, pixelHeight);
        crop = new DesktopCaptureRect(left, top, right - left, bottom - top);
        return !crop.IsEmpty && (crop.Width != pixelWidth || crop.Height != pixelHeight);
    }

    private static void CopyRegion(ReadOnlySpan<byte> source, int sourceWidth, DesktopCaptureRect crop, Span<byte> destination)
    {
        var sourceStride = sourceWidth * 3;
        var rowBytes = crop.Width * 3;
        for (var row = 0; row < crop.Height; row++)
        {
            source.Slice((crop.Y + row) * sourceStride + crop.X * 3, rowBytes)
                .CopyTo(destination.Slice(row * rowBytes, rowBytes));
        }
    }

    private static void AddClipped(List<DesktopCaptureRect> regions, DesktopCaptureRect region, DesktopCaptureRect crop)
    {
        var left = Math.Max(region.X, crop.X);
        var top = Math.Max(region.Y, crop.Y);
        var right = Math.Min(region.X + region.Width, crop.X + crop.Width);
        var bottom = Math.Min(region.Y + region.Height, crop.Y + crop.Height);
        if (right > left && bottom > top)
        {
            regions.Add(new DesktopCaptureRect(left - crop.X, top - crop.Y, right - left, bottom - top));
        }
    }

    private static bool Contains(DesktopCaptureRect outer, DesktopCaptureRect inner) =>
        inner.X >= outer.X && inner.Y >= outer.Y &&
        inner.X + inner.Width <= outer.X + outer.Width &&
        inner.Y + inner.Height <= outer.Y + outer.Height;

    private const uint MONITORINFOF_PRIMARY = 1;

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc callback, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFOEX info);
}
