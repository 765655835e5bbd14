namespace RemoteSupport.App.Services;

/// <summary>
/// Decides whether a decoded full frame is still worth presenting. A frame that a newer queued
/// frame already supersedes is skipped, so the view shows the latest screen rather than a stale
/// one. When frames keep arriving faster than they decode, every frame would be superseded and the
/// view would freeze, so after MaxConsecutiveSkips skips in a row the next frame is shown anyway.
/// One instance belongs to one render loop.
/// </summary>
public sealed class LatestFramePresentationPolicy
{
    public const int MaxConsecutiveSkips = 2;

    private int _consecutiveSkips;

    public bool ShouldPresent(bool hasNewerPendingFrame)
    {
        if (hasNewerPendingFrame && _consecutiveSkips < MaxConsecutiveSkips)
        {
            _consecutiveSkips++;
            return false;
        }

        _consecutiveSkips = 0;
        return true;
    }
}
