using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using RemoteSupport.App.Services;
using RemoteSupport.Server.Engine.Security;

namespace RemoteSupport.App.Tests;

public class SecureTransportTests
{
    [Fact]
    public async Task IssuedCodePinsTheHostCertificate()
    {
        using var identity = EphemeralServerIdentity.Create();
        Assert.NotNull(OneTimeCodeService.Normalize(identity.AccessCode.DisplayCode));

        Assert.True(await HandshakeAsync(identity, identity.AccessCode.DisplayCode));
        Assert.False(await HandshakeAsync(identity, SessionTestKit.WrongCode(identity.AccessCode.Code)));
    }

    [Fact]
    public void IssuedCodeIsAcceptedOnce()
    {
        var service = new OneTimeCodeService();
        var code = service.IssueRandom(TimeSpan.FromMinutes(1));

        Assert.Equal(AccessCodeValidationResult.Incorrect, service.TryConsume("AAAAAAAAAAAA"));
        Assert.Equal(AccessCodeValidationResult.Accepted, service.TryConsume(code.DisplayCode.ToLowerInvariant()));
        Assert.Equal(AccessCodeValidationResult.Consumed, service.TryConsume(code.Code));
    }

    private static async Task<bool> HandshakeAsync(EphemeralServerIdentity identity, string code)
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        using var accepted = await listener.AcceptTcpClientAsync();

        var server = SecureTransport.AuthenticateServerAsync(accepted.GetStream(), identity.Certificate, CancellationToken.None);
        try
        {
            await using var secured = await SecureTransport.AuthenticatePinnedClientAsync(
                client.GetStream(), "localhost", code, TimeProvider.System, CancellationToken.None);
            await (await server).DisposeAsync();
            return true;
        }
        catch (AuthenticationException)
        {
            accepted.Close();
            await server.ContinueWith(static _ => { });
            return false;
        }
    }
}
