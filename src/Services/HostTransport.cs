using System.IO;
using System.Net;
using System.Net.Sockets;

namespace RemoteSupport.App.Services;

/// <summary>
/// Where a host session takes its supporters from: a direct TCP port or a relayed route. The
/// engine accepts one connection at a time, aborts the listener when the code expires or the
/// session ends, and then disposes it.
/// </summary>
internal interface IHostTransportListener : IAsyncDisposable
{
    ValueTask<SessionTransportConnection> AcceptAsync(CancellationToken cancellationToken);

    /// <summary>Stops accepting at once; a pending AcceptAsync fails.</summary>
    void Abort();
}

/// <summary>
/// One accepted byte stream before TLS. RateLimitKey groups connections from one source for the
/// pre-authentication block; null means the source cannot be told apart and is never blocked.
/// </summary>
internal sealed class SessionTransportConnection : IAsyncDisposable
{
    private readonly IAsyncDisposable? _owner;
    private int _disposed;

    public SessionTransportConnection(Stream stream, IPEndPoint remoteEndPoint, string? rateLimitKey, IAsyncDisposable? owner = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(remoteEndPoint);
        Stream = stream;
        RemoteEndPoint = remoteEndPoint;
        RateLimitKey = rateLimitKey;
        _owner = owner;
    }

    public Stream Stream { get; }

    public IPEndPoint RemoteEndPoint { get; }

    public string? RateLimitKey { get; }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await Stream.DisposeAsync().ConfigureAwait(false);
        if (_owner is not null)
        {
            await _owner.DisposeAsync().ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Direct TCP listener on every local address (IPv6 dual-mode, or IPv4 where IPv6 is off). Port 0
/// takes an ephemeral port; a port in use throws SocketException from Start.
/// </summary>
internal sealed class TcpHostTransportListener : IHostTransportListener
{
    private readonly TcpListener _listener;

    private TcpHostTransportListener(TcpListener listener)
    {
        _listener = listener;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static TcpHostTransportListener Start(int port)
    {
        TcpListener listener;
        if (Socket.OSSupportsIPv6)
        {
            listener = new TcpListener(IPAddress.IPv6Any, port);
            listener.Server.DualMode = true;
        }
        else
        {
            listener = new TcpListener(IPAddress.Any, port);
        }

        try
        {
            listener.Start();
        }
        catch
        {
            listener.Dispose();
            throw;
        }

        return new TcpHostTransportListener(listener);
    }

    public async ValueTask<SessionTransportConnection> AcceptAsync(CancellationToken cancellationToken)
    {
        Socket socket = await _listener.AcceptSocketAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            socket.NoDelay = true;
            var remote = (IPEndPoint)socket.RemoteEndPoint!;
            // IPv4 peers on the dual-mode socket arrive as ::ffff:a.b.c.d; the key uses the plain
            // address so one peer has one key whichever way it came.
            IPAddress address = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
            return new SessionTransportConnection(
                new NetworkStream(socket, ownsSocket: true),
                new IPEndPoint(address, remote.Port),
                address.ToString());
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    public void Abort()
    {
        _listener.Stop();
    }

    public ValueTask DisposeAsync()
    {
        _listener.Dispose();
        return ValueTask.CompletedTask;
    }
}
