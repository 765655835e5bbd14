using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using RemoteSupport.App.Services;
using RemoteSupport.Server.Engine.Security;

namespace RemoteSupport.App.Tests;

public class RelayQuickSupportTests
{
    [Fact]
    public async Task RelayedStreamCarriesTlsPinnedToTheCode()
    {
        using var server = await StubServerProcess.StartAsync();
        var relayUri = new Uri($"ws://127.0.0.1:{server.Port}/relay");
        using var identity = EphemeralServerIdentity.Create();
        var routeId = RelayProtocol.CreateRouteId();

        var hostEnd = WebSocketRelayConnector.ConnectAsync(relayUri, routeId, RelayProtocol.HostRole, CancellationToken.None);
        var operatorStream = await ConnectOperatorWhenHostWaitsAsync(relayUri, routeId);
        await using var hostStream = await hostEnd;

        var hostTls = SecureTransport.AuthenticateServerAsync(hostStream, identity.Certificate, CancellationToken.None);
        await using var operatorTls = await SecureTransport.AuthenticatePinnedClientAsync(
            operatorStream, "relay", identity.AccessCode.DisplayCode, TimeProvider.System, CancellationToken.None);
        await using var hostSecured = await hostTls;

        await operatorTls.WriteAsync("hello"u8.ToArray());
        await operatorTls.FlushAsync();
        var received = new byte[5];
        await hostSecured.ReadExactlyAsync(received);
        Assert.Equal("hello", Encoding.ASCII.GetString(received));

        // A supporter on a route no host waits on is refused by the relay.
        await Assert.ThrowsAsync<RelayConnectionException>(() => WebSocketRelayConnector.ConnectAsync(
            relayUri, RelayProtocol.CreateRouteId(), RelayProtocol.OperatorRole, CancellationToken.None));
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
        Assert.True(item.IsReady);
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

    private static async Task<Stream> ConnectOperatorWhenHostWaitsAsync(Uri relayUri, string routeId)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await WebSocketRelayConnector.ConnectAsync(relayUri, routeId, RelayProtocol.OperatorRole, CancellationToken.None);
            }
            catch (RelayConnectionException) when (attempt < 50)
            {
                await Task.Delay(100);
            }
        }
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
