using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;

namespace RemoteSupport.App.Services;

public static partial class WebSocketRelayConnector
{
    private static readonly HttpMessageInvoker RelayInvoker = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(8),
        ConnectCallback = ConnectNoDelaySocketAsync
    });

    /// <summary>
    /// Opens this side's end of a relay route (see <see cref="RelayProtocol"/>) and returns, once
    /// the relay has paired it with the other side, a stream whose bytes the relay passes through
    /// unchanged; TLS then runs inside it as over TCP. A relay that refuses or closes before
    /// pairing raises <see cref="RelayConnectionException"/>; an unreachable relay raises
    /// <see cref="WebSocketException"/>.
    /// </summary>
    public static async Task<Stream> ConnectAsync(
        Uri relayUri,
        string routeId,
        string role,
        CancellationToken cancellationToken)
    {
        var socket = await OpenAsync(relayUri, routeId, role, cancellationToken).ConfigureAwait(false);
        return await WaitForPairingAsync(socket, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The first step of <see cref="ConnectAsync"/>: the WebSocket to the relay, not yet paired.
    /// </summary>
    internal static async Task<ClientWebSocket> OpenAsync(
        Uri relayUri,
        string routeId,
        string role,
        CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        socket.Options.CollectHttpResponseDetails = true;
        try
        {
            await socket.ConnectAsync(RelayProtocol.CreateRouteUri(relayUri, routeId, role), RelayInvoker, cancellationToken)
                .ConfigureAwait(false);
            return socket;
        }
        catch (WebSocketException exception) when (socket.HttpStatusCode != 0)
        {
            // The relay answered, but not with an upgrade.
            socket.Dispose();
            throw new RelayConnectionException(
                $"HTTP {(int)socket.HttpStatusCode} {socket.HttpStatusCode}", exception);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The second step of <see cref="ConnectAsync"/>: waits (a host, until a supporter arrives)
    /// for the relay's pairing message. The socket is the stream's from here on, or disposed.
    /// </summary>
    internal static async Task<Stream> WaitForPairingAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        try
        {
            var buffer = new byte[64];
            var result = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new RelayConnectionException(
                    string.IsNullOrWhiteSpace(socket.CloseStatusDescription)
                        ? "The relay closed the connection."
                        : socket.CloseStatusDescription);
            }

            if (result.MessageType != WebSocketMessageType.Text || !result.EndOfMessage ||
                Encoding.ASCII.GetString(buffer, 0, result.Count) != RelayProtocol.PairedMessage)
            {
                throw new RelayConnectionException("The relay sent an unexpected message.");
            }

            return WebSocketStream.Create(socket, WebSocketMessageType.Binary, ownsWebSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
