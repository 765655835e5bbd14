using RemoteSupport.App.Services;

namespace RemoteSupport.App.Tests;

public class TileCodecTests
{
    [Fact]
    public void TilePayloadRoundTripsAndCorruptionIsRefused()
    {
        // A 200x130 screen in 128px tiles has 2 x 2 tiles; tile 3 is the 72x2 corner.
        int[] tiles = [0, 3];
        var length = Bgr24TileDeltaCodec.ValidateAndGetUncompressedLength(200, 130, 128, tiles);
        Assert.Equal((128 * 128 + 72 * 2) * 3, length);
        var raw = new byte[length];
        new Random(5).NextBytes(raw);

        var compressed = Bgr24TileDeltaCodec.Compress(raw);
        Assert.Equal(raw, Bgr24TileDeltaCodec.DecompressAndValidate(compressed, 200, 130, 128, tiles, length));

        var corrupt = (byte[])compressed.Clone();
        corrupt[0] ^= 0xFF;
        Assert.Throws<RemoteProtocolException>(() => Bgr24TileDeltaCodec.DecompressAndValidate(corrupt, 200, 130, 128, tiles, length));
        Assert.Throws<RemoteProtocolException>(() => Bgr24TileDeltaCodec.DecompressAndValidate(compressed, 200, 130, 128, tiles, length - 3));
        Assert.Throws<RemoteProtocolException>(() => Bgr24TileDeltaCodec.ValidateAndGetUncompressedLength(200, 130, 128, [3, 0]));
    }
}
