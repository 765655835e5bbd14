// Stand-in for the internet relay: it pairs a host and a supporter on one route ID and passes bytes
// both ways. It is not the real service: it keeps everything in memory and listens on loopback only.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

namespace StubServer;

/// <summary>
/// The internet relay: <c>GET /relay?route=ID&amp;role=host|operator</c> as a WebSocket. A host
/// waits on its route; an operator is paired with it (or closed with a reason when no host waits);
/// both then get the text message "paired" and the binary messages of one go to the other. When
/// one side closes, the relay closes both.
/// </summary>
internal static class RelayEndpoints
{
    private static readonly byte[] PairedMessage = Encoding.ASCII.GetBytes("paired");

    public static void MapRelay(this WebApplication app)
    {
        app.UseWebSockets();
        var waitingHosts = new ConcurrentDictionary<string, WaitingHost>(StringComparer.Ordinal);

        app.Map("/relay", async (HttpContext context, string? route, string? role) =>
        {
            if (!context.WebSockets.IsWebSocketRequest || !IsRouteId(route) || role is not ("host" or "operator"))
            {
                return Results.BadRequest();
            }

            var aborted = context.RequestAborted;
            if (role == "host")
            {
                // The route is taken before the upgrade is answered, so a supporter who comes as
                // soon as the host is connected finds it.
                var waiting = new WaitingHost();
                var taken = waitingHosts.TryAdd(route!, waiting);
                try
                {
                    var hostEnd = new RelayEnd(await context.WebSockets.AcceptWebSocketAsync());
                    if (!taken)
                    {
                        await hostEnd.CloseAsync("A host is already waiting on this route.");
                        return Results.Empty;
                    }

                    waiting.End.SetResult(hostEnd);
                    await PumpAsync(hostEnd, waiting.Operator, aborted);
                }
                finally
                {
                    waiting.End.TrySetCanceled();
                    if (taken)
                    {
                        waitingHosts.TryRemove(new KeyValuePair<string, WaitingHost>(route!, waiting));
                    }
                }

                return Results.Empty;
            }

            var end = new RelayEnd(await context.WebSockets.AcceptWebSocketAsync());
            if (!waitingHosts.TryRemove(route!, out var host) || !host.Operator.TrySetResult(end))
            {
                await end.CloseAsync("No host is waiting on this route.");
                return Results.Empty;
            }

            RelayEnd peer;
            try
            {
                peer = await host.End.Task;
            }
            catch (OperationCanceledException)
            {
                await end.CloseAsync("The host left.");
                return Results.Empty;
            }

            try
            {
                // The operator hears first: the host starts sending only after its own message.
                // A side already gone ends the pump below.
                await end.SendAsync(PairedMessage, WebSocketMessageType.Text, true, aborted);
                await peer.SendAsync(PairedMessage, WebSocketMessageType.Text, true, aborted);
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
            }

            var paired = new TaskCompletionSource<RelayEnd>();
            paired.SetResult(peer);
            await PumpAsync(end, paired, aborted);
            return Results.Empty;
        });
    }

    private static bool IsRouteId(string? value)
    {
        return value is { Length: 22 } && value.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_');
    }

    /// <summary>
    /// Passes what <paramref name="from"/> sends to the peer until either side ends, then closes
    /// both. Nothing may come before the pairing, and no pairing after the end.
    /// </summary>
    private static async Task PumpAsync(RelayEnd from, TaskCompletionSource<RelayEnd> pairing, CancellationToken cancellationToken)
    {
        var peer = pairing.Task;
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var result = await from.Socket.ReceiveAsync(buffer.AsMemory(), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close || !peer.IsCompletedSuccessfully)
                {
                    break;
                }

                await peer.Result.SendAsync(buffer.AsMemory(0, result.Count), WebSocketMessageType.Binary, result.EndOfMessage, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or InvalidOperationException)
        {
        }

        pairing.TrySetCanceled();
        await from.CloseAsync("The session ended.");
        if (peer.IsCompletedSuccessfully)
        {
            await peer.Result.CloseAsync("The other side left.");
        }
    }

    private sealed class WaitingHost
    {
        public TaskCompletionSource<RelayEnd> End { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public TaskCompletionSource<RelayEnd> Operator { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// One side's socket. Both pumps send to it (data from the peer, the close), one at a time.
    /// </summary>
    private sealed class RelayEnd(WebSocket socket)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private bool _closed;

        public WebSocket Socket { get; } = socket;

        public async Task SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type, bool endOfMessage, CancellationToken cancellationToken)
        {
            await _sendLock.WaitAsync(cancellationToken);
            try
            {
                if (!_closed)
                {
                    await Socket.SendAsync(data, type, endOfMessage, cancellationToken);
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task CloseAsync(string reason)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (!_closed)
                {
                    _closed = true;
                    await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
                }
            }
            catch (Exception exception) when (exception is WebSocketException or InvalidOperationException or ObjectDisposedException)
            {
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }
}
