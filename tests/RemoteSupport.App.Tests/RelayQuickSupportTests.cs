using System.Net;
using System.Net.Sockets;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Tests;

public class RelayQuickSupportTests
{
    [Fact]
    public async Task SupporterReachesARelayedHostByRouteIdAndCode()
    {
        using var server = await StubServerProcess.StartAsync();
        var relayUri = new Uri($"ws://127.0.0.1:{server.Port}/relay");
        var receiveDirectory = Path.Combine(Path.GetTempPath(), "relay-tests-" + Guid.NewGuid().ToString("N"));
        await using var host = new HostSessionEngine(new PaintedScreen(), new NoOpRemoteClipboardService(), new RecordingInput(), receiveDirectory);
        host.ApprovalRequested += (_, _) => _ = host.ApproveAsync(allowView: true, allowControl: false);
        var invitation = await host.StartAsync(new HostSessionOptions
        {
            TransportKind = SessionTransportKind.InternetRelay,
            RelayUri = relayUri,
            FrameInterval = TimeSpan.FromMilliseconds(20)
        }, CancellationToken.None);
        Assert.Equal(SessionTransportKind.InternetRelay, invitation.TransportKind);
        Assert.True(RelayProtocol.IsBase64UrlIdentifier(invitation.RelayRouteId, RelayProtocol.RouteIdLength));

        OperatorConnectionOptions Options(string code) => new()
        {
            TransportKind = SessionTransportKind.InternetRelay,
            Host = relayUri.Host,
            RelayUri = relayUri,
            RelayRouteId = invitation.RelayRouteId,
            AccessCode = code,
            Operator = new OperatorIdentity("Supporter", "test-device"),
            // The host reads its cursor shape from user32, which this machine does not have.
            EnableRemoteCursorV1 = false
        };

        await using var supporter = new OperatorSessionEngine();
        var frame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        supporter.FrameReceived += (_, _) => frame.TrySetResult();
        var result = await supporter.ConnectAsync(Options(invitation.DisplayCode), CancellationToken.None);
        Assert.True(result.Approved);
        Assert.Equal(SessionPermissions.ViewScreen, result.GrantedPermissions);
        await frame.Task.WaitAsync(SessionTestKit.Timeout);
        // The input channel comes over a second route of the relay; UDP is not offered there.
        await SessionTestKit.WaitUntilAsync(() => supporter.IsDedicatedInputChannelActive);
        Assert.False(supporter.IsUdpMediaTransportActive);
        await supporter.EndAsync("done");

        // A supporter on a route no host waits on is refused by the relay.
        await using var stray = new OperatorSessionEngine();
        await Assert.ThrowsAsync<RelayConnectionException>(() => stray.ConnectAsync(
            Options(invitation.DisplayCode) with { RelayRouteId = RelayProtocol.CreateRouteId() }, CancellationToken.None));
    }

    [Fact]
    public async Task WaitingRoomPinResolvesToItsRouteAndCode()
    {
        using var server = await StubServerProcess.StartAsync();
        var relayUri = new Uri($"ws://127.0.0.1:{server.Port}/relay");
        using var client = new QuickSupportClient();
        var routeId = RelayProtocol.CreateRouteId();

        var registration = await client.RegisterWaitingRoomAsync(
            relayUri, routeId, "ABCDEFGHJKLM", "Kim", "PC-01", null, null, null, CancellationToken.None);
        Assert.NotNull(registration);

        var queue = await client.ListActiveRequestsAsync(relayUri, CancellationToken.None);
        var item = Assert.Single(queue);
        Assert.Equal(registration.RequestId, item.RequestId);
        Assert.Equal("Kim (PC-01)", item.DisplayTitle);

        var pin = QuickSupportClient.NormalizeSixDigitPin(registration.DisplayPin);
        Assert.Equal(registration.PinCode, pin);
        var (resolved, _) = await client.ResolvePinAsync(relayUri, pin!, item.RequestId, CancellationToken.None);
        Assert.NotNull(resolved);
        Assert.Equal(routeId, resolved.RouteId);
        Assert.Equal("ABCDEFGHJKLM", resolved.AccessCode);

        var wrongPin = ((int.Parse(pin!) + 1) % 1_000_000).ToString("D6");
        var (refused, _) = await client.ResolvePinAsync(relayUri, wrongPin, null, CancellationToken.None);
        Assert.Null(refused);
    }

    [Fact]
    public async Task LoopbackStartRequestReachesItsHandler()
    {
        var port = FreePort();
        var received = new TaskCompletionSource<string>();
        using var loopback = new QuickSupportLocalLoopbackServer(
            (requestId, secret, name, note) =>
            {
                received.TrySetResult($"{requestId}|{secret}|{name}|{note}");
                return Task.FromResult($"RS-WEB:CODE:{requestId}");
            },
            port);
        loopback.StartBestEffort();

        // Sent as App.OnStartup sends it from a second instance.
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"http://127.0.0.1:{port}/quick-support/start?requestId=r1&secret=s%201&name={Uri.EscapeDataString("홍길동")}");
        request.Headers.TryAddWithoutValidation("Origin", "https://support-portal.example");
        request.Headers.TryAddWithoutValidation("X-FenveBex-QuickSupport", "1");
        using var response = await http.SendAsync(request);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("RS-WEB:CODE:r1", await response.Content.ReadAsStringAsync());
        Assert.Equal("r1|s 1|홍길동|", await received.Task);
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
