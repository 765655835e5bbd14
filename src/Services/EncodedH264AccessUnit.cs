/*
 * Holds one Annex B H.264 frame with its sequencing, key-frame and dirty-region data.
 */
namespace RemoteSupport.App.Services;

internal readonly record struct EncodedH264AccessUnit(
    byte[] AnnexBBytes,
    int StreamEpoch,
    long FrameIndex,
    bool IsKeyFrame,
    ScreenDirtyRect[] DirtyRects,
    bool IsSilentReferenceSeed = false);
