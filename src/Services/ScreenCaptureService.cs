/*
 * Declares the screen capture contract and the encoder size and quality presets a session passes
 * to it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RemoteSupport.App.Services;

public interface IScreenCaptureService
{
    ValueTask<CapturedScreenFrame> CaptureVirtualDesktopAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unless an implementation overrides this overload, the settings are ignored and the plain
    /// overload captures with its own defaults.
    /// </summary>
    ValueTask<CapturedScreenFrame> CaptureVirtualDesktopAsync(
        ScreenCaptureSettings settings,
        CancellationToken cancellationToken = default)
        => CaptureVirtualDesktopAsync(cancellationToken);
}

/// <summary>
/// Session-owned capture policy: the final encoder's dimension and quality bounds.
/// </summary>
public sealed record ScreenCaptureSettings
{
    /// <summary>
    /// Defaults are a 4096-pixel dimension bound and JPEG quality 75.
    /// </summary>
    public int MaxEncodedDimension { get; init; } = 4096;
    public long JpegQuality { get; init; } = 75;

    /// <summary>
    /// The low-latency preset lowers both the size bound and the quality, whereas the two tile
    /// presets keep 4096 and differ only in quality.
    /// </summary>
    public static ScreenCaptureSettings InternetLowLatency { get; } = new()
    {
        MaxEncodedDimension = 1920,
        JpegQuality = 60
    };

    public static ScreenCaptureSettings InternetTileHighClarity { get; } = new()
    {
        MaxEncodedDimension = 4096,
        JpegQuality = 90
    };

    public static ScreenCaptureSettings InternetTileResponsive { get; } = new()
    {
        MaxEncodedDimension = 4096,
        JpegQuality = 82
    };
}
