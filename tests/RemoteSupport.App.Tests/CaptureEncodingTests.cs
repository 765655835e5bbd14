using RemoteSupport.App.Services;

namespace RemoteSupport.App.Tests;

public class CaptureEncodingTests
{
    private const int Width = 512;
    private const int Height = 384;
    private const int TileSize = 128;
    private static readonly DesktopCaptureGeometry Geometry = new(0, 0, Width, Height);

    [Fact]
    public void ChangedRegionBecomesTilePatchThatRebuildsTheNextFrame()
    {
        using var encoder = new Bgr24TileDeltaEncoder(TileSize, 0.55, incrementalMode: true, desktopCopyRectV1Mode: true);
        var first = Noise(1);
        encoder.InstallKeyFrame(ChangeSet(1, first, [new DesktopCaptureRect(0, 0, Width, Height)], requiresKeyFrame: true));

        // A reported region whose pixels did not change yields nothing to send.
        var same = ChangeSet(2, (byte[])first.Clone(), [new DesktopCaptureRect(10, 10, 20, 20)]);
        Assert.Equal(TileDeltaPreparationKind.Unchanged, encoder.Prepare(same, out var nothing));
        Assert.Null(nothing);

        var second = (byte[])first.Clone();
        Paint(second, new DesktopCaptureRect(140, 10, 60, 50), 0x20, 0xC0, 0x40);
        var changes = ChangeSet(3, second, [new DesktopCaptureRect(140, 10, 60, 50)]);
        Assert.Equal(TileDeltaPreparationKind.Patch, encoder.Prepare(changes, out var patch));
        using (patch)
        {
            Assert.Equal([1], patch!.TileIndices);
            Assert.Equal(second, ApplyAsReceiver(first, patch));
        }
    }

    [Fact]
    public void MovedRegionTravelsAsCopyRectPlusTheTilesItDoesNotExplain()
    {
        using var encoder = new Bgr24TileDeltaEncoder(TileSize, 0.55, incrementalMode: true, desktopCopyRectV1Mode: true);
        var first = Noise(2);
        encoder.InstallKeyFrame(ChangeSet(1, first, [new DesktopCaptureRect(0, 0, Width, Height)], requiresKeyFrame: true));

        // The 256x256 block at the origin moves to (128, 128); separately, one small area in the
        // last tile is repainted.
        var move = new DesktopCopyRect(0, 0, 128, 128, 256, 256);
        var second = (byte[])first.Clone();
        Bgr24TileDeltaEncoder.ApplyCopyRectBgr24(second, Width, Height, Width * 3, move);
        var painted = new DesktopCaptureRect(400, 300, 30, 30);
        Paint(second, painted, 0xFF, 0x00, 0x80);
        var changes = ChangeSet(2, second, [painted]) with { MovedRegions = [move] };

        Assert.Equal(TileDeltaPreparationKind.Patch, encoder.Prepare(changes, out var patch));
        using (patch)
        {
            Assert.Equal([move], patch!.CopyRects);
            Assert.Equal([11], patch.TileIndices);
            Assert.Equal(second, ApplyAsReceiver(first, patch));
        }
    }

    [Fact]
    public unsafe void Nv12ConversionRoundTripsWithinRounding()
    {
        // 100x70 is coded as 112x80, so the padding path runs too. Colours are constant over
        // each 2x2 block, since NV12 keeps one chroma sample per block.
        const int width = 100;
        const int height = 70;
        var (codedWidth, codedHeight) = MediaFoundationH264Interop.ComputeCodedDimensions(width, height);
        Assert.Equal((112, 80), (codedWidth, codedHeight));
        var random = new Random(3);
        var source = new byte[width * height * 3];
        for (var y = 0; y < height; y += 2)
        {
            for (var x = 0; x < width; x += 2)
            {
                var (b, g, r) = ((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
                Paint(source, width, new DesktopCaptureRect(x, y, 2, 2), b, g, r);
            }
        }

        var nv12 = new byte[codedWidth * codedHeight * 3 / 2];
        Nv12Bgr24Converter.ConvertBgr24ToNv12(source, width, height, nv12, codedWidth, codedHeight);
        var back = new byte[source.Length];
        fixed (byte* pointer = nv12)
        {
            Nv12Bgr24Converter.ConvertNv12ToBgr24(pointer, (uint)nv12.Length, codedWidth, codedHeight, back, width, height);
        }

        // Limited-range BT.601 in 8-bit fixed point: Y and chroma each round once per direction.
        for (var i = 0; i < source.Length; i++)
        {
            Assert.InRange(back[i] - source[i], -3, 3);
        }
    }

    /// <summary>
    /// As the operator applies a patch: copy rects onto the previous frame, then the decompressed
    /// tiles, packed back to back in TileIndices order.
    /// </summary>
    private static byte[] ApplyAsReceiver(byte[] previous, PreparedBgr24TilePatch patch)
    {
        var frame = (byte[])previous.Clone();
        foreach (var copy in patch.CopyRects)
        {
            Bgr24TileDeltaEncoder.ApplyCopyRectBgr24(frame, Width, Height, Width * 3, copy);
        }

        var payload = Bgr24TileDeltaCodec.DecompressAndValidate(
            patch.CompressedBytes, Width, Height, TileSize, patch.TileIndices, patch.UncompressedLength, allowIncrementalRatio: true);
        var columns = Bgr24TileDeltaEncoder.DivideRoundUp(Width, TileSize);
        var offset = 0;
        foreach (var index in patch.TileIndices)
        {
            var tile = Bgr24TileDeltaEncoder.GetTileDimensions(Width, Height, TileSize, index, columns);
            for (var row = 0; row < tile.Height; row++)
            {
                payload.AsSpan(offset, tile.Width * 3).CopyTo(frame.AsSpan((tile.Y + row) * Width * 3 + tile.X * 3));
                offset += tile.Width * 3;
            }
        }

        Assert.Equal(payload.Length, offset);
        return frame;
    }

    private static CapturedDesktopChangeSet ChangeSet(long sequence, byte[] pixels, DesktopCaptureRect[] changed, bool requiresKeyFrame = false) =>
        new(sequence, DateTimeOffset.UnixEpoch, 1, Geometry, pixels, changed, requiresKeyFrame, DesktopCaptureBackend.DxgiDesktopDuplication);

    private static byte[] Noise(int seed)
    {
        var pixels = new byte[Geometry.PixelLength];
        new Random(seed).NextBytes(pixels);
        return pixels;
    }

    private static void Paint(byte[] pixels, DesktopCaptureRect rect, byte b, byte g, byte r) => Paint(pixels, Width, rect, b, g, r);

    private static void Paint(byte[] pixels, int width, DesktopCaptureRect rect, byte b, byte g, byte r)
    {
        for (var y = rect.Y; y < rect.Y + rect.Height; y++)
        {
            for (var x = rect.X; x < rect.X + rect.Width; x++)
            {
                var offset = (y * width + x) * 3;
                (pixels[offset], pixels[offset + 1], pixels[offset + 2]) = (b, g, r);
            }
        }
    }
}
