using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using RemoteSupport.App.Services;
using RemoteSupport.Server.Engine.Security;

namespace RemoteSupport.App.Tests;

using static SessionTestKit;

/// <summary>
/// The supporter's engine against the real host engine on loopback, with SessionTestKit's painted
/// screen, input sink and clipboard.
/// </summary>
public sealed class OperatorSessionTests : IAsyncLifetime
{
    private readonly string _receiveDirectory = Path.Combine(Path.GetTempPath(), "operator-session-tests-" + Guid.NewGuid().ToString("N"));
    private readonly RecordingInput _input = new();
    private readonly MemoryClipboard _clipboard = new();
    private readonly OperatorSessionEngine _operator = new();
    private HostSessionEngine _host = null!;

    public Task InitializeAsync()
    {
        _host = new HostSessionEngine(new PaintedScreen(), _clipboard, _input, _receiveDirectory);
        _host.ApprovalRequested += (_, _) => _ = _host.ApproveAsync(allowView: true, allowControl: true);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _operator.DisposeAsync();
        await _host.DisposeAsync();
        if (Directory.Exists(_receiveDirectory))
        {
            Directory.Delete(_receiveDirectory, recursive: true);
        }
    }

    [Fact]
    public async Task ApprovedSupporterSeesThePaintedScreenAndEndingClosesBothSides()
    {
        var firstFrame = new TaskCompletionSource<ScreenFrameReceivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        _operator.FrameReceived += (_, e) =>
        {
            firstFrame.TrySetResult(e);
            e.MarkAccepted();
        };
        var operatorEnded = new TaskCompletionSource<RemoteSessionEndedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        _operator.SessionEnded += (_, e) => operatorEnded.TrySetResult(e);
        var hostEnded = new TaskCompletionSource<RemoteSessionEndedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        _host.SessionEnded += (_, e) => hostEnded.TrySetResult(e);

        var result = await ConnectAsync();
        Assert.True(result.Approved);
        Assert.Equal(RemoteSessionState.Connected, _operator.State);
        Assert.Equal(result.SessionId, _operator.SessionId);
        Assert.Equal(SessionPermissions.ViewScreen | SessionPermissions.ControlInput, _operator.GrantedPermissions);

        var frame = await firstFrame.Task.WaitAsync(Timeout);
        Assert.Equal(result.SessionId, frame.SessionId);
        Assert.Equal(WirePayloadKind.JpegImage, frame.Frame.ImageFormat);
        Assert.Equal(PaintedScreen.Image, frame.Frame.ImageBytes);
        Assert.Equal((64, 48), (frame.Frame.PixelWidth, frame.Frame.PixelHeight));
        Assert.True(_operator.TryPresentCurrentFrame(frame.SessionId, frame.Frame.Sequence, () => { }));
        Assert.False(_operator.TryPresentCurrentFrame(frame.SessionId, frame.Frame.Sequence - 1, () => { }));

        await _operator.EndAsync("done");
        Assert.Equal("done", (await operatorEnded.Task.WaitAsync(Timeout)).Reason);
        Assert.Equal(RemoteSessionState.Ended, _operator.State);
        Assert.Equal("done", (await hostEnded.Task.WaitAsync(Timeout)).Reason);
        Assert.Equal(RemoteSessionState.Idle, _host.State);
    }

    [Fact]
    public async Task MouseAndKeyActionsReachTheHostInput()
    {
        await ConnectAsync();

        // The view sends pointer moves unnumbered among the numbered clicks and keys; a move must
        // not end the session.
        await _operator.SendActionBatchAsync(
        [
            OutboundOperatorAction.FromInput(RemoteInputEvent.MouseMove(0.5, 0.25)),
            OutboundOperatorAction.FromInput(RemoteInputEvent.MouseButtonEvent(0.5, 0.25, RemoteMouseButton.Left, true)),
            OutboundOperatorAction.FromInput(RemoteInputEvent.MouseMove(0.6, 0.25)),
            OutboundOperatorAction.FromInput(RemoteInputEvent.Key(0x41, true))
        ], CancellationToken.None);

        IEnumerable<RemoteInputKind> ClicksAndKeys() => _input.Applied.Select(e => e.Kind).Where(kind => kind != RemoteInputKind.MouseMove);
        await WaitUntilAsync(() => ClicksAndKeys().Count() == 2);
        Assert.Equal([RemoteInputKind.MouseButton, RemoteInputKind.Key], ClicksAndKeys());
    }

