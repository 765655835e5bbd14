namespace RemoteSupport.App.Services;

public sealed class RemoteClipboardReceivedEventArgs(Guid sessionId, string text) : EventArgs
{
    public Guid SessionId { get; } = sessionId;

    public string Text { get; } = text;
}

public sealed class RemoteClipboardImageReceivedEventArgs(Guid sessionId, byte[] pngBytes) : EventArgs
{
    public Guid SessionId { get; } = sessionId;

    public byte[] PngBytes { get; } = pngBytes;
}

/// <summary>
/// A file the host received from the supporter and saved.
/// </summary>
public sealed class RemoteFileTransferReceivedEventArgs(Guid sessionId, string savedPath, string savedDisplayPath, long totalBytes) : EventArgs
{
    public Guid SessionId { get; } = sessionId;

    public string SavedPath { get; } = savedPath;

    public string SavedDisplayPath { get; } = savedDisplayPath;

    public long TotalBytes { get; } = totalBytes;
}

/// <summary>
/// The host's answer to one file the supporter sent.
/// </summary>
public sealed class RemoteFileTransferAckEventArgs(string transferId, bool succeeded, string? savedDisplayPath, string? errorMessage) : EventArgs
{
    public string TransferId { get; } = transferId;

    public bool Succeeded { get; } = succeeded;

    public string? SavedDisplayPath { get; } = savedDisplayPath;

    public string? ErrorMessage { get; } = errorMessage;
}

public readonly record struct RemoteFileTransferProgress(long BytesSent, long TotalBytes);

/// <summary>
/// The system clipboard as a session uses it. Sequence numbers change whenever the clipboard does.
/// </summary>
public interface IRemoteClipboardService
{
    uint GetSequenceNumber();

    bool HasImage();

    bool TryGetUnicodeText(out string text);

    bool TrySetUnicodeText(string text, out uint sequenceNumber);

    bool TryGetPngImage(out byte[]? pngBytes);

    bool TrySetPngImage(byte[] pngBytes, out uint sequenceNumber);
}

/// <summary>
/// The relay refused or dropped the connection before the session began.
/// </summary>
public sealed class RelayConnectionException(string message, Exception? innerException = null) : Exception(message, innerException);

/// <summary>
/// How the remote screen is scaled in the view.
/// </summary>
public enum RemoteViewPreference
{
    Fit,
    Fill,
    Uniform,
    Actual,
    Zoom150,
    Zoom200,
}
