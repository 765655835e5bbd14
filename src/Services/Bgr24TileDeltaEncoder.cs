/*
 * Keeps a baseline copy of the BGR24 pixels the client should be showing and turns each new
 * capture into one of three results: a request for a keyframe, "unchanged", or a patch of changed
 * tiles sent as deflated raw tiles or JPEG tiles. InstallKeyFrame sets the geometry, the buffers
 * and the wire sequence. Observe marks candidate tiles with a fresh generation number, and Prepare
 * or PrepareObserved re-reads those candidates against the baseline, picks tiles and an encoding,
 * and stores one pending commit state. CommitPatch writes the prepared tiles into the baseline and
 * clears only generations that were not re-observed in the meantime. The H.264 helpers read the
 * same candidates and write streamed rectangles into the baseline, and any new observation,
 * keyframe result or reset discards the pending commit.
 */
using System.Buffers;
using System.Security.Cryptography;

namespace RemoteSupport.App.Services;

/// <summary>
/// Converts captured BGR24 frames into stateful keyframe and tile-delta payloads.
/// The prepare/commit split lets the sender skip baseline replacement when a non-blocking
/// send fails, so a later retry still includes the changed pixels.
/// </summary>
internal sealed class Bgr24TileDeltaEncoder : IDisposable
{
    /// <summary>
    /// Default edge length of a square tile in pixels. The H.264 inspection paths also use it as
    /// the minimum frame width and height, whatever tile size was configured.
    /// </summary>
    public const int DefaultTileSize = 128;
    /// <summary>
    /// Tile edge that half-scale motion mode requires. The constructor enforces it, and
    /// EncodeV3TilePatch checks it again before it picks the half-scale atlas.
    /// </summary>
    public const int DefaultV3TileSize = 64;
    /// <summary>
    /// Default share of tiles above which non-V3 modes give up on a patch and ask for a keyframe.
    /// Example: 1920x1080 with 128-pixel tiles gives 15x9 = 135 tiles, and floor(135 * 0.30) = 40,
    /// so 41 dirty tiles trigger a keyframe.
    /// </summary>
    public const double DefaultKeyFrameDirtyRatio = 0.30d;

    public const double DefaultIncrementalKeyFrameDirtyRatio = 0.55d;

    /// <summary>
    /// EncodeV3TilePatch first tries lossless deflated tiles when motion is not preferred and the
    /// patch has at most this many tiles (the WAN limit applies under compact WAN). The lossless
    /// form is kept only if its compressed size stays within the matching byte limit; otherwise the
    /// patch falls through to JPEG.
    /// </summary>
    public const int SmallLosslessPatchTileLimit = 4;

    public const int WanSmallLosslessPatchTileLimit = 2;

    public const int SmallLosslessMaxCompressedBytes = 12288;

    public const int WanSmallLosslessMaxCompressedBytes = 4096;
    /// <summary>
    /// At or below these tile counts, a patch that is not fast motion is encoded at crisp JPEG
    /// quality. CoalesceTilesToDirtyRects also uses the WAN value as its target rectangle count,
    /// and the prepare paths use it as list capacity padding.
    /// </summary>
    public const int MediumCrispJpegPatchTileLimit = 28;
    public const int WanMediumCrispJpegPatchTileLimit = 16;
    /// <summary>
    /// The minimum tile count at which a fast-motion patch may use the half-scale atlas, provided
    /// that mode is enabled.
    /// </summary>
    public const int HalfScaleMotionPatchTileThreshold = 10;
    public const int WanHalfScaleMotionPatchTileThreshold = 6;

    /// <summary>
    /// Under compact WAN, a fast-motion patch with at least this many tiles drops JPEG quality from
    /// 72 to 65.
    /// </summary>
    public const int WanLargeMotionPatchTileThreshold = 48;

    /// <summary>Hard cap on how many stale tiles a single refinement patch may carry.</summary>
    public const int MaxRefinementTilesPerFrame = 320;

    public const int MaxWanRefinementTilesPerFrame = 192;

    public const int MaxCompactWanScrollRefinementTilesPerFrame = 64;

    /// <summary>
    /// Patches whose raw tile bytes would exceed this limit are rejected in favour of a keyframe.
    /// The refinement pass stops adding tiles before it would cross the limit.
    /// </summary>
    private const int MaxKeyFrameUncompressedBytes = Bgr24TileDeltaCodec.MaxUncompressedBytes;

    /// <summary>
    /// Debounce measured from the last fast-quality patch or H.264 record. Crisp refinement is only
    /// prepared once this much time has passed.
    /// </summary>
    public static readonly TimeSpan CrispRefinementDelay = TimeSpan.FromMilliseconds(150);

    public static readonly TimeSpan WanCrispRefinementDelay = TimeSpan.FromMilliseconds(220);
    private readonly int _tileSize;
    private readonly double _keyFrameDirtyRatio;
    private readonly bool _incrementalMode;
    private readonly bool _jpegTileDeltaV3Mode;
    private readonly bool _jpegTileMotionHalfScaleV1Mode;
    private readonly bool _desktopCopyRectV1Mode;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Used only in non-incremental mode. Each patch there carries every tile that differs from
    /// this keyframe, not only the tiles changed since the last send.
    /// </summary>
    private byte[]? _keyFramePixels;
    /// <summary>
    /// Baseline of what the client is expected to show. Commits, copy replays and H.264 records
    /// write into it, and every diff is taken against it.
    /// </summary>
    private byte[]? _lastSentPixels;
    /// <summary>
    /// Scratch frame used to replay pending copy rectangles on a copy of the baseline. It is
    /// allocated on first use and kept until Reset.
    /// </summary>
    private byte[]? _copyWorkPixels;
    /// <summary>
    /// Moves queued since the last commit that can still be replayed in order. Their total is
    /// capped at DesktopCopyRect.MaxPerPatch.
    /// </summary>
    private readonly List<DesktopCopyRect> _pendingCopyRects = [];
    /// <summary>
    /// Set once a run of moves could not be chained or queued. While set, ObserveMovedRegions
    /// queues no copies until a commit or whole-frame observation clears it; moved tiles stay
    /// candidates.
    /// </summary>
    private bool _copyRectsInvalidatedBeforeCommit;
    /// <summary>
    /// Non-incremental only: one flag per tile for "differs from the keyframe".
    /// _activeDirtyTileCount mirrors how many flags are set.
    /// </summary>
    private bool[]? _activeDirtyTiles;
    /// <summary>
    /// V3 only: tiles last painted at fast quality (or by H.264) that still await a crisp pass. The
    /// array is null in other modes, which turns SetNeedsCrispRefinement into a no-op.
    /// </summary>
    private bool[]? _needsCrispRefinement;
    /// <summary>
    /// Per tile, the generation of the most recent observation that marked it, or 0 if the tile is
    /// not a pending candidate. A commit clears a tile only if this value still equals the
    /// generation captured at prepare time.
    /// </summary>
    private long[]? _pendingCandidateGenerations;
    private int _width;
    private int _height;
    private int _pixelLength;
    private int _tileColumns;
    private int _tileCount;
    private int _activeDirtyTileCount;
    private int _needsCrispRefinementCount;
    /// <summary>
    /// Timestamp from the time provider. A value of 0 means no fast patch has been recorded since
    /// reset, which makes the refinement delay zero.
    /// </summary>
    private long _lastFastPatchTimestamp;
    private long _captureEpoch;
    private DesktopCaptureGeometry _captureGeometry;
    private DesktopCaptureBackend? _captureBackend;
    /// <summary>
    /// Counter behind observation generations. It starts from 0 after Reset, so the first
    /// observation gets generation 1, leaving 0 free to mean "not pending".
    /// </summary>
    private long _nextObservationGeneration;
    /// <summary>
    /// Identity (sequence, epoch, backend) of the last observed frame. Repeated Observe or Prepare
    /// calls on the same frame are skipped based on it.
    /// </summary>
    private long _lastObservedSequence;
    private long _lastObservedEpoch;
    private DesktopCaptureBackend? _lastObservedBackend;
    private long _nextPreparationToken;
    /// <summary>
    /// The only prepared-but-uncommitted patch. Any later observation, keyframe result or unchanged
    /// result drops it, so a commit must directly follow its own prepare.
    /// </summary>
    private PreparedCommitState? _lastPreparedCommit;

    public Bgr24TileDeltaEncoder(
        int tileSize = DefaultTileSize,
        double keyFrameDirtyRatio = DefaultKeyFrameDirtyRatio,
        bool incrementalMode = false,
        bool jpegTileDeltaV3Mode = false,
        TimeProvider? timeProvider = null,
        bool jpegTileMotionHalfScaleV1Mode = false,
        bool desktopCopyRectV1Mode = false)
    {
        // Validation runs in order: tile range, half-scale needs, copy-rect needs, then V3 and
        // ratio rules. Only the first failed rule is reported.
        if (tileSize is < 32 or > 512)
        {
            throw new ArgumentOutOfRangeException(nameof(tileSize));
        }

        // Half-scale atlas mode needs V3 mode with exactly 64-pixel tiles, because the atlas is
        // only chosen in that layout.
        if (jpegTileMotionHalfScaleV1Mode && (!jpegTileDeltaV3Mode || tileSize != DefaultV3TileSize))
        {
            throw new ArgumentException(
                "Half-scale motion tile atlas V1 requires 64x64 JPEG tile delta V3 mode.",
                nameof(jpegTileMotionHalfScaleV1Mode));
        }

        // Stateless legacy JPEG dirty-tile wire has no copyrect bit.
        if (desktopCopyRectV1Mode && !incrementalMode)
        {
            throw new ArgumentException(
                "Desktop CopyRect V1 requires incremental mode.",
                nameof(desktopCopyRectV1Mode));
        }

        // V3 mode accepts a ratio of exactly 1, because PrepareCore never applies the ratio in V3
        // mode. There the keyframe fallback comes only from the byte limit.
        if (jpegTileDeltaV3Mode)
        {
            if (!incrementalMode)
            {
                throw new ArgumentException(
                    "JPEG tile delta V3 requires incremental mode.",
                    nameof(jpegTileDeltaV3Mode));
            }

            if (!JpegTileAtlasCodec.IsSupportedV3TileSize(tileSize))
            {
                throw new ArgumentOutOfRangeException(nameof(tileSize));
            }

            if (keyFrameDirtyRatio is <= 0 or > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(keyFrameDirtyRatio));
            }
        }
        else if (keyFrameDirtyRatio is <= 0 or >= 1)
        {
            throw new ArgumentOutOfRangeException(nameof(keyFrameDirtyRatio));
        }

        _tileSize = tileSize;
        _keyFrameDirtyRatio = keyFrameDirtyRatio;
        _incrementalMode = incrementalMode;
        _jpegTileDeltaV3Mode = jpegTileDeltaV3Mode;
        _jpegTileMotionHalfScaleV1Mode = jpegTileMotionHalfScaleV1Mode;
        _desktopCopyRectV1Mode = desktopCopyRectV1Mode;
        // The time provider drives both the refinement debounce and the fast-patch timestamps, so
        // an injected provider controls when refinement becomes due.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public int TileSize => _tileSize;

    public int TileCount => _tileCount;

    public bool IsIncremental => _incrementalMode;

    public bool IsJpegTileDeltaV3 => _jpegTileDeltaV3Mode;

    public bool IsJpegTileMotionHalfScaleV1 => _jpegTileMotionHalfScaleV1Mode;

    public bool IsDesktopCopyRectV1 => _desktopCopyRectV1Mode;

    public long BaseFrameSequence { get; private set; }

    /// <summary>
    /// A keyframe counts as installed only when the wire base sequence is positive.
    /// InstallKeyFrameCore rejects non-positive values and Reset sets the property back to 0.
    /// </summary>
    public bool HasKeyFrame => BaseFrameSequence > 0;

    public bool HasPendingCrispRefinement => _needsCrispRefinementCount > 0;