    [Fact]
    public async Task KeyPressGoesOverTheDedicatedInputChannelAndAMoveAsADatagram()
    {
        await ConnectAsync();
        // Both are asked for by default; the input channel is offered once a frame is acknowledged.
        await WaitUntilAsync(() => _operator.IsDedicatedInputChannelActive && _operator.IsUdpMediaTransportActive);

        await _operator.SendActionBatchAsync(
        [
            OutboundOperatorAction.FromInput(RemoteInputEvent.Key(0x41, true)),
            OutboundOperatorAction.FromInput(RemoteInputEvent.MouseMove(0.25, 0.75))
        ], CancellationToken.None);

        // The move is fenced behind the key, whichever arrives first.
        await WaitUntilAsync(() => _input.Applied.Count == 2);
        Assert.Equal([RemoteInputKind.Key, RemoteInputKind.MouseMove], _input.Applied.Select(e => e.Kind));
        Assert.Equal((0.25, 0.75), (_input.Applied[1].NormalizedX, _input.Applied[1].NormalizedY));
    }

    [Fact]
    public async Task ClipboardTextCrossesBothWays()
    {
        var received = new TaskCompletionSource<RemoteClipboardReceivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        _operator.ClipboardReceived += (_, e) => received.TrySetResult(e);
        var result = await ConnectAsync();
        Assert.True(_operator.ClipboardSyncV1Enabled);

        await _operator.SendActionBatchAsync([OutboundOperatorAction.FromClipboard("from supporter")], CancellationToken.None);
        await WaitUntilAsync(() => _clipboard.Text == "from supporter");

        _clipboard.CopyOnHost("from host");
        var clip = await received.Task.WaitAsync(Timeout);
        Assert.Equal("from host", clip.Text);
        Assert.Equal(result.SessionId, clip.SessionId);
    }

    [Fact]
    public async Task SentFileArrivesSavedOnTheHost()
    {
        await ConnectAsync();
        Assert.True(_operator.FileTransferV1Enabled);
        // Larger than one chunk, so it travels in two.
        byte[] content = RandomNumberGenerator.GetBytes(300_000);
        string source = Path.Combine(Path.GetTempPath(), "operator-file-" + Guid.NewGuid().ToString("N") + ".bin");
        await File.WriteAllBytesAsync(source, content);
        var reports = new List<RemoteFileTransferProgress>();
        try
        {
            var ack = await _operator.SendFileAsync(source, new SynchronousProgress(reports.Add)).WaitAsync(Timeout);

            Assert.True(ack.Succeeded, ack.ErrorMessage);
            Assert.Equal(Path.GetFileName(source), Path.GetFileName(ack.SavedDisplayPath));
            Assert.Equal(content, await File.ReadAllBytesAsync(Path.Combine(_receiveDirectory, Path.GetFileName(source))));
            Assert.Equal(new RemoteFileTransferProgress(content.Length, content.Length), reports[^1]);
        }
        finally
        {
            File.Delete(source);
        }
    }

    [Fact]
    public async Task ARefusalIsAnUnapprovedResult()
    {
        await using var refusingHost = new HostSessionEngine(new PaintedScreen(), _clipboard, _input, _receiveDirectory);
        refusingHost.ApprovalRequested += (_, _) => _ = refusingHost.RejectAsync("not now");
        var refusing = await refusingHost.StartAsync(DirectHostOptions(), CancellationToken.None);
        var result = await _operator.ConnectAsync(Connection(refusing.Port, refusing.AccessCode), CancellationToken.None);
        Assert.False(result.Approved);
        Assert.Equal("not now", result.Reason);
        Assert.Equal(RemoteSessionState.Idle, _operator.State);
    }

