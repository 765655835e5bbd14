/*
 * Wraps tile-patch bytes in an 8-byte envelope (magic plus big-endian deflated length) followed by
 * raw Deflate data, and unwraps it on receipt with every size bounded. DecompressAndValidate first
 * derives the exact expected byte count from screen geometry and tile indices via
 * ValidateAndGetUncompressedLength, then checks the compressed length limits and the envelope, and
 * inflates into a buffer of exactly that size. Any mismatch raises RemoteProtocolException, and
 * the output buffer is zeroed before any failure leaves the method.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace RemoteSupport.App.Services;

/// <summary>Compresses and validates bounded tile-patch payloads.</summary>
internal static class Bgr24TileDeltaCodec
{
    /// <summary>
    /// Bound on the decoded payload, enforced as tile byte counts accumulate during validation.
    /// </summary>
    public const int MaxUncompressedBytes = 24 * 1024 * 1024;
    private const int MaxDeflateOverheadBytes = 64 * 1024;
    private const int PayloadHeaderLength = 8;
    private const uint PayloadMagic = 0x4254_4431; // "BTD1", stored big-endian.

    /// <summary>
    /// The cap is 24 MiB + 64 KiB + the 8-byte header.
    /// </summary>
    public const int MaxCompressedBytes = PayloadHeaderLength + MaxUncompressedBytes + MaxDeflateOverheadBytes;
    /// <summary>
    /// Fraction of all tiles a non-incremental patch may list; the incremental ratio below applies
    /// when allowIncrementalRatio is set.
    /// </summary>
    private const double MaxAcceptedDirtyTileRatio = 0.35d;
    public const double MaxAcceptedIncrementalDirtyTileRatio = 0.60d;

    public static byte[] Compress(ReadOnlySpan<byte> bytes)
    {
        // Empty input produces no envelope at all, which matches the zero-length branches in the
        // validation methods.
        if (bytes.Length == 0)
        {
            return Array.Empty<byte>();
        }

        // Capacity is only a guess of a quarter of the input plus 8, clamped to 256 bytes..256
        // KiB; the stream grows as needed.
        using var output = new MemoryStream(Math.Clamp(bytes.Length / 4 + 8, 256, 256 * 1024));
        // Reserves header space with zero bytes; the real header is written after deflation,
        // because the deflated length is only known then.
        Span<byte> header = stackalloc byte[PayloadHeaderLength];
        output.Write(header);
        // Disposing the DeflateStream flushes its final block, and leaveOpen keeps output usable
        // for ToArray.
        using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true))
        {
            deflate.Write(bytes);
        }

        var compressed = output.ToArray();
        var deflatedLength = checked(compressed.Length - PayloadHeaderLength);
        BinaryPrimitives.WriteUInt32BigEndian(compressed, PayloadMagic);
        BinaryPrimitives.WriteInt32BigEndian(compressed.AsSpan(4, 4), deflatedLength);
        return compressed;
    }

    public static byte[] DecompressAndValidate(
        byte[] compressedBytes,
        int width,
        int height,
        int tileSize,
        IReadOnlyList<int> tileIndices,
        int declaredUncompressedLength,
        bool allowIncrementalRatio = false,
        bool allowJpegTileDeltaV3 = false)
    {
        ArgumentNullException.ThrowIfNull(compressedBytes);
        // Geometry is checked before any compressed byte is inspected, so the caller's declared
        // length is compared against a value derived independently.
        var expectedLength = ValidateAndGetUncompressedLength(width, height, tileSize, tileIndices, allowIncrementalRatio, allowJpegTileDeltaV3);
        if (declaredUncompressedLength != expectedLength)
        {
            throw new RemoteProtocolException("The tile payload length is invalid.");
        }

        if (expectedLength == 0)
        {
            if (compressedBytes.Length != 0)
            {
                throw new RemoteProtocolException("An empty tile patch contained payload bytes.");
            }

            return Array.Empty<byte>();
        }

        ValidateCompressedLength(compressedBytes.Length, expectedLength);
        if (compressedBytes.Length < PayloadHeaderLength ||
            BinaryPrimitives.ReadUInt32BigEndian(compressedBytes) != PayloadMagic)
        {
            throw new RemoteProtocolException("The tile payload envelope is invalid.");
        }

        // The header length must equal the bytes actually present, so both truncated and trailing
        // data are rejected.
        var deflatedLength = BinaryPrimitives.ReadInt32BigEndian(compressedBytes.AsSpan(4, 4));
        if (deflatedLength <= 0 || deflatedLength != compressedBytes.Length - PayloadHeaderLength)
        {
            throw new RemoteProtocolException("The tile payload envelope length is invalid.");
        }

        // Left uninitialized; the loop overwrites every byte before it is returned, and every
        // failure path zeroes it.
        var output = GC.AllocateUninitializedArray<byte>(expectedLength);
        try
        {
            using var input = new MemoryStream(compressedBytes, PayloadHeaderLength, deflatedLength, writable: false, publiclyVisible: false);
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            var totalWritten = 0;
            // Read can return fewer bytes than requested, so the loop continues until the buffer
            // is full; a zero return means the stream ended early.
            while (totalWritten < output.Length)
            {
                var read = deflate.Read(output, totalWritten, output.Length - totalWritten);
                if (read == 0)
                {
                    throw new RemoteProtocolException("The tile payload ended early.");
                }

                totalWritten += read;
            }

            // Reading one more byte detects streams that would produce more than the declared
            // size.
            if (deflate.ReadByte() != -1)
            {
                throw new RemoteProtocolException("The tile payload expands beyond its declared size.");
            }

            return output;
        }
        catch (InvalidDataException exception)
        {
            // Partially inflated pixels might already contain sensitive screen data.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(output);
            throw new RemoteProtocolException("The tile payload is not valid Deflate data: " + exception.Message);
        }
        catch
        {
            // Other exceptions, including the protocol exceptions thrown above, also zero the
            // buffer and are rethrown unchanged.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(output);
            throw;
        }
    }

    // Validates tile geometry before any decompression.
    public static int ValidateAndGetUncompressedLength(
        int width,
        int height,
        int tileSize,
        IReadOnlyList<int> tileIndices,
        bool allowIncrementalRatio = false,
        bool allowJpegTileDeltaV3 = false)
    {
        ArgumentNullException.ThrowIfNull(tileIndices);

        // v3 accepts the JPEG atlas tile sizes; v1/v2 remain fixed at 128px tiles.
        var tileSizeIsSupported = allowJpegTileDeltaV3
            ? JpegTileAtlasCodec.IsSupportedV3TileSize(tileSize)
            : tileSize == 128;

        // Each side is limited to 16384 and the total area to 33554432 pixels.
        if (width <= 0 || width > 16384 ||
            height <= 0 || height > 16384 ||
            (long)width * height > 33554432L ||
            !tileSizeIsSupported)
        {
            throw new RemoteProtocolException("The tile patch geometry is invalid.");
        }

        var tilesWide = Bgr24TileDeltaEncoder.DivideRoundUp(width, tileSize);
        var tilesHigh = Bgr24TileDeltaEncoder.DivideRoundUp(height, tileSize);
        var tileTotal = checked(tilesWide * tilesHigh);
        // Example: 1920x1080 with 128px tiles gives 15 by 9 = 135 tiles; without incremental mode
        // at most ceil(135 * 0.35) = 48 indices are accepted.
        var ratio = allowJpegTileDeltaV3 ? 1d : allowIncrementalRatio ? MaxAcceptedIncrementalDirtyTileRatio : MaxAcceptedDirtyTileRatio;
        // Math.Max guarantees at least one tile for tiny screens; v3 may list every tile.
        var maxTiles = allowJpegTileDeltaV3 ? tileTotal : Math.Max(1, (int)Math.Ceiling(tileTotal * ratio));
        if (tileIndices.Count > tileTotal || tileIndices.Count > maxTiles)
        {
            throw new RemoteProtocolException("The tile patch contains too many indices.");
        }

        var previous = -1;
        long pixels = 0;
        foreach (var index in tileIndices)
        {
            // Requiring each index to exceed the previous one enforces strictly ascending order,
            // which also rejects duplicates.
            if (index <= previous || index < 0 || index >= tileTotal)
            {
                throw new RemoteProtocolException("Tile indices must be unique, sorted, and inside the screen.");
            }

            var tile = Bgr24TileDeltaEncoder.GetTileDimensions(
                width,
                height,
                tileSize,
                index,
                tilesWide);
            // Three bytes per pixel; edge tiles are smaller, e.g. the bottom row at height 1080 is
            // 128x56, contributing 21504 bytes.
            pixels = checked(pixels + (long)tile.Width * tile.Height * 3L);
            if (pixels > MaxUncompressedBytes)
            {
                throw new RemoteProtocolException("The decoded tile payload is too large.");
            }

            previous = index;
        }

        // The cast fits in an int because the sum never exceeds MaxUncompressedBytes.
        return checked((int)pixels);
    }

    public static void ValidateCompressedLength(int compressedLength, int expectedUncompressedLength)
    {
        if (expectedUncompressedLength == 0)
        {
            if (compressedLength != 0)
            {
                throw new RemoteProtocolException("An empty tile patch contained payload bytes.");
            }

            return;
        }

        // A non-empty payload needs the header plus at least one Deflate byte, and may exceed the
        // expected size by at most the header and the 64 KiB overhead allowance.
        if (compressedLength <= 0 || compressedLength > MaxCompressedBytes ||
            compressedLength < PayloadHeaderLength + 1 ||
            compressedLength > checked(expectedUncompressedLength + MaxDeflateOverheadBytes + PayloadHeaderLength))
        {
            throw new RemoteProtocolException("The compressed tile payload length is invalid.");
        }
    }
}
