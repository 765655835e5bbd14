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

/// <summary>
/// The UDP media channel of one session. Every datagram is
/// [channel id: 8, big-endian][nonce: 12][tag: 16][type: 1][body], type and body sealed with
/// AES-GCM under the session secret and the channel id authenticated with them (end to end: only
/// the two peers hold the secret). The supporter binds with the bind token (type 1); the host then sends wire frames (the same
/// bytes as on the session stream) in fragments (type 2: [sequence 8][index 2][count 2][bytes]).
/// The supporter acknowledges key frames (type 3: [sequence 8]) and may send wheel input
/// (type 4: [sequence 8][reliable fence 8][RemoteInputEvent JSON]) and pointer moves
/// (type 5: [reliable fence 8][RemoteInputEvent JSON]).
/// </summary>
internal sealed class UdpSessionChannel : IDisposable
{
    public const byte BindType = 1;
    public const byte FrameFragmentType = 2;
    public const byte KeyFrameAcknowledgementType = 3;
    public const byte WheelInputType = 4;
    public const byte MouseMoveType = 5;
    public const int MaxFragmentBytes = 1200;
    private const int HeaderLength = 8 + 12 + 16;
    private const int MaxLargeFrameFragments = 1024;
    private static readonly TimeSpan KeyFrameAcknowledgementTimeout = TimeSpan.FromMilliseconds(750);

    private readonly Socket _socket;
    private readonly ulong _channelId;
    private readonly byte[] _bindToken;
    private readonly bool _largeFrames;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private readonly Dictionary<long, byte[]?[]> _fragments = new();
    private readonly System.Security.Cryptography.AesGcm _aes;
    /// <summary>One receive loop runs per channel, on either side, so it reuses one buffer.</summary>
    private readonly byte[] _receiveBuffer = new byte[64 * 1024];
    private IPEndPoint? _peer;
    private long _unacknowledgedKeyFrame;
    private long _unacknowledgedKeyFrameSentAt;
    private long _lastReceivedFrame;

    public UdpSessionChannel(Socket socket, ulong channelId, byte[] secret, byte[] bindToken, bool largeFrames, TimeProvider timeProvider)
    {
        _socket = socket;
        _channelId = channelId;
        _bindToken = bindToken;
        _largeFrames = largeFrames;
        _timeProvider = timeProvider;
        _aes = new System.Security.Cryptography.AesGcm(secret, 16);
    }

