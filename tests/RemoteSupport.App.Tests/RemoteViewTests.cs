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

    [Fact]
    public async Task PointerMovesBetweenClicksKeepTheHostsInputSequence()
    {
        var input = new HostSessionTests.RecordingInput();
        await using var host = new HostSessionEngine(new HostSessionTests.PaintedScreen(), new HostSessionTests.MemoryClipboard(), input, Path.GetTempPath());
        host.ApprovalRequested += (_, _) => _ = host.ApproveAsync(allowView: true, allowControl: true);
        await using var supporter = new OperatorSessionEngine();
        var invitation = await host.StartAsync(new HostSessionOptions { TransportKind = SessionTransportKind.DirectTcp, Port = 0 }, CancellationToken.None);
        await supporter.ConnectAsync(new OperatorConnectionOptions
        {
            Host = "127.0.0.1",
            Port = invitation.Port,
            AccessCode = invitation.AccessCode,
            Operator = new OperatorIdentity("Tester", "test|00:00"),
            EnableRemoteCursorV1 = false
        }, CancellationToken.None);

        // The view sends moves unnumbered among numbered clicks; the host must apply all of them.
        await supporter.SendActionBatchAsync(
        [
            OutboundOperatorAction.FromInput(RemoteInputEvent.MouseMove(0.5, 0.5)),
            OutboundOperatorAction.FromInput(RemoteInputEvent.MouseButtonEvent(0.5, 0.5, RemoteMouseButton.Left, true)),
            OutboundOperatorAction.FromInput(RemoteInputEvent.MouseMove(0.6, 0.5)),
            OutboundOperatorAction.FromInput(RemoteInputEvent.MouseButtonEvent(0.6, 0.5, RemoteMouseButton.Left, false))
        ], CancellationToken.None);

        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (input.Applied.Count(e => e.Kind == RemoteInputKind.MouseButton) < 2)
        {
            Assert.True(DateTime.UtcNow < deadline && supporter.State == RemoteSessionState.Connected, "The host dropped the session.");
            await Task.Delay(20);
        }
    }
}
