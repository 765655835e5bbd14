/*
 * Renders the remote desktop inside the operator window and manages the operator session's end.
 * H.264 batches are first decoded by DecodeRemoteH264Batch into a private scratch buffer under
 * _remoteH264DecodeGate. Then DisplayRemoteH264Batch, given that call's LastDisplayableIndex and
 * merged 64-pixel tile rectangles, copies the changed regions into the shared WriteableBitmap
 * under _remoteH264PresentGate and advances the per-tile sequence map. Whole images go through
 * DecodeRemoteFrame and DisplayRemoteFrame instead, and both paths finish in
 * MarkRemoteFramePresented, which updates counters, cursor and motion scaling.
 * ResetRemoteTileSurface detaches and zeroes the decoder, scratch buffers, bitmap and throttling
 * state, so after it H.264 display is refused until a base frame sequence is set again. The rest
 * keeps permission-dependent controls in step with session state, throttles resync requests, and
 * tears down or auto-reconnects the view when the session ends.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using ClipboardMedia = System.Windows.Media;
using Forms = System.Windows.Forms;
using IOPath = System.IO.Path;
using RemoteSupport.App.Services;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Moves a rectangle of 3-byte pixels to another place inside the same bitmap's back buffer,
    /// where source and destination may overlap. It writes through BackBuffer directly, which WPF
    /// permits only between Lock and Unlock on the bitmap, and it adds no dirty rectangle itself.
    /// </summary>
    static unsafe void ApplyCopyRectToRemoteBackBuffer(
        WriteableBitmap bitmap,
        DesktopCopyRect rect)
    {
        // Both the source and the destination must lie inside the bitmap; anything else throws
        // before any memory is touched.
        if (!rect.IsWithinBounds(
                bitmap.PixelWidth,
                bitmap.PixelHeight))
        {
            throw new ArgumentOutOfRangeException(nameof(rect));
        }

        // Identical source and destination positions mean no pixel moves, so the copy is skipped.
        if (rect.SourceX == rect.DestinationX
            && rect.SourceY == rect.DestinationY)
        {
            return;
        }

        int stride = bitmap.BackBufferStride;
        // Bytes per row of the rectangle, e.g. width 100 gives 300; checked makes an overflow
        // throw instead of wrapping into a bad copy length.
        int rowBytes = checked(rect.Width * 3);
        byte* basePixels = (byte*)bitmap.BackBuffer;

        // When the destination lies below the source, rows are copied bottom-up so no source row
        // is overwritten before it is read. Example: source Y 10, destination Y 12, height 5;
        // copying top-down would write row 12, which is still source row 2, before reading it.
        if (rect.DestinationY > rect.SourceY)
        {
            for (int row = rect.Height - 1; row >= 0; row--)
            {
                byte* source = basePixels
                               + checked((rect.SourceY + row) * stride
                                         + rect.SourceX * 3);
                byte* destination = basePixels
                                    + checked((rect.DestinationY + row) * stride
                                              + rect.DestinationX * 3);

                Buffer.MemoryCopy(
                    source,
                    destination,
                    rowBytes,
                    rowBytes);
            }

            return;
        }

        // Destination at or above the source: top-down order reads each source row before a later
        // destination row can overwrite it.
        for (int row = 0; row < rect.Height; row++)
        {
            byte* source = basePixels
                           + checked((rect.SourceY + row) * stride
                                     + rect.SourceX * 3);
            byte* destination = basePixels
                                + checked((rect.DestinationY + row) * stride
                                          + rect.DestinationX * 3);

            Buffer.MemoryCopy(
                source,
                destination,
                rowBytes,
                rowBytes);
        }
    }

    /// <summary>
    /// Asks the remote side for a full screen resync; non-fatal failures are swallowed, so callers
    /// never see an exception from this request.
    /// </summary>
    private async Task RequestRemoteScreenResyncAsync()
    {
        try
        {
            await _operator.RequestScreenResyncAsync();
        }
        catch (Exception exception)
        when (!IsFatalException(exception))
        {
            // A failed resync request must not tear down media receive.
        }
    }

    /// <summary>
    /// Throttled resync used after H.264 decoding problems. A call within 220 ms of the previous
    /// accepted one returns without sending; a stored timestamp of 0 means no earlier request, so
    /// the first call always goes through.
    /// </summary>
    private async Task RequestRemoteH264ResyncAsync()
    {
        long now = Stopwatch.GetTimestamp();
        long previous = Interlocked.Read(ref _lastH264OnlyResyncTimestamp);
        if (previous != 0 && Stopwatch.GetElapsedTime(previous, now) < TimeSpan.FromMilliseconds(220))
        {
            return;
        }

        // The timestamp is recorded before the await, so calls arriving during the 220 ms window
        // are dropped even while the request is still in flight.
        Interlocked.Exchange(ref _lastH264OnlyResyncTimestamp, now);

        // For the first two consecutive failures ask only for an extra H.264
        // key frame; after that fall back to a full screen resync.
        bool h264KeyFrameOnly = Interlocked.Increment(
            ref _consecutiveH264OnlyResyncFailures) <= 2
            && _operator.H264HybridStreamV1Enabled;
        // The counter rises with each accepted request: the values 1 and 2 ask for a key frame
        // only, and only when the hybrid stream flag is on; 3 and above ask for a full resync.
        // ResetRemoteTileSurface sets it back to zero.
        try
        {
            await _operator.RequestScreenResyncAsync(
                h264KeyFrameOnlyIfSupported: h264KeyFrameOnly);
        }
        catch (Exception exception)
        when (!IsFatalException(exception))
        {
        }
    }

    private static void ClearTilePayload(
        CapturedScreenFrame frame)
    {
    }

    /// <summary>
    /// Zeroes the image bytes of deflate BGR24 tile payloads only, and only when they are non-empty
    /// and at most 64 KiB (65,536 bytes); other formats and larger payloads are left as they are.
    /// </summary>
    private static void ClearFramePayload(
        CapturedScreenFrame frame)
    {
        if (frame.ImageFormat == WirePayloadKind.DeflateBgr24Tiles)
        {
            int length = frame.ImageBytes.Length;
            if (length > 0 && length <= 64 * 1024)
            {
                CryptographicOperations.ZeroMemory(frame.ImageBytes);
            }
        }
    }

    /// <summary>
    /// Decodes an ordered batch of H.264 frames. Frames with a sequence at or below
    /// minPresentSequenceExclusive are still fed to the decoder as references but are never chosen
    /// for display. It fails when the window is closing, when the decoder is unavailable, when a
    /// decoded frame has no H.264 patch or a different size, or when any access unit fails to
    /// decode.
    /// </summary>
    private DecodedH264BatchResult DecodeRemoteH264Batch(
        IReadOnlyList<ScreenFrameReceivedEventArgs> batch,
        long minPresentSequenceExclusive)
    {
        // Decode without mutating the target bitmap first. Media Foundation's
        // persistent stream is sequential, so the whole ordered batch is
        // decoded into private scratch storage and only the last displayable
        // frame is copied out, restricted to the merged dirty rectangles.
        if (batch.Count == 0)
        {
            // An empty batch counts as success with nothing to show; the index -1 tells
            // DisplayRemoteH264Batch to do nothing.
            return new DecodedH264BatchResult(
                Succeeded: true,
                LastDisplayableIndex: -1,
                MergedDirtyRects: null,
                ModifiedTileCount: 0);
        }

        // The first frame's size is the size every decoded frame in the batch must have; a
        // mismatch later fails the batch.
        int pixelWidth = batch[0].Frame.PixelWidth;
        int pixelHeight = batch[0].Frame.PixelHeight;
        int lastDisplayableIndex = -1;
        // Scans from the newest frame for the last one newer than the threshold. Example:
        // sequences 5, 6, 7 with threshold 6 pick index 2; with threshold 7 the result is -1 and
        // nothing is displayed, although frames are still decoded.
        for (int i = batch.Count - 1; i >= 0; i--)
        {
            if (batch[i].Frame.Sequence > minPresentSequenceExclusive)
            {
                lastDisplayableIndex = i;
                break;
            }
        }

        int modifiedCount = 0;
        // Dirty rectangles are merged only when some frame will be shown; with null no frame is
        // copied out of the decoder.
        ScreenDirtyRect[]? merged = lastDisplayableIndex >= 0
            ? BuildMergedH264DirtyRects(
                batch,
                lastDisplayableIndex,
                pixelWidth,
                pixelHeight,
                out modifiedCount)
            : null;

        // The decode gate makes decoding and ResetRemoteTileSurface exclusive, so the decoder
        // cannot be disposed in the middle of a batch.
        lock (_remoteH264DecodeGate)
        {
            if (_closing)
            {
                return DecodedH264BatchResult.Failed;
            }

            // The decoder is created on first use and kept across batches until
            // ResetRemoteTileSurface clears it, since it carries the stream's reference state.
            _remoteH264Decoder ??= new MediaFoundationH264Decoder();
            if (!_remoteH264Decoder.IsAvailable)
            {
                return DecodedH264BatchResult.Failed;
            }

            // One tightly packed BGR24 frame, e.g. 1920 x 1080 x 3 = 6,220,800 bytes; checked
            // throws on overflow.
            int requiredBytes = checked(pixelWidth * pixelHeight * 3);
            // The decoder and its scratch belong together: ResetRemoteTileSurface
            // disposes the decoder under the same gate, so this scratch is not
            // in use elsewhere and may be overwritten in place.
            if (_remoteH264DecodeScratchBgr24 is null ||
                _remoteH264DecodeScratchBgr24.Length < requiredBytes)
            {
                // A buffer that is too small is zeroed before it is replaced; a large enough one
                // is reused as it is, even if it is larger than needed.
                if (_remoteH264DecodeScratchBgr24 is not null)
                {
                    CryptographicOperations.ZeroMemory(_remoteH264DecodeScratchBgr24);
                }

                _remoteH264DecodeScratchBgr24 =
                    GC.AllocateUninitializedArray<byte>(requiredBytes);
            }

            // Decoding starts at the newest key frame in the batch, since frames before it cannot
            // affect anything after it. Example: key frames at indices 1 and 4 of six frames mean
            // only indices 4 and 5 are decoded. With no key frame, decoding starts at 0 and
            // depends on the decoder's state from earlier batches.
            int firstDecodeIndex = 0;
            for (int i = batch.Count - 1; i >= 0; i--)
            {
                ScreenH264FramePatch? candidate = batch[i].Frame.H264Patch;
                if (candidate is not null && candidate.IsKeyFrame)
                {
                    firstDecodeIndex = i;
                    break;
                }
            }

            for (int batchIndex = firstDecodeIndex;
                 batchIndex < batch.Count;
                 batchIndex++)
            {
                CapturedScreenFrame decodeFrame = batch[batchIndex].Frame;
                ScreenH264FramePatch? h264 = decodeFrame.H264Patch;
                if (h264 is null
                    || decodeFrame.PixelWidth != pixelWidth
                    || decodeFrame.PixelHeight != pixelHeight)
                {
                    return DecodedH264BatchResult.Failed;
                }

                // Pixels are written out only for the last displayable frame and only when there
                // is at least one merged rectangle; every other frame just advances the decoder's
                // state.
                bool copyThisFrame = batchIndex == lastDisplayableIndex
                    && merged is not null
                    && merged.Length > 0
                    && _remoteH264DecodeScratchBgr24 is not null;
                // Epoch, frame index and key-frame flag go with each access unit, and the loop
                // feeds frames in batch order as the sequential decoder requires. On the copy
                // frame, only the merged rectangles of the scratch span are filled.
                if (!_remoteH264Decoder.TryDecodeAccessUnit(
                        decodeFrame.ImageBytes,
                        h264.StreamEpoch,
                        h264.FrameIndex,
                        h264.IsKeyFrame,
                        pixelWidth,
                        pixelHeight,
                        copyThisFrame,
                        copyThisFrame
                            ? _remoteH264DecodeScratchBgr24.AsSpan(0, requiredBytes)
                            : Span<byte>.Empty,
                        copyThisFrame ? merged : null))
                {
                    // Any failed access unit ends the batch as failed; later frames are not
                    // decoded.
                    return DecodedH264BatchResult.Failed;
                }
            }

            // Success carries the display index, the merged rectangles and the tile count that
            // DisplayRemoteH264Batch expects as its arguments.
            return new DecodedH264BatchResult(
                Succeeded: true,
                LastDisplayableIndex: lastDisplayableIndex,
                MergedDirtyRects: merged,
                ModifiedTileCount: modifiedCount);
        }
    }

    /// <summary>
    /// Coalesce the 64-pixel tiles touched by the H.264 frames up to the last
    /// displayable one. If any frame lacks precise dirty rectangles, every
    /// tile is marked as modified.
    /// </summary>
    private static ScreenDirtyRect[] BuildMergedH264DirtyRects(
        IReadOnlyList<ScreenFrameReceivedEventArgs> batch,
        int lastDisplayableIndex,
        int pixelWidth,
        int pixelHeight,
        out int modifiedTileCount)
    {
        // 64-pixel tiles: a 1920 x 1080 surface gives 30 columns and 17 rows (1080 / 64 rounded
        // up), 510 tiles in all.
        const int tileSize = 64;
        int columns = Bgr24TileDeltaEncoder.DivideRoundUp(
            pixelWidth,
            tileSize);
        int rows = Bgr24TileDeltaEncoder.DivideRoundUp(
            pixelHeight,
            tileSize);
        int tileCount = columns * rows;
        bool[] modified = new bool[tileCount];
        modifiedTileCount = 0;

        for (int batchIndex = 0;
             batchIndex <= lastDisplayableIndex;
             batchIndex++)
        {
            CapturedScreenFrame frame = batch[batchIndex].Frame;

            // Silent reference seeds change nothing visible; skip them.
            ScreenH264FramePatch? h264 = frame.H264Patch;
            if (h264 is not null && h264.IsSilentReferenceSeed)
            {
                continue;
            }

            IReadOnlyList<ScreenDirtyRect>? rects =
                h264?.DirtyRects;
            // A frame without dirty rectangles marks every tile as modified and ends the loop,
            // since later frames cannot add more.
            if (rects is null || rects.Count == 0)
            {
                for (int i = 0; i < tileCount; i++)
                {
                    if (!modified[i])
                    {
                        modified[i] = true;
                        modifiedTileCount++;
                    }
                }

                break;
            }

            for (int rectIndex = 0;
                 rectIndex < rects.Count;
                 rectIndex++)
            {
                ScreenDirtyRect rect = rects[rectIndex];
                // Empty or negative rectangles mark nothing.
                if (rect.Width <= 0 || rect.Height <= 0)
                {
                    continue;
                }

                // Maps the pixel span to tile columns, clamped so a rectangle reaching past the
                // surface ends on the edge tile. Example: X 100, width 50 covers pixels 100..149,
                // giving tiles 1 through 2.
                int first = Math.Clamp(
                    rect.X / tileSize,
                    0,
                    columns - 1);
                int last = Math.Clamp(
                    (rect.X + rect.Width - 1) / tileSize,
                    0,
                    columns - 1);
                int firstRow = Math.Clamp(
                    rect.Y / tileSize,
                    0,
                    rows - 1);
                int lastRow = Math.Clamp(
                    (rect.Y + rect.Height - 1) / tileSize,
                    0,
                    rows - 1);

                for (int ty = firstRow; ty <= lastRow; ty++)
                {
                    int rowOffset = ty * columns;
                    for (int tx = first; tx <= last; tx++)
                    {
                        int index = rowOffset + tx;
                        if (!modified[index])
                        {
                            modified[index] = true;
                            modifiedTileCount++;
                        }
                    }
                }
            }
        }

        // Returns an empty array when nothing visible changed, e.g. a batch of only silent
        // reference seeds; the decoder then writes no pixels.
        if (modifiedTileCount == 0)
        {
            return [];
        }

        // Each tile row is scanned for runs of consecutive modified tiles, and each run becomes
        // one rectangle; runs in different rows are never joined vertically.
        List<ScreenDirtyRect> output = new(rows);
        for (int row = 0; row < rows; row++)
        {
            int rowOffset = row * columns;
            int column = 0;
            while (column < columns)
            {
                if (!modified[rowOffset + column])
                {
                    column++;
                    continue;
                }

                int runStart = column;
                column++;
                while (column < columns && modified[rowOffset + column])
                {
                    column++;
                }

                int x = runStart * tileSize;
                int y = row * tileSize;
                // The run is clipped to the surface's right edge. Example: width 1000 gives 16
                // columns; a run over columns 14..15 starts at x 896 and gets width min(104, 128)
                // = 104.
                int width = Math.Min(
                    pixelWidth - x,
                    (column - runStart) * tileSize);
                // The last row is clipped in the same way: for height 1080 the row at y 1024 gets
                // height min(56, 64) = 56.
                int height = Math.Min(pixelHeight - y, tileSize);
                if (width > 0 && height > 0)
                {
                    output.Add(new ScreenDirtyRect(
                        x,
                        y,
                        width,
                        height));
                }
            }
        }

        return output.ToArray();
    }

    /// <summary>
    /// Copies the merged rectangles of the decoded frame into the shared tile bitmap and advances
    /// the tile sequence map. It returns true only when the presentation callback ran to its end.
    /// It needs an existing bitmap of the same size and a base frame sequence above zero; otherwise
    /// it returns false and writes nothing.
    /// </summary>
    private bool DisplayRemoteH264Batch(
        IReadOnlyList<ScreenFrameReceivedEventArgs> batch,
        int lastDisplayableIndex,
        ScreenDirtyRect[] mergedDirtyRects,
        int modifiedTileCount)
    {
        if (_closing
            || lastDisplayableIndex < 0
            || lastDisplayableIndex >= batch.Count)
        {
            return false;
        }

        // Commit the merged dirty rectangles once for the whole batch.
        ScreenFrameReceivedEventArgs targetReceived = batch[lastDisplayableIndex];
        Guid sessionId = targetReceived.SessionId;
        CapturedScreenFrame targetFrame = targetReceived.Frame;
        int screenStride;
        int requiredBytes;
        bool applied = false;

        // An empty rectangle list, a missing or differently sized bitmap, or no established base
        // sequence all mean there is no surface to patch.
        if (mergedDirtyRects.Length == 0
            || _remoteTileBitmap is null
            || _remoteTileBitmap.PixelWidth != targetFrame.PixelWidth
            || _remoteTileBitmap.PixelHeight != targetFrame.PixelHeight
            || _remoteTileBaseFrameSequence <= 0)
        {
            return false;
        }

        // Rows in the scratch buffer are packed without padding, e.g. 1920 x 3 = 5,760 bytes per
        // row, so the stride is derived from the width.
        screenStride = checked(targetFrame.PixelWidth * 3);
        requiredBytes = checked(screenStride * targetFrame.PixelHeight);

        // If presentation throws, the tile surface is torn down, the image is cleared and the
        // placeholder is shown before the exception is rethrown.
        try
        {
            // The update runs only while this frame is still the current one.
            _operator.TryPresentCurrentFrame(
                sessionId,
                targetFrame.Sequence,
                () =>
                {
                    // The present gate is the one ResetRemoteTileSurface takes, so the scratch
                    // cannot be detached while this copy reads it.
                    lock (_remoteH264PresentGate)
                    {
                        // A concurrent reset may have cleared the scratch; no
                        // bitmap update follows in that case.
                        byte[]? presentBytes = _remoteH264PresentScratchBgr24;
                        if (presentBytes is null
                            || presentBytes.Length < requiredBytes)
                        {
                            return;
                        }

                        _remoteTileBitmap.Lock();
                        try
                        {
                            const int TileWidth = 64;
                            const int TileHeight = 64;
                            int columns = Bgr24TileDeltaEncoder.DivideRoundUp(
                                targetFrame.PixelWidth,
                                TileWidth);
                            int rows = Bgr24TileDeltaEncoder.DivideRoundUp(
                                targetFrame.PixelHeight,
                                TileHeight);
                            // The map holds, for each 64-pixel tile, the sequence of the last
                            // frame that wrote it; it is created filled with the base sequence.
                            long[] sequenceMap = EnsureRemoteTileSequenceMap(
                                targetFrame.PixelWidth,
                                targetFrame.PixelHeight,
                                TileWidth,
                                _remoteTileBaseFrameSequence);

                            // With many rectangles, publish one bounding dirty
                            // rectangle instead of one per rectangle.
                            const int MaxSeparateDirtyRects = 8;
                            // Example: nine rectangles are published as one bounding dirty
                            // rectangle, while eight or fewer are each added on their own.
                            bool coalesceDirty =
                                mergedDirtyRects.Length > MaxSeparateDirtyRects;
                            // Sentinels make the first rectangle set the bounds.
                            int dirtyLeft = int.MaxValue;
                            int dirtyTop = int.MaxValue;
                            int dirtyRight = 0;
                            int dirtyBottom = 0;

                            for (int rectIndex = 0;
                                 rectIndex < mergedDirtyRects.Length;
                                 rectIndex++)
                            {
                                ScreenDirtyRect rect = mergedDirtyRects[rectIndex];
                                // Source offset of the rectangle's top-left pixel in the packed
                                // buffer, e.g. (64, 128) at stride 5,760 gives 737,280 + 192 =
                                // 737,472.
                                CopyBgr24RectToRemoteBackBuffer(
                                    _remoteTileBitmap,
                                    presentBytes,
                                    checked(rect.Y * screenStride + rect.X * 3),
                                    screenStride,
                                    new Bgr24TileDeltaEncoder.TileDimensions(
                                        rect.X,
                                        rect.Y,
                                        rect.Width,
                                        rect.Height));

                                if (rect.Width > 0 && rect.Height > 0)
                                {
                                    int firstTileX = Math.Clamp(
                                        rect.X / TileWidth,
                                        0,
                                        columns - 1);
                                    int lastTileX = Math.Clamp(
                                        (rect.X + rect.Width - 1)
                                        / TileWidth,
                                        0,
                                        columns - 1);
                                    int firstTileY = Math.Clamp(
                                        rect.Y / TileHeight,
                                        0,
                                        rows - 1);
                                    int lastTileY = Math.Clamp(
                                        (rect.Y + rect.Height - 1)
                                        / TileHeight,
                                        0,
                                        rows - 1);

                                    for (int ty = firstTileY;
                                         ty <= lastTileY;
                                         ty++)
                                    {
                                        int rowOffset = ty * columns;
                                        for (int tx = firstTileX;
                                             tx <= lastTileX;
                                             tx++)
                                        {
                                            int tileIndex = rowOffset + tx;
                                            // The unsigned compare rejects negative and
                                            // out-of-range indices in a single test; sequences
                                            // only move forward and are never lowered.
                                            if ((uint)tileIndex
                                                    < (uint)sequenceMap.Length
                                                && targetFrame.Sequence
                                                    > sequenceMap[tileIndex])
                                            {
                                                sequenceMap[tileIndex] =
                                                    targetFrame.Sequence;
                                            }
                                        }
                                    }
                                }

                                if (coalesceDirty)
                                {
                                    if (rect.X < dirtyLeft)
                                    {
                                        dirtyLeft = rect.X;
                                    }

                                    if (rect.Y < dirtyTop)
                                    {
                                        dirtyTop = rect.Y;
                                    }

                                    int right = rect.X + rect.Width;
                                    int bottom = rect.Y + rect.Height;
                                    if (right > dirtyRight)
                                    {
                                        dirtyRight = right;
                                    }

                                    if (bottom > dirtyBottom)
                                    {
                                        dirtyBottom = bottom;
                                    }
                                }
                                else
                                {
                                    _remoteTileBitmap.AddDirtyRect(
                                        new Int32Rect(
                                            rect.X,
                                            rect.Y,
                                            rect.Width,
                                            rect.Height));
                                }
                            }

                            // The bounding rectangle is added only when it has positive width and
                            // height.
                            if (coalesceDirty
                                && dirtyRight > dirtyLeft
                                && dirtyBottom > dirtyTop)
                            {
                                _remoteTileBitmap.AddDirtyRect(
                                    new Int32Rect(
                                        dirtyLeft,
                                        dirtyTop,
                                        dirtyRight - dirtyLeft,
                                        dirtyBottom - dirtyTop));
                            }
                        }
                        finally
                        {
                            _remoteTileBitmap.Unlock();
                        }

                        // Another presentation path may have replaced the
                        // image source.
                        if (!ReferenceEquals(RemoteScreenImage.Source, _remoteTileBitmap))
                        {
                            RemoteScreenImage.Source = _remoteTileBitmap;
                        }

                        // The placeholder is hidden once remote pixels are visible.
                        RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
                        applied = true;
                    }
                });
        }
        catch
        {
            // Reset comes before clearing the image, so no stale bitmap stays in use.
            ResetRemoteTileSurface();
            RemoteScreenImage.Source = null;
            RemoteScreenPlaceholder.Visibility = Visibility.Visible;
            throw;
        }

        // The frames before the displayed one were decoded but never shown on their own; they are
        // still recorded as presented, and the shown frame carries the tile count that drives the
        // motion-scaling choice.
        if (applied)
        {
            for (int i = 0; i < lastDisplayableIndex; i++)
            {
                _operator.RecordFramePresented(batch[i].Frame);
            }

            MarkRemoteFramePresented(targetFrame, modifiedTileCount);
        }

        return applied;
    }

    /// <summary>
    /// Tears down all H.264 and tile presentation state. Both gates are always taken decode first,
    /// then present; any other code that holds both must use the same order.
    /// </summary>
    private void ResetRemoteTileSurface()
    {
        // Detach the decoder and scratch buffers under both gates, then
        // dispose and clear them outside the locks.
        MediaFoundationH264Decoder? decoderToDispose;
        byte[]? decodeScratchToClear;
        byte[]? presentScratchToClear;
        lock (_remoteH264DecodeGate)
        lock (_remoteH264PresentGate)
        {
            decoderToDispose = _remoteH264Decoder;
            decodeScratchToClear = _remoteH264DecodeScratchBgr24;
            presentScratchToClear = _remoteH264PresentScratchBgr24;
            _remoteH264Decoder = null;
            _remoteH264DecodeScratchBgr24 = null;
            _remoteH264PresentScratchBgr24 = null;
        }
        // Disposal and zeroing happen after the locks are released, so a slow decoder shutdown
        // does not hold up threads waiting on the gates.
        decoderToDispose?.Dispose();
        if (decodeScratchToClear is not null)
        {
            CryptographicOperations.ZeroMemory(decodeScratchToClear);
        }
        if (presentScratchToClear is not null)
        {
            CryptographicOperations.ZeroMemory(presentScratchToClear);
        }

        if (_remoteTileKeyFramePixels is not null)
        {
            CryptographicOperations.ZeroMemory(_remoteTileKeyFramePixels);
        }
        _remoteTileBitmap = null;
        _remoteTileKeyFramePixels = null;
        // Clearing the timestamp and the failure count means the next resync request is neither
        // throttled nor escalated.
        Interlocked.Exchange(ref _lastH264OnlyResyncTimestamp, 0);
        Interlocked.Exchange(
            ref _consecutiveH264OnlyResyncFailures,
            0);
        _remoteTileDirtyIndices.Clear();
        _remoteTileNextDirtyIndices.Clear();
        // A base sequence of 0 makes DisplayRemoteH264Batch refuse every batch until a new base is
        // established.
        _remoteTileBaseFrameSequence = 0L;
        _remoteTileLastSequence = null;
        _remoteTileLastSequenceTileSize = 0;
    }

    /// <summary>
    /// Returns the per-tile sequence map, reusing the existing one when the tile count and tile
    /// size match, and otherwise allocating a new one with every entry set to baseSequence.
    /// </summary>
    private long[] EnsureRemoteTileSequenceMap(
        int pixelWidth,
        int pixelHeight,
        int tileSize,
        long baseSequence)
    {
        int columns = Bgr24TileDeltaEncoder.DivideRoundUp(
            pixelWidth,
            tileSize);
        int rows = Bgr24TileDeltaEncoder.DivideRoundUp(
            pixelHeight,
            tileSize);
        int tileCount = checked(columns * rows);
        if (_remoteTileLastSequence is null
            || _remoteTileLastSequence.Length != tileCount
            || _remoteTileLastSequenceTileSize != tileSize)
        {
            _remoteTileLastSequence = new long[tileCount];
            _remoteTileLastSequenceTileSize = tileSize;
            Array.Fill(_remoteTileLastSequence, baseSequence);
        }

        return _remoteTileLastSequence;
    }

    /// <summary>
    /// Decodes a compressed whole-frame image into a frozen BitmapImage. OnLoad reads the stream
    /// completely inside EndInit, so disposing the stream at the end of the method is fine, and
    /// Freeze lets the image be used from another thread.
    /// </summary>
    private static BitmapImage DecodeRemoteFrame(CapturedScreenFrame frame)
    {
        using var stream = new MemoryStream(frame.ImageBytes, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Ask WIC to downscale large desktops so the long edge does not
        // exceed MaxRenderedFrameDimension.
        if (frame.PixelWidth >= frame.PixelHeight
            && frame.PixelWidth > MaxRenderedFrameDimension)
        {
            image.DecodePixelWidth = MaxRenderedFrameDimension;
        }
        else if (frame.PixelHeight > MaxRenderedFrameDimension)
        {
            image.DecodePixelHeight = MaxRenderedFrameDimension;
        }
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// A frame is displayable only while the window is open, the session is connected and the frame
    /// belongs to the current session.
    /// </summary>
    private bool CanDisplayRemoteFrame(
        ScreenFrameReceivedEventArgs receivedFrame)
        => !Volatile.Read(ref _closing)
           && _operator.State == RemoteSessionState.Connected
           && receivedFrame.SessionId == _operator.SessionId;

    /// <summary>
    /// Looks only at the last queued frame, treating it as the newest.
    /// </summary>
    private bool HasNewerPendingRemoteFrame(long frameSequence)
    {
        lock (_remoteFrameGate)
        {
            return _pendingRemoteFrames.Count > 0
                   && _pendingRemoteFrames[^1].Frame.Sequence > frameSequence;
        }
    }

    /// <summary>
    /// A frame with neither a tile patch nor an H.264 patch replaces the whole image, so queued
    /// patch work before it can be dropped.
    /// </summary>
    private bool HasPendingFullReplacementFrame()
    {
        lock (_remoteFrameGate)
        {
            for (int i = 0; i < _pendingRemoteFrames.Count; i++)
            {
                var candidate = _pendingRemoteFrames[i].Frame;
                if (candidate.TilePatch is null && candidate.H264Patch is null)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Shows a whole decoded image if its frame is still current, and recomputes the viewport only
    /// when the displayed size changed.
    /// </summary>
    private void DisplayRemoteFrame(
        ScreenFrameReceivedEventArgs receivedFrame,
        BitmapImage image)
    {
        if (_closing) return;

        bool layoutChanged = false;
        bool presented = _operator.TryPresentCurrentFrame(
            receivedFrame.SessionId,
            receivedFrame.Frame.Sequence,
            () =>
            {
                // Once a frame size is known, a motion-preview update is not
                // treated as a layout change.
                bool updatesOnlyMotionOverlay =
                    receivedFrame.Frame.IsMotionPreview
                    && _displayedRemoteFrameWidth > 0
                    && _displayedRemoteFrameHeight > 0;
                layoutChanged =
                    !updatesOnlyMotionOverlay
                    && (_displayedRemoteFrameWidth != image.PixelWidth
                    || _displayedRemoteFrameHeight != image.PixelHeight);
                RemoteScreenImage.Source = image;
                RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
                if (layoutChanged)
                {
                    _displayedRemoteFrameWidth = image.PixelWidth;
                    _displayedRemoteFrameHeight = image.PixelHeight;
                }
            });

        // Recompute the viewport only when the displayed size changed.
        if (presented && layoutChanged)
        {
            UpdateRemoteScreenViewport();
        }

        if (presented)
        {
            MarkRemoteFramePresented(receivedFrame.Frame);
        }
    }

    /// <summary>
    /// Bookkeeping after any presented frame. The default tile count of int.MaxValue makes callers
    /// that pass no count always exceed the 64-tile threshold below.
    /// </summary>
    private void MarkRemoteFramePresented(
        CapturedScreenFrame frame,
        int modifiedTileCount = int.MaxValue)
    {
        _operator.RecordFramePresented(frame);
        Interlocked.Increment(ref _presentedFramesInWindow);
        Interlocked.Exchange(
            ref _lastRemoteFrameReceivedUtcTicks,
            DateTime.UtcNow.Ticks);

        // Only shape names the detector supports are stored; the visible cursor changes only while
        // control is granted and the session is not ending.
        if (!string.IsNullOrEmpty(frame.CursorShape)
            && RemoteCursorShapeDetector.IsSupportedShapeName(
                frame.CursorShape))
        {
            _currentRemoteCursorShape = frame.CursorShape;
            if (!_operatorEnding
                && _operatorLocalEndCompletionMessage is null
                && _operator.GrantedPermissions.HasFlag(
                    SessionPermissions.ControlInput))
            {
                RemoteScreenImage.Cursor = RemoteCursorShapeDetector.ToWpfCursor(
                    _currentRemoteCursorShape);
            }
        }

        // Motion previews, and large desktops receiving full frames or many
        // changed tiles, switch to low-quality scaling while motion lasts.
        bool isLargeNativeSurface =
            frame.PixelWidth > 2560
            || frame.PixelHeight > 1600;
        if (frame.IsMotionPreview
            || (isLargeNativeSurface
                && ((frame.TilePatch is null && frame.H264Patch is null)
                    || modifiedTileCount > 64)))
        {
            BeginRemoteMotionPresentation();
        }
    }

    /// <summary>
    /// Switches the image to low-quality scaling once and restarts the sharpness timer on every
    /// call.
    /// </summary>
    private void BeginRemoteMotionPresentation()
    {
        if (!_remoteMotionScalingActive)
        {
            _remoteMotionScalingActive = true;
            RenderOptions.SetBitmapScalingMode(
                RemoteScreenImage,
                BitmapScalingMode.LowQuality);
        }

        // Every new update restarts the sharpness timer, so high-quality
        // scaling resumes only once updates settle.
        _remoteSharpnessTimer.Stop();
        _remoteSharpnessTimer.Start();
    }

    /// <summary>
    /// The event may come from a non-UI thread, so the display update is queued on the dispatcher.
    /// </summary>
    private void Operator_PermissionsChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(SetOperatorPermissionDisplay);
    }

    /// <summary>
    /// Sets the control status text, button states and cursor for one of three states:
    /// auto-reconnecting, ending, or connected with the granted permissions. The first two disable
    /// every remote action and show a wait cursor.
    /// </summary>
    private void SetOperatorPermissionDisplay()
    {
        if (_operatorAutoReconnecting)
        {
            OperatorControlStatusText.Text = "↻  재연결 중";
            RemotePasteClipboardButton.IsEnabled = false;
            RemoteSendFileButton.IsEnabled = false;
            RemoteSpecialKeysButton.IsEnabled = false;
            RemoteMonitorCombo.IsEnabled = false;
            RemoteScreenImage.Cursor = Cursors.Wait;
            ResetRemoteKeyboardState();
            UpdateRemoteInputStatus();
            UpdateGlobalSessionBanner();
            return;
        }

        if (_operatorEnding || _operatorLocalEndCompletionMessage is not null)
        {
            OperatorControlStatusText.Text = "●  종료 중";
            RemotePasteClipboardButton.IsEnabled = false;
            RemoteSendFileButton.IsEnabled = false;
            RemoteSpecialKeysButton.IsEnabled = false;
            RemoteMonitorCombo.IsEnabled = false;
            RemoteScreenImage.Cursor = Cursors.Wait;
            ResetRemoteKeyboardState();
            UpdateRemoteInputStatus();
            UpdateGlobalSessionBanner();
            return;
        }

        var permissions = _operator.GrantedPermissions;
        bool canControl = permissions.HasFlag(
            SessionPermissions.ControlInput);

        OperatorControlStatusText.Text = canControl ? "↖  제어 중" : "◉  보기 전용";
        RemotePasteClipboardButton.IsEnabled = canControl;
        // File sending needs input control, the file transfer feature flag and no transfer already
        // in progress.
        RemoteSendFileButton.IsEnabled = canControl
                                         && _operator.FileTransferV1Enabled
                                         && !_fileTransferInProgress;
        RemoteSpecialKeysButton.IsEnabled =
            _operator.State == RemoteSessionState.Connected;
        RemoteMonitorCombo.IsEnabled =
            _operator.State == RemoteSessionState.Connected
            && _operator.MultiMonitorV1Enabled;
        RemoteScreenImage.Cursor = canControl
                                   ? RemoteCursorShapeDetector.ToWpfCursor(
                                       _currentRemoteCursorShape)
                                   : Cursors.No;
        // Losing control stops the input sender and resets keyboard state, so no input is sent
        // after permission is withdrawn.
        if (!canControl)
        {
            StopRemoteInputSender();
            ResetRemoteKeyboardState();
        }
        UpdateOperatorTransferModeDisplay();
        UpdateRemoteInputStatus();
        UpdateGlobalSessionBanner();
    }

    /// <summary>
    /// During auto-reconnect the end button cancels the reconnect attempt instead of ending a
    /// session.
    /// </summary>
    private async void EndOperatorSession_Click(object sender, RoutedEventArgs e)
    {
        if (_operatorAutoReconnecting)
        {
            CancelQuietly(_operatorAutoReconnectCancellation);
            return;
        }

        await EndOperatorSessionAsync();
    }

    /// <summary>
    /// Ends a connected session from the operator side. The checks make repeated clicks, a session
    /// already ending, or a disconnected session return without effect.
    /// </summary>
    private async Task EndOperatorSessionAsync()
    {
        if (_operatorAutoReconnecting)
        {
            CancelQuietly(_operatorAutoReconnectCancellation);
            return;
        }

        if (_operatorEnding
            || _operatorLocalEndCompletionMessage is not null
            || _operator.State != RemoteSessionState.Connected)
        {
            return;
        }

        // The completion message is set before awaiting, so a SessionEnded event raised during
        // EndAsync treats the end as local.
        _operatorEnding = true;
        _operatorLocalEndCompletionMessage = "원격 연결을 안전하게 종료했습니다.";
        ShowOperatorEndingVisuals("연결을 안전하게 종료하는 중입니다…");

        try
        {
            await _operator.EndAsync("지원자가 연결을 종료했습니다.");
        }
        catch (Exception exception)
        {
            // The ending state is rolled back only when the session did not reach Ending or Ended;
            // otherwise the completion message is kept for the end handler.
            if (_operator.State is not RemoteSessionState.Ending
                    and not RemoteSessionState.Ended)
            {
                _operatorLocalEndCompletionMessage = null;
                _operatorEnding = false;
                RestoreOperatorConnectedVisuals();
                ShowToast(
                    "연결 종료 중 오류가 발생했습니다: "
                    + FriendlyError(exception));
            }
        }
        finally
        {
            // _operatorEnding is always cleared, while the completion message stays set after a
            // successful end.
            _operatorEnding = false;
        }
    }

    /// <summary>
    /// Queues the UI cleanup on the dispatcher and discards the task;
    /// FinalizeOperatorSessionUiAsync catches its own non-fatal exceptions.
    /// </summary>
    private void Operator_SessionEnded(
        object? sender,
        RemoteSessionEndedEventArgs e)
    {
        Dispatcher.BeginInvoke(
            DispatcherPriority.Normal,
            () => _ = FinalizeOperatorSessionUiAsync(e));
    }

    /// <summary>
    /// Runs after a session ends: it may try a managed auto-reconnect, otherwise records history,
    /// fades out the connected view, resets the visuals, shows a message and may queue an update
    /// check.
    /// </summary>
    private async Task FinalizeOperatorSessionUiAsync(
        RemoteSessionEndedEventArgs e)
    {
        try
        {
            // During window close or an active auto-reconnect, cleanup is left to those paths.
            if (_closing || _operatorAutoReconnecting)
            {
                return;
            }

            if (e.Error is not null)
            {
                AgentDiagnosticsLog.WriteException(
                    "OperatorSessionEnded",
                    e.Error,
                    $"Reason={e.Reason}");
            }

            // Snapshot the completion state before the visuals are reset.
            string? completionMessage = _operatorLocalEndCompletionMessage;
            bool hasSession = _operatorSessionStartedAt is not null;
            // No session start time, a hidden view and no local end mean there is nothing to clean
            // up.
            if (!hasSession
                && OperatorConnectedView.Visibility != Visibility.Visible
                && completionMessage is null)
            {
                return;
            }

            // A reconnect is attempted only while the view is visible and the policy allows it;
            // success, or the window closing during the attempt, skips the normal cleanup.
            if (OperatorConnectedView.Visibility == Visibility.Visible
                && AutoReconnectPolicy.ShouldAttemptManagedAutoReconnect(
                    _closing,
                    _operatorEnding,
                    completionMessage is not null,
                    e.Error,
                    _operatorStartedFromManagedDevices,
                    _lastConnectedManagedDevice,
                    _managementClient is not null
                        && _managementConfiguration?.OperatorCredential
                               is not null)
                && (await TryAutoReconnectManagedSessionAsync(
                    _lastConnectedManagedDevice,
                    _lastManagedRequestControl)
                    || _closing))
            {
                return;
            }

            // The history label depends on an error first, then on whether the end was local.
            RecordOperatorHistory(e.Error is null
                ? completionMessage is null ? "종료" : "완료"
                : "오류");

            bool wasVisible = OperatorConnectedView.Visibility == Visibility.Visible;
            if (wasVisible)
            {
                ShowOperatorEndingVisuals(
                    e.Error is null
                        ? completionMessage is null
                            ? "상대방이 연결을 종료했습니다."
                            : "연결을 안전하게 종료하는 중입니다…"
                        : "보안 연결이 중단됐습니다.");

                // Let the ending status and overlay render first.
                await Dispatcher.Yield(DispatcherPriority.Render);
                await FadeOutAsync(OperatorConnectedView);
            }

            // The managed-devices flag is captured before it is cleared so the managed page can be
            // reopened afterwards.
            bool restoreManagedDevices = _operatorStartedFromManagedDevices;
            _operatorStartedFromManagedDevices = false;
            _lastConnectedManagedDevice = null;
            _operatorLocalEndCompletionMessage = null;
            _operatorEnding = false;
            ResetOperatorVisuals();
            RestoreOpacity(OperatorConnectedView);
            if (restoreManagedDevices) ShowPage("Managed");
            if (wasVisible)
            {
                string message = e.Error is null
                    ? completionMessage ?? "상대방과의 연결이 종료됐습니다."
                    : "보안 연결이 중단됐습니다: "
                      + FriendlyError(e.Error);
                ShowToast(message);
            }
            // Both branches queue the same non-manual update check: a deferred update always
            // triggers it, and otherwise a visible session ending does.
            if (_pendingDeferredUpdate && !_closing)
            {
                QueueAutoUpdateCheckAsync(manual: false);
            }
            else if (wasVisible && !_closing)
            {
                QueueAutoUpdateCheckAsync(manual: false);
            }
        }
        catch (Exception exception)
        when (!IsFatalException(exception))
        {
            // If cleanup fails, the session flags and visuals are still reset so the window does
            // not stay in an ending state.
            _operatorStartedFromManagedDevices = false;
            _lastConnectedManagedDevice = null;
            _operatorLocalEndCompletionMessage = null;
            _operatorEnding = false;
            ResetOperatorVisuals();
            RestoreOpacity(OperatorConnectedView);
            ShowToast("종료 화면을 정리하는 중 오류가 발생했습니다: "
                      + FriendlyError(exception));
        }
    }
}
