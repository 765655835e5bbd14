using System.Collections.Generic;

namespace RemoteSupport.App.Services;

/// <param name="StreamEpoch">Sender stream identifier.</param>
/// <param name="IsSilentReferenceSeed">When true, the frame only seeds the
/// viewer's decoder reference and is not meant to be shown.</param>
public sealed record ScreenH264FramePatch(
    int StreamEpoch,
    long FrameIndex,
    bool IsKeyFrame,
    IReadOnlyList<ScreenDirtyRect>? DirtyRects = null,
    bool IsSilentReferenceSeed = false);
