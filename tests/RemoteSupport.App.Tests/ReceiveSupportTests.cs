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
        await using var host = new HostSessionEngine(new NoScreen(), new NoOpRemoteClipboardService(), new NoInput(), receiveDirectory);
        var options = new HostSessionOptions { TransportKind = SessionTransportKind.DirectTcp, Port = 0, CodeLifetime = TimeSpan.FromSeconds(1) };
        var renewal = new TaskCompletionSource<(string Reason, Task<HostInvitation> Start)>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.SessionEnded += (_, e) => renewal.TrySetResult((e.Reason, host.StartAsync(options, CancellationToken.None)));
        var first = await host.StartAsync(options, CancellationToken.None);

        var (reason, start) = await renewal.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("The one-time access code expired.", reason);
        var renewed = await start;
        Assert.NotEqual(first.AccessCode, renewed.AccessCode);
        Assert.Equal(RemoteSessionState.WaitingForOperator, host.State);
    }

    private sealed class NoScreen : IScreenCaptureService
    {
        public ValueTask<CapturedScreenFrame> CaptureVirtualDesktopAsync(CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    private sealed class NoInput : IRemoteInputService
    {
        public IReadOnlyList<RemoteMonitorInfo> GetMonitors() => [];

        public void Apply(RemoteInputEvent input, RemoteMonitorInfo? targetMonitor)
        {
        }

        public void ReleaseAll()
        {
        }
    }
}
