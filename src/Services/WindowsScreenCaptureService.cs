using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RemoteSupport.App.Services;

/// <summary>
/// GDI capture of the whole virtual desktop into packed BGR24, scaled down to the settings'
/// MaxEncodedDimension. While the secure desktop (UAC, lock screen) is the input desktop, GDI
/// cannot read it; the capture then returns a black frame flagged as a secure-desktop fallback.
/// JPEG encoding uses WPF imaging (WIC).
/// </summary>
public sealed class WindowsScreenCaptureService : IBgr24ScreenCaptureService, IDesktopChangeCaptureFactory
{
    private static readonly ScreenCaptureSettings DefaultSettings = new();
    private long _sequence;

    public static void ValidateSettings(ScreenCaptureSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.MaxEncodedDimension is < 64 or > 16384)
        {
            throw new ArgumentOutOfRangeException(nameof(settings), "MaxEncodedDimension must be between 64 and 16384.");
        }

        if (settings.JpegQuality is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(settings), "JpegQuality must be between 1 and 100.");
        }
    }

    /// <summary>
    /// The virtual desktop in desktop coordinates: its origin and its unscaled size.
    /// </summary>
    public static DesktopCaptureGeometry GetVirtualDesktopBounds() => new(
        GetSystemMetrics(SM_XVIRTUALSCREEN),
        GetSystemMetrics(SM_YVIRTUALSCREEN),
        GetSystemMetrics(SM_CXVIRTUALSCREEN),
        GetSystemMetrics(SM_CYVIRTUALSCREEN));

    public ValueTask<CapturedScreenFrame> CaptureVirtualDesktopAsync(CancellationToken cancellationToken = default) =>
        CaptureVirtualDesktopAsync(DefaultSettings, cancellationToken);

    public async ValueTask<CapturedScreenFrame> CaptureVirtualDesktopAsync(
        ScreenCaptureSettings settings,
        CancellationToken cancellationToken = default)
    {
        using var surface = await CaptureVirtualDesktopBgr24Async(settings, cancellationToken).ConfigureAwait(false);
        var jpeg = EncodeJpeg(surface, settings);
        return new CapturedScreenFrame(
            surface.Sequence,
            surface.CapturedAt,
            surface.PixelWidth,
            surface.PixelHeight,
            WirePayloadKind.JpegImage,
            jpeg);
    }

    public ValueTask<CapturedBgr24Surface> CaptureVirtualDesktopBgr24Async(
        ScreenCaptureSettings settings,
        CancellationToken cancellationToken = default)
    {
        ValidateSettings(settings);
        return new ValueTask<CapturedBgr24Surface>(Task.Run(() =>
        {
            var (width, height) = GetCaptureSize(GetVirtualDesktopBounds(), settings.MaxEncodedDimension);
            var rented = ArrayPool<byte>.Shared.Rent(checked(width * height * 3));
            byte[]? buffer = rented;
            try
            {
                CaptureIntoBgr24Composite(
                    settings,
                    ref buffer,
                    out var capturedWidth,
                    out var capturedHeight,
                    out _,
                    out var capturedAt,
                    out var secureFallback,
                    cancellationToken);
                // The desktop may have grown between sizing and capture; the capture then
                // replaced the rented buffer with its own.
                var pooled = ReferenceEquals(buffer, rented);
                if (!pooled)
                {
                    ArrayPool<byte>.Shared.Return(rented);
                }

                return new CapturedBgr24Surface(
                    buffer!,
                    capturedWidth,
                    capturedHeight,
                    Interlocked.Increment(ref _sequence),
                    capturedAt,
                    secureFallback,
                    pooled);
            }
            catch
            {
                ArrayPool<byte>.Shared.Return(rented);
                throw;
            }
        }, cancellationToken));
    }

    public ValueTask<IDesktopChangeCaptureSession> CreateDesktopChangeCaptureSessionAsync(
        ScreenCaptureSettings settings,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IDesktopChangeCaptureSession>(
            new AdaptiveDesktopChangeCaptureSession(this, settings));
    }

    /// <summary>
    /// Captures the virtual desktop into <paramref name="buffer"/> as packed BGR24 (stride =
    /// width × 3), reusing it when it is large enough and otherwise replacing it (the old one is
    /// zeroed). Returns the number of pixel bytes written.
    /// </summary>
    public int CaptureIntoBgr24Composite(
        ScreenCaptureSettings settings,
        ref byte[]? buffer,
        out int width,
        out int height,
        out int stride,
        out DateTimeOffset capturedAt,
        out bool secureDesktopFallback,
        CancellationToken cancellationToken)
    {
        ValidateSettings(settings);
        cancellationToken.ThrowIfCancellationRequested();
        var desktop = GetVirtualDesktopBounds();
        if (!desktop.IsValid)
        {
            throw new DesktopCaptureUnavailableException("Windows reported an empty virtual desktop.");
        }

        (width, height) = GetCaptureSize(desktop, settings.MaxEncodedDimension);
        stride = width * 3;
        var length = checked(stride * height);
        if (buffer is null || buffer.Length < length)
        {
            if (buffer is not null)
            {
                CryptographicOperations.ZeroMemory(buffer);
            }

            buffer = GC.AllocateUninitializedArray<byte>(length);
        }

        secureDesktopFallback = IsSecureDesktopActive() || !TryBlitDesktop(desktop, width, height, buffer);
        if (secureDesktopFallback)
        {
            buffer.AsSpan(0, length).Clear();
        }

        capturedAt = DateTimeOffset.UtcNow;
        return length;
    }

    public byte[] EncodeJpeg(CapturedBgr24Surface surface, ScreenCaptureSettings settings)
    {
        ArgumentNullException.ThrowIfNull(surface);
        return EncodeJpegWithDimensions(surface.Pixels, surface.PixelWidth, surface.PixelHeight, settings).Jpeg;
    }

    public static byte[] EncodeJpeg(CapturedDesktopChangeSet changes, ScreenCaptureSettings settings) =>
        EncodeJpegWithDimensions(changes, settings).Jpeg;

    public static (byte[] Jpeg, int Width, int Height) EncodeJpegWithDimensions(
        CapturedDesktopChangeSet changes,
        ScreenCaptureSettings settings)
    {
        ArgumentNullException.ThrowIfNull(changes);
        return EncodeJpegWithDimensions(changes.Pixels, changes.Geometry.PixelWidth, changes.Geometry.PixelHeight, settings);
    }

    /// <summary>
    /// Encodes packed BGR24 pixels, first scaled down to fit MaxEncodedDimension, and reports the
    /// size of the encoded image.
    /// </summary>
    public static unsafe (byte[] Jpeg, int Width, int Height) EncodeJpegWithDimensions(
        ReadOnlyMemory<byte> pixels,
        int width,
        int height,
        ScreenCaptureSettings settings)
    {
        ValidateSettings(settings);
        if (width <= 0 || height <= 0 || pixels.Length < checked(width * height * 3))
        {
            throw new ArgumentException("The BGR24 pixels do not hold the given size.", nameof(pixels));
        }

        var stride = width * 3;
        BitmapSource bitmap;
        fixed (byte* source = pixels.Span)
        {
            // Create copies the pixels, so the span may change once this returns.
            bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null, (IntPtr)source, stride * height, stride);
        }

        var (targetWidth, targetHeight) = ScaleToFit(width, height, settings.MaxEncodedDimension);
        if (targetWidth != width || targetHeight != height)
        {
            bitmap = new TransformedBitmap(bitmap, new ScaleTransform((double)targetWidth / width, (double)targetHeight / height));
        }

        var encoder = new JpegBitmapEncoder { QualityLevel = (int)settings.JpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        return (output.ToArray(), bitmap.PixelWidth, bitmap.PixelHeight);
    }

    private static (int Width, int Height) GetCaptureSize(DesktopCaptureGeometry desktop, int maxEncodedDimension) =>
        ScaleToFit(desktop.PixelWidth, desktop.PixelHeight, maxEncodedDimension);

    private static (int Width, int Height) ScaleToFit(int width, int height, int maxDimension)
    {
        var largest = Math.Max(width, height);
        if (largest <= maxDimension)
        {
            return (width, height);
        }

        var scale = (double)maxDimension / largest;
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>
    /// Blits the desktop into a top-down 24-bit DIB section (halftone-scaled when the sizes
    /// differ) and packs its DWORD-aligned rows into <paramref name="destination"/>.
    /// </summary>
    private static unsafe bool TryBlitDesktop(DesktopCaptureGeometry desktop, int width, int height, byte[] destination)
    {
        var screenDc = GetDC(IntPtr.Zero);
        if (screenDc == IntPtr.Zero)
        {
            return false;
        }

        var memoryDc = IntPtr.Zero;
        var bitmap = IntPtr.Zero;
        var previous = IntPtr.Zero;
        try
        {
            memoryDc = CreateCompatibleDC(screenDc);
            var info = new BITMAPINFOHEADER
            {
                biSize = (uint)sizeof(BITMAPINFOHEADER),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 24,
                biCompression = BI_RGB
            };
            bitmap = CreateDIBSection(screenDc, ref info, DIB_RGB_COLORS, out var bits, IntPtr.Zero, 0);
            if (memoryDc == IntPtr.Zero || bitmap == IntPtr.Zero || bits == IntPtr.Zero)
            {
                return false;
            }

            previous = SelectObject(memoryDc, bitmap);
            bool copied;
            if (width == desktop.PixelWidth && height == desktop.PixelHeight)
            {
                copied = BitBlt(memoryDc, 0, 0, width, height, screenDc, desktop.Left, desktop.Top, SRCCOPY | CAPTUREBLT);
            }
            else
            {
                SetStretchBltMode(memoryDc, HALFTONE);
                SetBrushOrgEx(memoryDc, 0, 0, IntPtr.Zero);
                copied = StretchBlt(memoryDc, 0, 0, width, height, screenDc, desktop.Left, desktop.Top, desktop.PixelWidth, desktop.PixelHeight, SRCCOPY | CAPTUREBLT);
            }

            if (!copied)
            {
                return false;
            }

            GdiFlush();
            var rowBytes = width * 3;
            var dibStride = (rowBytes + 3) & ~3;
            var dib = new ReadOnlySpan<byte>((void*)bits, dibStride * height);
            for (var row = 0; row < height; row++)
            {
                dib.Slice(row * dibStride, rowBytes).CopyTo(destination.AsSpan(row * rowBytes, rowBytes));
            }

            return true;
        }
        finally
        {
            if (previous != IntPtr.Zero)
            {
                SelectObject(memoryDc, previous);
            }

            if (bitmap != IntPtr.Zero)
            {
                DeleteObject(bitmap);
            }

            if (memoryDc != IntPtr.Zero)
            {
                DeleteDC(memoryDc);
            }

            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    /// <summary>
    /// The input desktop is the secure desktop when this process may not open it, or when it is
    /// not the interactive "Default" desktop.
    /// </summary>
    private static unsafe bool IsSecureDesktopActive()
    {
        var desktop = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (desktop == IntPtr.Zero)
        {
            return true;
        }

        try
        {
            var name = stackalloc char[64];
            if (!GetUserObjectInformation(desktop, UOI_NAME, name, 64 * sizeof(char), out _))
            {
                return false;
            }

            return !string.Equals(new string(name), "Default", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }

    private const int SM_XVIRTUALSCREEN = 76;
    private const int SM_YVIRTUALSCREEN = 77;
    private const int SM_CXVIRTUALSCREEN = 78;
    private const int SM_CYVIRTUALSCREEN = 79;
    private const uint SRCCOPY = 0x00CC0020;
    private const uint CAPTUREBLT = 0x40000000;
    private const int HALFTONE = 4;
    private const uint BI_RGB = 0;
    private const uint DIB_RGB_COLORS = 0;
    private const uint DESKTOP_READOBJECTS = 0x0001;
    private const int UOI_NAME = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint desiredAccess);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetUserObjectInformationW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern unsafe bool GetUserObjectInformation(IntPtr handle, int index, char* info, int length, out int lengthNeeded);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseDesktop(IntPtr desktop);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER info, uint usage, out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr gdiObject);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr gdiObject);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BitBlt(IntPtr destination, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, uint rop);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool StretchBlt(IntPtr destination, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, uint rop);

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(IntPtr dc, int mode);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, IntPtr previous);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GdiFlush();
}
