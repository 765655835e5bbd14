using RemoteSupport.App.Services;

namespace RemoteSupport.App.Tests;

public class ReceiveSupportTests
{
    /// <summary>
    /// The receive page offers a new invitation when the host ends with this exact reason
    /// (MainWindow.Host FinalizeHostSessionUiAsync), and a start made as soon as the end is
    /// reported issues a fresh code.
    /// </summary>
    [Fact]
    public async Task ExpiredCodeEndsTheWaitAndANewStartIssuesAFreshCode()
    {
        var receiveDirectory = Path.Combine(Path.GetTempPath(), "receive-tests-" + Guid.NewGuid().ToString("N"));
        await using var host = new HostSessionEngine(new PaintedScreen(), new NoOpRemoteClipboardService(), new RecordingInput(), receiveDirectory);
        var options = new HostSessionOptions { TransportKind = SessionTransportKind.DirectTcp, Port = 0, CodeLifetime = TimeSpan.FromSeconds(1) };
        var renewal = new TaskCompletionSource<(string Reason, Task<HostInvitation> Start)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first end starts again, and with the default lifetime, so a slow machine does not
        // see the renewed code expire as well before the state is read.
        host.SessionEnded += (_, e) =>
        {
            if (!renewal.Task.IsCompleted)
            {
                renewal.TrySetResult((e.Reason, host.StartAsync(new HostSessionOptions { TransportKind = SessionTransportKind.DirectTcp, Port = 0 }, CancellationToken.None)));
            }
        };
        var first = await host.StartAsync(options, CancellationToken.None);

        var (reason, start) = await renewal.Task.WaitAsync(SessionTestKit.Timeout);
        Assert.Equal("The one-time access code expired.", reason);
        var renewed = await start;
        Assert.NotEqual(first.AccessCode, renewed.AccessCode);
        Assert.Equal(RemoteSessionState.WaitingForOperator, host.State);
    }
}