    [Fact]
    public async Task DeflatedTilePatchArrivesAsThePaintedPixelsAndABrokenOneEndsTheSession()
    {
        // The host engine's tile loop reads the desktop through user32, so the host here is the
        // program's own TLS transport and protocol speaking the tile-delta mode.
        using var identity = EphemeralServerIdentity.Create();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var protocol = new LengthPrefixedMessageProtocol();
        var frames = new TaskCompletionSource<ScreenFrameReceivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        _operator.FrameReceived += (_, e) => frames.TrySetResult(e);
        var ended = new TaskCompletionSource<RemoteSessionEndedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        _operator.SessionEnded += (_, e) => ended.TrySetResult(e);

        var connect = _operator.ConnectAsync(Connection(((IPEndPoint)listener.LocalEndpoint).Port, identity.AccessCode.Code), CancellationToken.None);
        using var accepted = await listener.AcceptTcpClientAsync();
        await using var host = await SecureTransport.AuthenticateServerAsync(accepted.GetStream(), identity.Certificate, CancellationToken.None);
        var hello = protocol.DeserializeJson<ControlMessage>((await protocol.ReadFrameAsync(host))!);
        Assert.True(hello.ScreenCapabilities.HasFlag(ScreenTransferCapabilities.TileDeltaBgr24V1));
        var sessionId = Guid.NewGuid();
        await protocol.WriteJsonAsync(host, new ControlMessage
        {
            Type = ControlMessageType.HelloResult,
            Accepted = true,
            SessionId = sessionId,
            Permissions = SessionPermissions.ViewScreen,
            ScreenTransferMode = ScreenTransferMode.TileDeltaBgr24V1,
            IncrementalTileDeltaV2Enabled = true
        });
        Assert.True((await connect).Approved);

        // Tile 1 of a 256x128 screen in 128-pixel tiles, painted one colour.
        byte[] tile = new byte[128 * 128 * 3];
        for (var i = 0; i < tile.Length; i += 3)
        {
            (tile[i], tile[i + 1], tile[i + 2]) = ((byte)0x20, (byte)0xC0, (byte)0x40);
        }
        var patch = new ControlMessage
        {
            Type = ControlMessageType.ScreenTilePatchInfo,
            SessionId = sessionId,
            FrameSequence = 2,
            BaseFrameSequence = 1,
            PixelWidth = 256,
            PixelHeight = 128,
            TileSize = 128,
            TileIndices = [1],
            UncompressedLength = tile.Length,
            IsIncrementalTilePatch = true
        };
        byte[] compressed = Bgr24TileDeltaCodec.Compress(tile);
        await protocol.WriteJsonAndImageAsync(host, patch with { ImageLength = compressed.Length }, WirePayloadKind.DeflateBgr24Tiles, compressed);

        var received = await frames.Task.WaitAsync(Timeout);
        Assert.Equal(tile, received.Frame.ImageBytes);
        Assert.Equal([1], received.Frame.TilePatch!.TileIndices);
        Assert.True(received.Frame.TilePatch.IsIncremental);
        received.MarkAccepted();
        var acknowledgement = protocol.DeserializeJson<ControlMessage>((await protocol.ReadFrameAsync(host))!);
        Assert.Equal((ControlMessageType.FrameAcknowledgement, 2L), (acknowledgement.Type, acknowledgement.FrameSequence));

        // A payload that inflates to other than its declared size is a protocol fault.
        byte[] shortPayload = Bgr24TileDeltaCodec.Compress(tile.AsSpan(0, tile.Length - 3));
        await protocol.WriteJsonAndImageAsync(host, patch with { FrameSequence = 3, ImageLength = shortPayload.Length }, WirePayloadKind.DeflateBgr24Tiles, shortPayload);
        Assert.IsType<RemoteProtocolException>((await ended.Task.WaitAsync(Timeout)).Error);
        Assert.Equal(RemoteSessionState.Ended, _operator.State);
    }

    private async Task<OperatorConnectionResult> ConnectAsync()
    {
        var invitation = await _host.StartAsync(DirectHostOptions(), CancellationToken.None);
        using var timeout = new CancellationTokenSource(Timeout);
        return await _operator.ConnectAsync(Connection(invitation.Port, invitation.AccessCode), timeout.Token);
    }

    private static OperatorConnectionOptions Connection(int port, string accessCode) => new()
    {
        Host = "127.0.0.1",
        Port = port,
        AccessCode = accessCode,
        Operator = new OperatorIdentity("Tester", "test|00:00"),
        // The host reads its cursor through user32, which these machines do not have.
        EnableRemoteCursorV1 = false
    };

    private sealed class SynchronousProgress(Action<RemoteFileTransferProgress> report) : IProgress<RemoteFileTransferProgress>
    {
        public void Report(RemoteFileTransferProgress value) => report(value);
    }
}
