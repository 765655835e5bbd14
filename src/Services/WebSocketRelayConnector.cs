using System.IO;
using System.Net.Http;
using System.Net.Sockets;

namespace RemoteSupport.App.Services;

public static partial class WebSocketRelayConnector
{
    /// <summary>
    /// A <see cref="SocketsHttpHandler.ConnectCallback"/> that opens the TCP connection with Nagle's
    /// algorithm off, so small requests and replies go out at once.
    /// </summary>
    public static async ValueTask<Stream> ConnectNoDelaySocketAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(context.DnsEndPoint, cancellationToken).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
