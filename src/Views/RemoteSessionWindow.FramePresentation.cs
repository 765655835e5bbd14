/*
 * Displays received remote screen frames in the operator window and keeps the controls around them
 * in step with session state. H.264 batches are reduced to tile-aligned dirty rectangles and
 * copied from a decoded BGR24 scratch buffer into the tile bitmap. Full frames are decoded into
 * frozen images. Both paths hand a callback to _operator.TryPresentCurrentFrame and then call
 * MarkRemoteFramePresented. That call records the frame, counts it toward the FPS window read by
 * UpdateOperatorConnectionHealth, applies the remote cursor shape and may switch to low-quality
 * scaling. The remaining methods drive the permission-dependent buttons, the transfer-mode badge,
 * the telemetry line, the monitor selector and file drops from the session state.
 */
using Microsoft.Win32;
using RemoteSupport.App.Services;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RemoteSupport.App.Views;

/// <summary>
/// 운영자 콘솔에서 고객 PC 화면을 띄우는 전용 창.
/// 운영자 본인의 PC에서 실행되며, 수신된 화면 프레임을 표시하고
/// 조작 권한이 있으면 마우스/키보드 입력을 캡처해 전달만 한다.
/// </summary>
public partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Marks every 64-pixel tile touched by frames 0 through lastDisplayableIndex, then turns each
    /// row's runs of marked tiles into one rectangle clipped to the frame. modifiedTileCount is the
    /// number of distinct marked tiles. An empty array means nothing changed. Example: a 1920x1080
    /// frame gives 30 columns and 17 rows (1080/64 rounded up), so 510 tiles.
    /// </summary>
    private static ScreenDirtyRect[] BuildMergedH264DirtyRects(
        IReadOnlyList<ScreenFrameReceivedEventArgs> batch,
        int lastDisplayableIndex,
        int pixelWidth,
        int pixelHeight,
        out int modifiedTileCount)
    {
        const int tileSize = 64;
        int tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(pixelWidth, tileSize);
        int tileRows = Bgr24TileDeltaEncoder.DivideRoundUp(pixelHeight, tileSize);
        int gridLength = tileColumns * tileRows;
        bool[] modifiedTiles = new bool[gridLength];
        modifiedTileCount = 0;

        for (int index = 0; index <= lastDisplayableIndex; index++)
        {
            ScreenH264FramePatch? framePatch = batch[index].Frame.H264Patch;
            // A silent reference seed contributes no tiles, but the frames after it are still
            // scanned.
            if (framePatch?.IsSilentReferenceSeed == true)
            {
                continue;
            }

            IReadOnlyList<ScreenDirtyRect>? dirtyRects = framePatch?.DirtyRects;
            // A frame with no dirty rectangle list, or an empty one, counts as a whole-screen
            // change.
            if (dirtyRects is null || dirtyRects.Count == 0)
            {
                for (int tileIndex = 0; tileIndex < gridLength; tileIndex++)
                {
                    if (!modifiedTiles[tileIndex])
                    {
                        modifiedTiles[tileIndex] = true;
                        modifiedTileCount++;
                    }
                }

                // Every tile is already marked at this point, so later frames in the batch cannot
                // add anything.
                break;
            }

            for (int rectIndex = 0; rectIndex < dirtyRects.Count; rectIndex++)
            {
                ScreenDirtyRect dirty = dirtyRects[rectIndex];
                // Empty or negative sizes are skipped because the end-tile formula below would
                // land before the start tile.
                if (dirty.Width <= 0 || dirty.Height <= 0)
                {
                    continue;
                }

                // The end tile uses the last covered pixel. Example: X=100 and Width=50 give tiles
                // 100/64=1 through 149/64=2. Clamping keeps rectangles that reach outside the
                // frame inside the grid.
                int left = Math.Clamp(dirty.X / tileSize, 0, tileColumns - 1);
                int right = Math.Clamp((dirty.X + dirty.Width - 1) / tileSize, 0, tileColumns - 1);
                int top = Math.Clamp(dirty.Y / tileSize, 0, tileRows - 1);
                int bottom = Math.Clamp((dirty.Y + dirty.Height - 1) / tileSize, 0, tileRows - 1);
                for (int row = top; row <= bottom; row++)
                {
                    int rowStart = row * tileColumns;
                    for (int column = left; column <= right; column++)
                    {
                        int tileIndex = rowStart + column;
                        if (modifiedTiles[tileIndex])
                        {
                            continue;
                        }

                        modifiedTiles[tileIndex] = true;
                        modifiedTileCount++;
                    }
                }
            }
        }

        if (modifiedTileCount == 0)
        {
            return [];
        }

        // The capacity only assumes about one run per row; rows with gaps produce more entries and
        // the list grows.
        List<ScreenDirtyRect> mergedDirtyRects = new(tileRows);
        for (int row = 0; row < tileRows; row++)
        {
            int rowStart = row * tileColumns;
            int column = 0;
            while (column < tileColumns)
            {
                if (!modifiedTiles[rowStart + column])
                {
                    column++;
                    continue;
                }

                // column now scans forward to the first unmarked tile, so the run covers columns
                // runStart to column-1.
                int runStart = column;
                column++;
                while (column < tileColumns && modifiedTiles[rowStart + column])
                {
                    column++;
                }

                int rectX = runStart * tileSize;
                int rectY = row * tileSize;
                // The Min trims the last partial tile. Example: on a 1920-pixel row, a run of
                // tiles 28–29 starts at X=1792 and gets width min(128, 128)=128. On row 16 of a
                // 1080-pixel frame, the height is min(1080-1024, 64)=56.
                int rectWidth = Math.Min(pixelWidth - rectX, (column - runStart) * tileSize);
                int rectHeight = Math.Min(pixelHeight - rectY, tileSize);
                if (rectWidth > 0 && rectHeight > 0)
                {
                    mergedDirtyRects.Add(new ScreenDirtyRect(rectX, rectY, rectWidth, rectHeight));
                }
            }
        }

        return mergedDirtyRects.ToArray();
    }

    /// <summary>
    /// Copies the merged rectangles of the batch's last displayable frame from
    /// _remoteH264PresentScratchBgr24 into the tile bitmap. The scratch buffer is read as that
    /// frame's full BGR24 image with stride PixelWidth*3. Returns false without drawing when the
    /// window is closing, the index is out of range, nothing changed, no tile surface exists, the
    /// base sequence is not positive, or the frame size differs from the bitmap.
    /// </summary>
    private bool DisplayRemoteH264Batch(
        IReadOnlyList<ScreenFrameReceivedEventArgs> batch,
        int lastDisplayableIndex,
        ScreenDirtyRect[] mergedDirtyRects,
        int modifiedTileCount)
    {
        if (_closing ||
            lastDisplayableIndex < 0 ||
            lastDisplayableIndex >= batch.Count ||
            mergedDirtyRects.Length == 0 ||
            _remoteTileBitmap is null ||
            _remoteTileBaseFrameSequence <= 0)
        {
            return false;
        }

        ScreenFrameReceivedEventArgs targetReceived = batch[lastDisplayableIndex];
        CapturedScreenFrame targetFrame = targetReceived.Frame;
        if (targetFrame.PixelWidth != _remoteTileBitmap.PixelWidth ||
            targetFrame.PixelHeight != _remoteTileBitmap.PixelHeight)
        {
            return false;
        }

        // These checked products throw on overflow before the try block, so such a failure does
        // not tear down the surface.
        int screenStride = checked(targetFrame.PixelWidth * 3);
        int requiredBytes = checked(screenStride * targetFrame.PixelHeight);
        bool applied = false;
        try
        {
            // applied is only set inside the callback, so the method returns false when
            // TryPresentCurrentFrame does not run it.
            _operator.TryPresentCurrentFrame(targetReceived.SessionId, targetFrame.Sequence, () =>
            {
                // The present gate is the one ResetRemoteTileSurface holds while it detaches the
                // scratch buffer, so the buffer cannot vanish mid-copy.
                lock (_remoteH264PresentGate)
                {
                    byte[]? scratch = _remoteH264PresentScratchBgr24;
                    // A missing or undersized scratch buffer leaves the frame unpresented and
                    // applied false.
                    if (scratch is null || scratch.Length < requiredBytes)
                    {
                        return;
                    }

                    // Rectangle copies and AddDirtyRect calls happen between Lock and Unlock; the
                    // finally block unlocks even if a copy throws.
                    _remoteTileBitmap.Lock();
                    try
                    {
                        int tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(targetFrame.PixelWidth, 64);
                        int tileRows = Bgr24TileDeltaEncoder.DivideRoundUp(targetFrame.PixelHeight, 64);
                        // The map holds, for each 64-pixel tile, the newest frame sequence written
                        // into it, seeded with the base sequence when it is created.
                        long[] tileSequenceMap = EnsureRemoteTileSequenceMap(targetFrame.PixelWidth,
                                                                             targetFrame.PixelHeight,
                                                                             64,
                                                                             _remoteTileBaseFrameSequence);
                        // With more than 8 rectangles, a single bounding dirty rectangle is added
                        // instead. Example: (0,0,64,64) and (640,128,64,64) become (0,0,704,192).
                        bool coalesceDirty = mergedDirtyRects.Length > 8;
                        int dirtyLeft = int.MaxValue;
                        int dirtyTop = int.MaxValue;
                        int dirtyRight = 0;
                        int dirtyBottom = 0;
                        for (int index = 0; index < mergedDirtyRects.Length; index++)
                        {
                            ScreenDirtyRect dirty = mergedDirtyRects[index];
                            // The source offset is the rectangle's first byte in the scratch
                            // buffer. Example: X=128 and Y=64 in a 1920-wide frame give 64*5760 +
                            // 384 = 369,024.
                            CopyBgr24RectToRemoteBackBuffer(
                                _remoteTileBitmap,
                                scratch,
                                checked((dirty.Y * screenStride) + (dirty.X * 3)),
                                screenStride,
                                new Bgr24TileDeltaEncoder.TileDimensions(dirty.X, dirty.Y, dirty.Width, dirty.Height));
                            if (dirty.Width > 0 && dirty.Height > 0)
                            {
                                int left = Math.Clamp(dirty.X / 64,
                                                      0,
                                                      tileColumns - 1);
                                int right = Math.Clamp((dirty.X + dirty.Width - 1) / 64,
                                                       0,
                                                       tileColumns - 1);
                                int top = Math.Clamp(dirty.Y / 64,
                                                     0,
                                                     tileRows - 1);
                                int bottom = Math.Clamp((dirty.Y + dirty.Height - 1) / 64,
                                                        0,
                                                        tileRows - 1);
                                for (int row = top; row <= bottom; row++)
                                {
                                    int rowStart = row * tileColumns;
                                    for (int column = left; column <= right; column++)
                                    {
                                        int tileIndex = rowStart + column;
                                        // The unsigned comparison rejects both negative and
                                        // too-large indices in a single test. A tile's sequence
                                        // only ever rises, so an older frame never overwrites a
                                        // newer mark.
                                        if ((uint)tileIndex < (uint)tileSequenceMap.Length &&
                                            targetFrame.Sequence > tileSequenceMap[tileIndex])
                                        {
                                            tileSequenceMap[tileIndex] = targetFrame.Sequence;
                                        }
                                    }
                                }
                            }
                            if (coalesceDirty)
                            {
                                dirtyLeft = Math.Min(dirtyLeft, dirty.X);
                                dirtyTop = Math.Min(dirtyTop, dirty.Y);
                                dirtyRight = Math.Max(dirtyRight, dirty.X + dirty.Width);
                                dirtyBottom = Math.Max(dirtyBottom, dirty.Y + dirty.Height);
                            }
                            else
                            {
                                _remoteTileBitmap.AddDirtyRect(new Int32Rect(dirty.X,
                                                                             dirty.Y,
                                                                             dirty.Width,
                                                                             dirty.Height));
                            }
                        }

                        // Guards against an empty or inverted box before it reaches AddDirtyRect.
                        if (coalesceDirty && dirtyRight > dirtyLeft && dirtyBottom > dirtyTop)
                        {
                            _remoteTileBitmap.AddDirtyRect(new Int32Rect(dirtyLeft,
                                                                         dirtyTop,
                                                                         dirtyRight - dirtyLeft,
                                                                         dirtyBottom - dirtyTop));
                        }
                    }
                    finally
                    {
                        _remoteTileBitmap.Unlock();
                    }

                    // The viewport is recomputed only when the image first switches to the tile
                    // bitmap, not on every batch.
                    if (!ReferenceEquals(RemoteScreenImage.Source, _remoteTileBitmap))
                    {
                        RemoteScreenImage.Source = _remoteTileBitmap;
                        UpdateRemoteScreenViewport();
                    }
                    RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
                    applied = true;
                }
            });
        }
        catch
        {
            // Any failure inside presentation drops the whole tile surface and shows the
            // placeholder before rethrowing, so a half-written bitmap is never kept on screen.
            ResetRemoteTileSurface();
            RemoteScreenImage.Source = null;
            RemoteScreenPlaceholder.Visibility = Visibility.Visible;
            throw;
        }

        if (applied)
        {
            // The earlier frames are only recorded with the operator. Just the target frame goes
            // through MarkRemoteFramePresented, so the FPS count, cursor and motion mode advance
            // once per batch.
            for (int index = 0; index < lastDisplayableIndex; index++)
            {
                _operator.RecordFramePresented(batch[index].Frame);
            }

            MarkRemoteFramePresented(targetFrame, modifiedTileCount);
        }

        return applied;
    }

    /// <summary>
    /// Detaches the decoder and both scratch buffers under the decode gate and then the present
    /// gate. Disposal and zeroing happen after both locks are released. Any other code that takes
    /// both gates must use the same nesting order, or the two could deadlock.
    /// </summary>
    private void ResetRemoteTileSurface()
    {
        MediaFoundationH264Decoder? decoder;
        byte[]? decodeScratch;
        byte[]? presentScratch;
        lock (_remoteH264DecodeGate)
        {
            lock (_remoteH264PresentGate)
            {
                decoder = _remoteH264Decoder;
                decodeScratch = _remoteH264DecodeScratchBgr24;
                presentScratch = _remoteH264PresentScratchBgr24;
                _remoteH264Decoder = null;
                _remoteH264DecodeScratchBgr24 = null;
                _remoteH264PresentScratchBgr24 = null;
            }
        }
        decoder?.Dispose();
        if (decodeScratch is not null)
        {
            // The buffers are zeroed before their references are dropped, so screen pixels do not
            // linger in released memory.
            CryptographicOperations.ZeroMemory(decodeScratch);
        }
        if (presentScratch is not null)
        {
            CryptographicOperations.ZeroMemory(presentScratch);
        }
        // The key-frame pixel buffer is cleared in place without either gate.
        if (_remoteTileKeyFramePixels is not null)
        {
            CryptographicOperations.ZeroMemory(_remoteTileKeyFramePixels);
        }
        _remoteTileBitmap = null;
        _remoteTileKeyFramePixels = null;
        Interlocked.Exchange(ref _lastH264OnlyResyncTimestamp, 0);
        Interlocked.Exchange(ref _consecutiveH264OnlyResyncFailures, 0);
        _remoteTileDirtyIndices.Clear();
        _remoteTileNextDirtyIndices.Clear();
        // A base sequence of 0 makes DisplayRemoteH264Batch refuse to draw until the surface is
        // set up again.
        _remoteTileBaseFrameSequence = 0;
        _remoteTileLastSequence = null;
        // Clearing the map and its tile size forces EnsureRemoteTileSequenceMap to build a fresh
        // array on the next call.
        _remoteTileLastSequenceTileSize = 0;
    }

    /// <summary>
    /// Reuses the stored map while its length and tile size still match. Otherwise it allocates a
    /// new map filled with baseSequence, which is only used at creation. Example: 1920x1080 at tile
    /// size 64 gives 30*17 = 510 entries.
    /// </summary>
    private long[] EnsureRemoteTileSequenceMap(int pixelWidth,
                                               int pixelHeight,
                                               int tileSize,
                                               long baseSequence)
    {
        int tileColumns = Bgr24TileDeltaEncoder.DivideRoundUp(pixelWidth, tileSize);
        int tileRows = Bgr24TileDeltaEncoder.DivideRoundUp(pixelHeight, tileSize);
        int gridLength = checked(tileColumns * tileRows);
        if (_remoteTileLastSequence is null ||
            _remoteTileLastSequence.Length != gridLength ||
            _remoteTileLastSequenceTileSize != tileSize)
        {
            _remoteTileLastSequence = new long[gridLength];
            _remoteTileLastSequenceTileSize = tileSize;
            Array.Fill(_remoteTileLastSequence, baseSequence);
        }

        return _remoteTileLastSequence;
    }

    /// <summary>
    /// Returns a frozen image built from the frame's encoded bytes.
    /// </summary>
    private static BitmapImage DecodeRemoteFrame(CapturedScreenFrame frame)
    {
        using MemoryStream stream = new(frame.ImageBytes, writable: false);
        // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream at the end
        // of the method is fine. Freeze makes the image read-only and usable from other threads.
        BitmapImage image = new();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // 렌더 상한보다 큰 원격 화면은 장변이 MaxRenderedFrameDimension이 되도록
        // 내려서 디코딩해 메모리 사용량을 안정적으로 유지한다.
        if (frame.PixelWidth >= frame.PixelHeight && frame.PixelWidth > MaxRenderedFrameDimension)
        {
            // Setting only one decode dimension lets WPF keep the aspect ratio. A square image
            // takes this width branch.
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

    private bool CanDisplayRemoteFrame(ScreenFrameReceivedEventArgs receivedFrame)
    {
        // All three checks must hold: the window is not closing, the session is connected, and the
        // frame belongs to the current session id.
        return !Volatile.Read(ref _closing)
               && _operator.State == RemoteSessionState.Connected
               && receivedFrame.SessionId == _operator.SessionId;
    }

    private bool HasNewerPendingRemoteFrame(long frameSequence)
    {
        lock (_remoteFrameGate)
        {
            // Only the last pending entry is compared with the given sequence.
            return _pendingRemoteFrames.Count > 0
                   && _pendingRemoteFrames[^1].Frame.Sequence > frameSequence;
        }
    }

    private bool HasPendingFullReplacementFrame()
    {
        lock (_remoteFrameGate)
        {
            for (int index = 0; index < _pendingRemoteFrames.Count; index++)
            {
                // A frame with neither a tile patch nor an H.264 patch carries a complete image,
                // which counts as a full replacement.
                if (_pendingRemoteFrames[index].Frame.TilePatch is null &&
                    _pendingRemoteFrames[index].Frame.H264Patch is null)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Shows a decoded full image. layoutChanged is computed inside the callback and read after it,
    /// so the viewport is updated outside the present call.
    /// </summary>
    private void DisplayRemoteFrame(ScreenFrameReceivedEventArgs receivedFrame, BitmapImage image)
    {
        if (_closing)
        {
            return;
        }
        bool layoutChanged = false;
        bool applied = _operator.TryPresentCurrentFrame(receivedFrame.SessionId, receivedFrame.Frame.Sequence, () =>
        {
            // A motion preview keeps the current displayed size, so a preview decoded at another
            // size does not reset the zoom.
            bool preservePreviewedZoom = receivedFrame.Frame.IsMotionPreview &&
                                         _displayedRemoteFrameWidth > 0 &&
                                         _displayedRemoteFrameHeight > 0;
            layoutChanged = !preservePreviewedZoom &&
                            (_displayedRemoteFrameWidth != image.PixelWidth ||
                             _displayedRemoteFrameHeight != image.PixelHeight);
            RemoteScreenImage.Source = image;
            RemoteScreenPlaceholder.Visibility = Visibility.Collapsed;
            if (layoutChanged)
            {
                _displayedRemoteFrameWidth = image.PixelWidth;
                _displayedRemoteFrameHeight = image.PixelHeight;
            }
        });
        if (applied && layoutChanged)
        {
            UpdateRemoteScreenViewport();
        }
        // The frame is recorded only when the callback actually ran.
        if (applied) MarkRemoteFramePresented(receivedFrame.Frame);
    }

    /// <summary>
    /// The default of int.MaxValue makes full-image frames count as a large change for the motion
    /// test below.
    /// </summary>
    private void MarkRemoteFramePresented(
        CapturedScreenFrame frame,
        int modifiedTileCount = int.MaxValue)
    {
        _operator.RecordFramePresented(frame);
        Interlocked.Increment(ref _presentedFramesInWindow);
        Interlocked.Exchange(ref _lastRemoteFrameReceivedUtcTicks, DateTime.UtcNow.Ticks);
        // A cursor shape is kept only if the detector supports it. It is shown only with
        // ControlInput and while the session is not ending.
        if (!string.IsNullOrEmpty(frame.CursorShape) &&
            RemoteCursorShapeDetector.IsSupportedShapeName(frame.CursorShape))
        {
            _currentRemoteCursorShape = frame.CursorShape;
            if (!_operatorEnding && _operatorLocalEndCompletionMessage is null &&
                _operator.GrantedPermissions.HasFlag(SessionPermissions.ControlInput))
            {
                RemoteScreenImage.Cursor =
                    RemoteCursorShapeDetector.ToWpfCursor(_currentRemoteCursorShape);
            }
        }

        // Motion mode starts for previews, or for frames over 2560x1600 that either carry a full
        // image or touched more than 64 tiles. Example: a 3840x2160 H.264 batch with 40 tiles does
        // not trigger it; one with 100 tiles does.
        bool highResolution = frame.PixelWidth > 2560 || frame.PixelHeight > 1600;
        bool frameNeedsMotionSupport = frame.TilePatch is not null || frame.H264Patch is not null;
        if (frame.IsMotionPreview || (highResolution && (!frameNeedsMotionSupport || modifiedTileCount > 64)))
        {
            BeginRemoteMotionPresentation();
        }
    }

    /// <summary>
    /// Low-quality scaling is set once per motion phase. Every call restarts the sharpness timer,
    /// which pushes its next tick further out while frames keep arriving.
    /// </summary>
    private void BeginRemoteMotionPresentation()
    {
        if (!_remoteMotionScalingActive)
        {
            _remoteMotionScalingActive = true;
            RenderOptions.SetBitmapScalingMode(RemoteScreenImage, BitmapScalingMode.LowQuality);
        }
        _remoteSharpnessTimer.Stop();
        _remoteSharpnessTimer.Start();
    }

    private void Operator_PermissionsChanged(object? sender, EventArgs e)
    {
        // 이벤트가 백그라운드 스레드에서 올 수 있으니 UI 스레드로 마샬한다.
        Dispatcher.BeginInvoke(SetOperatorPermissionDisplay);
    }

    /// <summary>
    /// While reconnecting or ending, every session control is disabled, the wait cursor is shown
    /// and keyboard state is reset. Otherwise the controls follow the granted permissions and
    /// feature flags.
    /// </summary>
    private void SetOperatorPermissionDisplay()
    {
        if (_operatorAutoReconnecting || _operatorEnding ||
            _operatorLocalEndCompletionMessage is not null)
        {
            RemotePasteClipboardButton.IsEnabled = false;
            RemoteSendFileButton.IsEnabled = false;
            RemoteSpecialKeysButton.IsEnabled = false;
            RemoteMonitorCombo.IsEnabled = false;
            RemoteScreenImage.Cursor = Cursors.Wait;
            ResetRemoteKeyboardState();
            RefreshTelemetrySummary();
            return;
        }

        bool canControl = _operator.GrantedPermissions.HasFlag(SessionPermissions.ControlInput);
        RemotePasteClipboardButton.IsEnabled = canControl;
        RemoteSendFileButton.IsEnabled = canControl &&
                                         _operator.FileTransferV1Enabled &&
                                         !_fileTransferInProgress;
        RemoteSpecialKeysButton.IsEnabled = _operator.State == RemoteSessionState.Connected;
        RemoteMonitorCombo.IsEnabled = _operator.State == RemoteSessionState.Connected &&
                                       _operator.MultiMonitorV1Enabled;
        RemoteScreenImage.Cursor = canControl
            ? RemoteCursorShapeDetector.ToWpfCursor(_currentRemoteCursorShape)
            : Cursors.No;
        // Losing ControlInput stops the input sender and clears held keys, so no input stays
        // pending after control is withdrawn.
        if (!canControl)
        {
            StopRemoteInputSender();
            ResetRemoteKeyboardState();
        }
        UpdateOperatorTransferModeDisplay();
        RefreshTelemetrySummary();
    }

    /// <summary>
    /// Picks the badge from the transfer mode. Inside tile mode, the H.264 hybrid flag, then the
    /// WebRTC flag, then active UDP choose the label; without H.264, the copy-rect flag picks V4 or
    /// V3.
    /// </summary>
    private void UpdateOperatorTransferModeDisplay()
    {
        if (_operator.State != RemoteSessionState.Connected)
        {
            OperatorTransferModeText.Text = "연결 준비";
            OperatorTransferModeText.Foreground = PendingBadgeForegroundBrush;
            OperatorTransferModeBadge.Background = PendingBadgeBackgroundBrush;
            OperatorTransferModeBadge.ToolTip = null;
            return;
        }

        if (_operator.ScreenTransferMode == ScreenTransferMode.TileDeltaBgr24V1)
        {
            OperatorTransferModeBadge.Background = AccelBadgeBackgroundBrush;
            OperatorTransferModeText.Foreground = AccelBadgeForegroundBrush;
            if (_operator.H264HybridStreamV1Enabled)
            {
                bool udpActive = _operator.IsUdpMediaTransportActive;
                if (_operator.WebRtcTransportV1Enabled)
                {
                    OperatorTransferModeText.Text = udpActive ? "⚡ V6 UDP" : "⚡ V6 H.264";
                    OperatorTransferModeBadge.ToolTip = udpActive
                        ? "WebRTC V6 · E2EE UDP-FEC H.264 상시 스트리밍 및 1:1 선명 자동 복원 활성"
                        : "WebRTC V6 · TURN-TCP H.264 스트리밍 및 1:1 선명 자동 복원 활성";
                    return;
                }
                OperatorTransferModeText.Text = udpActive ? "⚡ V5 UDP" : "⚡ V5 H.264";
                OperatorTransferModeBadge.ToolTip = "초저지연 V5 H.264 모션 스트리밍 + 1:1 선명 자동 복원 활성";
                return;
            }
            OperatorTransferModeText.Text = _operator.DesktopCopyRectV1Enabled
                ? "⚡ V4 가속"
                : "⚡ V3 타일";
            OperatorTransferModeBadge.ToolTip = "선명 가속 증분 타일 전송 활성";
        }
        else
        {
            OperatorTransferModeBadge.Background = CompatBadgeBackgroundBrush;
            OperatorTransferModeText.Foreground = CompatBadgeForegroundBrush;
            OperatorTransferModeText.Text = "호환 모드";
            OperatorTransferModeBadge.ToolTip = "한쪽 PC가 이전 버전이어서 호환 모드로 동작 중입니다.";
        }
    }

    /// <summary>
    /// Computes FPS from frames presented since the previous call and rates link health by the time
    /// since the last presented frame.
    /// </summary>
    private void UpdateOperatorConnectionHealth()
    {
        if (_operator.State != RemoteSessionState.Connected)
        {
            Interlocked.Exchange(ref _presentedFramesInWindow, 0);
            _lastFpsWindowUtcTicks = 0;
            _displayedRemoteFps = 0;
            _currentHealthSegment = "대기";
            _currentHealthBrush = MutedTelemetryBrush;
            _currentLatencyTooltip = null;
            RefreshTelemetrySummary();
            return;
        }

        long now = DateTime.UtcNow.Ticks;
        long windowStartedAtUtcTicks = _lastFpsWindowUtcTicks;
        // Exchange reads and zeroes the counter in one step, so frames counted concurrently land
        // in the next window.
        int presentedFrames = Interlocked.Exchange(ref _presentedFramesInWindow, 0);
        _lastFpsWindowUtcTicks = now;
        if (windowStartedAtUtcTicks > 0 && now > windowStartedAtUtcTicks)
        {
            double elapsedSeconds = TimeSpan.FromTicks(now - windowStartedAtUtcTicks).TotalSeconds;
            // Example: 45 frames over 1.5 s give 30fps. Windows shorter than 0.25 s report 0, and
            // the first window reports the raw count.
            _displayedRemoteFps = elapsedSeconds >= 0.25
                ? (int)Math.Round(presentedFrames / elapsedSeconds)
                : 0;
        }
        else
        {
            _displayedRemoteFps = presentedFrames;
        }

        long lastFrameReceivedAt = Interlocked.Read(ref _lastRemoteFrameReceivedUtcTicks);
        if (lastFrameReceivedAt <= 0)
        {
            _currentHealthSegment = "첫 화면 대기";
            _currentHealthBrush = MutedTelemetryBrush;
            _currentLatencyTooltip = null;
            RefreshTelemetrySummary();
            return;
        }

        TimeSpan silence = TimeSpan.FromTicks(Math.Max(0, now - lastFrameReceivedAt));
        // 평균값은 압축이 필요 없는 저지연/가속 정지 구간에서 눈에 보이는 실제 지연을
        // 과장하지 못한다. 최신 운영자 입력 → 원격 화면 표시 시간을 사용한다.
        SessionLatencySnapshot latency = _operator.GetLatencySnapshot();
        latency.Metrics.TryGetValue(
            SessionLatencyMetric.OperatorInputToVisible,
            out SessionLatencyMetricSnapshot? visibleLatency);
        _currentLatencyTooltip = latency.Metrics.Count > 0
            ? latency.ToCompactDiagnosticText()
            : null;
        string fpsText = _displayedRemoteFps > 0
            ? $"{_displayedRemoteFps}fps"
            : "정상";
        string latencyText = visibleLatency is null
            ? string.Empty
            : $" · {visibleLatency.LatestMilliseconds:F0}ms";
        // Tile mode is always shown as healthy. Otherwise a silence under 2 s is healthy, 2–5 s is
        // a warning and anything longer is an error.
        if (silence < TimeSpan.FromSeconds(2) ||
            _operator.ScreenTransferMode == ScreenTransferMode.TileDeltaBgr24V1)
        {
            _currentHealthSegment = fpsText + latencyText;
            _currentHealthBrush = HealthyTelemetryBrush;
        }
        else if (silence < TimeSpan.FromSeconds(5))
        {
            _currentHealthSegment = "지연" + latencyText;
            _currentHealthBrush = WarningTelemetryBrush;
        }
        else
        {
            _currentHealthSegment = "수신 확인 필요";
            _currentHealthBrush = ErrorTelemetryBrush;
        }
        RefreshTelemetrySummary();
    }

    /// <summary>
    /// Precedence runs reconnecting, then ending, then not connected (which leaves the previous
    /// text), then the permission and input-mode label joined with the health segment.
    /// </summary>
    private void RefreshTelemetrySummary()
    {
        if (SessionTelemetryText is null)
        {
            return;
        }

        if (_operatorAutoReconnecting)
        {
            SessionTelemetryText.Text = "↻ 자동 재연결 중…";
            SessionTelemetryText.Foreground = WarningTelemetryBrush;
            return;
        }
        if (_operatorEnding || _operatorLocalEndCompletionMessage is not null)
        {
            SessionTelemetryText.Text = "종료 정리 중…";
            SessionTelemetryText.Foreground = MutedTelemetryBrush;
            return;
        }

        if (_operator.State != RemoteSessionState.Connected)
        {
            return;
        }

        string permissionText;
        if (!_operator.GrantedPermissions.HasFlag(SessionPermissions.ControlInput))
        {
            permissionText = "◉ 보기 전용";
        }
        else if (!RemoteKeyboardSink.IsKeyboardFocusWithin)
        {
            permissionText = "↖ 제어(클릭→입력)";
        }
        else
        {
            // 입력 제어가 있고 원격 키 캡처가 포커스되어 있으면 현재 키 입력 방식을 표시.
            // 조합 중이거나 한글 삽입이 켜져 있으면 "한글", 아니면 "영문".
            if (_isTextCompositionActive || IsNativeKoreanImeEnabled())
            {
                permissionText = _isTextCompositionActive ? "↖ 제어(한글 조합)" : "↖ 제어(한글)";
            }
            else
            {
                permissionText = "↖ 제어(영문)";
            }
        }
        SessionTelemetryText.Text = permissionText + " · " + _currentHealthSegment;
        SessionTelemetryText.Foreground = _currentHealthBrush;
        SessionTelemetryText.ToolTip = _currentLatencyTooltip;
    }

    private void Operator_MonitorsChanged(object? sender, EventArgs e)
    {
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }
        // The selector is rebuilt on the UI thread unless the window or dispatcher is shutting
        // down.
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, UpdateRemoteMonitorSelector);
    }

    /// <summary>
    /// Rebuilds the monitor list with an "all monitors" item tagged -1. That item stays selected
    /// when no monitor matches the selected index. The selector is hidden unless the session is
    /// connected, multi-monitor is enabled and there are at least two monitors.
    /// </summary>
    private void UpdateRemoteMonitorSelector()
    {
        if (_closing)
        {
            return;
        }

        IReadOnlyList<RemoteMonitorInfo> monitors = _operator.Monitors;
        bool visible = _operator.State == RemoteSessionState.Connected &&
                       _operator.MultiMonitorV1Enabled &&
                       monitors.Count > 1;
        // The suppress flag keeps the Clear and SelectedItem changes from calling
        // SelectMonitorAsync. The finally block resets it even on the early return.
        _suppressRemoteMonitorSelectionChanged = true;
        try
        {
            RemoteMonitorCombo.Items.Clear();
            if (!visible)
            {
                RemoteMonitorCombo.Visibility = Visibility.Collapsed;
                return;
            }

            int selectedMonitorIndex = _operator.SelectedMonitorIndex;
            ComboBoxItem allItem = new()
            {
                Tag = -1,
                Content = $"전체 모니터 ({monitors.Count})"
            };
            RemoteMonitorCombo.Items.Add(allItem);
            ComboBoxItem selectedItem = allItem;
            foreach (RemoteMonitorInfo monitor in monitors)
            {
                ComboBoxItem item = new()
                {
                    Tag = monitor.Index,
                    Content = monitor.Name
                };
                RemoteMonitorCombo.Items.Add(item);
                if (monitor.Index == selectedMonitorIndex)
                {
                    selectedItem = item;
                }
            }
            RemoteMonitorCombo.SelectedItem = selectedItem;
            RemoteMonitorCombo.Visibility = Visibility.Visible;
            RemoteMonitorCombo.IsEnabled = !_operatorEnding &&
                                           !_operatorAutoReconnecting &&
                                           _operatorLocalEndCompletionMessage is null;
        }
        finally
        {
            _suppressRemoteMonitorSelectionChanged = false;
        }
    }

    /// <summary>
    /// A Tag that is not an int falls back to -1, the all-monitors view. ConfigureAwait(true)
    /// resumes on the UI thread for focus and toast. Non-fatal errors become a toast because an
    /// exception escaping an async void handler would not be caught here.
    /// </summary>
    private async void RemoteMonitorCombo_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (_suppressRemoteMonitorSelectionChanged ||
            _closing ||
            _operator.State != RemoteSessionState.Connected ||
            RemoteMonitorCombo.SelectedItem is not ComboBoxItem selectedItem)
        {
            return;
        }
        int targetIndex = selectedItem.Tag is int index ? index : -1;
        try
        {
            await _operator.SelectMonitorAsync(targetIndex).ConfigureAwait(true);
            FocusRemoteKeyboard();
            ShowToast(targetIndex < 0
                ? "전체 모니터 화면으로 전환했습니다."
                : $"원격 화면을 {selectedItem.Content}로 전환했습니다.");
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            ShowToast("모니터 전환 실패: " + ex.Message);
        }
    }

    private void RemoteScreenSurface_PreviewDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // The copy effect is offered only when every condition that Drop checks also holds here.
        bool canDrop = !_closing &&
                       _operator.State == RemoteSessionState.Connected &&
                       CanSendRemoteInput() &&
                       _operator.FileTransferV1Enabled &&
                       !_fileTransferInProgress &&
                       e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop);
        e.Effects = canDrop ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Repeats the drag-over checks with one toast for each reason, since conditions may change
    /// between drag-over and drop.
    /// </summary>
    private async void RemoteScreenSurface_Drop(object sender, System.Windows.DragEventArgs e)
    {
        e.Handled = true;
        if (_closing || _operator.State != RemoteSessionState.Connected)
        {
            return;
        }
        if (!CanSendRemoteInput())
        {
            ShowToast("입력 제어 권한이 활성화된 상태에서만 파일을 전송할 수 있습니다.");
            return;
        }
        if (!_operator.FileTransferV1Enabled)
        {
            ShowToast("원격 PC가 파일 전송 기능을 아직 지원하지 않습니다.");
            return;
        }
        if (_fileTransferInProgress)
        {
            ShowToast("현재 진행 중인 파일 전송이 끝난 뒤 다시 시도해 주세요.");
            return;
        }

        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }

        // File.Exists is false for directories, so folders are dropped from the list. A mixed drop
        // sends only its files, and a drop of folders only gets the folder notice.
        string[] filePaths = paths.Where(File.Exists).ToArray();
        if (filePaths.Length == 0)
        {
            ShowToast("폴더는 직접 전송할 수 없습니다. 압축(.zip)하거나 파일을 선택해 주세요.");
            return;
        }

        await SendFilesToRemoteHostAsync(filePaths);
    }
}
