/*
 * Applies incremental tile patches of a remote screen to a WriteableBitmap held by the window. The
 * four entry points share that bitmap, its base frame sequence, a per-tile sequence map and the
 * dirty tile sets. PrepareIncrementalTileBatch validates a batch of frames without touching the
 * bitmap, picks the last frame to carry each tile and decodes the JPEG atlases that are needed.
 * The two batch display methods then copy those tiles into the locked back buffer inside a
 * callback given to _operator. DisplayRemoteTilePatch instead redraws one patch over a stored key
 * frame. Every pixel copy goes through CopyBgr24RectToRemoteBackBuffer, and a failure while
 * presenting resets the surface and rethrows.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using RemoteSupport.App.Services;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Draws count prepared items, starting at startIndex, as one presentation. It returns false
    /// without drawing when the window is closing, count is not positive, or no bitmap exists. It
    /// also returns false when any frame is not an incremental patch on the current base sequence
    /// with the bitmap's size and the first patch's tile size. The WinningTiles lists of all items
    /// are merged so that a tile named by a later item replaces the earlier entry, and only that
    /// newest copy of each tile is drawn.
    /// </summary>
    private bool DisplayCoalescedIncrementalRenderGroup(IReadOnlyList<ReadyIncrementalRenderItem> items, int startIndex, int count)
    {
        if (_closing || count <= 0 || _remoteTileBitmap is null)
        {
            return false;
        }

        var firstItem = items[startIndex];
        // The first frame of the first item fixes the tile size that every later frame is compared
        // against.
        var firstFrame = firstItem.Frames[0].Frame;
        var firstPatch = firstFrame.TilePatch;
        // The first patch must belong to the base frame the bitmap currently holds and must match
        // the bitmap's pixel size; otherwise the group is refused before any tile is read.
        if (firstPatch is null
            || firstPatch.BaseFrameSequence != _remoteTileBaseFrameSequence
            || firstFrame.PixelWidth != _remoteTileBitmap.PixelWidth
            || firstFrame.PixelHeight != _remoteTileBitmap.PixelHeight)
        {
            return false;
        }

        // Keyed by tile index. The value records which item holds the tile, as an offset from
        // startIndex, and which frame inside that item's Frames list, stored under
        // TileIndexInSubBatch. It also records which slot in that frame's patch holds the tile's
        // pixels.
        var merged = new Dictionary<int, (int ItemIndex, int TileIndexInSubBatch, int TileIndexInPatch)>();
        // Ends as the final frame of the last item that has frames. Its session and sequence are
        // passed to the presenter and to MarkRemoteFramePresented.
        ScreenFrameReceivedEventArgs? lastReceivedFrame = null;

        for (var itemOffset = 0; itemOffset < count; itemOffset++)
        {
            var item = items[startIndex + itemOffset];
            foreach (var received in item.Frames)
            {
                var frame = received.Frame;
                var patch = frame.TilePatch;
                // One mismatched frame rejects the whole group before anything is drawn, so a
                // rejected group never leaves the bitmap half updated.
                if (patch is null
                    || !patch.IsIncremental
                    || patch.BaseFrameSequence != _remoteTileBaseFrameSequence
                    || frame.PixelWidth != _remoteTileBitmap.PixelWidth
                    || frame.PixelHeight != _remoteTileBitmap.PixelHeight
                    || patch.TileSize != firstPatch.TileSize)
                {
                    return false;
                }
                lastReceivedFrame = received;
            }

            // Items are visited in order, so a tile index that appears in several items keeps the
            // entry from the highest itemOffset. Example: tile 12 won by item 0 and again by item
            // 2 ends up mapped to item 2.
            foreach (var (tileIndex, subBatchIndex, patchTileIndex) in item.PreparedBatch.WinningTiles)
            {
                merged[tileIndex] = (itemOffset, subBatchIndex, patchTileIndex);
            }
        }

        // This is reached only when every item in the range had an empty Frames list, leaving
        // nothing to present.
        if (lastReceivedFrame is null)
        {
            return false;
        }

        // The merged entries are flattened and sorted by tile index, so tiles are written in a
        // fixed order that does not depend on dictionary enumeration order.
        var mergedList = new (int TileIndex, int ItemIndex, int SubBatchIndex, int PatchTileIndex)[merged.Count];
        var mergedOut = 0;
        foreach (var entry in merged)
        {
            mergedList[mergedOut++] = (entry.Key, entry.Value.ItemIndex, entry.Value.TileIndexInSubBatch, entry.Value.TileIndexInPatch);
        }
        Array.Sort(mergedList, static (a, b) => a.TileIndex.CompareTo(b.TileIndex));

        // Column count used by GetTileDimensions to turn a tile index into a rectangle. One value
        // serves every frame because all widths and tile sizes were checked equal above.
        var tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(firstFrame.PixelWidth, firstPatch.TileSize);
        // Set only inside the callback. If _operator does not run the callback, the method returns
        // false and marks nothing presented.
        var applied = false;
        try
        {
            _operator.TryPresentIncrementalPatch(
                lastReceivedFrame.SessionId,
                lastReceivedFrame.Frame.Sequence,
                () =>
                {
                    // With no tiles to draw the bitmap is not locked, but the image source and
                    // placeholder are still updated below.
                    if (mergedList.Length > 0)
                    {
                        // Per-tile record of the sequence of the frame that last wrote each tile,
                        // for the current size, tile size and base sequence.
                        var tileSequences = EnsureRemoteTileSequenceMap(
                            firstFrame.PixelWidth,
                            firstFrame.PixelHeight,
                            firstPatch.TileSize,
                            _remoteTileBaseFrameSequence);
                        _remoteTileBitmap.Lock();
                        try
                        {
                            // Above 16 tiles, one bounding dirty rectangle is added instead of one
                            // per tile. Example: 17 tiles spread over a corner yield a single
                            // rectangle that covers them all, including any unchanged pixels
                            // between them.
                            var useCombinedDirtyRect = mergedList.Length > 16;
                            var drewAnyTile = false;
                            var combinedMinX = int.MaxValue;
                            var combinedMinY = int.MaxValue;
                            var combinedMaxX = 0;
                            var combinedMaxY = 0;

                            for (var idx = 0; idx < mergedList.Length; idx++)
                            {
                                // itemIndex is relative to startIndex, subBatchIndex selects the
                                // frame inside that item, and patchTileIndex selects the tile's
                                // slot in that frame's payload.
                                var (tileIndex, itemIndex, subBatchIndex, patchTileIndex) = mergedList[idx];
                                var item = items[startIndex + itemIndex];
                                var frame = item.Frames[subBatchIndex].Frame;
                                // Skips a tile whose recorded sequence is already equal to or
                                // newer than this frame's, so older pixels never overwrite a newer
                                // tile. Indices outside the map bypass this check and are drawn
                                // without being recorded.
                                if ((uint)tileIndex < (uint)tileSequences.Length && frame.Sequence <= tileSequences[tileIndex])
                                {
                                    continue;
                                }

                                var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                                    frame.PixelWidth,
                                    frame.PixelHeight,
                                    firstPatch.TileSize,
                                    tileIndex,
                                    tileColumns);
                                // JPEG tiles come from the atlas decoded during preparation, read
                                // at that atlas's own stride. Deflated BGR24 tiles are read
                                // straight from the frame bytes, where each tile is packed with a
                                // stride of its width times 3.
                                if (frame.ImageFormat == WirePayloadKind.JpegTiles)
                                {
                                    var decodedBatch = item.PreparedBatch.DecodedJpegAtlases[subBatchIndex]
                                        ?? throw new InvalidDataException("Missing decoded JPEG tile atlas.");
                                    CopyBgr24RectToRemoteBackBuffer(
                                        _remoteTileBitmap,
                                        decodedBatch.Buffer,
                                        decodedBatch.GetTileByteOffset(patchTileIndex),
                                        decodedBatch.Stride,
                                        dimensions);
                                }
                                else
                                {
                                    // These offsets were computed during preparation as the
                                    // running byte position of each tile within ImageBytes.
                                    var offsets = item.PreparedBatch.Bgr24TileOffsets[subBatchIndex]
                                        ?? throw new InvalidDataException("Missing BGR24 tile offsets.");
                                    CopyBgr24RectToRemoteBackBuffer(
                                        _remoteTileBitmap,
                                        frame.ImageBytes,
                                        offsets[patchTileIndex],
                                        checked(dimensions.Width * 3),
                                        dimensions);
                                }

                                // Recording the sequence after the copy lets the stale-tile check
                                // reject older copies of this tile in later calls.
                                if ((uint)tileIndex < (uint)tileSequences.Length)
                                {
                                    tileSequences[tileIndex] = frame.Sequence;
                                }

                                drewAnyTile = true;
                                if (useCombinedDirtyRect)
                                {
                                    // Accumulates the bounding box of the drawn tiles as minimum X
                                    // and Y and maximum right and bottom edges.
                                    if (dimensions.X < combinedMinX) combinedMinX = dimensions.X;
                                    if (dimensions.Y < combinedMinY) combinedMinY = dimensions.Y;
                                    var tileRight = dimensions.X + dimensions.Width;
                                    var tileBottom = dimensions.Y + dimensions.Height;
                                    if (tileRight > combinedMaxX) combinedMaxX = tileRight;
                                    if (tileBottom > combinedMaxY) combinedMaxY = tileBottom;
                                }
                                else
                                {
                                    _remoteTileBitmap.AddDirtyRect(new Int32Rect(
                                        dimensions.X,
                                        dimensions.Y,
                                        dimensions.Width,
                                        dimensions.Height));
                                }
                            }

                            // The width and height test also drops the rectangle when every tile
                            // was skipped, because the initial maxima of 0 stay below the
                            // int.MaxValue minima.
                            if (useCombinedDirtyRect && drewAnyTile && combinedMaxX > combinedMinX && combinedMaxY > combinedMinY)
                            {
                                _remoteTileBitmap.AddDirtyRect(new Int32Rect(
                                    combinedMinX,
                                    combinedMinY,
                                    combinedMaxX - combinedMinX,
                                    combinedMaxY - combinedMinY));
                            }
                        }
                        finally
                        {
                            // Unlock sits in finally so the bitmap is released even when a copy
                            // throws on bad offsets.
                            _remoteTileBitmap.Unlock();
                        }
                    }

                    // The source is assigned only when it differs, so an Image that already shows
                    // this bitmap is not reset.
                    if (!ReferenceEquals(RemoteScreenImage.Source, _remoteTileBitmap))
                    {
                        RemoteScreenImage.Source = _remoteTileBitmap;
                    }
                    RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
                    applied = true;
                });
        }
        catch
        {
            // On any failure, including exceptions thrown by the copies inside the callback, the
            // tile surface is reset and the placeholder is shown before the exception is rethrown.
            ResetRemoteTileSurface();
            RemoteScreenImage.Source = null;
            RemoteScreenPlaceholder.Visibility = Visibility.Visible;
            throw;
        }

        if (applied)
        {
            // Records every frame in the group as presented except the very last one, which
            // MarkRemoteFramePresented receives instead. Example: items with 2 and 3 frames record
            // 2 + 2 frames here, and the fifth frame is marked below.
            for (var itemOffset = 0; itemOffset < count; itemOffset++)
            {
                var received = items[startIndex + itemOffset].Frames;
                var markCount = itemOffset == count - 1
                    ? received.Count - 1
                    : received.Count;
                for (var index = 0; index < markCount; index++)
                {
                    _operator.RecordFramePresented(received[index].Frame);
                }
            }
            // The count passed is the number of distinct merged tiles, including any that the
            // sequence check skipped.
            MarkRemoteFramePresented(lastReceivedFrame.Frame, mergedList.Length);
        }

        return applied;
    }

    /// <summary>
    /// Validates a batch of frames and builds the lookup data the display methods need, without
    /// touching the bitmap. It throws InvalidDataException when a patch is missing, is not
    /// incremental, or differs in size or tile size from the first frame. It also throws on too
    /// many or out-of-bounds copy rectangles, or on a payload length that disagrees with the tile
    /// list. On success the returned batch owns the decoded atlases.
    /// </summary>
    private static PreparedIncrementalTileBatch PrepareIncrementalTileBatch(
        IReadOnlyList<ScreenFrameReceivedEventArgs> batch,
        bool allowHalfScale = false)
    {
        // Both arrays are indexed by a frame's position in batch. Entries stay null for frames
        // that have no BGR24 offsets or no decoded atlas.
        var collectedOffsets = new int[batch.Count][];
        var decodedAtlases = new PooledBgr24Atlas[batch.Count];
        if (batch.Count == 0)
        {
            return new PreparedIncrementalTileBatch([], collectedOffsets, decodedAtlases, false);
        }

        try
        {
            var first = batch[0].Frame;
            var firstPatch = first.TilePatch ?? throw new InvalidDataException("Missing tile patch metadata.");
            var tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(first.PixelWidth, firstPatch.TileSize);
            var hasCopyRects = false;
            // Maps each tile index to the frame that last contains it and to the tile's slot in
            // that frame's patch; later frames overwrite earlier ones.
            var merged = new Dictionary<int, (int ItemIndex, int TileIndexInSubBatch)>();
            for (var frameIndex = 0; frameIndex < batch.Count; frameIndex++)
            {
                var frame = batch[frameIndex].Frame;
                var patch = frame.TilePatch ?? throw new InvalidDataException("Missing tile patch metadata.");
                if (!patch.IsIncremental
                    || frame.PixelWidth != first.PixelWidth
                    || frame.PixelHeight != first.PixelHeight
                    || patch.TileSize != firstPatch.TileSize)
                {
                    throw new InvalidDataException("Inconsistent incremental tile batch.");
                }
                var copyRects = patch.CopyRects;
                if (copyRects is not null && copyRects.Count > 0)
                {
                    // A patch with more copy rectangles than DesktopCopyRect.MaxPerPatch, or with
                    // any rectangle outside the frame, rejects the whole batch.
                    if (copyRects.Count > DesktopCopyRect.MaxPerPatch)
                    {
                        throw new InvalidDataException("Too many desktop copy rectangles.");
                    }

                    foreach (var copyRect in copyRects)
                    {
                        if (!copyRect.IsWithinBounds(frame.PixelWidth, frame.PixelHeight))
                        {
                            throw new InvalidDataException("Invalid desktop copy rectangle bounds.");
                        }
                    }

                    // Once any frame has copy rectangles, the display path replays every frame
                    // instead of only the winning tiles. That changes which JPEG atlases must be
                    // decoded below.
                    hasCopyRects = true;
                }

                var tileCount = patch.TileIndices.Count;
                // Byte offsets are kept only for deflated BGR24 payloads, whose tiles are stored
                // back to back. JPEG tiles are located through the decoded atlas instead.
                var offsets = frame.ImageFormat is WirePayloadKind.DeflateBgr24Tiles && tileCount > 0
                    ? new int[tileCount]
                    : null;
                var offset = 0;
                for (var tileOffset = 0; tileOffset < tileCount; tileOffset++)
                {
                    var tileIndex = patch.TileIndices[tileOffset];
                    var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                        frame.PixelWidth,
                        frame.PixelHeight,
                        patch.TileSize,
                        tileIndex,
                        tileColumns);
                    if (offsets is not null)
                    {
                        offsets[tileOffset] = offset;
                    }

                    // Each tile adds width * 3 * height bytes. Example: three 64 by 64 tiles get
                    // offsets 0, 12288 and 24576, for a total of 36864. checked throws
                    // OverflowException rather than wrapping.
                    offset = checked(offset + dimensions.Width * 3 * dimensions.Height);
                    merged[tileIndex] = (frameIndex, tileOffset);
                }

                // The summed tile sizes must equal the declared uncompressed length for every
                // format. For BGR24 they must also equal the actual byte count, so the later
                // copies stay within the payload.
                if (offset != patch.UncompressedLength)
                {
                    throw new InvalidDataException("The decoded tile payload length changed.");
                }

                if (frame.ImageFormat == WirePayloadKind.DeflateBgr24Tiles)
                {
                    if (offset != frame.ImageBytes.Length)
                    {
                        throw new InvalidDataException("The decoded BGR24 tile payload length changed.");
                    }
                    // With zero tiles, offsets is null and the stored entry is null; both display
                    // loops skip frames with no tiles before reading an entry.
                    collectedOffsets[frameIndex] = offsets!;
                }
                else if (frame.ImageFormat is WirePayloadKind.JpegTiles)
                {
                    // A JPEG patch that lists no tiles must also carry no bytes.
                    if (tileCount == 0 && frame.ImageBytes.Length > 0)
                    {
                        throw new InvalidDataException("Empty JPEG tile patch must not carry image bytes.");
                    }
                }
                else
                {
                    // Any payload format other than the two tile formats is rejected.
                    throw new InvalidDataException("Unsupported incremental tile payload format.");
                }
            }

            // Nothing to draw or move, so an empty result is returned without decoding anything.
            if (!hasCopyRects && merged.Count == 0)
            {
                return new PreparedIncrementalTileBatch([], collectedOffsets, decodedAtlases, false);
            }

            // Marks which frames own at least one winning tile, so frames whose tiles were all
            // replaced later in the batch need no JPEG decode.
            var winningSubBatchIndices = new bool[batch.Count];
            var winning = new (int TileIndex, int ItemIndex, int TileIndexInSubBatch)[merged.Count];
            var winningOut = 0;
            foreach (var entry in merged)
            {
                winningSubBatchIndices[entry.Value.ItemIndex] = true;
                winning[winningOut++] = (entry.Key, entry.Value.ItemIndex, entry.Value.TileIndexInSubBatch);
            }
            // Sorted by tile index so the display methods write tiles in ascending index order.
            Array.Sort(winning, static (a, b) => a.TileIndex.CompareTo(b.TileIndex));

            for (var frameIndex = 0; frameIndex < batch.Count; frameIndex++)
            {
                var frame = batch[frameIndex].Frame;
                var patch = frame.TilePatch!;
                if (patch.TileIndices.Count == 0) continue;
                // Without copy rectangles, only frames that own a winning tile are decoded. With
                // copy rectangles, every frame that has tiles is decoded, because that display
                // path draws all tiles of every frame.
                if (!hasCopyRects && !winningSubBatchIndices[frameIndex]) continue;
                if (frame.ImageFormat == WirePayloadKind.JpegTiles)
                {
                    // The atlas is decoded for this patch's tile count and tile size;
                    // allowHalfScale is passed through unchanged.
                    decodedAtlases[frameIndex] = JpegTileAtlasCodec.DecodeToPooledBgr24(
                        frame.ImageBytes,
                        patch.TileIndices.Count,
                        patch.TileSize,
                        allowHalfScale);
                }
            }

            return new PreparedIncrementalTileBatch(winning, collectedOffsets, decodedAtlases, hasCopyRects);
        }
        catch
        {
            // Disposes the atlases decoded before the failure, then rethrows. Entries that were
            // never decoded are null and are skipped.
            for (var index = 0; index < decodedAtlases.Length; index++)
            {
                decodedAtlases[index]?.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Draws a batch built by PrepareIncrementalTileBatch from this same batch list, because frame
    /// positions index its offsets and atlases. It returns false without drawing on the same
    /// closing, size, base-sequence and tile-size checks as the coalesced path. With copy
    /// rectangles it replays every frame through TryPresentCurrentFrame; otherwise it draws only
    /// the winning tiles through TryPresentIncrementalPatch.
    /// </summary>
    private bool DisplayRemoteIncrementalTileBatch(
        IReadOnlyList<ScreenFrameReceivedEventArgs> batch,
        PreparedIncrementalTileBatch preparedBatch)
    {
        if (_closing || batch.Count == 0 || _remoteTileBitmap is null)
        {
            return false;
        }

        var firstFrame = batch[0].Frame;
        var firstPatch = firstFrame.TilePatch;
        if (firstPatch is null
            || firstPatch.BaseFrameSequence != _remoteTileBaseFrameSequence
            || firstFrame.PixelWidth != _remoteTileBitmap.PixelWidth
            || firstFrame.PixelHeight != _remoteTileBitmap.PixelHeight)
        {
            return false;
        }

        // Every frame, not only the first, must match the bitmap and the base sequence before any
        // drawing starts.
        foreach (var received in batch)
        {
            var frame = received.Frame;
            var patch = frame.TilePatch;
            if (patch is null
                || !patch.IsIncremental
                || patch.BaseFrameSequence != _remoteTileBaseFrameSequence
                || frame.PixelWidth != _remoteTileBitmap.PixelWidth
                || frame.PixelHeight != _remoteTileBitmap.PixelHeight
                || patch.TileSize != firstPatch.TileSize)
            {
                return false;
            }
        }

        var tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(firstFrame.PixelWidth, firstPatch.TileSize);
        var winningTiles = preparedBatch.WinningTiles;
        var hasCopyRects = preparedBatch.HasCopyRects;
        // The last frame supplies the session and sequence for presentation and is the one marked
        // presented afterwards.
        var lastReceivedFrame = batch[^1];
        var applied = false;
        try
        {
            // Both operator methods fit the Func<Guid, long, Action, bool> shape, so the choice is
            // made between method groups. The bool result is ignored and applied is used instead.
            Func<Guid, long, Action, bool> presentDirtyTiles = hasCopyRects
                ? _operator.TryPresentCurrentFrame
                : _operator.TryPresentIncrementalPatch;
            presentDirtyTiles(
                lastReceivedFrame.SessionId,
                lastReceivedFrame.Frame.Sequence,
                () =>
                {
                    // The row count limits the tile range covered by a copy rectangle, just as
                    // tileColumns does for columns.
                    var tileRows = Bgr24TileDeltaEncoder.DivideRoundUp(firstFrame.PixelHeight, firstPatch.TileSize);
                    var tileSequences = EnsureRemoteTileSequenceMap(
                        firstFrame.PixelWidth,
                        firstFrame.PixelHeight,
                        firstPatch.TileSize,
                        _remoteTileBaseFrameSequence);
                    // Frames are replayed in batch order, each frame's copy rectangles before its
                    // own tiles. Every tile of every frame is drawn, with no stale-sequence skip,
                    // unlike the winning-tiles branch.
                    if (hasCopyRects)
                    {
                        _remoteTileBitmap.Lock();
                        try
                        {
                            // One bounding box collects both copy destinations and drawn tiles, so
                            // this branch adds at most one dirty rectangle.
                            var copyDirtyMinX = int.MaxValue;
                            var copyDirtyMinY = int.MaxValue;
                            var copyDirtyMaxX = 0;
                            var copyDirtyMaxY = 0;
                            for (var frameIndex = 0; frameIndex < batch.Count; frameIndex++)
                            {
                                var frame = batch[frameIndex].Frame;
                                var patch = frame.TilePatch!;
                                var copyRects = patch.CopyRects;
                                if (copyRects is not null && copyRects.Count > 0)
                                {
                                    for (var copyIndex = 0; copyIndex < copyRects.Count; copyIndex++)
                                    {
                                        var copyRect = copyRects[copyIndex];
                                        ApplyCopyRectToRemoteBackBuffer(_remoteTileBitmap, copyRect);
                                        if (copyRect.DestinationX < copyDirtyMinX) copyDirtyMinX = copyRect.DestinationX;
                                        if (copyRect.DestinationY < copyDirtyMinY) copyDirtyMinY = copyRect.DestinationY;
                                        var copyRight = copyRect.DestinationX + copyRect.Width;
                                        var copyBottom = copyRect.DestinationY + copyRect.Height;
                                        if (copyRight > copyDirtyMaxX) copyDirtyMaxX = copyRight;
                                        if (copyBottom > copyDirtyMaxY) copyDirtyMaxY = copyBottom;
                                        // Tiles covered by the destination are stamped with this
                                        // frame's sequence, so a later draw of those tiles from an
                                        // older frame is skipped. Example: with tile size 64,
                                        // DestinationX 100 and Width 50 give tileX0 = 100 / 64 = 1
                                        // and tileX1 = 149 / 64 = 2. Clamp keeps the range inside
                                        // the grid.
                                        if (copyRect.Width > 0 && copyRect.Height > 0)
                                        {
                                            var tileX0 = System.Math.Clamp(copyRect.DestinationX / firstPatch.TileSize, 0, tileColumns - 1);
                                            var tileX1 = System.Math.Clamp((copyRect.DestinationX + copyRect.Width - 1) / firstPatch.TileSize, 0, tileColumns - 1);
                                            var tileY0 = System.Math.Clamp(copyRect.DestinationY / firstPatch.TileSize, 0, tileRows - 1);
                                            var tileY1 = System.Math.Clamp((copyRect.DestinationY + copyRect.Height - 1) / firstPatch.TileSize, 0, tileRows - 1);
                                            for (var ty = tileY0; ty <= tileY1; ty++)
                                            {
                                                // Tile indices are row-major: index = row *
                                                // tileColumns + column.
                                                var tileRow = ty * tileColumns;
                                                for (var tx = tileX0; tx <= tileX1; tx++)
                                                {
                                                    var tileIdx = tileRow + tx;
                                                    // A tile's sequence is only ever raised here, never
                                                    // lowered.
                                                    if ((uint)tileIdx < (uint)tileSequences.Length
                                                        && frame.Sequence > tileSequences[tileIdx])
                                                    {
                                                        tileSequences[tileIdx] = frame.Sequence;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                var tileCount = patch.TileIndices.Count;
                                // Frames that carry copy rectangles but no tiles end here.
                                if (tileCount == 0) continue;
                                if (frame.ImageFormat == WirePayloadKind.JpegTiles)
                                {
                                    // Uses this frame's own atlas with tileOffset as the slot,
                                    // since every tile of the frame is drawn.
                                    var jpegAtlas = preparedBatch.DecodedJpegAtlases[frameIndex]
                                        ?? throw new InvalidDataException("Missing decoded JPEG tile atlas.");
                                    for (var tileOffset = 0; tileOffset < tileCount; tileOffset++)
                                    {
                                        var tileIndex = patch.TileIndices[tileOffset];
                                        var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                                            frame.PixelWidth,
                                            frame.PixelHeight,
                                            patch.TileSize,
                                            tileIndex,
                                            tileColumns);
                                        CopyBgr24RectToRemoteBackBuffer(
                                            _remoteTileBitmap,
                                            jpegAtlas.Buffer,
                                            jpegAtlas.GetTileByteOffset(tileOffset),
                                            jpegAtlas.Stride,
                                            dimensions);
                                        // In this branch a tile from an older frame is still
                                        // drawn; only the map update is guarded by the sequence
                                        // comparison.
                                        if ((uint)tileIndex < (uint)tileSequences.Length
                                            && frame.Sequence > tileSequences[tileIndex])
                                        {
                                            tileSequences[tileIndex] = frame.Sequence;
                                        }
                                        if (dimensions.X < copyDirtyMinX) copyDirtyMinX = dimensions.X;
                                        if (dimensions.Y < copyDirtyMinY) copyDirtyMinY = dimensions.Y;
                                        var tileRight = dimensions.X + dimensions.Width;
                                        var tileBottom = dimensions.Y + dimensions.Height;
                                        if (tileRight > copyDirtyMaxX) copyDirtyMaxX = tileRight;
                                        if (tileBottom > copyDirtyMaxY) copyDirtyMaxY = tileBottom;
                                    }
                                }
                                else
                                {
                                    var patchOffsets = preparedBatch.Bgr24TileOffsets[frameIndex]
                                        ?? throw new InvalidDataException("Missing BGR24 tile offsets.");
                                    for (var tileOffset = 0; tileOffset < tileCount; tileOffset++)
                                    {
                                        var tileIndex = patch.TileIndices[tileOffset];
                                        var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                                            frame.PixelWidth,
                                            frame.PixelHeight,
                                            patch.TileSize,
                                            tileIndex,
                                            tileColumns);
                                        CopyBgr24RectToRemoteBackBuffer(
                                            _remoteTileBitmap,
                                            frame.ImageBytes,
                                            patchOffsets[tileOffset],
                                            checked(dimensions.Width * 3),
                                            dimensions);
                                        if ((uint)tileIndex < (uint)tileSequences.Length
                                            && frame.Sequence > tileSequences[tileIndex])
                                        {
                                            tileSequences[tileIndex] = frame.Sequence;
                                        }
                                        if (dimensions.X < copyDirtyMinX) copyDirtyMinX = dimensions.X;
                                        if (dimensions.Y < copyDirtyMinY) copyDirtyMinY = dimensions.Y;
                                        var tileRight = dimensions.X + dimensions.Width;
                                        var tileBottom = dimensions.Y + dimensions.Height;
                                        if (tileRight > copyDirtyMaxX) copyDirtyMaxX = tileRight;
                                        if (tileBottom > copyDirtyMaxY) copyDirtyMaxY = tileBottom;
                                    }
                                }
                            }

                            // Skipped when nothing of positive size was copied or drawn.
                            if (copyDirtyMaxX > copyDirtyMinX && copyDirtyMaxY > copyDirtyMinY)
                            {
                                _remoteTileBitmap.AddDirtyRect(new Int32Rect(
                                    copyDirtyMinX,
                                    copyDirtyMinY,
                                    copyDirtyMaxX - copyDirtyMinX,
                                    copyDirtyMaxY - copyDirtyMinY));
                            }
                        }
                        finally
                        {
                            _remoteTileBitmap.Unlock();
                        }
                    }
                    else if (winningTiles.Count > 0)
                    {
                        // Without copy rectangles, only the winning tiles are drawn, each at most
                        // once. The bitmap is not locked when there are none.
                        _remoteTileBitmap.Lock();
                        try
                        {
                            // Same 16-tile threshold for one combined dirty rectangle as in the
                            // coalesced path.
                            var useCombinedDirtyRect = winningTiles.Count > 16;
                            var drewAnyTile = false;
                            var combinedMinX = int.MaxValue;
                            var combinedMinY = int.MaxValue;
                            var combinedMaxX = 0;
                            var combinedMaxY = 0;
                            // frameIndex is the frame's position in batch and patchTileIndex is
                            // the tile's slot in that frame's payload.
                            foreach (var (tileIndex, frameIndex, patchTileIndex) in winningTiles)
                            {
                                var frame = batch[frameIndex].Frame;
                                // A tile whose recorded sequence is this frame's or newer is
                                // skipped, so a batch older than what the map records cannot
                                // overwrite it.
                                if ((uint)tileIndex < (uint)tileSequences.Length
                                    && frame.Sequence <= tileSequences[tileIndex])
                                {
                                    continue;
                                }

                                var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                                    frame.PixelWidth,
                                    frame.PixelHeight,
                                    firstPatch.TileSize,
                                    tileIndex,
                                    tileColumns);
                                if (frame.ImageFormat == WirePayloadKind.JpegTiles)
                                {
                                    var jpegAtlas = preparedBatch.DecodedJpegAtlases[frameIndex]
                                        ?? throw new InvalidDataException("Missing decoded JPEG tile atlas.");
                                    CopyBgr24RectToRemoteBackBuffer(
                                        _remoteTileBitmap,
                                        jpegAtlas.Buffer,
                                        jpegAtlas.GetTileByteOffset(patchTileIndex),
                                        jpegAtlas.Stride,
                                        dimensions);
                                }
                                else
                                {
                                    var offsets = preparedBatch.Bgr24TileOffsets[frameIndex]
                                        ?? throw new InvalidDataException("Missing BGR24 tile offsets.");
                                    CopyBgr24RectToRemoteBackBuffer(
                                        _remoteTileBitmap,
                                        frame.ImageBytes,
                                        offsets[patchTileIndex],
                                        checked(dimensions.Width * 3),
                                        dimensions);
                                }

                                if ((uint)tileIndex < (uint)tileSequences.Length)
                                {
                                    tileSequences[tileIndex] = frame.Sequence;
                                }

                                drewAnyTile = true;
                                if (useCombinedDirtyRect)
                                {
                                    if (dimensions.X < combinedMinX) combinedMinX = dimensions.X;
                                    if (dimensions.Y < combinedMinY) combinedMinY = dimensions.Y;
                                    var tileRight = dimensions.X + dimensions.Width;
                                    var tileBottom = dimensions.Y + dimensions.Height;
                                    if (tileRight > combinedMaxX) combinedMaxX = tileRight;
                                    if (tileBottom > combinedMaxY) combinedMaxY = tileBottom;
                                }
                                else
                                {
                                    _remoteTileBitmap.AddDirtyRect(new Int32Rect(
                                        dimensions.X,
                                        dimensions.Y,
                                        dimensions.Width,
                                        dimensions.Height));
                                }
                            }

                            if (useCombinedDirtyRect && drewAnyTile && combinedMaxX > combinedMinX && combinedMaxY > combinedMinY)
                            {
                                _remoteTileBitmap.AddDirtyRect(new Int32Rect(
                                    combinedMinX,
                                    combinedMinY,
                                    combinedMaxX - combinedMinX,
                                    combinedMaxY - combinedMinY));
                            }
                        }
                        finally
                        {
                            _remoteTileBitmap.Unlock();
                        }
                    }

                    if (!ReferenceEquals(RemoteScreenImage.Source, _remoteTileBitmap))
                    {
                        RemoteScreenImage.Source = _remoteTileBitmap;
                    }
                    RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
                    applied = true;
                });
        }
        catch
        {
            // Same failure handling as the coalesced path: reset the surface, clear the image,
            // show the placeholder and rethrow.
            ResetRemoteTileSurface();
            RemoteScreenImage.Source = null;
            RemoteScreenPlaceholder.Visibility = Visibility.Visible;
            throw;
        }

        if (applied)
        {
            // All frames except the last are recorded here; the last goes to
            // MarkRemoteFramePresented.
            for (var index = 0; index < batch.Count - 1; index++)
            {
                _operator.RecordFramePresented(batch[index].Frame);
            }
            // When copy rectangles were applied, the reported count is at least 1 even with no
            // winning tiles.
            MarkRemoteFramePresented(lastReceivedFrame.Frame, hasCopyRects ? System.Math.Max(1, winningTiles.Count) : winningTiles.Count);
        }

        return applied;
    }

    /// <summary>
    /// Draws a single patch relative to a stored key frame rather than on top of the previous
    /// patch. Tiles that the previous patch dirtied but this one does not are restored from
    /// _remoteTileKeyFramePixels, and then this patch's tiles are drawn. The two dirty sets are
    /// then swapped so the next call knows which tiles to restore. It returns false on the closing,
    /// size and base-sequence checks, and also when no key frame pixels are held.
    /// </summary>
    private bool DisplayRemoteTilePatch(ScreenFrameReceivedEventArgs receivedFrame)
    {
        var frame = receivedFrame.Frame;
        var patch = frame.TilePatch;
        if (_closing
            || patch is null
            || _remoteTileBitmap is null
            || _remoteTileKeyFramePixels is null
            || patch.BaseFrameSequence != _remoteTileBaseFrameSequence
            || frame.PixelWidth != _remoteTileBitmap.PixelWidth
            || frame.PixelHeight != _remoteTileBitmap.PixelHeight)
        {
            return false;
        }

        // The next dirty set is filled before presenting, so the restore loop can tell which
        // previously dirty tiles this patch redraws anyway.
        _remoteTileNextDirtyIndices.Clear();
        // The key frame pixels form one full BGR24 image, so each row is width * 3 bytes; this
        // stride locates tiles inside it.
        var screenStride = checked(frame.PixelWidth * 3);
        var tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(frame.PixelWidth, patch.TileSize);
        var expectedLength = 0;
        foreach (var tileIndex in patch.TileIndices)
        {
            var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                frame.PixelWidth,
                frame.PixelHeight,
                patch.TileSize,
                tileIndex,
                tileColumns);
            var rowLength = checked(dimensions.Width * 3);
            _remoteTileNextDirtyIndices.Add(tileIndex);
            expectedLength = checked(expectedLength + rowLength * dimensions.Height);
        }

        // Thrown before the bitmap is touched, so a length mismatch never leaves a partly drawn
        // frame. Patch tiles are packed back to back, each taking tileWidth * 3 * tileHeight
        // bytes.
        if (expectedLength != frame.ImageBytes.Length || expectedLength != patch.UncompressedLength)
        {
            throw new InvalidDataException("The decoded tile payload length changed.");
        }

        var applied = false;
        try
        {
            _operator.TryPresentCurrentFrame(receivedFrame.SessionId, receivedFrame.Frame.Sequence, () =>
            {
                _remoteTileBitmap.Lock();
                try
                {
                    // Example: previous dirty tiles {3, 7} and new tiles {7, 9}. Tile 3 is
                    // restored from the key frame, and tile 7 is skipped here because the patch
                    // redraws it.
                    foreach (var previousIndex in _remoteTileDirtyIndices)
                    {
                        if (_remoteTileNextDirtyIndices.Contains(previousIndex))
                        {
                            continue;
                        }

                        var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                            frame.PixelWidth,
                            frame.PixelHeight,
                            patch.TileSize,
                            previousIndex,
                            tileColumns);
                        // Offset of the tile's top-left pixel in the key frame. Example: width
                        // 1920 gives a stride of 5760, so a tile at X 64, Y 128 starts at 128 *
                        // 5760 + 64 * 3 = 737472.
                        var sourceOffset = checked(dimensions.Y * screenStride + dimensions.X * 3);
                        CopyBgr24RectToRemoteBackBuffer(
                            _remoteTileBitmap,
                            _remoteTileKeyFramePixels,
                            sourceOffset,
                            screenStride,
                            dimensions);
                        _remoteTileBitmap.AddDirtyRect(new Int32Rect(
                            dimensions.X,
                            dimensions.Y,
                            dimensions.Width,
                            dimensions.Height));
                    }

                    // Tiles are read from the payload in TileIndices order, so the running offset
                    // must advance by each tile's full byte size.
                    var sourceTileOffset = 0;
                    foreach (var tileIndex in patch.TileIndices)
                    {
                        var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                            frame.PixelWidth,
                            frame.PixelHeight,
                            patch.TileSize,
                            tileIndex,
                            tileColumns);
                        var tileRowLength = checked(dimensions.Width * 3);
                        CopyBgr24RectToRemoteBackBuffer(
                            _remoteTileBitmap,
                            frame.ImageBytes,
                            sourceTileOffset,
                            tileRowLength,
                            dimensions);
                        _remoteTileBitmap.AddDirtyRect(new Int32Rect(
                            dimensions.X,
                            dimensions.Y,
                            dimensions.Width,
                            dimensions.Height));
                        sourceTileOffset = checked(
                            sourceTileOffset + tileRowLength * dimensions.Height);
                    }
                }
                finally
                {
                    _remoteTileBitmap.Unlock();
                }

                (_remoteTileDirtyIndices, _remoteTileNextDirtyIndices) =
                    (_remoteTileNextDirtyIndices, _remoteTileDirtyIndices);
                applied = true;
            });
        }
        catch
        {
            ResetRemoteTileSurface();
            RemoteScreenImage.Source = null;
            RemoteScreenPlaceholder.Visibility = Visibility.Visible;
            throw;
        }

        if (applied)
        {
            // The patch's tile count is reported; tiles restored from the key frame are not
            // counted.
            MarkRemoteFramePresented(receivedFrame.Frame, patch.TileIndices.Count);
        }

        return applied;
    }

    /// <summary>
    /// Copies a BGR24 rectangle of dimensions.Width by dimensions.Height pixels into the bitmap's
    /// back buffer at dimensions.X, dimensions.Y. The source rows start at sourceOffset and are
    /// sourceStride bytes apart. Every caller holds the bitmap's Lock around the call, which WPF
    /// requires for writes through BackBuffer.
    /// </summary>
    private static unsafe void CopyBgr24RectToRemoteBackBuffer(
        WriteableBitmap bitmap,
        byte[] source,
        int sourceOffset,
        int sourceStride,
        Bgr24TileDeltaEncoder.TileDimensions dimensions)
    {
        var rowLength = checked(dimensions.Width * 3);
        // Checks the source range, where the last row ends at sourceOffset + (Height - 1) *
        // sourceStride + rowLength. Example: a 64 by 64 tile at offset 0 with stride 192 needs 63
        // * 192 + 192 = 12288 bytes. A stride shorter than one row or a non-positive height is
        // also rejected.
        if (sourceOffset < 0
            || sourceStride < rowLength
            || dimensions.Height <= 0
            || checked(sourceOffset + (dimensions.Height - 1) * sourceStride + rowLength) > source.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceOffset));
        }

        // fixed pins the array so the garbage collector cannot move it while raw pointers into it
        // are in use.
        fixed (byte* sourcePointer = source)
        {
            var sourceRow = sourcePointer + sourceOffset;
            // The destination address uses 3 bytes per pixel, the same layout as the source.
            var destinationRow = (byte*)bitmap.BackBuffer
                + checked(dimensions.Y * bitmap.BackBufferStride + dimensions.X * 3);

            // When both sides are tightly packed rows of the same length, the rectangle is one
            // contiguous block and is copied in a single call. That happens only when the
            // rectangle is as wide as the bitmap's stride. Otherwise each row is copied and both
            // pointers step by their own strides.
            if (sourceStride == rowLength && bitmap.BackBufferStride == rowLength)
            {
                var length = checked(rowLength * dimensions.Height);
                System.Buffer.MemoryCopy(sourceRow, destinationRow, length, length);
                return;
            }

            for (var row = 0; row < dimensions.Height; row++)
            {
                System.Buffer.MemoryCopy(sourceRow, destinationRow, rowLength, rowLength);
                sourceRow += sourceStride;
                destinationRow += bitmap.BackBufferStride;
            }
        }
    }
}
