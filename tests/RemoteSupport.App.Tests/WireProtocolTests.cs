using System.Buffers.Binary;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Tests;

public class WireProtocolTests
{
    [Fact]
    public async Task JsonAndImageFramesReadBack()
    {
        var protocol = new LengthPrefixedMessageProtocol();
        using var stream = new MemoryStream();
        var info = new ControlMessage { Type = ControlMessageType.ScreenFrameInfo, FrameSequence = 7, Permissions = SessionPermissions.ViewScreen };
        await protocol.WriteJsonAndImageAsync(stream, info, WirePayloadKind.JpegImage, new byte[] { 1, 2, 3 });
        await protocol.WriteJsonBatchAsync(stream, new[] { info with { FrameSequence = 8 }, info with { FrameSequence = 9 } });
        stream.Position = 0;

        var json = await protocol.ReadFrameAsync(stream);
        var read = protocol.DeserializeJson<ControlMessage>(json!);
        Assert.Equal(ControlMessageType.ScreenFrameInfo, read.Type);
        Assert.Equal(7, read.FrameSequence);
        Assert.Equal(SessionPermissions.ViewScreen, read.Permissions);
        var image = await protocol.ReadFrameAsync(stream);
        Assert.Equal(WirePayloadKind.JpegImage, image!.Kind);
        Assert.Equal(new byte[] { 1, 2, 3 }, image.Payload);
        Assert.Equal(8, protocol.DeserializeJson<ControlMessage>((await protocol.ReadFrameAsync(stream))!).FrameSequence);
        Assert.Equal(9, protocol.DeserializeJson<ControlMessage>((await protocol.ReadFrameAsync(stream))!).FrameSequence);
        Assert.Null(await protocol.ReadFrameAsync(stream));
    }

    [Fact]
    public async Task OversizedAndUnknownFramesAreRefused()
    {
        var protocol = new LengthPrefixedMessageProtocol(maxFrameBytes: 4096);
        await Assert.ThrowsAsync<RemoteProtocolException>(
            () => protocol.WriteImageAsync(new MemoryStream(), WirePayloadKind.PngImage, new byte[8192]).AsTask());

        var header = new byte[5];
        BinaryPrimitives.WriteInt32BigEndian(header, 8192 + 1);
        header[4] = (byte)WirePayloadKind.PngImage;
        await Assert.ThrowsAsync<RemoteProtocolException>(() => protocol.ReadFrameAsync(new MemoryStream(header)).AsTask());

        BinaryPrimitives.WriteInt32BigEndian(header, 1);
        header[4] = 99;
        await Assert.ThrowsAsync<RemoteProtocolException>(() => protocol.ReadFrameAsync(new MemoryStream(header)).AsTask());
    }
}
