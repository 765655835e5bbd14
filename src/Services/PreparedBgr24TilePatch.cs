using System;
using System.Security.Cryptography;

namespace RemoteSupport.App.Services
{
    internal sealed record PreparedBgr24TilePatch(int[] TileIndices, byte[] CompressedBytes, int UncompressedLength) : IDisposable
    {
        internal WirePayloadKind PayloadFormat { get; init; } = WirePayloadKind.DeflateBgr24Tiles;

        internal DesktopCopyRect[] CopyRects { get; init; } = Array.Empty<DesktopCopyRect>();

        internal bool IsCrispQuality { get; init; } = true;

        internal bool IsRefinementOnly { get; init; }

        internal bool IsHalfScaleAtlas { get; init; }

        internal long PreparationToken { get; init; }

        internal long SourceSequence { get; init; }

        internal long CaptureEpoch { get; init; }

        internal DesktopCaptureBackend? Backend { get; init; }

        internal int[] CommitTileIndices { get; init; } = Array.Empty<int>();

        internal long[] CommitGenerations { get; init; } = Array.Empty<long>();

        public void Dispose()
        {
            if (PayloadFormat == WirePayloadKind.DeflateBgr24Tiles)
            {
                int length = CompressedBytes.Length;
                if (length > 0 && length <= 65536)
                {
                    CryptographicOperations.ZeroMemory(CompressedBytes);
                }
            }
        }
    }
}
