using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Tests;

using static SessionTestKit;

/// <summary>
/// The real host engine on loopback, with the painted screen and input sink of SessionTestKit, and a
/// supporter made of the program's SecureTransport and LengthPrefixedMessageProtocol.
/// </summary>
public sealed class HostSessionTests : IDisposable
{
    private readonly string _receiveDirectory = Path.Combine(Path.GetTempPath(), "host-session-tests-" + Guid.NewGuid().ToString("N"));
    private readonly RecordingInput _input = new();
    private readonly LengthPrefixedMessageProtocol _protocol = new();

    public void Dispose()
    {
        if (Directory.Exists(_receiveDirectory))
        {
            Directory.Delete(_receiveDirectory, recursive: true);
        }
    }

    [Fact]
    public async Task ViewOnlySupporterSeesFramesButInputAndFilesAreRefusedUntilTheHostEnds()
    {
        await using var host = CreateHost();
        host.ApprovalRequested += (_, e) =>
        {
            Assert.Equal(SessionPermissions.ViewScreen | SessionPermissions.ControlInput, e.Request.RequestedPermissions);
            _ = host.ApproveAsync(allowView: true, allowControl: false);
        };
        var ended = new TaskCompletionSource<RemoteSessionEndedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.SessionEnded += (_, e) => ended.TrySetResult(e);
        var invitation = await host.StartAsync(DirectHostOptions(), CancellationToken.None);

        await using var supporter = await Supporter.ConnectAsync(this, invitation.Port, invitation.AccessCode);
        var result = await supporter.HelloAsync(invitation.AccessCode);
        Assert.True(result.Accepted);
        Assert.Equal(SessionPermissions.ViewScreen, result.Permissions);
        Assert.Equal(RemoteSessionState.Connected, host.State);
        await supporter.NextAsync(ControlMessageType.ScreenFrameInfo);
        Assert.Equal(PaintedScreen.Image, supporter.LastImage);

        await supporter.SendAsync(new ControlMessage { Type = ControlMessageType.Input, Input = RemoteInputEvent.Key(0x41, true), InputSequence = 1 });
        await supporter.SendAsync(FileStart("refused.txt", "x"u8.ToArray(), 1));
        var refused = await supporter.NextAsync(ControlMessageType.FileTransferResult);
        Assert.False(refused.TransferSucceeded);
        await Task.Delay(100);
        Assert.Empty(_input.Applied);
        Assert.False(Directory.Exists(_receiveDirectory) && Directory.EnumerateFiles(_receiveDirectory).Any());

        await host.EndAsync("done");
        Assert.Equal("done", (await ended.Task.WaitAsync(Timeout)).Reason);
        Assert.Equal(RemoteSessionState.Ended, host.State);
        Assert.Equal("done", (await supporter.NextAsync(ControlMessageType.SessionEnd)).Reason);
        using var late = new TcpClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => late.ConnectAsync(IPAddress.Loopback, invitation.Port));
    }

    [Fact]
    public async Task ControllingSupporterInjectsInputAndSendsAVerifiedFileUntilControlIsTakenBack()
    {
        await using var host = CreateHost();
        host.ApprovalRequested += (_, _) => _ = host.ApproveAsync(allowView: true, allowControl: true);
        var received = new TaskCompletionSource<RemoteFileTransferReceivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.FileReceived += (_, e) => received.TrySetResult(e);
        var invitation = await host.StartAsync(DirectHostOptions(), CancellationToken.None);

        await using var supporter = await Supporter.ConnectAsync(this, invitation.Port, invitation.AccessCode);
        var result = await supporter.HelloAsync(invitation.AccessCode);
        Assert.Equal(SessionPermissions.ViewScreen | SessionPermissions.ControlInput, result.Permissions);
        Assert.True(result.FileTransferV1Enabled);

        await supporter.SendAsync(new ControlMessage { Type = ControlMessageType.Input, Input = RemoteInputEvent.MouseButtonEvent(0.5, 0.25, RemoteMouseButton.Left, true), InputSequence = 1 });
        await supporter.SendAsync(new ControlMessage { Type = ControlMessageType.Input, Input = RemoteInputEvent.Key(0x41, true), InputSequence = 2 });
        await WaitUntilAsync(() => _input.Applied.Count == 2);
        Assert.Equal([RemoteInputKind.MouseButton, RemoteInputKind.Key], _input.Applied.Select(e => e.Kind));

        byte[] content = RandomNumberGenerator.GetBytes(3000);
        await supporter.SendFileAsync("../notes.txt", content, content);
        var saved = await supporter.NextAsync(ControlMessageType.FileTransferResult);
        Assert.True(saved.TransferSucceeded);
        var file = await received.Task.WaitAsync(Timeout);
        Assert.Equal(Path.Combine(_receiveDirectory, "notes.txt"), file.SavedPath);
        Assert.Equal(content, await File.ReadAllBytesAsync(file.SavedPath));

        // A file whose bytes do not match the announced hash is not kept.
        await supporter.SendFileAsync("tampered.txt", content, RandomNumberGenerator.GetBytes(3000));
        var tampered = await supporter.NextAsync(ControlMessageType.FileTransferResult);
        Assert.False(tampered.TransferSucceeded);
        Assert.Equal(["notes.txt"], Directory.EnumerateFiles(_receiveDirectory).Select(Path.GetFileName));

        await host.RevokeControlAsync();
        Assert.Equal(SessionPermissions.ViewScreen, (await supporter.NextAsync(ControlMessageType.PermissionsChanged)).Permissions);
        Assert.Equal(1, _input.ReleaseCount);
        await supporter.SendAsync(new ControlMessage { Type = ControlMessageType.Input, Input = RemoteInputEvent.Key(0x41, false), InputSequence = 3 });
        await supporter.SendAsync(FileStart("after.txt", "x"u8.ToArray(), 1));
        Assert.False((await supporter.NextAsync(ControlMessageType.FileTransferResult)).TransferSucceeded);
        Assert.Equal(2, _input.Applied.Count);
    }

    [Fact]
    public async Task WrongCodeIsRefusedAndTheAddressIsBlockedAfterRepeatedFailures()
    {
        await using var host = CreateHost();
        var approvals = 0;
        host.ApprovalRequested += (_, _) => Interlocked.Increment(ref approvals);
        var invitation = await host.StartAsync(DirectHostOptions(), CancellationToken.None);
        string wrongCode = WrongCode(invitation.AccessCode);

        // A supporter that pins the certificate to a wrong code never gets past TLS.
        await Assert.ThrowsAnyAsync<Exception>(() => Supporter.ConnectAsync(this, invitation.Port, wrongCode));
        for (var attempt = 0; attempt < 3; attempt++)
        {
            await using var guesser = await Supporter.ConnectAsync(this, invitation.Port, invitation.AccessCode);
            var refused = await guesser.HelloAsync(wrongCode);
            Assert.False(refused.Accepted);
        }

        // The fourth failure blocked the address: even the right code is dropped now.
        await Assert.ThrowsAnyAsync<Exception>(async () =>
        {
            await using var blocked = await Supporter.ConnectAsync(this, invitation.Port, invitation.AccessCode);
            await blocked.HelloAsync(invitation.AccessCode);
        });
        Assert.Equal(0, approvals);
        Assert.Equal(RemoteSessionState.WaitingForOperator, host.State);
    }

    private HostSessionEngine CreateHost()
        => new(new PaintedScreen(), new NoOpRemoteClipboardService(), _input, _receiveDirectory);

    private static ControlMessage FileStart(string name, byte[] announced, int chunks) => new()
    {
        Type = ControlMessageType.FileTransferStart,
        TransferId = Guid.NewGuid().ToString("N"),
        FileName = name,
        TotalBytes = announced.Length,
        TotalChunks = chunks,
        ContentSha256 = Convert.ToHexString(SHA256.HashData(announced))
    };

    /// <summary>The supporter's side of the wire; it acknowledges every frame it sees.</summary>
    private sealed class Supporter : IAsyncDisposable
    {
        private readonly HostSessionTests _owner;
        private readonly TcpClient _client;
        private readonly SslStream _stream;
        private Guid _sessionId;

        private Supporter(HostSessionTests owner, TcpClient client, SslStream stream)
        {
            _owner = owner;
            _client = client;
            _stream = stream;
        }

        public byte[]? LastImage { get; private set; }

        public static async Task<Supporter> ConnectAsync(HostSessionTests owner, int port, string pinnedCode)
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port);
                using var timeout = new CancellationTokenSource(Timeout);
                var stream = await SecureTransport.AuthenticatePinnedClientAsync(client.GetStream(), "localhost", pinnedCode, TimeProvider.System, timeout.Token);
                return new Supporter(owner, client, stream);
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        public async Task<ControlMessage> HelloAsync(string accessCode)
        {
            await SendAsync(new ControlMessage
            {
                Type = ControlMessageType.Hello,
                AccessCode = accessCode,
                Operator = new OperatorIdentity("Tester", "test|00:00"),
                Permissions = SessionPermissions.ViewScreen | SessionPermissions.ControlInput,
                ScreenCapabilities = ScreenTransferCapabilities.FullFrameJpeg,
                SupportsFileTransferV1 = true
            });
            var first = await NextAsync(null);
            var result = first.Type == ControlMessageType.AwaitingApproval ? await NextAsync(ControlMessageType.HelloResult) : first;
            Assert.Equal(ControlMessageType.HelloResult, result.Type);
            _sessionId = result.SessionId;
            return result;
        }

        public Task SendAsync(ControlMessage message)
            => _owner._protocol.WriteJsonAsync(_stream, message with { SessionId = message.Type == ControlMessageType.Hello ? Guid.Empty : _sessionId }).AsTask();

        public async Task SendFileAsync(string name, byte[] announced, byte[] sent)
        {
            var start = FileStart(name, announced, 2);
            await SendAsync(start);
            for (var index = 0; index < 2; index++)
            {
                await SendAsync(new ControlMessage
                {
                    Type = ControlMessageType.FileTransferChunk,
                    TransferId = start.TransferId,
                    ChunkIndex = index,
                    ChunkDataBase64 = Convert.ToBase64String(sent.AsSpan(index * 1500, 1500))
                });
            }
        }

        /// <summary>Reads until a message of the type (any message for null), acknowledging frames on the way.</summary>
        public async Task<ControlMessage> NextAsync(ControlMessageType? type)
        {
            using var timeout = new CancellationTokenSource(Timeout);
            while (true)
            {
                var frame = await _owner._protocol.ReadFrameAsync(_stream, timeout.Token) ?? throw new EndOfStreamException();
                var message = _owner._protocol.DeserializeJson<ControlMessage>(frame);
                if (message.Type == ControlMessageType.ScreenFrameInfo)
                {
                    LastImage = (await _owner._protocol.ReadFrameAsync(_stream, timeout.Token))!.Payload;
                    await SendAsync(new ControlMessage { Type = ControlMessageType.FrameAcknowledgement, FrameSequence = message.FrameSequence });
                }
                if (type is null || message.Type == type)
                {
                    return message;
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            await _stream.DisposeAsync();
            _client.Dispose();
        }
    }
}
