namespace RemoteSupport.App.Services;

/// <summary>
/// One value for each message of the session protocol. "Operator" is the supporter's side and
/// "host" the supported PC.
/// </summary>
public enum ControlMessageType
{
    /// <summary>Operator → host, first message: AccessCode, Operator, Permissions and the Supports* flags.</summary>
    Hello,
    /// <summary>Host → operator, while the host's user decides.</summary>
    AwaitingApproval,
    /// <summary>Host → operator: Accepted, Reason, SessionId, Permissions and the *Enabled flags.</summary>
    HelloResult,
    /// <summary>Host → operator: the granted Permissions changed.</summary>
    PermissionsChanged,
    /// <summary>Operator → host: Input with InputSequence.</summary>
    Input,
    /// <summary>Host → operator: frame header; the image frame follows.</summary>
    ScreenFrameInfo,
    /// <summary>Host → operator: tile patch header; a tile payload may follow.</summary>
    ScreenTilePatchInfo,
    /// <summary>Operator → host: FrameSequence was decoded and shown.</summary>
    FrameAcknowledgement,
    /// <summary>Operator → host: send a key frame.</summary>
    ScreenResyncRequest,
    /// <summary>Host → operator: CursorShape, or null to drop it.</summary>
    CursorShapeUpdated,
    /// <summary>Either way: ClipboardText.</summary>
    ClipboardText,
    /// <summary>Either way: a PNG image frame follows.</summary>
    ClipboardImage,
    /// <summary>Host → operator: Monitors and SelectedMonitorIndex.</summary>
    MonitorList,
    /// <summary>Operator → host: SelectedMonitorIndex.</summary>
    SelectMonitor,
    /// <summary>Operator → host: TransferId, FileName, TotalBytes, TotalChunks, ContentSha256.</summary>
    FileTransferStart,
    /// <summary>Operator → host: TransferId, ChunkIndex, ChunkDataBase64.</summary>
    FileTransferChunk,
    /// <summary>Host → operator: TransferId, TransferSucceeded, SavedDisplayPath or Reason.</summary>
    FileTransferResult,
    /// <summary>Host → operator: InputRouteId and InputChannelToken of the dedicated input channel.</summary>
    InputChannelOffer,
    /// <summary>Operator → host, first message on the dedicated input channel.</summary>
    InputChannelHello,
    /// <summary>Host → operator: UdpRelayHost, UdpRelayPort, UdpChannelId, bind token and secret.</summary>
    UdpChannelOffer,
    /// <summary>Either side: the session ends, with Reason.</summary>
    SessionEnd,
}

public enum ScreenTransferMode
{
    FullFrameJpeg,
    TileDeltaBgr24V1,
}

[Flags]
public enum ScreenTransferCapabilities
{
    None = 0,
    FullFrameJpeg = 1,
    TileDeltaBgr24V1 = 2,
}

public sealed record RemoteMonitorInfo(int Index, string Name, int Left, int Top, int PixelWidth, int PixelHeight, bool IsPrimary);