    /// <summary>A dual-mode socket on a free port, which reaches IPv4 and IPv6 peers alike.</summary>
    public static Socket BindSocket()
    {
        var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) { DualMode = true };
        socket.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
        return socket;
    }

    /// <summary>The supporter's side: its peer is the host's address from the offer.</summary>
    public UdpSessionChannel(Socket socket, ulong channelId, byte[] secret, IPEndPoint host)
        : this(socket, channelId, secret, [], largeFrames: true, TimeProvider.System)
    {
        _peer = host;
    }

    /// <summary>Input JSON in datagrams uses the session's conventions: camelCase and string enums.</summary>
    public static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>True once the supporter has bound its address.</summary>
    public bool IsActive => Volatile.Read(ref _peer) is not null;

    /// <summary>
    /// Sends one wire frame in fragments. Without large frames only a frame that fits one
    /// datagram is sent; false means the caller sends it on the stream instead.
    /// </summary>
    public async ValueTask<bool> TrySendFrameAsync(ReadOnlyMemory<byte> wireBytes, long sequence, bool isKeyFrame, CancellationToken cancellationToken)
    {
        IPEndPoint? peer = Volatile.Read(ref _peer);
        int count = (wireBytes.Length + MaxFragmentBytes - 1) / MaxFragmentBytes;
        if (peer is null || count == 0 || count > (_largeFrames ? MaxLargeFrameFragments : 1))
        {
            return false;
        }

        for (var index = 0; index < count; index++)
        {
            ReadOnlyMemory<byte> part = wireBytes.Slice(index * MaxFragmentBytes, Math.Min(MaxFragmentBytes, wireBytes.Length - index * MaxFragmentBytes));
            var body = new byte[12 + part.Length];
            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(body, sequence);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(8), (ushort)index);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(10), (ushort)count);
            part.Span.CopyTo(body.AsSpan(12));
            await _socket.SendToAsync(Seal(FrameFragmentType, body), SocketFlags.None, peer, cancellationToken).ConfigureAwait(false);
        }

        if (isKeyFrame)
        {
            lock (_gate)
            {
                _unacknowledgedKeyFrame = sequence;
                _unacknowledgedKeyFrameSentAt = _timeProvider.GetTimestamp();
            }
        }
        return true;
    }

    /// <summary>True once when a key frame sent here was not acknowledged in time (a lost datagram).</summary>
    public bool ConsumeExpiredUnackedKeyFrame()
    {
        lock (_gate)
        {
            if (_unacknowledgedKeyFrame == 0 || _timeProvider.GetElapsedTime(_unacknowledgedKeyFrameSentAt) < KeyFrameAcknowledgementTimeout)
            {
                return false;
            }

            _unacknowledgedKeyFrame = 0;
            return true;
        }
    }

    /// <summary>
    /// Returns the next authenticated input datagram (wheel or move). Bind and key-frame
    /// acknowledgements are handled here; anything forged or malformed is dropped.
    /// </summary>
    public async ValueTask<(byte Type, byte[] Body)> ReceiveInputAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            (byte type, byte[] body, EndPoint from) = await ReceiveAsync(cancellationToken).ConfigureAwait(false);
            switch (type)
            {
                case BindType:
                    if (System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(body, _bindToken))
                    {
                        Volatile.Write(ref _peer, (IPEndPoint)from);
                    }
                    break;
                case KeyFrameAcknowledgementType when body.Length == 8:
                    long sequence = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(body);
                    lock (_gate)
                    {
                        if (sequence >= _unacknowledgedKeyFrame)
                        {
                            _unacknowledgedKeyFrame = 0;
                        }
                    }
                    break;
                case WheelInputType or MouseMoveType when IsActive:
                    return (type, body);
            }
        }
    }

    /// <summary>
    /// The supporter's side: returns the next whole wire frame once all its fragments are in. A
    /// frame older than one already returned, or left incomplete by a newer one, is dropped.
    /// </summary>
    public async ValueTask<byte[]> ReceiveFrameAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            (byte type, byte[] body, _) = await ReceiveAsync(cancellationToken).ConfigureAwait(false);
            if (type != FrameFragmentType || body.Length <= 12)
            {
                continue;
            }

            long sequence = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(body);
            int index = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(8));
            int count = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(10));
            if (sequence <= _lastReceivedFrame || index >= count || count > MaxLargeFrameFragments)
            {
                continue;
            }

            if (!_fragments.TryGetValue(sequence, out byte[]?[]? parts))
            {
                _fragments[sequence] = parts = new byte[count][];
            }
            if (parts.Length != count)
            {
                continue;
            }

            parts[index] = body[12..];
            if (Array.IndexOf(parts, null) < 0)
            {
                _lastReceivedFrame = sequence;
                foreach (long older in _fragments.Keys.Where(key => key <= sequence).ToList())
                {
                    _fragments.Remove(older);
                }
                return parts.SelectMany(part => part!).ToArray();
            }
        }
    }

    /// <summary>Sends one sealed datagram to the peer (the supporter's side: bind, acknowledgements and input).</summary>
    public async ValueTask SendAsync(byte type, byte[] body, CancellationToken cancellationToken)
    {
        await _socket.SendToAsync(Seal(type, body), SocketFlags.None, Volatile.Read(ref _peer)!, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The next datagram that opens under the session secret; anything else is dropped.</summary>
    private async ValueTask<(byte Type, byte[] Body, EndPoint From)> ReceiveAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            SocketReceiveFromResult received = await _socket.ReceiveFromAsync(_receiveBuffer, SocketFlags.None, new IPEndPoint(IPAddress.IPv6Any, 0), cancellationToken)
                .ConfigureAwait(false);
            if (TryOpen(_receiveBuffer.AsSpan(0, received.ReceivedBytes), out byte type, out byte[] body))
            {
                return (type, body, received.RemoteEndPoint);
            }
        }
    }

    private byte[] Seal(byte type, byte[] body)
    {
        var datagram = new byte[HeaderLength + 1 + body.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(datagram, _channelId);
        System.Security.Cryptography.RandomNumberGenerator.Fill(datagram.AsSpan(8, 12));
        byte[] plaintext = [type, .. body];
        // The capture, input and receive paths seal and open at once; the key is set up once.
        lock (_aes)
        {
            _aes.Encrypt(datagram.AsSpan(8, 12), plaintext, datagram.AsSpan(HeaderLength), datagram.AsSpan(20, 16), datagram.AsSpan(0, 8));
        }
        return datagram;
    }

    private bool TryOpen(ReadOnlySpan<byte> datagram, out byte type, out byte[] body)
    {
        type = 0;
        body = [];
        if (datagram.Length <= HeaderLength || System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(datagram) != _channelId)
        {
            return false;
        }

        var plaintext = new byte[datagram.Length - HeaderLength];
        try
        {
            lock (_aes)
            {
                _aes.Decrypt(datagram.Slice(8, 12), datagram[HeaderLength..], datagram.Slice(20, 16), plaintext, datagram[..8]);
            }
        }
        catch (System.Security.Cryptography.AuthenticationTagMismatchException)
        {
            return false;
        }

        type = plaintext[0];
        body = plaintext[1..];
        return true;
    }

    public void Dispose()
    {
        _socket.Dispose();
        _aes.Dispose();
    }
}
