/*
 * Converts frames between packed BGR24 and NV12 in both directions, using fixed-point BT.601
 * limited-range arithmetic. Each direction takes a 1:1 path when the picture fits inside
 * MediaFoundationH264Interop's maximum coded size, and a nearest-neighbour scaling path otherwise.
 * The 1:1 paths can restrict work to dirty rectangles, leaving the rest of the destination as it
 * was. They split large regions over four Parallel.For workers, each owning a separate band of
 * rows.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace RemoteSupport.App.Services;

internal static class Nv12Bgr24Converter
{
    /// <summary>
    /// Converts a BGR24 frame to an NV12 (Y plane + interleaved UV plane) buffer using BT.601.
    /// NV12 layout: Y plane at offset 0 (codedWidth * codedHeight), then interleaved UV
    /// at offset codedWidth * codedHeight (codedWidth * codedHeight / 2 bytes).
    /// </summary>
    public static unsafe void ConvertBgr24ToNv12(
        ReadOnlySpan<byte> bgr24,
        int srcWidth, int srcHeight,
        Span<byte> nv12,
        int codedWidth, int codedHeight,
        IReadOnlyList<ScreenDirtyRect>? dirtyRects = null)
    {
        // The UV plane has half as many rows, each codedWidth bytes of interleaved Cb and Cr, so
        // it adds half the Y size. Example: 1376x768 needs 1,056,768 + 528,384 = 1,585,152 bytes.
        // Coded sizes are expected to be even, as ComputeCodedDimensions produces.
        int yPlaneSize = codedWidth * codedHeight;
        int requiredSize = yPlaneSize + yPlaneSize / 2;
        if (bgr24.Length < srcWidth * srcHeight * 3 || nv12.Length < requiredSize)
        {
            throw new ArgumentException("Invalid BGR24 or NV12 buffer size.");
        }

        // Mirrors the no-scaling branch of ComputeCodedDimensions: when the source fits, the coded
        // size is at least the source size, and the extra columns and rows are filled by repeating
        // edge pixels.
        bool use1To1 = srcWidth <= MediaFoundationH264Interop.MaxSupportedCodedWidth &&
                       srcHeight <= MediaFoundationH264Interop.MaxSupportedCodedHeight;

        // The pins hold until the block ends, and that includes waiting for any Parallel.For
        // workers started below.
        fixed (byte* pSrc = &bgr24.GetPinnableReference())
        fixed (byte* pDst = &nv12.GetPinnableReference())
        {
            nint srcAddr = (nint)pSrc;
            nint dstAddr = (nint)pDst;

            // The scaled path always rebuilds the whole frame, so it does not consult dirtyRects.
            if (!use1To1)
            {
                ConvertScaledBgr24ToNv12(srcAddr, srcWidth, srcHeight, dstAddr, codedWidth, codedHeight);
                return;
            }

            if (dirtyRects is null || dirtyRects.Count == 0)
            {
                // Whole-frame case: every pair of rows and every column of the coded frame,
                // including padding beyond the source.
                ConvertPairRowRange1To1(srcAddr, srcWidth, srcHeight, dstAddr, codedWidth, codedHeight,
                    0, codedHeight / 2, 0, codedWidth);
                return;
            }

            // Touch only affected bytes; each 2x2 UV block is computed once for that region.
            for (int i = 0; i < dirtyRects.Count; i++)
            {
                // Bytes outside the rectangles are not written, so nv12 must still hold the
                // previous frame's conversion to form a full picture. Overlapping rectangles
                // convert shared pixels twice, with the same result.
                ScreenDirtyRect r = dirtyRects[i];
                if (r.Width <= 0 || r.Height <= 0)
                {
                    continue;
                }

                // Starts round down and ends round up to even values because one Cb/Cr pair covers
                // a 2x2 block. A rectangle touching the right or bottom source edge is stretched
                // to the coded edge, so the padding repeats the fresh edge pixels. Example on
                // 1366x768: X=5, Y=3, W=10, H=4 gives columns 4..16 and rows 2..8, that is pair
                // rows 1..4.
                int xEven = Math.Max(0, r.X & ~1);
                int yEven = Math.Max(0, r.Y & ~1);
                int xEnd = Math.Min(srcWidth, r.X + r.Width);
                int yEnd = Math.Min(srcHeight, r.Y + r.Height);
                int xEndCoded = xEnd >= srcWidth ? codedWidth : ((xEnd + 1) & ~1);
                int yEndCoded = yEnd >= srcHeight ? codedHeight : ((yEnd + 1) & ~1);
                // Skips rectangles that lie wholly outside the source once clipped.
                if (xEndCoded <= xEven || yEndCoded <= yEven)
                {
                    continue;
                }

                ConvertPairRowRange1To1(srcAddr, srcWidth, srcHeight, dstAddr, codedWidth, codedHeight,
                    yEven / 2, yEndCoded / 2, xEven, xEndCoded);
            }
        }
    }

    /// <summary>
    /// Converts only pair rows [pairRowStart, pairRowEnd) and x in [xStartEven, xEndEven).
    /// </summary>
    private static unsafe void ConvertPairRowRange1To1(
        nint srcBaseAddr, int srcWidth, int srcHeight,
        nint dstBaseAddr, int codedWidth, int codedHeight,
        int pairRowStart, int pairRowEnd,
        int xStartEven, int xEndEven)
    {
        int totalPairs = pairRowEnd - pairRowStart;
        if (totalPairs <= 0)
        {
            return;
        }

        // Work splits into four bands only when at least 90 pair rows (180 image rows) and 512
        // columns are involved; smaller regions run on the calling thread. Band edges are
        // totalPairs * worker / 4, so 384 pairs split at 96, 192 and 288, and uneven counts still
        // cover each pair row once. Bands never share a Y or UV row.
        if (totalPairs >= 90 && (xEndEven - xStartEven) >= 512)
        {
            // Addresses arrive as nint because a lambda cannot capture a fixed pointer local, and
            // each worker casts them back.
            Parallel.For(0, 4, worker =>
            {
                int workerStart = pairRowStart + totalPairs * worker / 4;
                int workerEnd = pairRowStart + totalPairs * (worker + 1) / 4;
                ConvertPairRowsSerial1To1((byte*)srcBaseAddr, srcWidth, srcHeight,
                    (byte*)dstBaseAddr, codedWidth, codedHeight,
                    workerStart, workerEnd, xStartEven, xEndEven);
            });
            return;
        }

        ConvertPairRowsSerial1To1((byte*)srcBaseAddr, srcWidth, srcHeight,
            (byte*)dstBaseAddr, codedWidth, codedHeight,
            pairRowStart, pairRowEnd, xStartEven, xEndEven);
    }

    private static unsafe void ConvertPairRowsSerial1To1(
        byte* pSrc, int srcWidth, int srcHeight,
        byte* pDst, int codedWidth, int codedHeight,
        int pairRowStart, int pairRowEnd,
        int xStartEven, int xEndEven)
    {
        // Source rows and columns past the last real one are clamped to it, which fills the coded
        // padding with copies of the edge pixels.
        int srcStride = srcWidth * 3;
        byte* yDst = pDst;
        byte* uvDst = pDst + codedWidth * codedHeight;
        int xMax = srcWidth - 1;
        int yMax = srcHeight - 1;

        for (int pr = pairRowStart; pr < pairRowEnd; pr++)
        {
            int yTop = pr * 2;
            int yBot = yTop + 1;
            int yAddr0 = yTop <= yMax ? yTop : yMax;
            int yAddr1 = yBot <= yMax ? yBot : yMax;
            byte* srcRow0 = pSrc + yAddr0 * srcStride;
            byte* srcRow1 = pSrc + yAddr1 * srcStride;
            byte* yDstRow0 = yDst + yTop * codedWidth;
            byte* yDstRow1 = yDst + yBot * codedWidth;
            // The UV row index equals the pair-row index. Each UV row is codedWidth bytes, with Cb
            // at even offsets and Cr at odd ones.
            byte* uvDstRow = uvDst + pr * codedWidth;

            for (int x = xStartEven; x < xEndEven; x += 2)
            {
                int xAddr0 = x <= xMax ? x : xMax;
                int xAddr1 = (x + 1) <= xMax ? x + 1 : xMax;

                byte* p00 = srcRow0 + xAddr0 * 3;
                byte* p01 = srcRow0 + xAddr1 * 3;
                byte* p10 = srcRow1 + xAddr0 * 3;
                byte* p11 = srcRow1 + xAddr1 * 3;

                int b00 = p00[0], g00 = p00[1], r00 = p00[2];
                int b01 = p01[0], g01 = p01[1], r01 = p01[2];
                int b10 = p10[0], g10 = p10[1], r10 = p10[2];
                int b11 = p11[0], g11 = p11[1], r11 = p11[2];

                // Luma weights 66, 129 and 25 sum to 220, so results run from 16 for black to
                // (220*255 + 128) >> 8 + 16 = 235 for white and need no clamping.
                yDstRow0[x] = (byte)((((66 * r00 + 129 * g00 + 25 * b00 + 128) >> 8) + 16));
                yDstRow0[x + 1] = (byte)((((66 * r01 + 129 * g01 + 25 * b01 + 128) >> 8) + 16));
                yDstRow1[x] = (byte)((((66 * r10 + 129 * g10 + 25 * b10 + 128) >> 8) + 16));
                yDstRow1[x + 1] = (byte)((((66 * r11 + 129 * g11 + 25 * b11 + 128) >> 8) + 16));

                // Chroma comes from the 2x2 block average, where adding 2 rounds the divide by
                // four to nearest.
                int avgR = (r00 + r01 + r10 + r11 + 2) >> 2;
                int avgG = (g00 + g01 + g10 + g11 + 2) >> 2;
                int avgB = (b00 + b01 + b10 + b11 + 2) >> 2;

                // Cb and Cr are centred on 128. Example: pure blue (B=255) gives cb = ((112*255 +
                // 128) >> 8) + 128 = 240.
                int cb = ((-38 * avgR - 74 * avgG + 112 * avgB + 128) >> 8) + 128;
                int cr = ((112 * avgR - 94 * avgG - 18 * avgB + 128) >> 8) + 128;
                uvDstRow[x] = (byte)(cb < 0 ? 0 : (cb > 255 ? 255 : cb));
                uvDstRow[x + 1] = (byte)(cr < 0 ? 0 : (cr > 255 ? 255 : cr));
            }
        }
    }

    private static unsafe void ConvertScaledBgr24ToNv12(
        nint srcBaseAddr,
        int srcWidth, int srcHeight,
        nint dstBaseAddr,
        int codedWidth, int codedHeight)
    {
        byte* pSrc = (byte*)srcBaseAddr;
        byte* pDst = (byte*)dstBaseAddr;
        int srcStride = srcWidth * 3;
        byte* yDst = pDst;
        byte* uvDst = pDst + codedWidth * codedHeight;
        for (int pairY = 0; pairY < codedHeight / 2; pairY++)
        {
            int yTopCoded = pairY * 2;
            int yBotCoded = yTopCoded + 1;
            // Each coded pixel takes the source pixel at the proportional position, rounded down.
            // For a 5120-wide source coded at 3840, x = 3 maps to 3 * 5120 / 3840 = 4. Products
            // are formed in long, and Math.Min keeps every index inside the source.
            int yAddr0 = Math.Min(srcHeight - 1, (int)((long)yTopCoded * srcHeight / codedHeight));
            int yAddr1 = Math.Min(srcHeight - 1, (int)((long)yBotCoded * srcHeight / codedHeight));

            byte* srcRow0 = pSrc + yAddr0 * srcStride;
            byte* srcRow1 = pSrc + yAddr1 * srcStride;
            byte* yDstRow0 = yDst + yTopCoded * codedWidth;
            byte* yDstRow1 = yDst + yBotCoded * codedWidth;
            byte* uvDstRow = uvDst + pairY * codedWidth;

            for (int x = 0; x < codedWidth; x += 2)
            {
                int xAddr0 = Math.Min(srcWidth - 1, (int)((long)x * srcWidth / codedWidth));
                int xAddr1 = Math.Min(srcWidth - 1, (int)((long)(x + 1) * srcWidth / codedWidth));

                byte* p00 = srcRow0 + xAddr0 * 3;
                byte* p01 = srcRow0 + xAddr1 * 3;
                byte* p10 = srcRow1 + xAddr0 * 3;
                byte* p11 = srcRow1 + xAddr1 * 3;

                int b00 = p00[0], g00 = p00[1], r00 = p00[2];
                int b01 = p01[0], g01 = p01[1], r01 = p01[2];
                int b10 = p10[0], g10 = p10[1], r10 = p10[2];
                int b11 = p11[0], g11 = p11[1], r11 = p11[2];

                // The colour arithmetic matches the 1:1 loop, so scaled and unscaled frames get
                // identical values for identical pixels.
                yDstRow0[x] = (byte)((((66 * r00 + 129 * g00 + 25 * b00 + 128) >> 8) + 16));
                yDstRow0[x + 1] = (byte)((((66 * r01 + 129 * g01 + 25 * b01 + 128) >> 8) + 16));
                yDstRow1[x] = (byte)((((66 * r10 + 129 * g10 + 25 * b10 + 128) >> 8) + 16));
                yDstRow1[x + 1] = (byte)((((66 * r11 + 129 * g11 + 25 * b11 + 128) >> 8) + 16));

                int avgR = (r00 + r01 + r10 + r11 + 2) >> 2;
                int avgG = (g00 + g01 + g10 + g11 + 2) >> 2;
                int avgB = (b00 + b01 + b10 + b11 + 2) >> 2;

                int cb = ((-38 * avgR - 74 * avgG + 112 * avgB + 128) >> 8) + 128;
                int cr = ((112 * avgR - 94 * avgG - 18 * avgB + 128) >> 8) + 128;
                uvDstRow[x] = (byte)(cb < 0 ? 0 : (cb > 255 ? 255 : cb));
                uvDstRow[x + 1] = (byte)(cr < 0 ? 0 : (cr > 255 ? 255 : cr));
            }
        }
    }

    /// <summary>
    /// Converts an NV12 frame (Y plane + interleaved UV plane) to BGR24 using BT.601.
    /// Y plane starts at offset 0; UV plane starts at nv12Stride * nv12PlaneHeight.
    /// </summary>
    public static unsafe void ConvertNv12ToBgr24(
        byte* pNv12,
        uint nv12Length,
        int nv12Stride,
        int nv12PlaneHeight,
        Span<byte> dstBgr24,
        int dstWidth,
        int dstHeight,
        IReadOnlyList<ScreenDirtyRect>? dirtyRects = null)
    {
        if (nv12Stride <= 0 || nv12PlaneHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nv12Stride));
        }

        // The UV plane starts at nv12Stride * nv12PlaneHeight and has half as many rows, truncated
        // for odd heights. Example: stride 1376 and height 768 need 1,056,768 + 528,384 =
        // 1,585,152 bytes. Both sizes are computed in long.
        long requiredNv12 = (long)nv12Stride * nv12PlaneHeight + (long)nv12Stride * (nv12PlaneHeight / 2);
        if (nv12Length < requiredNv12 || dstBgr24.Length < dstWidth * dstHeight * 3)
        {
            throw new ArgumentException("Decoded NV12 buffer is smaller than expected.");
        }

        // Here the destination size picks the path. When it fits, the top-left dstWidth x
        // dstHeight of the decoded plane is copied, and any rows or columns beyond it are not
        // read.
        bool use1To1 = dstWidth <= MediaFoundationH264Interop.MaxSupportedCodedWidth &&
                       dstHeight <= MediaFoundationH264Interop.MaxSupportedCodedHeight;

        fixed (byte* pDst = &dstBgr24.GetPinnableReference())
        {
            nint srcAddr = (nint)pNv12;
            nint dstAddr = (nint)pDst;

            // Scaled output always covers the whole destination, whatever dirtyRects holds.
            if (!use1To1)
            {
                ConvertScaledNv12ToBgr24(pNv12, nv12Stride, nv12PlaneHeight, pDst, dstWidth, dstHeight);
                return;
            }

            if (dirtyRects is null || dirtyRects.Count == 0)
            {
                ConvertNv12Rows1To1(srcAddr, nv12Stride, nv12PlaneHeight, dstAddr, dstWidth, 0, dstHeight, 0, dstWidth);
                return;
            }

            // Rectangles are only clipped to the destination, not rounded to even, because each
            // output pixel is converted on its own. Destination pixels outside them keep their
            // previous values.
            for (int i = 0; i < dirtyRects.Count; i++)
            {
                ScreenDirtyRect r = dirtyRects[i];
                if (r.Width <= 0 || r.Height <= 0)
                {
                    continue;
                }

                int xMin = Math.Max(0, r.X);
                int yMin = Math.Max(0, r.Y);
                int xMax = Math.Min(dstWidth, r.X + r.Width);
                int yMax = Math.Min(dstHeight, r.Y + r.Height);
                if (xMax <= xMin || yMax <= yMin)
                {
                    continue;
                }

                ConvertNv12Rows1To1(srcAddr, nv12Stride, nv12PlaneHeight, dstAddr, dstWidth, yMin, yMax, xMin, xMax);
            }
        }
    }

    private static unsafe void ConvertNv12Rows1To1(
        nint srcAddr, int nv12Stride, int nv12PlaneHeight, nint dstAddr, int dstWidth,
        int yStart, int yEnd, int xStart, int xEnd)
    {
        int rowCount = yEnd - yStart;
        if (rowCount <= 0)
        {
            return;
        }

        // Splits into four row bands when at least 180 rows and 512 columns are involved, the same
        // size limit as on the encoding side measured in image rows. Each band writes separate
        // destination rows.
        if (rowCount >= 180 && (xEnd - xStart) >= 512)
        {
            Parallel.For(0, 4, worker =>
            {
                int workerStart = yStart + rowCount * worker / 4;
                int workerEnd = yStart + rowCount * (worker + 1) / 4;
                ConvertNv12RowsSerial1To1((byte*)srcAddr, nv12Stride, nv12PlaneHeight,
                    (byte*)dstAddr, dstWidth, workerStart, workerEnd, xStart, xEnd);
            });
            return;
        }

        ConvertNv12RowsSerial1To1((byte*)srcAddr, nv12Stride, nv12PlaneHeight,
            (byte*)dstAddr, dstWidth, yStart, yEnd, xStart, xEnd);
    }

    private static unsafe void ConvertNv12RowsSerial1To1(
        byte* pNv12, int nv12Stride, int nv12PlaneHeight, byte* pDst, int dstWidth,
        int yStart, int yEnd, int xStart, int xEnd)
    {
        // Source coordinates are clamped to the plane height and the stride. The UV row comes from
        // halving srcY, and the UV column from clearing the low bit of srcX.
        byte* pUv = pNv12 + (long)nv12Stride * nv12PlaneHeight;
        int dstStride = dstWidth * 3;
        int maxY = nv12PlaneHeight - 1;
        int maxX = nv12Stride - 1;

        for (int dstY = yStart; dstY < yEnd; dstY++)
        {
            int srcY = dstY <= maxY ? dstY : maxY;
            byte* yRow = pNv12 + (long)srcY * nv12Stride;
            byte* uvRow = pUv + (long)(srcY >> 1) * nv12Stride;

            byte* dstRow = pDst + (long)dstY * dstStride + xStart * 3;

            for (int dstX = xStart; dstX < xEnd; dstX++)
            {
                int srcX = dstX <= maxX ? dstX : maxX;
                int uvX = srcX & ~1;

                // Luma below 16 is raised to 16 before expansion. The factor 298/256 stretches
                // 16..235 over 0..255, so Y=235 with neutral chroma gives (298*219 + 128) >> 8 =
                // 255.
                int y = yRow[srcX] - 16;
                if (y < 0)
                {
                    y = 0;
                }

                int u = uvRow[uvX] - 128;
                int v = uvRow[uvX + 1] - 128;

                int c = 298 * y;
                // The value named r adds 516*u and is stored at byte 0, the blue position in
                // BGR24. The value named b adds 409*v and is stored at byte 2, the red position.
                int r = (c + 516 * u + 128) >> 8;
                int g = (c - 100 * u - 208 * v + 128) >> 8;
                int b = (c + 409 * v + 128) >> 8;

                // Unlike luma on the encoding side, these results can fall outside 0..255, so they
                // are clamped.
                dstRow[0] = (byte)(r < 0 ? 0 : (r > 255 ? 255 : r));
                dstRow[1] = (byte)(g < 0 ? 0 : (g > 255 ? 255 : g));
                dstRow[2] = (byte)(b < 0 ? 0 : (b > 255 ? 255 : b));
                dstRow += 3;
            }
        }
    }

    private static unsafe void ConvertScaledNv12ToBgr24(
        byte* pNv12, int nv12Stride, int nv12PlaneHeight,
        byte* pDst, int dstWidth, int dstHeight)
    {
        byte* pUv = pNv12 + (long)nv12Stride * nv12PlaneHeight;
        int dstStride = dstWidth * 3;

        for (int dstY = 0; dstY < dstHeight; dstY++)
        {
            // Nearest-neighbour sampling spans the full plane height and the full stride. For a
            // stride of 1376 and a width of 5120, dstX = 100 reads column 100 * 1376 / 5120 = 26.
            int srcY = Math.Min(nv12PlaneHeight - 1, (int)((long)dstY * nv12PlaneHeight / dstHeight));
            byte* yRow = pNv12 + (long)srcY * nv12Stride;
            byte* uvRow = pUv + (long)(srcY >> 1) * nv12Stride;

            byte* dstRow = pDst + (long)dstY * dstStride;
            for (int dstX = 0; dstX < dstWidth; dstX++)
            {
                int srcX = Math.Min(nv12Stride - 1, (int)((long)dstX * nv12Stride / dstWidth));
                int uvX = srcX & ~1;

                int y = yRow[srcX] - 16;
                if (y < 0)
                {
                    y = 0;
                }

                int u = uvRow[uvX] - 128;
                int v = uvRow[uvX + 1] - 128;

                // Same colour formula and byte placement as the 1:1 loop.
                int c = 298 * y;
                int r = (c + 516 * u + 128) >> 8;
                int g = (c - 100 * u - 208 * v + 128) >> 8;
                int b = (c + 409 * v + 128) >> 8;

                dstRow[0] = (byte)(r < 0 ? 0 : (r > 255 ? 255 : r));
                dstRow[1] = (byte)(g < 0 ? 0 : (g > 255 ? 255 : g));
                dstRow[2] = (byte)(b < 0 ? 0 : (b > 255 ? 255 : b));
                dstRow += 3;
            }
        }
    }
}
