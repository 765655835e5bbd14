/*
 * Applies incremental remote-screen updates to a shared WriteableBitmap surface and drives H.264
 * decoding of batched frames. For tile batches, PrepareIncrementalTileBatch first validates every
 * frame, works out where each tile's bytes sit, picks the newest copy of each tile and decodes
 * JPEG atlases. DisplayRemoteIncrementalTileBatch then checks the batch against the current
 * surface and writes pixels inside an operator presentation callback. DisplayRemoteTilePatch
 * applies a single patch relative to a stored keyframe, restoring tiles that stopped changing,
 * while a per-tile sequence map keeps older frames from overwriting newer tiles in the batch path.
 * All pixel writes go through two unsafe back-buffer helpers while the bitmap is locked; the
 * remaining methods request resyncs, zero payloads and decode H.264 access units under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Views
{
    public partial class RemoteSessionWindow : Window
    {
        /// <summary>
        /// Validates a batch of incremental tile frames and precomputes everything the display step
        /// needs, so that step only copies pixels. It returns, for each tile index, the newest
        /// frame and ordinal that carries it, sorted by tile index. It also returns per-frame BGR24
        /// byte offsets, decoded JPEG atlases and whether any frame carries copy rectangles. Any
        /// invalid frame throws InvalidDataException for the whole batch, and atlases decoded
        /// before the failure are disposed.
        /// </summary>
        private static PreparedIncrementalTileBatch PrepareIncrementalTileBatch(
            IReadOnlyList<ScreenFrameReceivedEventArgs> batch,
            bool allowHalfScale = false)
        {
            // Both arrays are indexed by batch position. Offsets stay null for JPEG frames, and
            // atlas slots stay null for frames that are skipped or are not JPEG.
            var bgr24Offsets = new int[batch.Count][];
            var decodedJpeg = new PooledBgr24Atlas?[batch.Count];
            // An empty batch yields an empty result with no copy rectangles, so the display step
            // has nothing to draw.
            if (batch.Count == 0)
            {
                return new PreparedIncrementalTileBatch(
                    Array.Empty<(int TileIndex, int BatchIndex, int TileOrdinal)>(),
                    bgr24Offsets,
                    decodedJpeg,
                    false);
            }

            // The catch below disposes any pooled atlas decoded so far, so a throw partway through
            // the batch does not leak pooled buffers.
            try
            {
                var firstFrame = batch[0].Frame;
                var firstPatch = firstFrame.TilePatch ?? throw new InvalidDataException("Missing tile patch metadata.");
                // Computed once from the first frame. This holds for the whole batch because the
                // loop rejects any frame whose width, height or tile size differs.
                int tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(firstFrame.PixelWidth, firstPatch.TileSize);
                bool hasCopyRects = false;
                // Keyed by tile index. Frames are walked in batch order, so a later frame
                // overwrites an earlier entry. For example, if frames 0 and 2 both carry tile 7,
                // the entry ends as (2, its ordinal), and frame 0's copy of tile 7 is never drawn.
                var latestTiles = new Dictionary<int, (int BatchIndex, int TileOrdinal)>();

                for (int batchIndex = 0; batchIndex < batch.Count; batchIndex++)
                {
                    var frame = batch[batchIndex].Frame;
                    var patch = frame.TilePatch ?? throw new InvalidDataException("Missing tile patch metadata.");
                    // A batch is all-or-nothing. One keyframe-style patch, or one frame with
                    // different geometry, rejects the whole batch rather than mixing layouts.
                    if (!patch.IsIncremental ||
                        frame.PixelWidth != firstFrame.PixelWidth ||
                        frame.PixelHeight != firstFrame.PixelHeight ||
                        patch.TileSize != firstPatch.TileSize)
                    {
                        throw new InvalidDataException("Inconsistent incremental tile batch.");
                    }

                    var copyRects = patch.CopyRects;
                    if (copyRects is not null && copyRects.Count > 0)
                    {
                        // The count cap and bounds are checked here, before anything touches the
                        // bitmap. This way a bad rectangle fails preparation instead of leaving a
                        // half-moved surface.
                        if (copyRects.Count > DesktopCopyRect.MaxPerPatch)
                        {
                            throw new InvalidDataException("Too many desktop copy rectangles.");
                        }
                        for (int copyIndex = 0; copyIndex < copyRects.Count; copyIndex++)
                        {
                            DesktopCopyRect copyRect = copyRects[copyIndex];
                            if (!copyRect.IsWithinBounds(frame.PixelWidth, frame.PixelHeight))
                            {
                                throw new InvalidDataException("Invalid desktop copy rectangle bounds.");
                            }
                        }
                        // This flag later forces every frame with tiles to be decoded and makes
                        // the display step replay frames in order instead of drawing only the
                        // winning tiles.
                        hasCopyRects = true;
                    }

                    int payloadTileCount = patch.TileIndices.Count;
                    // Only raw BGR24 payloads need byte offsets. JPEG tiles are located later
                    // through the decoded atlas by ordinal.
                    int[]? frameBgr24Offsets = frame.ImageFormat == WirePayloadKind.DeflateBgr24Tiles && payloadTileCount > 0
                        ? new int[payloadTileCount]
                        : null;
                    int unpackedByteCount = 0;
                    for (int tileOrdinal = 0; tileOrdinal < payloadTileCount; tileOrdinal++)
                    {
                        int tileIndex = patch.TileIndices[tileOrdinal];
                        var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                            frame.PixelWidth,
                            frame.PixelHeight,
                            patch.TileSize,
                            tileIndex,
                            tileColumns);
                        if (frameBgr24Offsets is not null)
                        {
                            // Tiles are packed back to back in TileIndices order, so each offset
                            // is the running byte total before the tile. For example, two 64x64
                            // tiles get offsets 0 and 12288 (64*3*64).
                            frameBgr24Offsets[tileOrdinal] = unpackedByteCount;
                        }
                        // The checked sum throws OverflowException instead of wrapping when an
                        // oversized tile list would exceed int range.
                        unpackedByteCount = checked(unpackedByteCount + dimensions.Width * 3 * dimensions.Height);
                        latestTiles[tileIndex] = (batchIndex, tileOrdinal);
                    }
                    // The summed tile sizes must equal the declared uncompressed length for either
                    // format, otherwise the tile list and payload disagree.
                    if (unpackedByteCount != patch.UncompressedLength)
                    {
                        throw new InvalidDataException("The decoded tile payload length changed.");
                    }

                    if (frame.ImageFormat == WirePayloadKind.DeflateBgr24Tiles)
                    {
                        // For raw BGR24 the image bytes are the unpacked tiles themselves, so
                        // their length must match the computed total exactly.
                        if (unpackedByteCount != frame.ImageBytes.Length)
                        {
                            throw new InvalidDataException("The decoded BGR24 tile payload length changed.");
                        }
                        bgr24Offsets[batchIndex] = frameBgr24Offsets!;
                    }
                    else if (frame.ImageFormat == WirePayloadKind.JpegTiles)
                    {
                        // A JPEG patch with no tiles, such as one carrying only copy rectangles,
                        // must not carry stray image bytes.
                        if (payloadTileCount == 0 && frame.ImageBytes.Length != 0)
                        {
                            throw new InvalidDataException("Empty JPEG tile patch must not carry image bytes.");
                        }
                    }
                    else
                    {
                        throw new InvalidDataException("Unsupported incremental tile payload format.");
                    }
                }

                // With no copy moves and no tiles anywhere in the batch there is nothing to draw,
                // so no JPEG decoding is done.
                if (!hasCopyRects && latestTiles.Count == 0)
                {
                    return new PreparedIncrementalTileBatch(
                        Array.Empty<(int TileIndex, int BatchIndex, int TileOrdinal)>(),
                        bgr24Offsets,
                        decodedJpeg,
                        false);
                }

                // Marks the frames that own at least one winning tile. Frames whose tiles were all
                // superseded by later frames can then skip JPEG decoding.
                var presentedPatchFrame = new bool[batch.Count];
                var winningTiles = new (int TileIndex, int BatchIndex, int TileOrdinal)[latestTiles.Count];
                int winningTileCount = 0;
                foreach (var (tileIndex, (batchIndex, tileOrdinal)) in latestTiles)
                {
                    presentedPatchFrame[batchIndex] = true;
                    winningTiles[winningTileCount++] = (tileIndex, batchIndex, tileOrdinal);
                }
                // Sorting by tile index gives a deterministic draw order that does not depend on
                // the dictionary's enumeration order.
                Array.Sort(winningTiles, static (left, right) => left.TileIndex.CompareTo(right.TileIndex));

                for (int batchIndex = 0; batchIndex < batch.Count; batchIndex++)
                {
                    var frame = batch[batchIndex].Frame;
                    var patch = frame.TilePatch!;
                    // Frames without tiles are skipped. Without copy rectangles, frames owning no
                    // winner are also skipped. With copy rectangles, every frame with tiles is
                    // decoded, because the display step replays all of them in order.
                    if (patch.TileIndices.Count == 0 || (!hasCopyRects && !presentedPatchFrame[batchIndex]))
                    {
                        continue;
                    }
                    if (frame.ImageFormat == WirePayloadKind.JpegTiles)
                    {
                        // The atlas is decoded once here for the whole frame. The display step
                        // copies tiles out of it by ordinal using its stride and tile offsets.
                        decodedJpeg[batchIndex] = JpegTileAtlasCodec.DecodeToPooledBgr24(
                            frame.ImageBytes,
                            patch.TileIndices.Count,
                            patch.TileSize,
                            allowHalfScale);
                    }
                }

                return new PreparedIncrementalTileBatch(winningTiles, bgr24Offsets, decodedJpeg, hasCopyRects);
            }
            catch
            {
                // Only the atlases own pooled memory. The offset arrays are plain arrays and need
                // no cleanup before the exception is rethrown.
                for (int index = 0; index < decodedJpeg.Length; index++)
                {
                    decodedJpeg[index]?.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Draws a prepared tile batch onto the remote tile bitmap inside an operator presentation
        /// callback. It returns true only when the callback ran to completion. It returns false,
        /// touching nothing, when the window is closing, there is no tile surface, or any frame no
        /// longer matches the surface's base keyframe sequence or size. Drawing failures reset the
        /// tile surface, show the placeholder and rethrow.
        /// </summary>
        private bool DisplayRemoteIncrementalTileBatch(
            IReadOnlyList<ScreenFrameReceivedEventArgs> batch,
            PreparedIncrementalTileBatch preparedBatch)
        {
            // Checked first because the tile surface can be reset between preparation and display.
            if (_closing || batch.Count == 0 || _remoteTileBitmap is null)
            {
                return false;
            }

            var firstFrame = batch[0].Frame;
            var firstPatch = firstFrame.TilePatch;
            // Patches are deltas against a specific keyframe. If the surface now holds a different
            // base sequence or size, drawing them would corrupt the image, so the batch is
            // declined.
            if (firstPatch is null ||
                firstPatch.BaseFrameSequence != _remoteTileBaseFrameSequence ||
                firstFrame.PixelWidth != _remoteTileBitmap.PixelWidth ||
                firstFrame.PixelHeight != _remoteTileBitmap.PixelHeight)
            {
                return false;
            }

            // Every frame is rechecked against the live surface, not only the first, because
            // preparation compared frames only with each other.
            for (int batchIndex = 0; batchIndex < batch.Count; batchIndex++)
            {
                var frame = batch[batchIndex].Frame;
                var patch = frame.TilePatch;
                if (patch is null ||
                    !patch.IsIncremental ||
                    patch.BaseFrameSequence != _remoteTileBaseFrameSequence ||
                    frame.PixelWidth != _remoteTileBitmap.PixelWidth ||
                    frame.PixelHeight != _remoteTileBitmap.PixelHeight ||
                    patch.TileSize != firstPatch.TileSize)
                {
                    return false;
                }
            }

            int tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(firstFrame.PixelWidth, firstPatch.TileSize);
            var winningTiles = preparedBatch.WinningTiles;
            bool hasCopyRects = preparedBatch.HasCopyRects;
            // The last frame stands for the whole batch. Its session id and sequence are passed to
            // the presenter and later marked as presented.
            var presentationPayload = batch[batch.Count - 1];
            bool applied = false;
            try
            {
                // Batches with copy moves go through TryPresentCurrentFrame, and others through
                // TryPresentIncrementalPatch. Both take the session id, a sequence and the drawing
                // callback, so the branches below run only if the chosen presenter invokes it.
                Func<Guid, long, Action, bool> presentDirtyTiles = hasCopyRects
                    ? _operator.TryPresentCurrentFrame
                    : _operator.TryPresentIncrementalPatch;
                presentDirtyTiles(presentationPayload.SessionId, presentationPayload.Frame.Sequence, () =>
                {
                    int tileRows = Bgr24TileDeltaEncoder.DivideRoundUp(firstFrame.PixelHeight, firstPatch.TileSize);
                    // The map holds, per tile, the sequence of the newest frame drawn into it.
                    // Both paths below compare against it before writing so tiles never move
                    // backwards.
                    long[] tileSequenceMap = EnsureRemoteTileSequenceMap(
                        firstFrame.PixelWidth,
                        firstFrame.PixelHeight,
                        firstPatch.TileSize,
                        _remoteTileBaseFrameSequence);
                    // Copy moves read pixels that earlier frames wrote, so this path replays every
                    // frame in batch order, applying its copy moves then all its tiles. It cannot
                    // use the winner list.
                    if (hasCopyRects)
                    {
                        _remoteTileBitmap.Lock();
                        try
                        {
                            // These sentinels start as an empty union. If nothing is drawn, the
                            // right-greater-than-left check at the end fails and no dirty
                            // rectangle is added.
                            int dirtyX = int.MaxValue;
                            int dirtyY = int.MaxValue;
                            int dirtyRight = 0;
                            int dirtyBottom = 0;
                            for (int batchIndex = 0; batchIndex < batch.Count; batchIndex++)
                            {
                                var frame = batch[batchIndex].Frame;
                                var patch = frame.TilePatch!;
                                var copyRects = patch.CopyRects;
                                if (copyRects is not null && copyRects.Count > 0)
                                {
                                    // Desktop Duplication copy-move metadata is ordered oldest to
                                    // newest within the same capture notification.
                                    for (int copyIndex = 0; copyIndex < copyRects.Count; copyIndex++)
                                    {
                                        var copyRect = copyRects[copyIndex];
                                        ApplyCopyRectToRemoteBackBuffer(_remoteTileBitmap, copyRect);
                                        dirtyX = Math.Min(dirtyX, copyRect.DestinationX);
                                        dirtyY = Math.Min(dirtyY, copyRect.DestinationY);
                                        dirtyRight = Math.Max(dirtyRight, copyRect.DestinationX + copyRect.Width);
                                        dirtyBottom = Math.Max(dirtyBottom, copyRect.DestinationY + copyRect.Height);
                                        // Tiles covered by the move destination are stamped with
                                        // this frame's sequence. For example, with tile size 64, a
                                        // move to X=100 with width 50 spans tile columns 100/64=1
                                        // through 149/64=2. Clamping keeps the span inside the
                                        // grid.
                                        if (copyRect.Width > 0 && copyRect.Height > 0)
                                        {
                                            int tileX0 = Math.Clamp(copyRect.DestinationX / firstPatch.TileSize, 0, tileColumns - 1);
                                            int tileX1 = Math.Clamp(
                                                (copyRect.DestinationX + copyRect.Width - 1) / firstPatch.TileSize,
                                                0,
                                                tileColumns - 1);
                                            int tileY0 = Math.Clamp(copyRect.DestinationY / firstPatch.TileSize, 0, tileRows - 1);
                                            int tileY1 = Math.Clamp(
                                                (copyRect.DestinationY + copyRect.Height - 1) / firstPatch.TileSize,
                                                0,
                                                tileRows - 1);
                                            for (int tileY = tileY0; tileY <= tileY1; tileY++)
                                            {
                                                int tileRow = tileY * tileColumns;
                                                for (int tileX = tileX0; tileX <= tileX1; tileX++)
                                                {
                                                    int tileIndex = tileRow + tileX;
                                                    // The sequence map only moves forward. The uint cast
                                                    // rejects negative and too-large indices in one
                                                    // compare.
                                                    if ((uint)tileIndex < (uint)tileSequenceMap.Length &&
                                                        frame.Sequence > tileSequenceMap[tileIndex])
                                                    {
                                                        tileSequenceMap[tileIndex] = frame.Sequence;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // A frame that carries only copy moves has no tile payload to
                                // draw.
                                if (patch.TileIndices.Count == 0)
                                {
                                    continue;
                                }
                                // In the replay path all of this frame's tiles are drawn
                                // unconditionally in order, since later frames will overwrite
                                // them. Only the sequence-map update is guarded.
                                if (frame.ImageFormat == WirePayloadKind.JpegTiles)
                                {
                                    var preparedJpeg = preparedBatch.DecodedJpegAtlases[batchIndex] ??
                                        throw new InvalidDataException("Missing decoded JPEG tile atlas.");
                                    for (int tileOrdinal = 0; tileOrdinal < patch.TileIndices.Count; tileOrdinal++)
                                    {
                                        int tileIndex = patch.TileIndices[tileOrdinal];
                                        var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                                            frame.PixelWidth,
                                            frame.PixelHeight,
                                            patch.TileSize,
                                            tileIndex,
                                            tileColumns);
                                        CopyBgr24RectToRemoteBackBuffer(
                                            _remoteTileBitmap,
                                            preparedJpeg.Buffer,
                                            preparedJpeg.GetTileByteOffset(tileOrdinal),
                                            preparedJpeg.Stride,
                                            dimensions);
                                        if ((uint)tileIndex < (uint)tileSequenceMap.Length &&
                                            frame.Sequence > tileSequenceMap[tileIndex])
                                        {
                                            tileSequenceMap[tileIndex] = frame.Sequence;
                                        }
                                        dirtyX = Math.Min(dirtyX, dimensions.X);
                                        dirtyY = Math.Min(dirtyY, dimensions.Y);
                                        dirtyRight = Math.Max(dirtyRight, dimensions.X + dimensions.Width);
                                        dirtyBottom = Math.Max(dirtyBottom, dimensions.Y + dimensions.Height);
                                    }
                                }
                                else
                                {
                                    var bgr24Offsets = preparedBatch.Bgr24TileOffsets[batchIndex] ??
                                        throw new InvalidDataException("Missing BGR24 tile offsets.");
                                    for (int tileOrdinal = 0; tileOrdinal < patch.TileIndices.Count; tileOrdinal++)
                                    {
                                        int tileIndex = patch.TileIndices[tileOrdinal];
                                        var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                                            frame.PixelWidth,
                                            frame.PixelHeight,
                                            patch.TileSize,
                                            tileIndex,
                                            tileColumns);
                                        CopyBgr24RectToRemoteBackBuffer(
                                            _remoteTileBitmap,
                                            frame.ImageBytes,
                                            bgr24Offsets[tileOrdinal],
                                            checked(dimensions.Width * 3),
                                            dimensions);
                                        if ((uint)tileIndex < (uint)tileSequenceMap.Length &&
                                            frame.Sequence > tileSequenceMap[tileIndex])
                                        {
                                            tileSequenceMap[tileIndex] = frame.Sequence;
                                        }
                                        dirtyX = Math.Min(dirtyX, dimensions.X);
                                        dirtyY = Math.Min(dirtyY, dimensions.Y);
                                        dirtyRight = Math.Max(dirtyRight, dimensions.X + dimensions.Width);
                                        dirtyBottom = Math.Max(dirtyBottom, dimensions.Y + dimensions.Height);
                                    }
                                }
                            }
                            // One union rectangle covers all moves and tiles of the batch, added
                            // only if something was drawn.
                            if (dirtyRight > dirtyX && dirtyBottom > dirtyY)
                            {
                                _remoteTileBitmap.AddDirtyRect(new Int32Rect(
                                    dirtyX,
                                    dirtyY,
                                    dirtyRight - dirtyX,
                                    dirtyBottom - dirtyY));
                            }
                        }
                        finally
                        {
                            _remoteTileBitmap.Unlock();
                        }
                    }
                    else if (winningTiles.Count > 0)
                    {
                        // Without copy moves only the winning tiles are drawn, each from the
                        // newest frame that carried it.
                        _remoteTileBitmap.Lock();
                        try
                        {
                            // Above 16 updated tiles, one bounding rectangle is reported instead
                            // of many small ones. At 16 or fewer, each tile reports its own
                            // rectangle.
                            bool trackDirtyBounds = winningTiles.Count > 16;
                            bool anyUpdated = false;
                            int dirtyX = int.MaxValue;
                            int dirtyY = int.MaxValue;
                            int dirtyRight = 0;
                            int dirtyBottom = 0;
                            for (int index = 0; index < winningTiles.Count; index++)
                            {
                                var (tileIndex, batchIndex, tileOrdinal) = winningTiles[index];
                                var frame = batch[batchIndex].Frame;
                                // A tile is skipped when the map already holds this frame's
                                // sequence or a newer one. An index outside the map is not skipped
                                // here, but the map is then left unchanged.
                                if ((uint)tileIndex >= (uint)tileSequenceMap.Length || frame.Sequence > tileSequenceMap[tileIndex])
                                {
                                    var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                                        frame.PixelWidth,
                                        frame.PixelHeight,
                                        firstPatch.TileSize,
                                        tileIndex,
                                        tileColumns);
                                    if (frame.ImageFormat == WirePayloadKind.JpegTiles)
                                    {
                                        var preparedJpeg = preparedBatch.DecodedJpegAtlases[batchIndex] ??
                                            throw new InvalidDataException("Missing decoded JPEG tile atlas.");
                                        CopyBgr24RectToRemoteBackBuffer(
                                            _remoteTileBitmap,
                                            preparedJpeg.Buffer,
                                            preparedJpeg.GetTileByteOffset(tileOrdinal),
                                            preparedJpeg.Stride,
                                            dimensions);
                                    }
                                    else
                                    {
                                        var bgr24Offsets = preparedBatch.Bgr24TileOffsets[batchIndex] ??
                                            throw new InvalidDataException("Missing BGR24 tile offsets.");
                                        CopyBgr24RectToRemoteBackBuffer(
                                            _remoteTileBitmap,
                                            frame.ImageBytes,
                                            bgr24Offsets[tileOrdinal],
                                            checked(dimensions.Width * 3),
                                            dimensions);
                                    }
                                    // The map write is guarded by the same unsigned range test, so
                                    // an out-of-range index cannot index past the array.
                                    if ((uint)tileIndex < (uint)tileSequenceMap.Length)
                                    {
                                        tileSequenceMap[tileIndex] = frame.Sequence;
                                    }
                                    anyUpdated = true;
                                    if (trackDirtyBounds)
                                    {
                                        dirtyX = Math.Min(dirtyX, dimensions.X);
                                        dirtyY = Math.Min(dirtyY, dimensions.Y);
                                        dirtyRight = Math.Max(dirtyRight, dimensions.X + dimensions.Width);
                                        dirtyBottom = Math.Max(dirtyBottom, dimensions.Y + dimensions.Height);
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
                            }
                            if (trackDirtyBounds && anyUpdated && dirtyRight > dirtyX && dirtyBottom > dirtyY)
                            {
                                _remoteTileBitmap.AddDirtyRect(new Int32Rect(
                                    dirtyX,
                                    dirtyY,
                                    dirtyRight - dirtyX,
                                    dirtyBottom - dirtyY));
                            }
                        }
                        finally
                        {
                            _remoteTileBitmap.Unlock();
                        }
                    }

                    // Switching the image back to the tile bitmap happens only when another source
                    // was showing, so the viewport is recomputed only on that switch.
                    if (!ReferenceEquals(RemoteScreenImage.Source, _remoteTileBitmap))
                    {
                        RemoteScreenImage.Source = _remoteTileBitmap;
                        UpdateRemoteScreenViewport();
                    }
                    RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
                    // Set last, so a throw anywhere in the callback leaves applied false and
                    // reaches the catch below.
                    applied = true;
                });
            }
            catch
            {
                // After a partial write the surface no longer matches any known frame, so it is
                // discarded and the placeholder shown before the exception propagates.
                ResetRemoteTileSurface();
                RemoteScreenImage.Source = null;
                RemoteScreenPlaceholder.Visibility = Visibility.Visible;
                throw;
            }

            if (applied)
            {
                // Every frame except the last is recorded individually, so the batch counts each
                // received frame once without a separate presentation for each.
                for (int index = 0; index < batch.Count - 1; index++)
                {
                    // No watchdog or rate auto-tuning callback here: a batched
                    // drag/window/scroll storm gets one visual badge and no
                    // fake presented FPS.
                    _operator.RecordFramePresented(batch[index].Frame);
                }
                // The tile count passed for copy-move batches is at least 1. This way a batch that
                // only moved pixels, with zero winning tiles, still reports a change.
                MarkRemoteFramePresented(
                    presentationPayload.Frame,
                    hasCopyRects ? Math.Max(1, winningTiles.Count) : winningTiles.Count);
            }
            return applied;
        }

        /// <summary>
        /// Applies one patch expressed against the stored keyframe, rather than against the
        /// previous patch. Tiles listed in the patch are overwritten from its payload. Tiles dirty
        /// in the previous patch but absent now are restored from the keyframe pixels. For example,
        /// if the previous dirty set was {3,4} and this patch lists {4,5}, tile 3 is restored and
        /// tiles 4 and 5 are written from the payload.
        /// </summary>
        private bool DisplayRemoteTilePatch(ScreenFrameReceivedEventArgs receivedFrame)
        {
            var frame = receivedFrame.Frame;
            var patch = frame.TilePatch;
            // Restoring static tiles needs the keyframe pixels, so the patch is declined without
            // them, as well as on a base-sequence or size mismatch.
            if (_closing ||
                patch is null ||
                _remoteTileBitmap is null ||
                _remoteTileKeyFramePixels is null ||
                patch.BaseFrameSequence != _remoteTileBaseFrameSequence ||
                frame.PixelWidth != _remoteTileBitmap.PixelWidth ||
                frame.PixelHeight != _remoteTileBitmap.PixelHeight)
            {
                return false;
            }

            // The next dirty set and expected length are built before presenting. A malformed
            // patch therefore throws here, before any pixel or dirty-set state changes.
            _remoteTileNextDirtyIndices.Clear();
            int screenStride = checked(frame.PixelWidth * 3);
            int tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(frame.PixelWidth, patch.TileSize);
            int expectedPayloadLength = 0;
            foreach (int tileIndex in patch.TileIndices)
            {
                var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                    frame.PixelWidth,
                    frame.PixelHeight,
                    patch.TileSize,
                    tileIndex,
                    tileColumns);
                _remoteTileNextDirtyIndices.Add(tileIndex);
                expectedPayloadLength = checked(expectedPayloadLength + dimensions.Width * 3 * dimensions.Height);
            }
            // The payload must match both the actual byte count and the declared uncompressed
            // length; either mismatch means the tile list does not describe these bytes.
            if (expectedPayloadLength != frame.ImageBytes.Length || expectedPayloadLength != patch.UncompressedLength)
            {
                throw new InvalidDataException("The decoded tile payload length changed.");
            }

            bool applied = false;
            try
            {
                _operator.TryPresentCurrentFrame(receivedFrame.SessionId, receivedFrame.Frame.Sequence, () =>
                {
                    _remoteTileBitmap.Lock();
                    try
                    {
                        // Tiles that turned static are restored from the current keyframe. All dirty tiles
                        // are then overwritten from the patch payload. A tile that remained dirty is not restored.
                        foreach (int tileIndex in _remoteTileDirtyIndices)
                        {
                            if (_remoteTileNextDirtyIndices.Contains(tileIndex))
                            {
                                continue;
                            }
                            var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                                frame.PixelWidth,
                                frame.PixelHeight,
                                patch.TileSize,
                                tileIndex,
                                tileColumns);
                            // The keyframe is stored as a full BGR24 screen, so the tile starts at
                            // Y*stride + X*3. For example, a tile at (64,128) on a 1920-wide
                            // screen starts at 128*5760 + 192 = 737472.
                            CopyBgr24RectToRemoteBackBuffer(
                                _remoteTileBitmap,
                                _remoteTileKeyFramePixels,
                                checked(dimensions.Y * screenStride + dimensions.X * 3),
                                screenStride,
                                dimensions);
                            _remoteTileBitmap.AddDirtyRect(new Int32Rect(dimensions.X, dimensions.Y, dimensions.Width, dimensions.Height));
                        }

                        // Payload tiles are packed back to back in TileIndices order, so the
                        // offset advances by each tile's full size (rowBytes times height).
                        int payloadOffset = 0;
                        foreach (int tileIndex in patch.TileIndices)
                        {
                            var dimensions = Bgr24TileDeltaEncoder.GetTileDimensions(
                                frame.PixelWidth,
                                frame.PixelHeight,
                                patch.TileSize,
                                tileIndex,
                                tileColumns);
                            int rowBytes = checked(dimensions.Width * 3);
                            CopyBgr24RectToRemoteBackBuffer(_remoteTileBitmap, frame.ImageBytes, payloadOffset, rowBytes, dimensions);
                            _remoteTileBitmap.AddDirtyRect(new Int32Rect(dimensions.X, dimensions.Y, dimensions.Width, dimensions.Height));
                            payloadOffset = checked(payloadOffset + rowBytes * dimensions.Height);
                        }
                    }
                    finally
                    {
                        _remoteTileBitmap.Unlock();
                    }

                    // The new set becomes the current dirty set for the next patch, and the old
                    // set is reused as scratch. The swap happens only after all drawing succeeded.
                    var swap = _remoteTileDirtyIndices;
                    _remoteTileDirtyIndices = _remoteTileNextDirtyIndices;
                    _remoteTileNextDirtyIndices = swap;

                    applied = true;
                });
            }
            catch
            {
                // Same recovery as the batch path: the surface, image source and placeholder are
                // reset before rethrowing.
                ResetRemoteTileSurface();
                RemoteScreenImage.Source = null;
                RemoteScreenPlaceholder.Visibility = Visibility.Visible;
                throw;
            }

            if (applied)
            {
                // The patch's tile count is reported as the changed-tile count for this frame.
                MarkRemoteFramePresented(receivedFrame.Frame, patch.TileIndices.Count);
            }
            return applied;
        }

        /// <summary>
        /// Copies a BGR24 rectangle from a byte array into the bitmap's back buffer at the tile's
        /// position. Callers hold the bitmap Lock while this runs. The source range is checked, and
        /// the destination address is derived from dimensions.X/Y and the back-buffer stride.
        /// </summary>
        private static unsafe void CopyBgr24RectToRemoteBackBuffer(
            WriteableBitmap bitmap,
            byte[] source,
            int sourceOffset,
            int sourceStride,
            Bgr24TileDeltaEncoder.TileDimensions dimensions)
        {
            int rowBytes = checked(dimensions.Width * 3);
            // The last row must end inside the source. For example, a 64x64 tile at offset 0 with
            // stride 192 ends at 0 + 63*192 + 192 = 12288, which must not exceed source.Length. A
            // non-positive height is also rejected.
            if (sourceOffset < 0 ||
                sourceStride < rowBytes ||
                dimensions.Height <= 0 ||
                checked(sourceOffset + (dimensions.Height - 1) * sourceStride + rowBytes) > source.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(sourceOffset));
            }

            fixed (byte* sourcePointer = source)
            {
                byte* src = sourcePointer + sourceOffset;
                // Each pixel is three bytes, so the column offset is X*3, while rows use the
                // bitmap's own stride, which may include padding.
                byte* dst = (byte*)bitmap.BackBuffer + checked(dimensions.Y * bitmap.BackBufferStride + dimensions.X * 3);
                // When both sides are tightly packed with no row padding, the rectangle is one
                // contiguous block and is copied in a single call.
                if (sourceStride == rowBytes && bitmap.BackBufferStride == rowBytes)
                {
                    int total = checked(rowBytes * dimensions.Height);
                    Buffer.MemoryCopy(src, dst, total, total);
                    return;
                }
                // Otherwise rows are copied one at a time, advancing each pointer by its own
                // stride.
                for (int row = 0; row < dimensions.Height; row++)
                {
                    Buffer.MemoryCopy(src, dst, rowBytes, rowBytes);
                    src += sourceStride;
                    dst += bitmap.BackBufferStride;
                }
            }
        }

        /// <summary>
        /// Moves a rectangle of pixels within the back buffer, for a desktop copy move. The caller
        /// holds the bitmap Lock. The rectangle is checked against the bitmap bounds again because
        /// it is applied straight to raw memory.
        /// </summary>
        private static unsafe void ApplyCopyRectToRemoteBackBuffer(WriteableBitmap bitmap, DesktopCopyRect rect)
        {
            if (!rect.IsWithinBounds(bitmap.PixelWidth, bitmap.PixelHeight))
            {
                throw new ArgumentOutOfRangeException(nameof(rect));
            }
            // A move onto itself changes nothing.
            if (rect.SourceX == rect.DestinationX && rect.SourceY == rect.DestinationY)
            {
                return;
            }

            int stride = bitmap.BackBufferStride;
            int rowBytes = checked(rect.Width * 3);
            byte* pixels = (byte*)bitmap.BackBuffer;
            // Source and destination can overlap. When moving down, rows are copied bottom-up so
            // no source row is overwritten before it is read. For example, moving 20 rows from
            // Y=100 to Y=110 top-down would overwrite source row 10 at step 0.
            if (rect.DestinationY > rect.SourceY)
            {
                for (int row = rect.Height - 1; row >= 0; row--)
                {
                    byte* src = pixels + checked((rect.SourceY + row) * stride + rect.SourceX * 3);
                    byte* dst = pixels + checked((rect.DestinationY + row) * stride + rect.DestinationX * 3);
                    // Buffer.MemoryCopy handles overlap within a row, which covers purely
                    // horizontal moves.
                    Buffer.MemoryCopy(src, dst, rowBytes, rowBytes);
                }
            }
            else
            {
                for (int row = 0; row < rect.Height; row++)
                {
                    byte* src = pixels + checked((rect.SourceY + row) * stride + rect.SourceX * 3);
                    byte* dst = pixels + checked((rect.DestinationY + row) * stride + rect.DestinationX * 3);
                    Buffer.MemoryCopy(src, dst, rowBytes, rowBytes);
                }
            }
        }

        /// <summary>
        /// Asks the operator for a screen resync. Non-fatal failures are swallowed so a failed
        /// request does not surface as an unobserved or UI exception.
        /// </summary>
        private async Task RequestRemoteScreenResyncAsync()
        {
            try
            {
                await _operator.RequestScreenResyncAsync().ConfigureAwait(true);
            }
            catch (Exception ex) when (!IsFatalException(ex))
            {
            }
        }

        /// <summary>
        /// Requests a resync after an H.264 problem, at most once per 220 ms, and may ask for a
        /// tile fallback.
        /// </summary>
        private async Task RequestRemoteH264ResyncAsync()
        {
            var now = Stopwatch.GetTimestamp();
            long lastTimestamp = Interlocked.Read(ref _lastH264OnlyResyncTimestamp);
            // The throttle compares against the last request's Stopwatch timestamp. Zero means no
            // request has been recorded yet.
            if (lastTimestamp != 0 && Stopwatch.GetElapsedTime(lastTimestamp, now) < TimeSpan.FromMilliseconds(220))
            {
                return;
            }
            Interlocked.Exchange(ref _lastH264OnlyResyncTimestamp, now);
            // A tile fallback is requested only while the incremented failure count is at most 2
            // and the hybrid stream is enabled. From the third consecutive count on, only a plain
            // resync is requested.
            bool requestTileFallback = Interlocked.Increment(ref _consecutiveH264OnlyResyncFailures) <= 2 &&
                                       _operator.H264HybridStreamV1Enabled;
            try
            {
                await _operator.RequestScreenResyncAsync(CancellationToken.None, requestTileFallback).ConfigureAwait(true);
            }
            catch (Exception ex) when (!IsFatalException(ex))
            {
            }
        }

        private static void ClearTilePayload(CapturedScreenFrame frame)
        {
        }

        /// <summary>
        /// Zeroes the pixel bytes of a raw BGR24 tile frame in place. This is done only for
        /// non-empty payloads up to 65536 bytes, and other formats are left untouched.
        /// </summary>
        private static void ClearFramePayload(CapturedScreenFrame frame)
        {
            if (frame.ImageFormat == WirePayloadKind.DeflateBgr24Tiles)
            {
                int length = frame.ImageBytes.Length;
                if (length > 0 && length <= 65536)
                {
                    CryptographicOperations.ZeroMemory(frame.ImageBytes);
                }
            }
        }

        /// <summary>
        /// Decodes a batch of H.264 access units and picks which frame, if any, to present. The
        /// present index is the last frame whose sequence exceeds minPresentSequenceExclusive, or
        /// -1 if none does. Only that frame's decode writes pixels, into a shared scratch buffer,
        /// and any decoder refusal or frame mismatch fails the whole batch.
        /// </summary>
        private DecodedH264BatchResult DecodeRemoteH264Batch(
            IReadOnlyList<ScreenFrameReceivedEventArgs> batch,
            long minPresentSequenceExclusive)
        {
            // An empty batch counts as success with nothing to present.
            if (batch.Count == 0)
            {
                return new DecodedH264BatchResult(true, -1, null, 0);
            }

            int width = batch[0].Frame.PixelWidth;
            int height = batch[0].Frame.PixelHeight;

            int presentIndex = -1;
            // Scanning from the end finds the newest presentable frame. For example, with
            // sequences 10, 11, 12 and a minimum of 11, presentIndex is 2. With a minimum of 12 it
            // stays -1.
            for (int i = batch.Count - 1; i >= 0; i--)
            {
                if (batch[i].Frame.Sequence > minPresentSequenceExclusive)
                {
                    presentIndex = i;
                    break;
                }
            }

            int hybridDirtyTileCount = 0;
            // Dirty rectangles are built only when some frame will be presented, and the hybrid
            // dirty-tile count is returned with them.
            var dirtyRects = presentIndex < 0
                ? null
                : BuildMergedH264DirtyRects(batch, presentIndex, width, height, out hybridDirtyTileCount);

            // Decode under a short lock so the worker can clean up the native
            // session if the window disposes/loses while a frame is in flight.
            // The copy into WriteableBitmap still happens on the WPF Dispatcher.
            lock (_remoteH264DecodeGate)
            {
                // Checked inside the lock so a window that started closing cannot create or use
                // the decoder afterwards.
                if (_closing)
                {
                    return DecodedH264BatchResult.Failed;
                }

                // The decoder is created on first use and reused. If the platform decoder is
                // unavailable, every batch fails.
                _remoteH264Decoder ??= new MediaFoundationH264Decoder();
                if (!_remoteH264Decoder.IsAvailable)
                {
                    return DecodedH264BatchResult.Failed;
                }

                int bgr24Length = checked(width * height * 3);
                // The scratch buffer only grows. A smaller old buffer is zeroed before being
                // dropped so its pixel data does not linger.
                if (_remoteH264DecodeScratchBgr24 is null || _remoteH264DecodeScratchBgr24.Length < bgr24Length)
                {
                    if (_remoteH264DecodeScratchBgr24 is not null)
                    {
                        CryptographicOperations.ZeroMemory(_remoteH264DecodeScratchBgr24);
                    }
                    _remoteH264DecodeScratchBgr24 = GC.AllocateUninitializedArray<byte>(bgr24Length);
                }

                // Decoding starts at the last keyframe in the batch, since it does not depend on
                // earlier frames. For example, with a keyframe at index 1 of 3, only indices 1 and
                // 2 are decoded. Without a keyframe, decoding starts at 0.
                int firstDecodableIndex = 0;
                for (int i = batch.Count - 1; i >= 0; i--)
                {
                    var h264 = batch[i].Frame.H264Patch;
                    if (h264 is not null && h264.IsKeyFrame)
                    {
                        firstDecodableIndex = i;
                        break;
                    }
                }

                for (int i = firstDecodableIndex; i < batch.Count; i++)
                {
                    var frame = batch[i].Frame;
                    var h264 = frame.H264Patch;
                    // Each decoded frame needs H.264 metadata and the first frame's size; one
                    // mismatch fails the batch.
                    if (h264 is null || frame.PixelWidth != width || frame.PixelHeight != height)
                    {
                        return DecodedH264BatchResult.Failed;
                    }

                    // Output is requested only for the present frame and only with non-empty dirty
                    // rectangles. Other frames are decoded just to advance the decoder state.
                    bool needsPresent = i == presentIndex && dirtyRects is { Length: > 0 };
                    if (!_remoteH264Decoder.TryDecodeAccessUnit(
                            frame.ImageBytes,
                            h264.StreamEpoch,
                            h264.FrameIndex,
                            h264.IsKeyFrame,
                            width,
                            height,
                            needsPresent,
                            needsPresent ? _remoteH264DecodeScratchBgr24!.AsSpan(0, bgr24Length) : Span<byte>.Empty,
                            needsPresent ? dirtyRects! : null))
                    {
                        return DecodedH264BatchResult.Failed;
                    }
                }

                // Reaching here means every decoded access unit was accepted, and the scratch
                // buffer holds the present frame's pixels if one was requested.
                return new DecodedH264BatchResult(true, presentIndex, dirtyRects, hybridDirtyTileCount);
            }
        }
    }
}