    /// <summary>
    /// Returns null when no tile awaits refinement, and zero when refinement is pending but no fast
    /// patch was ever timed. Otherwise it returns the debounce minus the elapsed time, clamped at
    /// zero. Example: with the 150 ms delay, 100 ms elapsed gives 50 ms and 200 ms elapsed gives
    /// zero.
    /// </summary>
    public TimeSpan? GetRemainingRefinementDelay(bool preferCompactWan = false)
    {
        if (_needsCrispRefinementCount <= 0)
        {
            return null;
        }

        if (_lastFastPatchTimestamp == 0)
        {
            return TimeSpan.Zero;
        }

        var delay = preferCompactWan ? WanCrispRefinementDelay : CrispRefinementDelay;
        var elapsed = _timeProvider.GetElapsedTime(_lastFastPatchTimestamp);
        return elapsed >= delay ? TimeSpan.Zero : delay - elapsed;
    }

    /// <summary>
    /// Surface captures carry no epoch, backend or origin, so they install with epoch 0, a null
    /// backend and geometry at (0,0). The other surface overloads build the same values so that
    /// IsCompatible matches.
    /// </summary>
    public void InstallKeyFrame(CapturedBgr24Surface surface, long? wireBaseFrameSequence = null)
    {
        ArgumentNullException.ThrowIfNull(surface);
        InstallKeyFrameCore(
            surface.Pixels.Span,
            surface.Sequence,
            wireBaseFrameSequence ?? surface.Sequence,
            captureEpoch: 0,
            new DesktopCaptureGeometry(0, 0, surface.PixelWidth, surface.PixelHeight),
            backend: null);
    }

    public void InstallKeyFrame(
        CapturedDesktopChangeSet changeSet,
        long? wireBaseFrameSequence = null)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        changeSet.Validate();

