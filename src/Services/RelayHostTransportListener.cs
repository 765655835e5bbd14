using System.Net;
using System.Net.WebSockets;

namespace RemoteSupport.App.Services;

/// <summary>
/// Relayed hosting: waits at the relay on a new route ID for one supporter at a time. The first
/// wait is opened by <see cref="StartAsync"/>, so an unreachable or refusing relay fails the
/// start; each later accept opens the route again.
/// </summary>
internal sealed class RelayHostTransportListener : IHostTransportListener
{
    /// <summary>
    /// The relay does not tell the supporter's address.
    /// </summary>
    private static readonly IPEndPoint UnknownEndPoint = new(IPAddress.None, 0);

    private readonly Uri _relayUri;
    private readonly CancellationTokenSource _abort = new();
    private ClientWebSocket? _openedSocket;

    private RelayHostTransportListener(Uri relayUri, string routeId)
    {
        _relayUri = relayUri;
        RouteId = routeId;
    }

    public string RouteId { get; }

    public static async Task<RelayHostTransportListener> StartAsync(Uri relayUri, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(relayUri);
        var listener = new RelayHostTransportListener(relayUri, RelayProtocol.CreateRouteId());
        listener._openedSocket = await WebSocketRelayConnector.OpenAsync(
            relayUri, listener.RouteId, RelayProtocol.HostRole, cancellationToken).ConfigureAwait(false);
        return listener;
    }

    public async ValueTask<SessionTransportConnection> AcceptAsync(CancellationToken cancellationToken)
    {
        using var acceptCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _abort.Token);
        var socket = Interlocked.Exchange(ref _openedSocket, null)
            ?? await WebSocketRelayConnector.OpenAsync(_relayUri, RouteId, RelayProtocol.HostRole, acceptCancellation.Token)
                .ConfigureAwait(false);
        var stream = await WebSocketRelayConnector.WaitForPairingAsync(socket, acceptCancellation.Token).ConfigureAwait(false);
        // Relayed supporters cannot be told apart, so none is blocked by the pre-authentication
        // limit; the one-time code still has to match.
        return new SessionTransportConnection(stream, UnknownEndPoint, rateLimitKey: null);
    }

    public void Abort()
    {
        // EndAsync may abort a listener that the listen loop has already disposed.
        try
        {
            _abort.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _openedSocket, null)?.Dispose();
        _abort.Dispose();
        return ValueTask.CompletedTask;
    }
}
