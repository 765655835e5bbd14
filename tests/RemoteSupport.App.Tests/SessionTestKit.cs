using System.Collections.Concurrent;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Tests;

/// <summary>What the session tests share: a bounded wait, the options of a direct host and a wrong code.</summary>
internal static class SessionTestKit
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    public static HostSessionOptions DirectHostOptions() => new()
    {
        TransportKind = SessionTransportKind.DirectTcp,
        Port = 0,
        FrameInterval = TimeSpan.FromMilliseconds(20)
    };

    /// <summary>The code with its last character changed.</summary>
    public static string WrongCode(string code) => code[..^1] + (code[^1] == 'A' ? 'B' : 'A');

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out.");
            await Task.Delay(20);
        }
    }
}

/// <summary>The test's screen: one small image, the same every time.</summary>
internal sealed class PaintedScreen : IScreenCaptureService
{
    public static readonly byte[] Image = [0xFF, 0xD8, 1, 2, 3, 4, 0xFF, 0xD9];
    private long _sequence;

    public ValueTask<CapturedScreenFrame> CaptureVirtualDesktopAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new CapturedScreenFrame(
            Interlocked.Increment(ref _sequence), DateTimeOffset.UtcNow, 64, 48, WirePayloadKind.JpegImage, Image));
}

/// <summary>The test's clipboard: text only, with a sequence number like the system one.</summary>
internal sealed class MemoryClipboard : IRemoteClipboardService
{
    private uint _sequence = 1;

    public string? Text { get; private set; }

    public void CopyOnHost(string text)
    {
        Text = text;
        _sequence++;
    }

    public uint GetSequenceNumber() => _sequence;

    public bool HasImage() => false;

    public bool TryGetUnicodeText(out string text)
    {
        text = Text ?? string.Empty;
        return Text is not null;
    }

    public bool TrySetUnicodeText(string text, out uint sequenceNumber)
    {
        CopyOnHost(text);
        sequenceNumber = _sequence;
        return true;
    }

    public bool TryGetPngImage(out byte[]? pngBytes)
    {
        pngBytes = null;
        return false;
    }

    public bool TrySetPngImage(byte[] pngBytes, out uint sequenceNumber)
    {
        sequenceNumber = 0;
        return false;
    }
}

/// <summary>Where the host's input lands instead of SendInput.</summary>
internal sealed class RecordingInput : IRemoteInputService
{
    public ConcurrentQueue<RemoteInputEvent> AppliedQueue { get; } = new();
    public IReadOnlyList<RemoteInputEvent> Applied => [.. AppliedQueue];
    public int ReleaseCount;

    public IReadOnlyList<RemoteMonitorInfo> GetMonitors() => [new RemoteMonitorInfo(0, "test", 0, 0, 64, 48, true)];

    public void Apply(RemoteInputEvent input, RemoteMonitorInfo? targetMonitor) => AppliedQueue.Enqueue(input);

    public void ReleaseAll() => Interlocked.Increment(ref ReleaseCount);
}
