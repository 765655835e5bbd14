namespace RemoteSupport.App.Services;

/// <summary>
/// Owns an atlas leased from ArrayPool without copying it. The raw array may
/// be larger than the rendered image; consumers must respect Width, Stride,
/// AtlasColumns, and TileSize when interpreting bytes.
/// </summary>
internal sealed class PooledBgr24Atlas : IDisposable
{
    private byte[]? _buffer;

    /// <summary>
    /// Takes ownership of the pooled array. Dispose returns it, so the caller must not return it as
    /// well.
    /// </summary>
    public PooledBgr24Atlas(
        byte[] buffer,
        int width,
        int height,
        int stride,
        int atlasColumns,
        int tileSize)
    {
        _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        Width = width;
        Height = height;
        Stride = stride;
        AtlasColumns = atlasColumns;
        TileSize = tileSize;
    }

    public byte[] Buffer => _buffer ??
        throw new ObjectDisposedException(nameof(PooledBgr24Atlas));

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public int AtlasColumns { get; }
    public int TileSize { get; }

    /// <summary>
    /// Tiles are laid out row-major, AtlasColumns per row, at 3 bytes per pixel. With 4 columns,
    /// TileSize 64 and Stride 768, ordinal 5 is column 1, row 1: 64*768 + 64*3 = 49344. Overflow
    /// throws rather than wrapping.
    /// </summary>
    public int GetTileByteOffset(int ordinalInPatch)
    {
        var column = ordinalInPatch % AtlasColumns;
        var row = ordinalInPatch / AtlasColumns;
        var rowOffset = row * TileSize;
        var columnOffset = column * TileSize;
        return checked(rowOffset * Stride + columnOffset * 3);
    }

    public void Dispose()
    {
        // Interlocked makes Dispose idempotent against cancellation cleanup
        // and normal completion, preventing duplicate ArrayPool returns.
        var buffer = Interlocked.Exchange(ref _buffer, null);
        if (buffer is not null)
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
