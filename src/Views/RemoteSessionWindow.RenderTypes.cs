/*
 * Holds the remote session window's shared mouse-move intervals, sharpness delay and status
 * brushes, plus the small types that carry decoded screen data from decoding to presentation. A
 * ReadyIncrementalRenderItem pairs one batch's received frames with a
 * PreparedIncrementalTileBatch, which owns the pooled BGR24 atlases decoded from JPEG tiles.
 * Releasing the item clears each frame's tile payload, optionally marks it accepted, and then
 * disposes the batch. DecodedH264BatchResult reports how far an H.264 batch can be shown, and
 * DecodedBgr24Frame wraps raw pixels with their size and stride.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using RemoteSupport.App.Services;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using IOPath = System.IO.Path;

namespace RemoteSupport.App.Views;

public partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// Drag intervals are shorter than hover intervals, and the relay pair is longer than the
    /// direct tile-mode pair; 8 ms allows about 125 moves a second, while the legacy 33 ms allows
    /// about 30.
    /// </summary>
    private static readonly TimeSpan TileModeDragMouseMoveInterval = TimeSpan.FromMilliseconds(8);
    private static readonly TimeSpan TileModeHoverMouseMoveInterval = TimeSpan.FromMilliseconds(12);
    private static readonly TimeSpan RelayTileModeDragMouseMoveInterval = TimeSpan.FromMilliseconds(12);
    private static readonly TimeSpan RelayTileModeHoverMouseMoveInterval = TimeSpan.FromMilliseconds(14);
    private static readonly TimeSpan LegacyMouseMoveInterval = TimeSpan.FromMilliseconds(33);
    private static readonly TimeSpan RemoteSharpnessSettleDelay = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Each brush is built from red, green and blue byte components, so 0x10, 0xB9, 0x81 is a green
    /// dot colour.
    /// </summary>
    private static readonly SolidColorBrush ConnectedDotBrush = CreateFrozenBrush(0x10, 0xB9, 0x81);
    private static readonly SolidColorBrush PendingDotBrush = CreateFrozenBrush(0xF5, 0x9E, 0x0B);
    private static readonly SolidColorBrush DangerDotBrush = CreateFrozenBrush(0xEF, 0x44, 0x44);
    private static readonly SolidColorBrush MutedTelemetryBrush = CreateFrozenBrush(0x94, 0xA3, 0xB8);
    private static readonly SolidColorBrush HealthyTelemetryBrush = CreateFrozenBrush(0x34, 0xD3, 0x99);
    private static readonly SolidColorBrush WarningTelemetryBrush = CreateFrozenBrush(0xFB, 0xBF, 0x24);
    private static readonly SolidColorBrush ErrorTelemetryBrush = CreateFrozenBrush(0xF8, 0x71, 0x71);
    private static readonly SolidColorBrush AccelBadgeBackgroundBrush = CreateFrozenBrush(0x06, 0x4E, 0x3B);
    private static readonly SolidColorBrush AccelBadgeForegroundBrush = CreateFrozenBrush(0x6E, 0xE7, 0xB7);
    private static readonly SolidColorBrush CompatBadgeBackgroundBrush = CreateFrozenBrush(0x45, 0x1A, 0x03);
    private static readonly SolidColorBrush CompatBadgeForegroundBrush = CreateFrozenBrush(0xFD, 0xE6, 0x8A);
    private static readonly SolidColorBrush PendingBadgeBackgroundBrush = CreateFrozenBrush(0x17, 0x25, 0x54);
    private static readonly SolidColorBrush PendingBadgeForegroundBrush = CreateFrozenBrush(0x93, 0xC5, 0xFD);

    private void ShowRemoteFrameDisplayFailedToast()
        => ShowToast("수신한 화면 프레임을 표시하지 못했습니다.");

    // Per-batch ready-to-present item used by FlushReadyIncrementalRenderItems.
    // Holds the source frames so the drain can release their payloads after
    // presentation, plus the prepared batch.
    private sealed class ReadyIncrementalRenderItem : IDisposable
    {
        public ReadyIncrementalRenderItem(
            List<ScreenFrameReceivedEventArgs> frames,
            PreparedIncrementalTileBatch preparedBatch)
        {
            Frames = frames;
            PreparedBatch = preparedBatch;
        }

        public List<ScreenFrameReceivedEventArgs> Frames { get; }
        public PreparedIncrementalTileBatch PreparedBatch { get; }

        /// <summary>
        /// Payloads are cleared even when markAccepted is false, which leaves the frames unmarked.
        /// The finally block disposes the prepared batch even if clearing a payload or MarkAccepted
        /// throws partway through the loop.
        /// </summary>
        public void ReleaseAllPayloadsAndDispose(bool markAccepted)
        {
            try
            {
                foreach (var evt in Frames)
                {
                    ClearTilePayload(evt.Frame);
                    if (markAccepted)
                        evt.MarkAccepted();
                }
            }
            finally
            {
                PreparedBatch.Dispose();
            }
        }

        /// <summary>
        /// Disposes only the prepared batch and leaves the frames' payloads untouched.
        /// </summary>
        public void Dispose()
            => PreparedBatch.Dispose();
    }
    private sealed class PreparedIncrementalTileBatch : IDisposable
    {
        public PreparedIncrementalTileBatch(
            IReadOnlyList<(int TileIndex, int BatchIndex, int TileOrdinal)> winningTiles,
            int[][] bgr24TileOffsets,
            PooledBgr24Atlas?[] decodedJpegAtlases,
            bool hasCopyRects = false)
        {
            WinningTiles = winningTiles;
            Bgr24TileOffsets = bgr24TileOffsets;
            DecodedJpegAtlases = decodedJpegAtlases;
            HasCopyRects = hasCopyRects;
        }

        public IReadOnlyList<(int TileIndex, int BatchIndex, int TileOrdinal)> WinningTiles { get; }
        public int[][] Bgr24TileOffsets { get; }
        public PooledBgr24Atlas?[] DecodedJpegAtlases { get; }
        /// <summary>
        /// True when the batch contains at least one copy-rect directive.
        /// </summary>
        public bool HasCopyRects { get; }

        public void Dispose()
        {
            // Each slot is set to null after disposal. A second call, for example Dispose after
            // ReleaseAllPayloadsAndDispose on the same item, then skips atlases that were already
            // released.
            for (var index = 0; index < DecodedJpegAtlases.Length; index++)
            {
                DecodedJpegAtlases[index]?.Dispose();
                DecodedJpegAtlases[index] = null;
            }
        }
    }

    private readonly record struct DecodedH264BatchResult(
        bool Succeeded,
        int LastDisplayableIndex,
        ScreenDirtyRect[]? MergedDirtyRects,
        int ModifiedTileCount)
    {
        /// <summary>
        /// LastDisplayableIndex is -1, below any valid index, and there are no merged dirty rects
        /// and zero modified tiles.
        /// </summary>
        public static DecodedH264BatchResult Failed
            => new(Succeeded: false, LastDisplayableIndex: -1, MergedDirtyRects: null, ModifiedTileCount: 0);
    }
    /// <summary>
    /// Stride is stored apart from Width, so a row in Pixels is not assumed to be exactly Width
    /// times three bytes of BGR24 data.
    /// </summary>
    private sealed record DecodedBgr24Frame(
        int Width,
        int Height,
        int Stride,
        byte[] Pixels);
}
