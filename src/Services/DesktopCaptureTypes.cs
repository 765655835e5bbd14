using System.Buffers;

namespace RemoteSupport.App.Services;

public enum DesktopCaptureBackend
{
    GdiCompatibility,
    DxgiDesktopDuplication,
}

public enum TileDeltaPreparationKind
{
    KeyFrameRequired,
    Patch,
    Unchanged,
}

/// <summary>
/// Where the captured pixels sit on the virtual desktop, and their size.
/// </summary>
public readonly record struct DesktopCaptureGeometry(int Left, int Top, int PixelWidth, int PixelHeight)
{
    public bool IsValid => PixelWidth > 0 && PixelHeight > 0 && (long)PixelWidth * PixelHeight * 3 <= int.MaxValue;

    /// <summary>
    /// BGR24 bytes of one frame: width × height × 3.
    /// </summary>
    public int PixelLength => PixelWidth * PixelHeight * 3;
}

public readonly record struct DesktopCaptureRect(int X, int Y, int Width, int Height)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;
}

public sealed class DesktopCaptureUnavailableException(string message) : Exception(message);

/// <summary>
/// One BGR24 frame of the desktop with the regions that changed since the previous one.
/// </summary>
public sealed record CapturedDesktopChangeSet(
    long Sequence,
    DateTimeOffset CapturedAt,
    long CaptureEpoch,
    DesktopCaptureGeometry Geometry,
    ReadOnlyMemory<byte> Pixels,
    IReadOnlyList<DesktopCaptureRect> ChangedRegions,
    bool RequiresKeyFrame,
    DesktopCaptureBackend Backend)
{
    public IReadOnlyList<DesktopCopyRect> MovedRegions { get; init; } = Array.Empty<DesktopCopyRect>();

    public void Validate()
    {
        if (Sequence <= 0 || !Geometry.IsValid || Pixels.Length != Geometry.PixelLength)
        {
            throw new InvalidOperationException("The desktop capture geometry is invalid.");
        }

        foreach (var region in ChangedRegions)
        {
            if (region.IsEmpty || region.X < 0 || region.Y < 0 ||
                region.X + region.Width > Geometry.PixelWidth || region.Y + region.Height > Geometry.PixelHeight)
            {
                throw new InvalidOperationException("A changed region lies outside the captured desktop.");
            }
        }
    }
}

/// <summary>
/// A whole-desktop BGR24 capture. Its buffer may be rented from the shared pool; Dispose hands it
/// back, so Pixels must not be used after that.
/// </summary>
public sealed class CapturedBgr24Surface : IDisposable
{
    private byte[]? _buffer;
    private readonly bool _pooled;

    public CapturedBgr24Surface(
        byte[] buffer,
        int pixelWidth,
        int pixelHeight,
        long sequence,
        DateTimeOffset capturedAt,
        bool isSecureDesktopFallback = false,
        bool pooled = false)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        var length = checked(pixelWidth * pixelHeight * 3);
        if (pixelWidth <= 0 || pixelHeight <= 0 || buffer.Length < length)
        {
            throw new ArgumentException("The surface buffer does not hold the given size.", nameof(buffer));
        }

        _buffer = buffer;
        _pooled = pooled;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        PixelLength = length;
        Sequence = sequence;
        CapturedAt = capturedAt;
        IsSecureDesktopFallback = isSecureDesktopFallback;
    }

    public int PixelWidth { get; }

    public int PixelHeight { get; }

    public int PixelLength { get; }

    public long Sequence { get; }

    public DateTimeOffset CapturedAt { get; }

    public bool IsSecureDesktopFallback { get; }

    public ReadOnlyMemory<byte> Pixels => (_buffer ?? throw new ObjectDisposedException(nameof(CapturedBgr24Surface))).AsMemory(0, PixelLength);

    public void Dispose()
    {
        var buffer = Interlocked.Exchange(ref _buffer, null);
        if (buffer is not null && _pooled)
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}

/// <summary>
/// A capture service that hands out raw BGR24 surfaces and encodes them to JPEG.
/// </summary>
public interface IBgr24ScreenCaptureService : IScreenCaptureService
{
    ValueTask<CapturedBgr24Surface> CaptureVirtualDesktopBgr24Async(ScreenCaptureSettings settings, CancellationToken cancellationToken = default);

    byte[] EncodeJpeg(CapturedBgr24Surface surface, ScreenCaptureSettings settings);
}

public interface IDesktopChangeCaptureSession : IAsyncDisposable
{
    DesktopCaptureBackend Backend { get; }

    DesktopCaptureGeometry Geometry { get; }

    ValueTask<CapturedDesktopChangeSet> CaptureAsync(TimeSpan maximumWait, CancellationToken cancellationToken);
}

public interface IDesktopChangeCaptureFactory
{
    ValueTask<IDesktopChangeCaptureSession> CreateDesktopChangeCaptureSessionAsync(ScreenCaptureSettings settings, CancellationToken cancellationToken);
}
