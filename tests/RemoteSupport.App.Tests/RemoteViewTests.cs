using RemoteSupport.App.Services;

namespace RemoteSupport.App.Tests;

public class RemoteViewTests
{
    [Fact]
    public void SupersededFramesAreSkippedButAContinuousStreamStillPresents()
    {
        var policy = new LatestFramePresentationPolicy();
        Assert.True(policy.ShouldPresent(hasNewerPendingFrame: false));

        // Frames arriving faster than they decode: stale ones are dropped, yet the view never
        // freezes for more than MaxConsecutiveSkips frames in a row.
        var presented = Enumerable.Range(0, 9).Select(_ => policy.ShouldPresent(hasNewerPendingFrame: true)).ToArray();
        Assert.Equal([false, false, true, false, false, true, false, false, true], presented);
    }
}