        // The wire base sequence defaults to the capture sequence but may differ. HasKeyFrame and
        // the client-facing base use the wire value, while observation tracking uses the capture
        // sequence.
        InstallKeyFrameCore(
            changeSet.Pixels.Span,
            changeSet.Sequence,
            wireBaseFrameSequence ?? changeSet.Sequence,
            changeSet.CaptureEpoch,
            changeSet.Geometry,
            changeSet.Backend);
    }

    /// <summary>
    /// Records a frame's damage once. A repeat of the last observed frame returns early, so Prepare
    /// and the H.264 paths can call Observe freely. Incompatible frames and frames requiring a
    /// keyframe are still remembered but mark no tiles, and PrepareObserved then reports
    /// KeyFrameRequired.
    /// </summary>
    public void Observe(CapturedDesktopChangeSet changeSet)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        changeSet.Validate();

        if (WasObserved(
                changeSet.Sequence,
                changeSet.CaptureEpoch,
                changeSet.Backend))
        {
            return;
        }

        // New damage may overwrite generations that the pending commit captured, and a commit
        // checks that its sequence equals the last observed one. So the prepared state is dropped
        // here rather than left to fail later.
        ClearLastPreparedCommit();
        RememberObservation(
            changeSet.Sequence,
            changeSet.CaptureEpoch,
            changeSet.Backend);
        if (!IsCompatible(
                changeSet.Geometry,
                changeSet.CaptureEpoch,
                changeSet.Backend) ||
            changeSet.RequiresKeyFrame)
        {
            return;
        }

        // Change regions and moves share one call each of NextObservationGeneration. Moves are
        // only tracked in copy-rect mode; otherwise any damage they cause has to arrive through
        // the changed regions.
        ObserveRegions(changeSet.ChangedRegions);
        if (_desktopCopyRectV1Mode)
        {
            ObserveMovedRegions(changeSet.MovedRegions);
        }
    }

    public TileDeltaPreparationKind Prepare(
        CapturedDesktopChangeSet changeSet,
        out PreparedBgr24TilePatch? patch)
    {
        return Prepare(changeSet, false, false, out patch);
    }

    public TileDeltaPreparationKind Prepare(
        CapturedDesktopChangeSet changeSet,
        bool preferFastMotion,
        out PreparedBgr24TilePatch? patch)
    {
        return Prepare(changeSet, preferFastMotion, false, out patch);
    }

    public TileDeltaPreparationKind Prepare(
        CapturedDesktopChangeSet changeSet,
        bool preferFastMotion,
        bool preferCompactWan,
        out PreparedBgr24TilePatch? patch)
    {
        // Observe skips a frame it has already seen, so calling Prepare after an explicit Observe
        // of the same change set does not mark its tiles a second time.
        Observe(changeSet);
        return PrepareObserved(changeSet, preferFastMotion, preferCompactWan, out patch);
    }

    public TileDeltaPreparationKind PrepareObserved(
        CapturedDesktopChangeSet changeSet,
        out PreparedBgr24TilePatch? patch)
    {
        return PrepareObserved(changeSet, false, false, out patch);
    }

    public TileDeltaPreparationKind PrepareObserved(
        CapturedDesktopChangeSet changeSet,
        bool preferFastMotion,
        out PreparedBgr24TilePatch? patch)
    {
        return PrepareObserved(changeSet, preferFastMotion, false, out patch);
    }

    public TileDeltaPreparationKind PrepareObserved(
        CapturedDesktopChangeSet changeSet,
        bool preferFastMotion,
        bool preferCompactWan,
        out PreparedBgr24TilePatch? patch)
    {
        return PrepareObserved(
            changeSet,
            preferFastMotion,
            preferCompactWan,
            false,
            null,
            out patch);
    }

    /// <summary>
    /// <paramref name="suppressCrispRefinement"/> leaves tiles needing crisp paint flagged for a later pass.
    /// A positive <paramref name="maxRefinementTilesOverride"/> replaces the default refinement tile cap.
    /// </summary>
    public TileDeltaPreparationKind PrepareObserved(
        CapturedDesktopChangeSet changeSet,
        bool preferFastMotion,
        bool preferCompactWan,
        bool suppressCrispRefinement,
        int? maxRefinementTilesOverride,
        out PreparedBgr24TilePatch? patch)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        changeSet.Validate();

        // Callers may skip Observe. Otherwise, an already observed frame is not re-marked, which
        // keeps the generations that a previous prepare captured.
        if (!WasObserved(
                changeSet.Sequence,
                changeSet.CaptureEpoch,
                changeSet.Backend))
        {
            Observe(changeSet);
        }

        patch = null;
        // Checked after observing, so the frame is remembered even when the answer is that a
        // keyframe is needed.
        if (changeSet.RequiresKeyFrame ||
            !IsCompatible(
                changeSet.Geometry,
                changeSet.CaptureEpoch,
                changeSet.Backend))
        {
            ClearLastPreparedCommit();
            return TileDeltaPreparationKind.KeyFrameRequired;
        }

        return PrepareCore(
            changeSet.Pixels.Span,
            changeSet.Sequence,
            changeSet.CaptureEpoch,
            changeSet.Backend,
            preferFastMotion,
            preferCompactWan,
            suppressCrispRefinement,
            maxRefinementTilesOverride,
            out patch);
    }

    public TileDeltaPreparationKind Prepare(CapturedBgr24Surface surface, out PreparedBgr24TilePatch? patch)
    {
        return Prepare(surface, false, false, out patch);
    }

    public TileDeltaPreparationKind Prepare(
        CapturedBgr24Surface surface,
        bool preferFastMotion,
        out PreparedBgr24TilePatch? patch)
    {
        return Prepare(surface, preferFastMotion, false, out patch);
    }

    public TileDeltaPreparationKind Prepare(
        CapturedBgr24Surface surface,
        bool preferFastMotion,
        bool preferCompactWan,
        out PreparedBgr24TilePatch? patch)
    {
        return Prepare(
            surface,
            preferFastMotion,
            preferCompactWan,
            false,
            null,
            out patch);
    }

    public TileDeltaPreparationKind Prepare(
        CapturedBgr24Surface surface,
        bool preferFastMotion,
        bool preferCompactWan,
        bool suppressCrispRefinement,
        int? maxRefinementTilesOverride,
        out PreparedBgr24TilePatch? patch)
    {
        ArgumentNullException.ThrowIfNull(surface);

        var geometry = new DesktopCaptureGeometry(
            0,
            0,
            surface.PixelWidth,
            surface.PixelHeight);
        // A raw surface has no damage list, so after the geometry check every tile becomes a
        // candidate with one shared generation, and pending copy rectangles are dropped.
        if (!IsCompatible(geometry, captureEpoch: 0, backend: null))
        {
            patch = null;
            ClearLastPreparedCommit();
            return TileDeltaPreparationKind.KeyFrameRequired;
        }

        ObserveAllTiles(
            surface.Sequence,
            captureEpoch: 0,
            backend: null);
        return PrepareCore(
            surface.Pixels.Span,
            surface.Sequence,
            captureEpoch: 0,
            backend: null,
            preferFastMotion,
            preferCompactWan,
            suppressCrispRefinement,
            maxRefinementTilesOverride,
            out patch);
    }

    /// <summary>
    /// Inspects pending tile-dirty work after observation. Returns true when the damage is large
    /// enough that a dirty-rectangle H.264 patch beats partial JPEG tiles, subject to desktop
    /// CopyRect suppression.
    /// </summary>
    public bool TryInspectMotionForH264(
        CapturedDesktopChangeSet changeSet,
        bool recentDrag,
        out ScreenDirtyRect[] dirtyRects,
        out int dirtyTileCount,
        bool preferH264OverCopyRect = false,
        bool alwaysOnH264Stream = false)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        changeSet.Validate();

        dirtyRects = [];
        dirtyTileCount = 0;

        // H.264 motion is only considered in incremental V3 mode, on a compatible frame at least
        // DefaultTileSize wide and tall. Every early return leaves the outputs empty and zero.
        if (!HasKeyFrame ||
            !_incrementalMode ||
            !_jpegTileDeltaV3Mode ||
            _width < DefaultTileSize ||
            _height < DefaultTileSize ||
            changeSet.RequiresKeyFrame ||
            !IsCompatible(
                changeSet.Geometry,
                changeSet.CaptureEpoch,
                changeSet.Backend))
        {
            return false;
        }

        if (!WasObserved(changeSet.Sequence, changeSet.CaptureEpoch, changeSet.Backend))
        {
            Observe(changeSet);
        }

        // Observation happens before inspection so the frame's regions are among the candidates
        // the core counts.
        return TryInspectMotionForH264Core(
            changeSet.Pixels.Span,
            recentDrag,
            preferH264OverCopyRect,
            alwaysOnH264Stream,
            out dirtyRects,
            out dirtyTileCount);
    }

    public bool TryInspectMotionForH264(
        CapturedBgr24Surface surface,
        bool recentDrag,
        out ScreenDirtyRect[] dirtyRects,
        out int dirtyTileCount,
        bool preferH264OverCopyRect = false,
        bool alwaysOnH264Stream = false)
    {
        ArgumentNullException.ThrowIfNull(surface);

        dirtyRects = [];
        dirtyTileCount = 0;
        var geometry = new DesktopCaptureGeometry(0, 0, surface.PixelWidth, surface.PixelHeight);

        if (!HasKeyFrame ||
            !_incrementalMode ||
            !_jpegTileDeltaV3Mode ||
            _width < DefaultTileSize ||
            _height < DefaultTileSize ||
            !IsCompatible(geometry, captureEpoch: 0, backend: null))
        {
            return false;
        }

        // As with surface Prepare, every tile becomes a candidate, so the core diffs the whole
        // frame against the baseline.
        ObserveAllTiles(surface.Sequence, captureEpoch: 0, backend: null);
        return TryInspectMotionForH264Core(
            surface.Pixels.Span,
            recentDrag,
            preferH264OverCopyRect,
            alwaysOnH264Stream,
            out dirtyRects,
            out dirtyTileCount);
    }

    /// <summary>
    /// Updates server baseline after an H.264 video frame was encoded and is already queued.
    /// <paramref name="dirtyRects"/> are the screen rectangles covered by the stream and the
    /// current BGR24 source replaces the baseline there so later JPEG tiles do not repaint over H.264.
    /// </summary>
    public void RecordH264StreamedFrame(
        CapturedDesktopChangeSet changeSet,
        IReadOnlyList<ScreenDirtyRect> dirtyRects)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        ArgumentNullException.ThrowIfNull(dirtyRects);
        changeSet.Validate();

        // Unlike Prepare, an incompatible frame throws here, because the caller has already
        // encoded H.264 against the installed keyframe.
        if (!IsCompatible(
                changeSet.Geometry,
                changeSet.CaptureEpoch,
                changeSet.Backend))
        {
            throw new InvalidOperationException("The H.264 frame does not belong to the installed keyframe.");
        }

        if (!WasObserved(changeSet.Sequence, changeSet.CaptureEpoch, changeSet.Backend))
        {
            Observe(changeSet);
        }

        // The core writes the streamed rectangles into the baseline and then drops the pending
        // copies and any pending commit.
        RecordH264StreamedFrameCore(changeSet.Pixels.Span, dirtyRects);
    }

    public void RecordH264StreamedFrame(CapturedBgr24Surface surface, IReadOnlyList<ScreenDirtyRect> dirtyRects)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(dirtyRects);

        var geometry = new DesktopCaptureGeometry(0, 0, surface.PixelWidth, surface.PixelHeight);
        if (!IsCompatible(geometry, captureEpoch: 0, backend: null))
        {
            throw new InvalidOperationException("The H.264 frame does not belong to the installed keyframe.");
        }

        ObserveAllTiles(surface.Sequence, captureEpoch: 0, backend: null);
        RecordH264StreamedFrameCore(surface.Pixels.Span, dirtyRects);
    }

    /// <summary>
    /// Conservative rectangles covering tiles that a prepared patch changed, for advisory UI metadata.
    /// A JPEG bounding box is never used as proof the full rectangle changed.
    /// </summary>
    public ScreenDirtyRect[] BuildPatchDirtyRects(PreparedBgr24TilePatch patch)
    {
        // Returns an empty array before a keyframe exists. Without copy rectangles the patch's
        // encoded tile list is coalesced directly, which assumes it is sorted ascending as the
        // prepare paths build it.
        ArgumentNullException.ThrowIfNull(patch);
        if (!HasKeyFrame || _tileColumns <= 0)
        {
            return [];
        }

        if (patch.CopyRects.Length == 0)
        {
            return CoalesceTilesToDirtyRects(patch.TileIndices);
        }

        var dirtyTiles = new List<int>(
            patch.TileIndices.Length + WanMediumCrispJpegPatchTileLimit);
        foreach (var tileIndex in patch.TileIndices)
        {
            dirtyTiles.Add(tileIndex);
        }

        // Copy destinations are mapped to tile ranges, clamped to the grid. Example: with 64-pixel
        // tiles, a destination at X=100 that is 50 wide covers columns 100/64 = 1 through 149/64 =
        // 2.
        var tileRows = DivideRoundUp(_height, _tileSize);
        foreach (var rect in patch.CopyRects)
        {
            if (!rect.IsWithinBounds(_width, _height))
            {
                continue;
            }

            // Include the copy destination footprint as advisory coverage.
            var minColumn = Math.Clamp(rect.DestinationX / _tileSize, 0, _tileColumns - 1);
            var maxColumn = Math.Clamp(
                (rect.DestinationX + rect.Width - 1) / _tileSize,
                minColumn,
                _tileColumns - 1);
            var minRow = Math.Clamp(rect.DestinationY / _tileSize, 0, tileRows - 1);
            var maxRow = Math.Clamp(
                (rect.DestinationY + rect.Height - 1) / _tileSize,
                minRow,
                tileRows - 1);
            for (var row = minRow; row <= maxRow; row++)
            {
                var rowBase = row * _tileColumns;
                for (var column = minColumn; column <= maxColumn; column++)
                {
                    dirtyTiles.Add(rowBase + column);
                }
            }
        }

        // Copy rectangles can touch tiles the JPEG wire also lists; keep one conservative dirty rectangle per tile.
        dirtyTiles.Sort();
        // The unique pass compacts the sorted list in place. Example: [3, 3, 5, 5, 9] becomes [3,
        // 5, 9] with uniqueCount 3, and the tail is then trimmed.
        var uniqueCount = 0;
        for (var index = 0; index < dirtyTiles.Count; index++)
        {
            if (uniqueCount == 0 || dirtyTiles[index] != dirtyTiles[uniqueCount - 1])
            {
                dirtyTiles[uniqueCount++] = dirtyTiles[index];
            }
        }

        if (uniqueCount < dirtyTiles.Count)
        {
            dirtyTiles.RemoveRange(uniqueCount, dirtyTiles.Count - uniqueCount);
        }

        return CoalesceTilesToDirtyRects(dirtyTiles);
    }

    /// <summary>
    /// Conservative client-steady-state dirty hint: pending crisp-refinement tiles plus queued
    /// candidate regions the detector has not yet committed, as non-overlapping rectangles. When no
    /// tiles are active it falls back to a full-bounds conservative rect.
    /// </summary>
    public ScreenDirtyRect[] BuildH264RecoveryDirtyRects()
    {
        // Returns nothing before a keyframe exists. In non-V3 modes the refinement flags are null,
        // so the result is always the whole frame.
        if (!HasKeyFrame || _tileColumns <= 0 || _width <= 0 || _height <= 0)
        {
            return [];
        }

        var needsCrispRefinement = _needsCrispRefinement;
        var pendingGenerations = _pendingCandidateGenerations;
        if (needsCrispRefinement is null || pendingGenerations is null)
        {
            return [new ScreenDirtyRect(0, 0, _width, _height)];
        }

        // A tile is reported if it still awaits crisp paint or is a candidate not yet committed,
        // which is what a recovering H.264 client may still lack.
        var dirtyTileIndices = new List<int>(Math.Min(_tileCount, 64));
        for (var tileIndex = 0; tileIndex < _tileCount; tileIndex++)
        {
            if (needsCrispRefinement[tileIndex] || pendingGenerations[tileIndex] != 0)
            {
                dirtyTileIndices.Add(tileIndex);
            }
        }

        // When no tile is pending, the whole frame is reported as the conservative fallback
        // instead of an empty set.
        if (dirtyTileIndices.Count == 0)
        {
            return [new ScreenDirtyRect(0, 0, _width, _height)];
        }

        var coalesced = CoalesceTilesToDirtyRects(dirtyTileIndices);
        return coalesced.Length > 0
            ? coalesced
            : [new ScreenDirtyRect(0, 0, _width, _height)];
    }

    private bool TryInspectMotionForH264Core(
        ReadOnlySpan<byte> current,
        bool recentDrag,
        bool preferH264OverCopyRect,
        bool alwaysOnH264Stream,
        out ScreenDirtyRect[] dirtyRects,
        out int dirtyTileCount)
    {
        dirtyRects = [];
        dirtyTileCount = 0;

        // The always-on stream implies preferring H.264 over copy rectangles, which lowers the
        // threshold and skips the copy replay below.
        if (alwaysOnH264Stream)
        {
            preferH264OverCopyRect = true;
        }

        // Only pending candidates that really differ from the baseline count, so an observed
        // region that redrew identical pixels adds nothing.
        var referenceSpan = (ReadOnlySpan<byte>)_lastSentPixels!;
        var pendingGenerations = _pendingCandidateGenerations!;
        var dirtyTiles = new List<int>(64);
        for (var tileIndex = 0; tileIndex < _tileCount; tileIndex++)
        {
            if (pendingGenerations[tileIndex] == 0 ||
                !TileDiffers(current, referenceSpan, tileIndex, _tileColumns))
            {
                continue;
            }

            dirtyTiles.Add(tileIndex);
        }

        // Minimum dirty tiles for choosing H.264: 1 when H.264 is preferred while copies are
        // pending; with the always-on stream, 1 during a drag and 3 otherwise; in all other cases,
        // 2 during a drag and 20 otherwise. Example: 15 dirty tiles with no drag and no always-on
        // stream return false.
        var minimum = preferH264OverCopyRect &&
                      _desktopCopyRectV1Mode &&
                      _pendingCopyRects.Count > 0
            ? 1
            : alwaysOnH264Stream
                ? recentDrag ? 1 : 3
                : recentDrag ? 2 : 20;
        if (dirtyTiles.Count < minimum)
        {
            return false;
        }

        // When copies are pending but H.264 is not preferred, the copies are replayed on the
        // scratch frame and the tiles that would still need JPEG are counted.
        if (!preferH264OverCopyRect &&
            _desktopCopyRectV1Mode &&
            _pendingCopyRects.Count > 0)
        {
            // Every dirty tile that survives the copy still encodes as JPEG, so sparse keep-tiles should keep CopyRect.
            _copyWorkPixels ??= GC.AllocateUninitializedArray<byte>(_pixelLength);
            referenceSpan.CopyTo(_copyWorkPixels);
            var stride = checked(_width * 3);
            foreach (var copyRect in _pendingCopyRects)
            {
                ApplyCopyRectBgr24(_copyWorkPixels, _width, _height, stride, copyRect);
            }

            var keepAfterCopy = 0;
            // Counting stops once five tiles still differ, since that is enough to decide. With
            // four or fewer, the copy path wins and the method returns false.
            for (var tileIndex = 0; tileIndex < _tileCount && keepAfterCopy <= 4; tileIndex++)
            {
                if (pendingGenerations[tileIndex] == 0 ||
                    !TileDiffers(current, _copyWorkPixels, tileIndex, _tileColumns))
                {
                    continue;
                }

                keepAfterCopy++;
            }

            // Sparse caret/selection frames keep the cheaper CopyRect path; larger JPEG sets go H.264.
            if (keepAfterCopy <= 4)
            {
                return false;
            }
        }

        // The dirty tile count reported is the count from before any copy replay, and the
        // rectangles come from the same ascending list.
        dirtyTileCount = dirtyTiles.Count;
        dirtyRects = CoalesceTilesToDirtyRects(dirtyTiles);
        return dirtyRects.Length > 0;
    }

    private void RecordH264StreamedFrameCore(
        ReadOnlySpan<byte> current,
        IReadOnlyList<ScreenDirtyRect> dirtyRects)
    {
        // Each rectangle maps to a tile range clamped to the frame. Example: with 64-pixel tiles,
        // X=100 and width 200 cover columns 1 through 299/64 = 4. Every covered tile is copied
        // from the current frame into the baseline, removed from the candidates and flagged for
        // crisp refinement in V3 mode.
        var reference = _lastSentPixels!;
        var pendingGenerations = _pendingCandidateGenerations!;
        var tileRows = DivideRoundUp(_height, _tileSize);
        var anyRegionChanged = false;

        for (var index = 0; index < dirtyRects.Count; index++)
        {
            var dirtyRect = dirtyRects[index];
            // Empty or negative rectangles are skipped, so they neither change the baseline nor
            // restart the debounce.
            if (dirtyRect.Width <= 0 || dirtyRect.Height <= 0)
            {
                continue;
            }

            var minColumn = Math.Clamp(dirtyRect.X / _tileSize, 0, _tileColumns - 1);
            var maxColumn = Math.Clamp(
                (Math.Min(_width, dirtyRect.X + dirtyRect.Width) - 1) / _tileSize,
                minColumn,
                _tileColumns - 1);
            var minRow = Math.Clamp(dirtyRect.Y / _tileSize, 0, tileRows - 1);
            var maxRow = Math.Clamp(
                (Math.Min(_height, dirtyRect.Y + dirtyRect.Height) - 1) / _tileSize,
                minRow,
                tileRows - 1);

            for (var row = minRow; row <= maxRow; row++)
            {
                var rowBase = row * _tileColumns;
                for (var column = minColumn; column <= maxColumn; column++)
                {
                    var tileIndex = rowBase + column;
                    CopyTileToFullBuffer(current, reference, tileIndex, _tileColumns);
                    pendingGenerations[tileIndex] = 0;
                    SetNeedsCrispRefinement(tileIndex, true);
                    anyRegionChanged = true;
                }
            }
        }

        // Retire pending candidates that already match the updated baseline.
        for (var tileIndex = 0; tileIndex < _tileCount; tileIndex++)
        {
            // Tiles outside the streamed rectangles may also match by now. Dropping them stops a
            // later JPEG patch from resending pixels the client already has.
            if (pendingGenerations[tileIndex] != 0 &&
                !TileDiffers(current, reference, tileIndex, _tileColumns))
            {
                pendingGenerations[tileIndex] = 0;
            }
        }

        // Queued copies described moves against the old baseline. After H.264 overwrote parts of
        // it, replaying them could corrupt those tiles, so both the copies and the pending commit
        // are discarded.
        _pendingCopyRects.Clear();
        _copyRectsInvalidatedBeforeCommit = false;
        ClearLastPreparedCommit();
        if (anyRegionChanged)
        {
            // An H.264 paint counts like a fast patch, so crisp refinement of these tiles waits
            // the full debounce.
            _lastFastPatchTimestamp = _timeProvider.GetTimestamp();
        }
    }

    /// <summary>
    /// Expects tile indices in ascending order. It builds horizontal runs per row and stacks runs
    /// of equal span that sit directly on top of each other. Then it cuts the count down to 16
    /// rectangles by pairwise merging when there are at most 64 runs, or otherwise to at most 8
    /// band rectangles.
    /// </summary>
    private ScreenDirtyRect[] CoalesceTilesToDirtyRects(IReadOnlyList<int> sortedTileIndices)
    {
        if (sortedTileIndices.Count == 0)
        {
            return [];
        }

        var rowRuns = new List<ScreenDirtyRect>(Math.Min(sortedTileIndices.Count, 128));

        // The -1 sentinels mean no run is open, so the first flush and an empty input add nothing.
        void FlushRun(int row, int startCol, int endCol)
        {
            if (row < 0 || startCol < 0)
            {
                return;
            }

            var x = startCol * _tileSize;
            var y = row * _tileSize;
            // Right and bottom edges are clamped to the frame, so a run ending in a partial edge
            // tile stops at the frame edge.
            var right = Math.Min(_width, (endCol + 1) * _tileSize);
            var bottom = Math.Min(_height, (row + 1) * _tileSize);
            var width = right - x;
            var height = bottom - y;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Only extend a run that ends directly above this one and spans the same columns.
            for (var index = rowRuns.Count - 1; index >= 0; index--)
            {
                var previous = rowRuns[index];
                // Runs are scanned from newest to oldest, and the scan stops at the first run that
                // ends above this row. Runs that cannot touch the current row are never compared.
                if (previous.Y + previous.Height < y)
                {
                    break;
                }

                if (previous.Y + previous.Height == y &&
                    previous.X == x &&
                    previous.Width == width)
                {
                    rowRuns[index] = new ScreenDirtyRect(previous.X, previous.Y, previous.Width, previous.Height + height);
                    return;
                }
            }

            rowRuns.Add(new ScreenDirtyRect(x, y, width, height));
        }

        var runRow = -1;
        var runStartCol = -1;
        var runEndCol = -1;
        for (var index = 0; index < sortedTileIndices.Count; index++)
        {
            var tileIndex = sortedTileIndices[index];
            // Out-of-range indices are ignored rather than thrown, since the result is only
            // advisory coverage.
            if (tileIndex < 0 || tileIndex >= _tileCount)
            {
                continue;
            }

            var row = tileIndex / _tileColumns;
            var column = tileIndex % _tileColumns;
            // A tile adjacent to the open run in the same row extends it. Example: tiles 4, 5 and
            // 6 in one row become a single run of three tiles.
            if (row == runRow && column == runEndCol + 1)
            {
                runEndCol = column;
                continue;
            }

            FlushRun(runRow, runStartCol, runEndCol);
            runRow = row;
            runStartCol = column;
            runEndCol = column;
        }

        FlushRun(runRow, runStartCol, runEndCol);

        // Up to 16 runs are returned unmerged. The merged paths below may cover pixels that were
        // not dirty, which is still conservative.
        if (rowRuns.Count <= WanMediumCrispJpegPatchTileLimit)
        {
            return [.. rowRuns];
        }

        // A moderate number of runs is merged pairwise, always joining the pair that adds the least area.
        if (rowRuns.Count <= 64)
        {
            while (rowRuns.Count > WanMediumCrispJpegPatchTileLimit)
            {
                var pairA = 0;
                var pairB = 1;
                var bestCost = long.MaxValue;
                for (var a = 0; a < rowRuns.Count - 1; a++)
                {
                    var left = rowRuns[a];
                    var leftArea = (long)left.Width * left.Height;
                    for (var b = a + 1; b < rowRuns.Count; b++)
                    {
                        var right = rowRuns[b];
                        var unionLeft = Math.Min(left.X, right.X);
                        var unionTop = Math.Min(left.Y, right.Y);
                        var unionRight = Math.Max(left.X + left.Width, right.X + right.Width);
                        var unionBottom = Math.Max(left.Y + left.Height, right.Y + right.Height);
                        // Cost is the union area minus both areas. Example: two 64x64 runs at
                        // (0,0) and (128,0) have a 192x64 union, so the cost is 12288 - 4096 -
                        // 4096 = 4096 pixels of added coverage. On a tie the first pair found is
                        // kept.
                        var cost = (long)(unionRight - unionLeft) * (unionBottom - unionTop) - leftArea -
                                   (long)right.Width * right.Height;
                        if (cost < bestCost)
                        {
                            bestCost = cost;
                            pairA = a;
                            pairB = b;
                        }
                    }
                }

                var firstRect = rowRuns[pairA];
                var secondRect = rowRuns[pairB];
                var x0 = Math.Min(firstRect.X, secondRect.X);
                var y0 = Math.Min(firstRect.Y, secondRect.Y);
                var x1 = Math.Max(firstRect.X + firstRect.Width, secondRect.X + secondRect.Width);
                var y1 = Math.Max(firstRect.Y + firstRect.Height, secondRect.Y + secondRect.Height);
                rowRuns[pairA] = new ScreenDirtyRect(x0, y0, x1 - x0, y1 - y0);
                // pairB is always greater than pairA, so removing it leaves the merged rectangle's
                // index valid.
                rowRuns.RemoveAt(pairB);
            }

            return [.. rowRuns];
        }

        // The pairwise method is too expensive on heavily scattered frames. Split the screen into
        // 8 horizontal bands and merge the runs in each band into one bounding rectangle.
        var blockRows = Math.Max(_tileSize, DivideRoundUp(_height, 8));
        Span<int> runMinX = stackalloc int[8];
        Span<int> runMinY = stackalloc int[8];
        Span<int> runMaxX = stackalloc int[8];
        Span<int> runMaxY = stackalloc int[8];
        // The minimums start at the frame size so any run lowers them. A band counts as used only
        // when its maximums end up above its minimums.
        runMinX.Fill(_width);
        runMinY.Fill(_height);
        for (var index = 0; index < rowRuns.Count; index++)
        {
            var run = rowRuns[index];
            // A run is assigned to a band by its top edge, and the index is clamped so rounding
            // cannot pick a band past 7.
            var block = Math.Clamp(run.Y / blockRows, 0, 7);
            runMinX[block] = Math.Min(runMinX[block], run.X);
            runMinY[block] = Math.Min(runMinY[block], run.Y);
            runMaxX[block] = Math.Max(runMaxX[block], run.X + run.Width);
            runMaxY[block] = Math.Max(runMaxY[block], run.Y + run.Height);
        }

        var coarse = new List<ScreenDirtyRect>(8);
        for (var block = 0; block < 8; block++)
        {
            if (runMaxX[block] > runMinX[block] && runMaxY[block] > runMinY[block])
            {
                coarse.Add(new ScreenDirtyRect(
                    runMinX[block],
                    runMinY[block],
                    runMaxX[block] - runMinX[block],
                    runMaxY[block] - runMinY[block]));
            }
        }

        return [.. coarse];
    }

    /// <summary>
    /// Builds the candidate lists for one prepare. commitTileIndices and commitGenerations are the
    /// candidates a later commit will clear, and tileIndices are the tiles whose pixels are
    /// actually sent. In copy mode the two lists can differ, and the byte estimate covers only the
    /// encoded tiles.
    /// </summary>
    private TileDeltaPreparationKind PrepareCore(
        ReadOnlySpan<byte> current,
        long sourceSequence,
        long captureEpoch,
        DesktopCaptureBackend? backend,
        bool preferFastMotion,
        bool preferCompactWan,
        bool suppressCrispRefinement,
        int? maxRefinementTilesOverride,
        out PreparedBgr24TilePatch? patch)
    {
        patch = null;
        var reference = _lastSentPixels!;
        var pendingGenerations = _pendingCandidateGenerations!;
        var commitTileIndices = new List<int>();
        var commitGenerations = new List<long>();
        var tileIndices = new List<int>();
        DesktopCopyRect[] copyRects = [];
        var estimatedUncompressedBytes = 0;

        if (_incrementalMode)
        {
            // Copy rectangles are evaluated only when moves are queued. The first scan builds the
            // plain answer: the candidates that differ from the baseline.
            if (_desktopCopyRectV1Mode && _pendingCopyRects.Count > 0)
            {
                var actualChangedIndices = new List<int>();
                var actualChangedGenerations = new List<long>();
                var actualChangedOnly = new List<int>();
                var unchangedCandidates = new List<int>();
                var actualChangedBytes = 0;
                for (var tileIndex = 0; tileIndex < _tileCount; tileIndex++)
                {
                    var generation = _pendingCandidateGenerations![tileIndex];
                    if (generation == 0)
                    {
                        continue;
                    }

                    if (!TileDiffers(current, reference, tileIndex, _tileColumns))
                    {
                        // This candidate shows no visible change against the last sent pixels.
                        unchangedCandidates.Add(tileIndex);
                        continue;
                    }

                    actualChangedIndices.Add(tileIndex);
                    actualChangedGenerations.Add(generation);
                    actualChangedOnly.Add(tileIndex);
                    var dimensions = GetTileDimensions(_width, _height, _tileSize, tileIndex, _tileColumns);
                    actualChangedBytes = checked(
                        actualChangedBytes + dimensions.Width * dimensions.Height * 3);
                }

                // Replay is only worth trying if something actually changed. Otherwise the
                // unchanged candidates are retired in the else branch below.
                if (actualChangedOnly.Count > 0)
                {
                    // Replay the pending copies on a scratch copy of the baseline and see what still differs.
                    _copyWorkPixels ??= GC.AllocateUninitializedArray<byte>(_pixelLength);
                    reference.CopyTo(_copyWorkPixels);
                    var stride = checked(_width * 3);
                    foreach (var copyRect in _pendingCopyRects)
                    {
                        ApplyCopyRectBgr24(_copyWorkPixels, _width, _height, stride, copyRect);
                    }

                    var encodeAfterCopyIndices = new List<int>(
                        actualChangedIndices.Count + WanMediumCrispJpegPatchTileLimit);
                    var encodeAfterCopyGenerations = new List<long>(
                        actualChangedGenerations.Count + WanMediumCrispJpegPatchTileLimit);
                    var encodeAfterCopyChangedIndices = new List<int>(actualChangedIndices.Count);
                    var encodeAfterCopyBytes = 0;
                    // The second scan diffs against the baseline with the copies applied. Tiles
                    // the copy reproduces exactly are committed but not encoded.
                    for (var tileIndex = 0; tileIndex < _tileCount; tileIndex++)
                    {
                        var generation = _pendingCandidateGenerations![tileIndex];
                        if (generation == 0)
                        {
                            continue;
                        }

                        // The complete generation set is acknowledged atomically, rather than only its changed subset.
                        encodeAfterCopyIndices.Add(tileIndex);
                        encodeAfterCopyGenerations.Add(generation);
                        if (!TileDiffers(current, _copyWorkPixels, tileIndex, _tileColumns))
                        {
                            continue;
                        }

                        encodeAfterCopyChangedIndices.Add(tileIndex);
                        var dimensions = GetTileDimensions(_width, _height, _tileSize, tileIndex, _tileColumns);
                        encodeAfterCopyBytes = checked(
                            encodeAfterCopyBytes + dimensions.Width * dimensions.Height * 3);
                    }

                    // Keep the copy only when it saves at least two encoded tiles or removes all of them.
                    if (encodeAfterCopyChangedIndices.Count + 2 <= actualChangedIndices.Count ||
                        encodeAfterCopyChangedIndices.Count == 0 && actualChangedIndices.Count >= 1)
                    {
                        // Example: with 6 changed tiles, a copy that leaves 3 to encode passes the
                        // test (3 + 2 <= 6), while one that leaves 5 is dropped (5 + 2 > 6). A
                        // copy leaving 0 is always kept.
                        copyRects = [.. _pendingCopyRects];
                        // With the copy kept, every pending candidate is committed with its
                        // generation, changed or not, while only tiles that still differ after the
                        // copy are encoded.
                        commitTileIndices = encodeAfterCopyIndices;
                        commitGenerations = encodeAfterCopyGenerations;
                        tileIndices = encodeAfterCopyChangedIndices;
                        estimatedUncompressedBytes = encodeAfterCopyBytes;
                    }
                    else
                    {
                        // The copyrect is not worth it; retire candidates that did not change.
                        foreach (var tileIndex in unchangedCandidates)
                        {
                            // Unchanged candidates are cleared right away instead of at commit,
                            // because no patch will carry them.
                            pendingGenerations[tileIndex] = 0;
                        }

                        commitTileIndices = actualChangedIndices;
                        commitGenerations = actualChangedGenerations;
                        tileIndices = actualChangedOnly;
                        estimatedUncompressedBytes = actualChangedBytes;
                    }
                }
                else
                {
                    // Nothing changed, so every candidate is cleared. The empty commit list below
                    // then also drops the queued copies.
                    foreach (var tileIndex in unchangedCandidates)
                    {
                        pendingGenerations[tileIndex] = 0;
                    }
                }
            }
            else
            {
                // Without copies, a candidate is either cleared here as unchanged or both
                // committed and encoded.
                for (var tileIndex = 0; tileIndex < _tileCount; tileIndex++)
                {
                    var generation = _pendingCandidateGenerations![tileIndex];
                    if (generation == 0)
                    {
                        continue;
                    }

                    if (!TileDiffers(current, reference, tileIndex, _tileColumns))
                    {
                        // The reread proved the candidate produced no visible change.
                        pendingGenerations[tileIndex] = 0;
                        continue;
                    }

                    commitTileIndices.Add(tileIndex);
                    commitGenerations.Add(generation);
                    tileIndices.Add(tileIndex);
                    var dimensions = GetTileDimensions(_width, _height, _tileSize, tileIndex, _tileColumns);
                    estimatedUncompressedBytes = checked(
                        estimatedUncompressedBytes + dimensions.Width * dimensions.Height * 3);
                }
            }

            if (commitTileIndices.Count == 0)
            {
                // With nothing to commit, queued copies have nothing left to move, so they are
                // dropped. This path can only produce an unchanged result or a refinement patch.
                _pendingCopyRects.Clear();
                _copyRectsInvalidatedBeforeCommit = false;
                if (_jpegTileDeltaV3Mode &&
                    _needsCrispRefinementCount > 0 &&
                    !preferFastMotion &&
                    !suppressCrispRefinement)
                {
                    // Refinement is prepared only when its debounce has fully run out. A positive
                    // remaining delay falls through to Unchanged so the caller can retry later.
                    var refinementDelay = GetRemainingRefinementDelay(preferCompactWan);
                    if (refinementDelay == TimeSpan.Zero)
                    {
                        return PrepareV3RefinementPatch(
                            current,
                            sourceSequence,
                            captureEpoch,
                            backend,
                            preferCompactWan,
                            maxRefinementTilesOverride,
                            out patch);
                    }
                }

                ClearLastPreparedCommit();
                return TileDeltaPreparationKind.Unchanged;
            }

            // Only non-V3 incremental mode compares the encoded tile count to the ratio. Example:
            // 135 tiles at 0.30 allow up to 40, while V3 relies solely on the byte limit below.
            if (!_jpegTileDeltaV3Mode &&
                tileIndices.Count > Math.Max(1, (int)Math.Floor(_tileCount * _keyFrameDirtyRatio)))
            {
                ClearLastPreparedCommit();
                return TileDeltaPreparationKind.KeyFrameRequired;
            }
        }
        else
        {
            // Stateless mode diffs twice. Against the last send it decides what to commit, and
            // against the keyframe it decides what the patch must carry, so the client can apply
            // each patch to the keyframe alone.
            var keyFrame = _keyFramePixels!;
            var activeDirtyTiles = _activeDirtyTiles!;
            for (var tileIndex = 0; tileIndex < _tileCount; tileIndex++)
            {
                var generation = pendingGenerations[tileIndex];
                if (generation == 0)
                {
                    continue;
                }

                var changedFromLastSent = TileDiffers(
                    current,
                    reference,
                    tileIndex,
                    _tileColumns);
                // Active-dirty flags are updated only for candidates, so a tile not observed this
                // frame keeps its flag from earlier frames.
                SetActiveDirty(
                    tileIndex,
                    TileDiffers(current, keyFrame, tileIndex, _tileColumns));
                if (!changedFromLastSent)
                {
                    // Retire candidates that did not change since the last sent frame.
                    pendingGenerations[tileIndex] = 0;
                    continue;
                }

                commitTileIndices.Add(tileIndex);
                commitGenerations.Add(generation);
            }

            if (commitTileIndices.Count == 0)
            {
                ClearLastPreparedCommit();
                return TileDeltaPreparationKind.Unchanged;
            }

            // The patch carries every tile that currently differs from the keyframe, including
            // tiles that did not change since the last send.
            for (var tileIndex = 0; tileIndex < _tileCount; tileIndex++)
            {
                if (!activeDirtyTiles[tileIndex])
                {
                    continue;
                }

                tileIndices.Add(tileIndex);
                var dimensions = GetTileDimensions(_width, _height, _tileSize, tileIndex, _tileColumns);
                estimatedUncompressedBytes = checked(
                    estimatedUncompressedBytes + dimensions.Width * dimensions.Height * 3);
            }

            // The keyframe test uses the active-dirty count. Example: 41 of 135 tiles at 0.30
            // exceeds max(1, 40), so a keyframe is requested.
            if (_activeDirtyTileCount > Math.Max(1, (int)Math.Floor(_tileCount * _keyFrameDirtyRatio)))
            {
                ClearLastPreparedCommit();
                return TileDeltaPreparationKind.KeyFrameRequired;
            }
        }

        // Reject before building a tile list that cannot fit the client's uncompressed cap.
        if (estimatedUncompressedBytes > MaxKeyFrameUncompressedBytes)
        {
            // Returning a keyframe drops the pending commit, so the candidates stay pending for
            // the next keyframe or prepare.
            ClearLastPreparedCommit();
            return TileDeltaPreparationKind.KeyFrameRequired;
        }

        if (_jpegTileDeltaV3Mode)
        {
            // V3 mode passes the commit and encode lists separately, together with any kept
            // copies, and no refinement tiles. EncodeV3TilePatch then chooses between the lossless
            // and JPEG forms.
            return EncodeV3TilePatch(
                current,
                sourceSequence,
                captureEpoch,
                backend,
                tileIndices.ToArray(),
                commitTileIndices.ToArray(),
                commitGenerations.ToArray(),
                [],
                copyRects,
                estimatedUncompressedBytes,
                preferFastMotion,
                preferCompactWan,
                false,
                out patch);
        }

        // Deflate path: the commit state is stored before encoding, so the patch and the later
        // commit share one token.
        var preparationToken = NextPreparationToken();
        var encodedTileIndices = tileIndices.ToArray();
        var state = new PreparedCommitState(
            preparationToken,
            sourceSequence,
            captureEpoch,
            backend,
            commitTileIndices.ToArray(),
            commitGenerations.ToArray(),
            encodedTileIndices,
            [],
            copyRects,
            IsCrispQuality: true,
            IsRefinementOnly: false);
        _lastPreparedCommit = state;

        // A kept copy can leave no tile to encode. The patch then carries only copy rectangles
        // with an empty payload.
        if (encodedTileIndices.Length == 0)
        {
            patch = CreatePreparedPatch([], [], 0, WirePayloadKind.DeflateBgr24Tiles, state);
            return TileDeltaPreparationKind.Patch;
        }

        // The pool may hand back a larger array, so only the first estimatedUncompressedBytes
        // bytes are packed and compressed. The finally block returns the array even if compression
        // throws.
        var uncompressed = ArrayPool<byte>.Shared.Rent(estimatedUncompressedBytes);
        try
        {
            var destinationOffset = 0;
            var packed = uncompressed.AsSpan(0, estimatedUncompressedBytes);
            foreach (var tileIndex in encodedTileIndices)
            {
                CopyTileToPackedBuffer(current, packed, ref destinationOffset, tileIndex, _tileColumns);
            }

            // The packed length must match the estimate built from the same tile dimensions, or
            // the client's length field would be wrong.
            if (destinationOffset != estimatedUncompressedBytes)
            {
                throw new InvalidOperationException("The tile payload length changed unexpectedly.");
            }

            var compressed = Bgr24TileDeltaCodec.Compress(packed);
            patch = CreatePreparedPatch(
                encodedTileIndices,
                compressed,
                estimatedUncompressedBytes,
                WirePayloadKind.DeflateBgr24Tiles,
                state);
            return TileDeltaPreparationKind.Patch;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(uncompressed);
        }
    }

    private TileDeltaPreparationKind PrepareV3RefinementPatch(
        ReadOnlySpan<byte> current,
        long sourceSequence,
        long captureEpoch,
        DesktopCaptureBackend? backend,
        bool preferCompactWan,
        int? maxRefinementTilesOverride,
        out PreparedBgr24TilePatch? patch)
    {
        // A positive override replaces the default cap, and zero, negative or null fall back to
        // 192 on compact WAN or 320 otherwise.
        var refinementCap = maxRefinementTilesOverride is > 0
            ? maxRefinementTilesOverride.Value
            : preferCompactWan
                ? MaxWanRefinementTilesPerFrame
                : MaxRefinementTilesPerFrame;

        var needsCrispRefinement = _needsCrispRefinement!;
        var refinementTileIndices = new List<int>(Math.Min(_needsCrispRefinementCount, refinementCap));
        var refinementBytes = 0;
        // Tiles are taken in index order until either the tile cap or the keyframe byte limit
        // would be exceeded, so flagged tiles lower in the frame wait for a later pass.
        for (var tileIndex = 0; tileIndex < _tileCount && refinementTileIndices.Count < refinementCap; tileIndex++)
        {
            if (!needsCrispRefinement[tileIndex])
            {
                continue;
            }

            var dimensions = GetTileDimensions(_width, _height, _tileSize, tileIndex, _tileColumns);
            var tileBytes = checked(dimensions.Width * dimensions.Height * 3);
            if (refinementBytes + tileBytes > MaxKeyFrameUncompressedBytes)
            {
                break;
            }

            refinementTileIndices.Add(tileIndex);
            refinementBytes += tileBytes;
        }

        // If not even one flagged tile fits, nothing is prepared and the result is Unchanged.
        if (refinementTileIndices.Count == 0)
        {
            patch = null;
            ClearLastPreparedCommit();
            return TileDeltaPreparationKind.Unchanged;
        }

        var refinementTileIndicesArray = refinementTileIndices.ToArray();
        // A refinement patch carries no candidate generations. Its tiles travel as
        // refinementTileIndices, which the commit uses to clear their flags, and it is always
        // built as not fast motion.
        return EncodeV3TilePatch(
            current,
            sourceSequence,
            captureEpoch,
            backend,
            refinementTileIndicesArray,
            [],
            [],
            refinementTileIndicesArray,
            [],
            refinementBytes,
            preferFastMotion: false,
            preferCompactWan,
            isRefinementOnly: true,
            out patch);
    }

    private TileDeltaPreparationKind EncodeV3TilePatch(
        ReadOnlySpan<byte> current,
        long sourceSequence,
        long captureEpoch,
        DesktopCaptureBackend? backend,
        int[] tileIndices,
        int[] commitTileIndices,
        long[] commitGenerations,
        int[] refinementTileIndices,
        DesktopCopyRect[] copyRects,
        int uncompressedLength,
        bool preferFastMotion,
        bool preferCompactWan,
        bool isRefinementOnly,
        out PreparedBgr24TilePatch? patch)
    {
        // Each prepare takes a fresh token. CommitPatch(changeSet, patch) checks it so that a
        // patch from an earlier prepare cannot commit.
        var preparationToken = NextPreparationToken();
        // A patch with no encoded tiles (copies only) uses the JPEG tile payload kind with an
        // empty body and still commits its candidates.
        if (tileIndices.Length == 0)
        {
            var copyOnlyState = new PreparedCommitState(
                preparationToken,
                sourceSequence,
                captureEpoch,
                backend,
                commitTileIndices,
                commitGenerations,
                [],
                refinementTileIndices,
                copyRects,
                IsCrispQuality: true,
                isRefinementOnly);
            _lastPreparedCommit = copyOnlyState;
            patch = CreatePreparedPatch([], [], 0, WirePayloadKind.JpegTiles, copyOnlyState);
            return TileDeltaPreparationKind.Patch;
        }

        // Very small patches are sent as lossless BGR24 tiles when they compress small enough.
        var smallPatchTileLimit = preferCompactWan
            ? WanSmallLosslessPatchTileLimit
            : SmallLosslessPatchTileLimit;
        var smallLosslessMaxBytes = preferCompactWan
            ? WanSmallLosslessMaxCompressedBytes
            : SmallLosslessMaxCompressedBytes;

        // If the lossless result is larger than its byte limit, the code falls through to JPEG
        // below after the pooled buffer is returned.
        if (!preferFastMotion && tileIndices.Length <= smallPatchTileLimit)
        {
            var uncompressed = ArrayPool<byte>.Shared.Rent(uncompressedLength);
            try
            {
                var destinationOffset = 0;
                var packed = uncompressed.AsSpan(0, uncompressedLength);
                foreach (var tileIndex in tileIndices)
                {
                    CopyTileToPackedBuffer(current, packed, ref destinationOffset, tileIndex, _tileColumns);
                }

                var compressed = Bgr24TileDeltaCodec.Compress(packed);
                if (compressed.Length <= smallLosslessMaxBytes)
                {
                    var losslessState = new PreparedCommitState(
                        preparationToken,
                        sourceSequence,
                        captureEpoch,
                        backend,
                        commitTileIndices,
                        commitGenerations,
                        tileIndices,
                        refinementTileIndices,
                        copyRects,
                        IsCrispQuality: true,
                        isRefinementOnly);
                    _lastPreparedCommit = losslessState;
                    patch = CreatePreparedPatch(
                        tileIndices,
                        compressed,
                        uncompressedLength,
                        WirePayloadKind.DeflateBgr24Tiles,
                        losslessState);
                    return TileDeltaPreparationKind.Patch;
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(uncompressed);
            }
        }

        var mediumCrispTileLimit = preferCompactWan
            ? WanMediumCrispJpegPatchTileLimit
            : MediumCrispJpegPatchTileLimit;
        var halfScaleThreshold = preferCompactWan
            ? WanHalfScaleMotionPatchTileThreshold
            : HalfScaleMotionPatchTileThreshold;
        // The half-scale atlas is used only for fast-motion, non-refinement patches in half-scale
        // mode with 64-pixel tiles and at least 10 tiles (6 on compact WAN).
        var useHalfScaleAtlas = !isRefinementOnly &&
                                preferFastMotion &&
                                _jpegTileMotionHalfScaleV1Mode &&
                                _tileSize == DefaultV3TileSize &&
                                tileIndices.Length >= halfScaleThreshold;

        int jpegQuality;
        bool isCrispQuality;
        // Quality ladder: refinement 90; non-motion patches up to the medium limit 86 (84 on
        // compact WAN); half-scale 46 (40 on WAN); other WAN motion 72, or 65 from 48 tiles up;
        // everything else 78. Example: compact WAN motion with 50 tiles and no atlas gets 65.
        if (isRefinementOnly)
        {
            isCrispQuality = true;
            jpegQuality = 90;
        }
        else if (!preferFastMotion && tileIndices.Length <= mediumCrispTileLimit)
        {
            // Mid-size patches are small enough to send at crisp quality; compact WAN uses a slightly lower one.
            isCrispQuality = true;
            jpegQuality = preferCompactWan
                ? 84
                : 86;
        }
        else if (useHalfScaleAtlas)
        {
            isCrispQuality = false;
            jpegQuality = preferCompactWan ? 40 : 46;
        }
        else if (preferCompactWan)
        {
            isCrispQuality = false;
            // Large WAN motion bursts use a lower quality than moderate ones.
            jpegQuality = tileIndices.Length >= WanLargeMotionPatchTileThreshold
                ? 65
                : 72;
        }
        else
        {
            isCrispQuality = false;
            jpegQuality = 78;
        }

        var compressedTileBytes = JpegTileAtlasCodec.EncodeTiles(
            current,
            _width,
            _height,
            _tileSize,
            tileIndices,
            jpegQuality,
            useHalfScaleAtlas);

        // The crisp flag decides at commit time whether these tiles are flagged for refinement,
        // and a non-crisp patch with tiles restarts the debounce.
        var state = new PreparedCommitState(
            preparationToken,
            sourceSequence,
            captureEpoch,
            backend,
            commitTileIndices,
            commitGenerations,
            tileIndices,
            refinementTileIndices,
            copyRects,
            isCrispQuality,
            isRefinementOnly);
        _lastPreparedCommit = state;
        patch = CreatePreparedPatch(
            tileIndices,
            compressedTileBytes,
            uncompressedLength,
            WirePayloadKind.JpegTiles,
            state,
            isHalfScaleAtlas: useHalfScaleAtlas);
        return TileDeltaPreparationKind.Patch;
    }

    /// <summary>
    /// The surface commit uses whatever prepare is pending without checking a patch token. The core
    /// still requires the same sequence, epoch and backend as that prepare.
    /// </summary>
    public void CommitPatch(CapturedBgr24Surface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);

        var geometry = new DesktopCaptureGeometry(
            0,
            0,
            surface.PixelWidth,
            surface.PixelHeight);
        if (!IsCompatible(geometry, captureEpoch: 0, backend: null))
        {
            throw new InvalidOperationException("The patch does not belong to the installed keyframe.");
        }

        var state = _lastPreparedCommit ??
                    throw new InvalidOperationException("No screen patch is awaiting commit.");
        CommitPatchCore(
            surface.Pixels.Span,
            surface.Sequence,
            captureEpoch: 0,
            backend: null,
            state);
    }

    public void CommitPatch(
        CapturedDesktopChangeSet changeSet,
        PreparedBgr24TilePatch patch)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        ArgumentNullException.ThrowIfNull(patch);
        changeSet.Validate();

        if (!IsCompatible(
                changeSet.Geometry,
                changeSet.CaptureEpoch,
                changeSet.Backend))
        {
            throw new InvalidOperationException("The patch does not belong to the installed keyframe.");
        }

        var state = _lastPreparedCommit;
        // The patch must carry the pending state's token, sequence, epoch and backend. A patch
        // from an earlier prepare, or one whose state was discarded, is rejected.
        if (state is null ||
            patch.PreparationToken != state.PreparationToken ||
            patch.SourceSequence != state.SourceSequence ||
            patch.CaptureEpoch != state.CaptureEpoch ||
            patch.Backend != state.Backend)
        {
            throw new InvalidOperationException(
                "The prepared patch is stale or is no longer awaiting commit.");
        }

        CommitPatchCore(
            changeSet.Pixels.Span,
            changeSet.Sequence,
            changeSet.CaptureEpoch,
            changeSet.Backend,
            state);
    }

    /// <summary>
    /// This overload commits whatever is pending without a patch to check against. Compatibility is
    /// not tested here, but the core still matches the frame to the prepared state.
    /// </summary>
    public void CommitPatch(CapturedDesktopChangeSet changeSet)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        changeSet.Validate();

        var state = _lastPreparedCommit ??
                    throw new InvalidOperationException("No desktop patch is awaiting commit.");
        CommitPatchCore(
            changeSet.Pixels.Span,
            changeSet.Sequence,
            changeSet.CaptureEpoch,
            changeSet.Backend,
            state);
    }

    /// <summary>
    /// Returns the encoder to its state before any keyframe. The pixel buffers are overwritten with
    /// zeros before their references are dropped, and the generation and token counters restart.
    /// </summary>
    public void Reset()
    {
        if (_keyFramePixels is not null)
        {
            CryptographicOperations.ZeroMemory(_keyFramePixels);
        }

        if (_lastSentPixels is not null)
        {
            CryptographicOperations.ZeroMemory(_lastSentPixels);
        }

        if (_copyWorkPixels is not null)
        {
            CryptographicOperations.ZeroMemory(_copyWorkPixels);
        }

        _pendingCopyRects.Clear();
        _copyRectsInvalidatedBeforeCommit = false;
        _keyFramePixels = null;
        _lastSentPixels = null;
        _copyWorkPixels = null;
        _activeDirtyTiles = null;
        _needsCrispRefinement = null;
        _pendingCandidateGenerations = null;
        _width = 0;
        _height = 0;
        _pixelLength = 0;
        _tileColumns = 0;
        _tileCount = 0;
        _activeDirtyTileCount = 0;
        _needsCrispRefinementCount = 0;
        _lastFastPatchTimestamp = 0;
        _captureEpoch = 0;
        _captureGeometry = default;
        _captureBackend = null;
        _nextObservationGeneration = 0;
        _lastObservedSequence = 0;
        _lastObservedEpoch = 0;
        _lastObservedBackend = null;
        _nextPreparationToken = 0;
        _lastPreparedCommit = null;
        BaseFrameSequence = 0;
    }

    public void Dispose()
    {
        Reset();
    }

    /// <summary>
    /// The geometry and sequences are checked before Reset, so invalid input leaves the current
    /// keyframe in place.
    /// </summary>
    private void InstallKeyFrameCore(
        ReadOnlySpan<byte> pixels,
        long sequence,
        long wireBaseFrameSequence,
        long captureEpoch,
        DesktopCaptureGeometry geometry,
        DesktopCaptureBackend? backend)
    {
        if (sequence <= 0 ||
            wireBaseFrameSequence <= 0 ||
            !geometry.IsValid ||
            pixels.Length != geometry.PixelLength)
        {
            throw new InvalidOperationException("The keyframe capture geometry is invalid.");
        }

        // Reset runs before anything is allocated, so no buffer or flag from an earlier geometry
        // survives.
        Reset();

        _captureGeometry = geometry;
        _captureEpoch = captureEpoch;
        _captureBackend = backend;
        _width = geometry.PixelWidth;
        _height = geometry.PixelHeight;
        _pixelLength = geometry.PixelLength;
        // Example: 1920x1080 with 64-pixel tiles gives 30 columns and DivideRoundUp(1080, 64) = 17
        // rows, so 510 tiles; the last row is only 56 pixels high.
        _tileColumns = DivideRoundUp(_width, _tileSize);
        var tileRows = DivideRoundUp(_height, _tileSize);
        _tileCount = checked(_tileColumns * tileRows);
        _lastSentPixels = GC.AllocateUninitializedArray<byte>(_pixelLength);
        _pendingCandidateGenerations = new long[_tileCount];
        if (_jpegTileDeltaV3Mode)
        {
            _needsCrispRefinement = new bool[_tileCount];
        }

        // Only stateless mode keeps a separate keyframe copy and active-dirty flags. Incremental
        // modes diff only against the last-sent baseline.
        if (!_incrementalMode)
        {
            _keyFramePixels = GC.AllocateUninitializedArray<byte>(_pixelLength);
            _activeDirtyTiles = new bool[_tileCount];
            pixels.CopyTo(_keyFramePixels);
        }

        pixels.CopyTo(_lastSentPixels);
        BaseFrameSequence = wireBaseFrameSequence;
        // Remembering the keyframe's own capture means a following Observe of the same change set
        // marks nothing.
        RememberObservation(sequence, captureEpoch, backend);
    }

    /// <summary>
    /// A frame is compatible only when a keyframe exists and geometry, epoch and backend all equal
    /// the installed ones. Any change there forces a new keyframe.
    /// </summary>
    private bool IsCompatible(
        DesktopCaptureGeometry geometry,
        long captureEpoch,
        DesktopCaptureBackend? backend)
    {
        return HasKeyFrame &&
               geometry == _captureGeometry &&
               captureEpoch == _captureEpoch &&
               backend == _captureBackend;
    }

    private bool WasObserved(
        long sequence,
        long captureEpoch,
        DesktopCaptureBackend? backend)
    {
        // After Reset every field is zero or null, so a frame with sequence 0, epoch 0 and no
        // backend would count as already observed.
        return sequence == _lastObservedSequence &&
               captureEpoch == _lastObservedEpoch &&
               backend == _lastObservedBackend;
    }

    private void RememberObservation(
        long sequence,
        long captureEpoch,
        DesktopCaptureBackend? backend)
    {
        _lastObservedSequence = sequence;
        _lastObservedEpoch = captureEpoch;
        _lastObservedBackend = backend;
    }

    /// <summary>
    /// Every tile a region touches is marked with one shared generation. Example: region (70, 10,
    /// 100, 60) with 64-pixel tiles covers columns 1 to 2 and rows 0 to 1. Indices are computed
    /// without clamping to the grid.
    /// </summary>
    private void ObserveRegions(IReadOnlyList<DesktopCaptureRect> regions)
    {
        if (regions.Count == 0)
        {
            return;
        }

        var generation = NextObservationGeneration();

        foreach (var region in regions)
        {
            var minColumn = region.X / _tileSize;
            var maxColumn = checked(region.X + region.Width - 1) / _tileSize;
            var minRow = region.Y / _tileSize;
            var maxRow = checked(region.Y + region.Height - 1) / _tileSize;

            for (var row = minRow; row <= maxRow; row++)
            {
                var rowBase = checked(row * _tileColumns);
                for (var column = minColumn; column <= maxColumn; column++)
                {
                    _pendingCandidateGenerations![rowBase + column] = generation;
                }
            }
        }
    }

    /// <summary>
    /// Both the source and destination tiles of each move become candidates. The moves themselves
    /// are queued as copy rectangles while they can still be replayed safely before the next commit.
    /// </summary>
    private void ObserveMovedRegions(IReadOnlyList<DesktopCopyRect> movedRegions)
    {
        if (movedRegions.Count == 0)
        {
            return;
        }

        // Unlike changed regions, moves are bounds-checked one by one, and a move outside the
        // frame marks no tiles.
        var generation = NextObservationGeneration();
        foreach (var move in movedRegions)
        {
            if (!move.IsWithinBounds(_width, _height))
            {
                continue;
            }

            var sourceMinColumn = move.SourceX / _tileSize;
            var sourceMaxColumn = checked(move.SourceX + move.Width - 1) / _tileSize;
            var sourceMinRow = move.SourceY / _tileSize;
            var sourceMaxRow = checked(move.SourceY + move.Height - 1) / _tileSize;
            for (var row = sourceMinRow; row <= sourceMaxRow; row++)
            {
                var rowBase = checked(row * _tileColumns);
                for (var column = sourceMinColumn; column <= sourceMaxColumn; column++)
                {
                    // Source tiles are marked because whatever the window uncovered there has to
                    // be diffed as well.
                    _pendingCandidateGenerations![rowBase + column] = generation;
                }
            }

            var destinationMinColumn = move.DestinationX / _tileSize;
            var destinationMaxColumn = checked(move.DestinationX + move.Width - 1) / _tileSize;
            var destinationMinRow = move.DestinationY / _tileSize;
            var destinationMaxRow = checked(move.DestinationY + move.Height - 1) / _tileSize;
            for (var row = destinationMinRow; row <= destinationMaxRow; row++)
            {
                var rowBase = checked(row * _tileColumns);
                for (var column = destinationMinColumn; column <= destinationMaxColumn; column++)
                {
                    _pendingCandidateGenerations![rowBase + column] = generation;
                }
            }
        }

        // Once invalidated, later moves in the same commit window only mark candidates. The tiles
        // are then diffed and sent without copy replay.
        if (_copyRectsInvalidatedBeforeCommit)
        {
            return;
        }

        // In the first batch after a commit, moves are queued as long as they stay within the
        // per-patch limit and the hazard check. Moves that fail are skipped but their tiles remain
        // candidates.
        if (_pendingCopyRects.Count == 0)
        {
            foreach (var move in movedRegions)
            {
                if (_pendingCopyRects.Count >= DesktopCopyRect.MaxPerPatch)
                {
                    break;
                }

                if (move.IsWithinBounds(_width, _height) &&
                    CanAppendCopyRectWithoutHazard(_pendingCopyRects, move))
                {
                    _pendingCopyRects.Add(move);
                }
            }

            return;
        }

        // A single move that continues the pending one chains into one copy; moving back cancels it.
        if (_pendingCopyRects.Count == 1 && movedRegions.Count == 1)
        {
            // Example: a pending move from A to B followed by a move from B to C becomes one move
            // from A to C. A following move from B back to A empties the queue without
            // invalidating it.
            var pending = _pendingCopyRects[0];
            var next = movedRegions[0];
            if (next.SourceX == pending.DestinationX &&
                next.SourceY == pending.DestinationY &&
                next.Width == pending.Width &&
                next.Height == pending.Height)
            {
                if (pending.SourceX == next.DestinationX && pending.SourceY == next.DestinationY)
                {
                    _pendingCopyRects.Clear();
                    return;
                }

                var chained = new DesktopCopyRect(
                    pending.SourceX,
                    pending.SourceY,
                    next.DestinationX,
                    next.DestinationY,
                    pending.Width,
                    pending.Height);
                // If the chained move would fall outside the frame, the code drops through to the
                // invalidation below instead.
                if (chained.IsWithinBounds(_width, _height))
                {
                    _pendingCopyRects[0] = chained;
                    return;
                }
            }
        }

        // Any other sequence of moves cannot be replayed safely before the next commit.
        _pendingCopyRects.Clear();
        // The flag stops ObserveMovedRegions from queueing more copies until the next commit,
        // H.264 record or whole-frame observation clears it.
        _copyRectsInvalidatedBeforeCommit = true;
    }

    private static bool CanAppendCopyRectWithoutHazard(
        List<DesktopCopyRect> existing,
        DesktopCopyRect candidate)
    {
        // A candidate is refused when its source overlaps an earlier destination, its destination
        // overlaps an earlier destination, or its destination overlaps an earlier source.
        foreach (var rect in existing)
        {
            if (RectsOverlap(
                    rect.DestinationX,
                    rect.DestinationY,
                    rect.Width,
                    rect.Height,
                    candidate.SourceX,
                    candidate.SourceY,
                    candidate.Width,
                    candidate.Height) ||
                RectsOverlap(
                    rect.DestinationX,
                    rect.DestinationY,
                    rect.Width,
                    rect.Height,
                    candidate.DestinationX,
                    candidate.DestinationY,
                    candidate.Width,
                    candidate.Height) ||
                RectsOverlap(
                    rect.SourceX,
                    rect.SourceY,
                    rect.Width,
                    rect.Height,
                    candidate.DestinationX,
                    candidate.DestinationY,
                    candidate.Width,
                    candidate.Height))
            {
                return false;
            }
        }

        return true;
    }

    private static bool RectsOverlap(
        int firstX,
        int firstY,
        int firstWidth,
        int firstHeight,
        int secondX,
        int secondY,
        int secondWidth,
        int secondHeight)
    {
        // Edges are half-open, so touching rectangles do not overlap. Example: (0,0,10,10) and
        // (10,0,5,5) fail on 10 > 10.
        return firstX < secondX + secondWidth &&
               firstX + firstWidth > secondX &&
               firstY < secondY + secondHeight &&
               firstY + firstHeight > secondY;
    }

    /// <summary>
    /// Marks every tile with one shared generation and drops queued copies and their invalid flag,
    /// since the whole frame will be diffed directly.
    /// </summary>
    private void ObserveAllTiles(
        long sequence,
        long captureEpoch,
        DesktopCaptureBackend? backend)
    {
        // A repeated observation cannot add evidence beyond the work already queued.
        if (WasObserved(sequence, captureEpoch, backend))
        {
            return;
        }

        ClearLastPreparedCommit();
        _pendingCopyRects.Clear();
        _copyRectsInvalidatedBeforeCommit = false;
        RememberObservation(sequence, captureEpoch, backend);
        var generation = NextObservationGeneration();
        Array.Fill(_pendingCandidateGenerations!, generation);
    }

    private long NextObservationGeneration()
    {
        // When the counter would overflow, every pending tile drops to generation 1 and the
        // counter restarts so the next value is 2. Damage stays pending, and a commit prepared
        // before the wrap will not clear it.
        if (_nextObservationGeneration == long.MaxValue)
        {
            // Compact without skipping any possible pending damage.
            var pendingGenerations = _pendingCandidateGenerations!;
            for (var tileIndex = 0; tileIndex < pendingGenerations.Length; tileIndex++)
            {
                if (pendingGenerations[tileIndex] != 0)
                {
                    pendingGenerations[tileIndex] = 1;
                }
            }

            _nextObservationGeneration = 1;
        }

        return ++_nextObservationGeneration;
    }

    /// <summary>
    /// Tokens wrap to 1 rather than overflowing. Zero never appears as a token.
    /// </summary>
    private long NextPreparationToken()
    {
        if (_nextPreparationToken == long.MaxValue)
        {
            _nextPreparationToken = 0;
        }

        return ++_nextPreparationToken;
    }

    /// <summary>
    /// The counter changes only when a flag actually flips, which keeps _activeDirtyTileCount equal
    /// to the number of set flags.
    /// </summary>
    private void SetActiveDirty(int tileIndex, bool isActive)
    {
        var activeDirtyTiles = _activeDirtyTiles!;
        if (activeDirtyTiles[tileIndex] == isActive)
        {
            return;
        }

        activeDirtyTiles[tileIndex] = isActive;
        _activeDirtyTileCount += isActive ? 1 : -1;
    }

    /// <summary>
    /// The same flip-only counting applies here. When the flags array is null (not V3), calls do
    /// nothing.
    /// </summary>
    private void SetNeedsCrispRefinement(int tileIndex, bool needsRefinement)
    {
        var flags = _needsCrispRefinement;
        if (flags is null || flags[tileIndex] == needsRefinement)
        {
            return;
        }

        flags[tileIndex] = needsRefinement;
        _needsCrispRefinementCount += needsRefinement ? 1 : -1;
    }

    private static PreparedBgr24TilePatch CreatePreparedPatch(
        int[] tileIndices,
        byte[] compressedBytes,
        int uncompressedLength,
        WirePayloadKind payloadFormat,
        PreparedCommitState commitState,
        bool isHalfScaleAtlas = false)
    {
        // The patch copies the commit identity and the commit lists from the state, so
        // CommitPatch(changeSet, patch) can match it to the pending state.
        return new PreparedBgr24TilePatch(
            tileIndices,
            compressedBytes,
            uncompressedLength)
        {
            PayloadFormat = payloadFormat,
            CopyRects = commitState.CopyRects,
            IsCrispQuality = commitState.IsCrispQuality,
            IsRefinementOnly = commitState.IsRefinementOnly,
            IsHalfScaleAtlas = isHalfScaleAtlas,
            PreparationToken = commitState.PreparationToken,
            SourceSequence = commitState.SourceSequence,
            CaptureEpoch = commitState.CaptureEpoch,
            Backend = commitState.Backend,
            CommitTileIndices = commitState.TileIndices,
            CommitGenerations = commitState.Generations
        };
    }

    private void CommitPatchCore(
        ReadOnlySpan<byte> current,
        long sourceSequence,
        long captureEpoch,
        DesktopCaptureBackend? backend,
        PreparedCommitState commitState)
    {
        // The commit is rejected unless this state is still pending and the frame is the same one
        // that was prepared and last observed, with matching lengths. A failure throws before any
        // baseline byte changes.
        if (_lastPreparedCommit?.PreparationToken != commitState.PreparationToken ||
            current.Length != _pixelLength ||
            sourceSequence != commitState.SourceSequence ||
            sourceSequence != _lastObservedSequence ||
            captureEpoch != commitState.CaptureEpoch ||
            captureEpoch != _lastObservedEpoch ||
            backend != commitState.Backend ||
            backend != _lastObservedBackend ||
            commitState.TileIndices.Length != commitState.Generations.Length)
        {
            throw new InvalidOperationException(
                "The committed pixels do not match the prepared patch.");
        }

        if (commitState.CopyRects.Length > 0)
        {
            // Copying pixels from tiles that still need crisp refinement carries that debt to the destination tiles.
            var stride = checked(_width * 3);
            List<int>? copyDestinationForRefine = null;
            // When a copy's source tiles include any tile flagged for refinement, all of its
            // destination tiles are collected to be flagged too, since the copy moves
            // lower-quality pixels there.
            if (_jpegTileDeltaV3Mode && _needsCrispRefinementCount > 0)
            {
                var needsCrispRefinement = _needsCrispRefinement;
                if (needsCrispRefinement is not null)
                {
                    copyDestinationForRefine = [];
                    foreach (var copyRect in commitState.CopyRects)
                    {
                        var srcMinColumn = copyRect.SourceX / _tileSize;
                        var srcMaxColumn = checked(copyRect.SourceX + copyRect.Width - 1) / _tileSize;
                        var srcMinRow = copyRect.SourceY / _tileSize;
                        var srcMaxRow = checked(copyRect.SourceY + copyRect.Height - 1) / _tileSize;
                        var overlapsRefinement = false;
                        for (var row = srcMinRow; row <= srcMaxRow && !overlapsRefinement; row++)
                        {
                            var rowBase = checked(row * _tileColumns);
                            for (var column = srcMinColumn; column <= srcMaxColumn; column++)
                            {
                                if (!needsCrispRefinement[rowBase + column])
                                {
                                    continue;
                                }

                                overlapsRefinement = true;
                                break;
                            }
                        }

                        if (overlapsRefinement)
                        {
                            var dstMinColumn = copyRect.DestinationX / _tileSize;
                            var dstMaxColumn = checked(copyRect.DestinationX + copyRect.Width - 1) / _tileSize;
                            var dstMinRow = copyRect.DestinationY / _tileSize;
                            var dstMaxRow = checked(copyRect.DestinationY + copyRect.Height - 1) / _tileSize;
                            for (var row = dstMinRow; row <= dstMaxRow; row++)
                            {
                                var rowBase = checked(row * _tileColumns);
                                for (var column = dstMinColumn; column <= dstMaxColumn; column++)
                                {
                                    copyDestinationForRefine.Add(rowBase + column);
                                }
                            }
                        }
                    }
                }
            }

            // Copies are applied to the baseline before the encoded tiles, so tiles encoded from
            // the current frame overwrite whatever the copy placed there.
            foreach (var copyRect in commitState.CopyRects)
            {
                ApplyCopyRectBgr24(_lastSentPixels!, _width, _height, stride, copyRect);
            }

            if (copyDestinationForRefine is { Count: > 0 })
            {
                foreach (var tileIndex in copyDestinationForRefine)
                {
                    if (tileIndex >= 0 && tileIndex < _tileCount)
                    {
                        SetNeedsCrispRefinement(tileIndex, true);
                    }
                }
            }
        }

        foreach (var tileIndex in commitState.EncodedTileIndices)
        {
            if (tileIndex < 0 || tileIndex >= _tileCount)
            {
                throw new InvalidOperationException("The prepared patch encoded tile index is invalid.");
            }

            CopyTileToFullBuffer(current, _lastSentPixels!, tileIndex, _tileColumns);
            // In V3 mode, a crisp encode clears a tile's refinement flag and a fast encode sets
            // it.
            if (_jpegTileDeltaV3Mode)
            {
                // Tiles sent at fast quality stay flagged for a later crisp refinement pass.
                SetNeedsCrispRefinement(tileIndex, !commitState.IsCrispQuality);
            }
        }

        var generations = _pendingCandidateGenerations!;
        for (var index = 0; index < commitState.TileIndices.Length; index++)
        {
            var tileIndex = commitState.TileIndices[index];
            var generation = commitState.Generations[index];
            if (tileIndex < 0 || tileIndex >= _tileCount || generation <= 0)
            {
                throw new InvalidOperationException("The prepared patch commit state is invalid.");
            }

            // A tile is cleared only when its generation is unchanged since prepare. Example:
            // prepared at 5 and re-observed at 7, it stays pending for the next prepare.
            if (generations[tileIndex] == generation)
            {
                generations[tileIndex] = 0;
            }
        }

        // Queued copies were either sent with this patch or belonged to a prepare that dropped
        // them, so the copy queue restarts empty.
        _pendingCopyRects.Clear();
        _copyRectsInvalidatedBeforeCommit = false;

        if (_jpegTileDeltaV3Mode)
        {
            // A refinement pass only retires its own flags.
            if (commitState.IsRefinementOnly)
            {
                // Refinement clears only the flags it sent. Flags set afterwards on other tiles
                // remain.
                foreach (var tileIndex in commitState.RefinementTileIndices)
                {
                    if (tileIndex >= 0 && tileIndex < _tileCount)
                    {
                        SetNeedsCrispRefinement(tileIndex, false);
                    }
                }
            }
            else if (!commitState.IsCrispQuality)
            {
                // A fast patch restarts the refinement debounce.
                if (commitState.EncodedTileIndices.Length > 0)
                {
                    // Only a fast patch that carried tiles restarts the debounce. A copy-only fast
                    // patch leaves the timer as it was.
                    _lastFastPatchTimestamp = _timeProvider.GetTimestamp();
                }
            }
        }

        // Clearing the pending state means the same prepared patch cannot be committed twice.
        if (_lastPreparedCommit?.PreparationToken == commitState.PreparationToken)
        {
            ClearLastPreparedCommit();
        }
    }

    private void ClearLastPreparedCommit()
    {
        _lastPreparedCommit = null;
    }

    /// <summary>
    /// Compares one tile row by row and stops at the first differing row. reference can be any
    /// full-frame reference of the same size.
    /// </summary>
    private bool TileDiffers(
        ReadOnlySpan<byte> current,
        ReadOnlySpan<byte> reference,
        int tileIndex,
        int tileColumns)
    {
        var dimensions = GetTileDimensions(_width, _height, _tileSize, tileIndex, tileColumns);
        var sourceStride = checked(_width * 3);
        var rowBytes = checked(dimensions.Width * 3);
        var rowStart = checked(dimensions.X * 3);

        for (var row = 0; row < dimensions.Height; row++)
        {
            // Offsets are identical in both buffers, which is why the reference must share the
            // current frame's width and stride.
            var offset = checked((dimensions.Y + row) * sourceStride + rowStart);
            if (!current.Slice(offset, rowBytes).SequenceEqual(reference.Slice(offset, rowBytes)))
            {
                return true;
            }
        }

        return false;
    }

    private void CopyTileToPackedBuffer(
        ReadOnlySpan<byte> current,
        Span<byte> destination,
        ref int destinationOffset,
        int tileIndex,
        int tileColumns)
    {
        // Tiles are packed row after row at the tile's own width. Example: width 1000 with
        // 64-pixel tiles, column 15 starts at x=960 and packs 40 * 3 = 120 bytes per row.
        var dimensions = GetTileDimensions(_width, _height, _tileSize, tileIndex, tileColumns);
        var sourceStride = checked(_width * 3);
        var rowBytes = checked(dimensions.Width * 3);
        var rowStart = checked(dimensions.X * 3);

        for (var row = 0; row < dimensions.Height; row++)
        {
            var sourceOffset = checked((dimensions.Y + row) * sourceStride + rowStart);
            current.Slice(sourceOffset, rowBytes).CopyTo(destination.Slice(destinationOffset, rowBytes));
            destinationOffset = checked(destinationOffset + rowBytes);
        }
    }

    private void CopyTileToFullBuffer(
        ReadOnlySpan<byte> current,
        Span<byte> destination,
        int tileIndex,
        int tileColumns)
    {
        // The destination offset equals the source offset, so a tile lands in the same position of
        // a full-size frame.
        var dimensions = GetTileDimensions(_width, _height, _tileSize, tileIndex, tileColumns);
        var sourceStride = checked(_width * 3);
        var rowBytes = checked(dimensions.Width * 3);
        var rowStart = checked(dimensions.X * 3);

        for (var row = 0; row < dimensions.Height; row++)
        {
            var offset = checked((dimensions.Y + row) * sourceStride + rowStart);
            current.Slice(offset, rowBytes).CopyTo(destination.Slice(offset, rowBytes));
        }
    }

    internal static TileDimensions GetTileDimensions(
        int width,
        int height,
        int tileSize,
        int tileIndex,
        int tileColumns)
    {
        // Example: width 1000, height 700, 64-pixel tiles and 16 columns: tile 175 sits at x = 15
        // * 64 = 960 and y = 10 * 64 = 640, and its size is clamped to 40x60.
        var x = checked(tileIndex % tileColumns * tileSize);
        var y = checked(tileIndex / tileColumns * tileSize);
        return new TileDimensions(x, y, Math.Min(tileSize, width - x), Math.Min(tileSize, height - y));
    }

    internal static void ApplyCopyRectBgr24(
        Span<byte> pixels,
        int width,
        int height,
        int stride,
        DesktopCopyRect rect)
    {
        // The buffer size and the move bounds are validated before any byte moves, so a bad move
        // leaves the pixels untouched.
        if (width <= 0 || height <= 0 || stride < checked(width * 3))
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (pixels.Length < checked(stride * height))
        {
            throw new ArgumentException("BGR24 surface buffer is too small.", nameof(pixels));
        }

        if (!rect.IsWithinBounds(width, height))
        {
            throw new ArgumentOutOfRangeException(nameof(rect));
        }

        var rowSize = checked(rect.Width * 3);
        var sourceColumn = checked(rect.SourceX * 3);
        var destinationColumn = checked(rect.DestinationX * 3);
        // Copy bottom-up when moving down so overlapping rows are read before they are overwritten.
        if (rect.DestinationY > rect.SourceY)
        {
            for (var row = rect.Height - 1; row >= 0; row--)
            {
                var sourceOffset = checked((rect.SourceY + row) * stride + sourceColumn);
                var destinationOffset = checked((rect.DestinationY + row) * stride + destinationColumn);
                pixels.Slice(sourceOffset, rowSize).CopyTo(pixels.Slice(destinationOffset, rowSize));
            }

            return;
        }

        // Moving up or staying on the same row copies top-down. Within one row, Span CopyTo
        // handles overlap between source and destination.
        for (var row = 0; row < rect.Height; row++)
        {
            var sourceOffset = checked((rect.SourceY + row) * stride + sourceColumn);
            var destinationOffset = checked((rect.DestinationY + row) * stride + destinationColumn);
            pixels.Slice(sourceOffset, rowSize).CopyTo(pixels.Slice(destinationOffset, rowSize));
        }
    }

    internal static int DivideRoundUp(int value, int divisor)
    {
        // Example: DivideRoundUp(1080, 64) = 1143 / 64 = 17. The checked addition throws rather
        // than wrapping for values near int.MaxValue.
        return checked(value + divisor - 1) / divisor;
    }

    internal readonly record struct TileDimensions(int X, int Y, int Width, int Height);

    /// <summary>
    /// Everything a commit needs: the identity of the prepared frame, the candidate tiles with
    /// their generations to clear, the tiles copied into the baseline, the refinement flags to
    /// clear, and the copies to replay.
    /// </summary>
    private sealed record PreparedCommitState(
        long PreparationToken,
        long SourceSequence,
        long CaptureEpoch,
        DesktopCaptureBackend? Backend,
        int[] TileIndices,
        long[] Generations,
        int[] EncodedTileIndices,
        int[] RefinementTileIndices,
        DesktopCopyRect[] CopyRects,
        bool IsCrispQuality,
        bool IsRefinementOnly);
}
