using System.Buffers;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RemoteSupport.App.Services;

/// <summary>
/// Packs the tiles of one patch into a single JPEG atlas: row-major cells of TileSize pixels,
/// ceil(sqrt(count)) cells to a row, each cell holding its tile in patch order. A half-scale atlas
/// stores every cell at half size; the decoder scales it back up. Encoding and decoding use WPF
/// imaging (WIC).
/// </summary>
internal static class JpegTileAtlasCodec
{
    public static bool IsSupportedV3TileSize(int tileSize) => tileSize is 32 or 64 or 128;

    public static int GetAtlasColumns(int tileCount) => Math.Max(1, (int)Math.Ceiling(Math.Sqrt(tileCount)));

    public static byte[] EncodeTiles(
        ReadOnlySpan<byte> bgr24,
        int width,
        int height,
        int tileSize,
        int[] tileIndices,
        int jpegQuality,
        bool halfScaleAtlas)
    {
        ArgumentNullException.ThrowIfNull(tileIndices);
        if (!IsSupportedV3TileSize(tileSize) || tileIndices.Length == 0 || bgr24.Length < checked(width * height * 3))
        {
            throw new ArgumentException("The JPEG tile atlas request is invalid.");
        }

        var columns = GetAtlasColumns(tileIndices.Length);
        var rows = Bgr24TileDeltaEncoder.DivideRoundUp(tileIndices.Length, columns);
        var cell = halfScaleAtlas ? tileSize / 2 : tileSize;
        var atlasWidth = columns * cell;
        var atlasHeight = rows * cell;
        var stride = atlasWidth * 3;
        var atlas = new byte[checked(stride * atlasHeight)];
        var tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(width, tileSize);
        var sourceStride = width * 3;

        for (var ordinal = 0; ordinal < tileIndices.Length; ordinal++)
        {
            var tile = Bgr24TileDeltaEncoder.GetTileDimensions(width, height, tileSize, tileIndices[ordinal], tileColumns);
            var cellX = ordinal % columns * cell;
            var cellY = ordinal / columns * cell;
            for (var y = 0; y < cell; y++)
            {
                for (var x = 0; x < cell; x++)
                {
                    // Pixels past a partial edge tile repeat its last row and column.
                    var sx = halfScaleAtlas ? x * 2 : x;
                    var sy = halfScaleAtlas ? y * 2 : y;
                    var source = (tile.Y + Math.Min(sy, tile.Height - 1)) * sourceStride + (tile.X + Math.Min(sx, tile.Width - 1)) * 3;
                    var target = (cellY + y) * stride + (cellX + x) * 3;
                    bgr24.Slice(source, 3).CopyTo(atlas.AsSpan(target, 3));
                }
            }
        }

        var bitmap = BitmapSource.Create(atlasWidth, atlasHeight, 96, 96, PixelFormats.Bgr24, null, atlas, stride);
        var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(jpegQuality, 1, 100) };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// Decodes an atlas into full-size cells in a pooled buffer; the caller disposes the result.
    /// </summary>
    public static PooledBgr24Atlas DecodeToPooledBgr24(byte[] bytes, int tileCount, int tileSize, bool allowHalfScale)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (!IsSupportedV3TileSize(tileSize) || tileCount <= 0)
        {
            throw new RemoteProtocolException("The JPEG tile atlas geometry is invalid.");
        }

        var columns = GetAtlasColumns(tileCount);
        var rows = Bgr24TileDeltaEncoder.DivideRoundUp(tileCount, columns);
        BitmapSource decoded;
        using (var input = new MemoryStream(bytes, writable: false))
        {
            decoded = BitmapFrame.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        }

        var halfScale = decoded.PixelWidth == columns * tileSize / 2 && decoded.PixelHeight == rows * tileSize / 2;
        if ((halfScale && !allowHalfScale) ||
            (!halfScale && (decoded.PixelWidth != columns * tileSize || decoded.PixelHeight != rows * tileSize)))
        {
            throw new RemoteProtocolException("The JPEG tile atlas size does not match its tiles.");
        }

        if (decoded.Format != PixelFormats.Bgr24)
        {
            decoded = new FormatConvertedBitmap(decoded, PixelFormats.Bgr24, null, 0);
        }

        var decodedStride = decoded.PixelWidth * 3;
        var decodedPixels = new byte[decodedStride * decoded.PixelHeight];
        decoded.CopyPixels(decodedPixels, decodedStride, 0);

        var width = columns * tileSize;
        var height = rows * tileSize;
        var stride = width * 3;
        var buffer = ArrayPool<byte>.Shared.Rent(checked(stride * height));
        for (var y = 0; y < height; y++)
        {
            var sourceRow = (halfScale ? y / 2 : y) * decodedStride;
            for (var x = 0; x < width; x++)
            {
                var source = sourceRow + (halfScale ? x / 2 : x) * 3;
                var target = y * stride + x * 3;
                buffer[target] = decodedPixels[source];
                buffer[target + 1] = decodedPixels[source + 1];
                buffer[target + 2] = decodedPixels[source + 2];
            }
        }

        return new PooledBgr24Atlas(buffer, width, height, stride, columns, tileSize);
    }
}
