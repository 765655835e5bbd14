/*
 * Defines one flat, immutable message shape, serialized with System.Text.Json, for every control
 * exchange: session handshake, capability negotiation, input, frame metadata, cursor, clipboard,
 * monitor and file-transfer traffic. Type selects which of the other fields a receiver should
 * read, and the rest stay at their defaults. Capability flags come in Supports/Enabled pairs.
 * Because they are plain bools, a peer whose JSON lacks a flag reads it as false. Optional payload
 * fields are nullable and are left out of the JSON when null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteSupport.App.Services;

/// <summary>
/// Being a record with init-only properties, an instance cannot change after construction; a
/// variant is built with a with-expression, which copies every field not named.
/// </summary>
internal sealed record ControlMessage
{
    /// <summary>
    /// Never overrides any global ignore setting, so Type is always written even when it holds the
    /// enum's default value; because the property is required, System.Text.Json rejects incoming
    /// JSON that lacks it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public required ControlMessageType Type { get; init; }

    public Guid SessionId { get; init; }

    public Guid RequestId { get; init; }

    public string? AccessCode { get; init; }

    public OperatorIdentity? Operator { get; init; }

    public SessionPermissions Permissions { get; init; }

    public ScreenTransferCapabilities ScreenCapabilities { get; init; }

    public ScreenTransferMode ScreenTransferMode { get; init; }

    /// <summary>
    /// Each flag below is read and written on its own; nothing in this record stops an Enabled flag
    /// from being true while its Supports flag is false.
    /// </summary>
    public bool SupportsMotionPreviewJpegV1 { get; init; }

    public bool MotionPreviewJpegV1Enabled { get; init; }

    public bool SupportsIncrementalTileDeltaV2 { get; init; }

    public bool IncrementalTileDeltaV2Enabled { get; init; }

    public bool SupportsJpegTileDeltaV3 { get; init; }

    public bool JpegTileDeltaV3Enabled { get; init; }

    /// <summary>
    /// 移动块走半尺寸 JPEG 瘦道协商结果；请求端必须显式置真。
    /// </summary>
    public bool SupportsJpegTileMotionHalfScaleV1 { get; init; }

    public bool JpegTileMotionHalfScaleV1Enabled { get; init; }

    public bool SupportsDesktopCopyRectV1 { get; init; }

    public bool DesktopCopyRectV1Enabled { get; init; }

    public bool SupportsDedicatedInputChannelV1 { get; init; }

    public bool DedicatedInputChannelV1Enabled { get; init; }

    public bool SupportsH264HybridStreamV1 { get; init; }

    public bool H264HybridStreamV1Enabled { get; init; }

    public bool SupportsUdpMediaTransportV1 { get; init; }

    public bool UdpMediaTransportV1Enabled { get; init; }

    public bool SupportsUdpLargeFrameV2 { get; init; }

    public bool UdpLargeFrameV2Enabled { get; init; }

    public bool SupportsUdpWheelInputV1 { get; init; }

    public bool UdpWheelInputV1Enabled { get; init; }

    public bool SupportsWebRtcTransportV1 { get; init; }

    public bool WebRtcTransportV1Enabled { get; init; }

    /// <summary>
    /// Unlike the surrounding flags, this one has no Supports/Enabled counterpart.
    /// </summary>
    public bool PreferH264KeyFrameOnly { get; init; }

    public bool SupportsRemoteCursorV1 { get; init; }

    public bool RemoteCursorV1Enabled { get; init; }

    public bool SupportsClipboardSyncV1 { get; init; }

    public bool ClipboardSyncV1Enabled { get; init; }

    // 反向 fail-open 时显式携带“不支持位图”，避免旧版 JSON 反序列化默认值造成同类误判。
    public bool SupportsClipboardImageV1 { get; init; }

    /// <summary>
    /// 协商结果，只允许宿主填写；请求端不得自行写成支持。
    /// </summary>
    public bool ClipboardImageV1Enabled { get; init; }

    /// <summary>
    /// 多显示器远控能力开关是显式契约。
    /// </summary>
    public bool SupportsMultiMonitorV1 { get; init; }

    public bool MultiMonitorV1Enabled { get; init; }

    public bool SupportsFileTransferV1 { get; init; }

    public bool FileTransferV1Enabled { get; init; }

    /// <summary>
    /// Accepted defaults to false, so a reply that omits it reads as not accepted.
    /// </summary>
    public bool Accepted { get; init; }

    public string? Reason { get; init; }

    public RemoteInputEvent? Input { get; init; }

    /// <summary>
    /// Sequence numbers and the capture timestamp are longs; an absent value deserializes to 0.
    /// </summary>
    public long InputSequence { get; init; }

    public long FrameSequence { get; init; }

    public long ProcessedInputSequence { get; init; }

    public long CapturedAtUnixMilliseconds { get; init; }

    public int PixelWidth { get; init; }

    public int PixelHeight { get; init; }

    public int ImageLength { get; init; }

    public bool IsMotionPreview { get; init; }

    public bool IsIncrementalTilePatch { get; init; }

    public long BaseFrameSequence { get; init; }

    public int TileSize { get; init; }

    /// <summary>
    /// Unlike the nullable fields marked further down, this array has no ignore attribute, so
    /// whether a null is written depends on the serializer options in use.
    /// </summary>
    public int[]? TileIndices { get; init; }

    public int UncompressedLength { get; init; }

    public int H264StreamEpoch { get; init; }

    public long H264FrameIndex { get; init; }

    public bool IsH264KeyFrame { get; init; }

    public bool IsH264SilentReferenceSeed { get; init; }

    /// <summary>
    /// WhenWritingNull drops the property only when it is null; an empty array is still written as
    /// [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ScreenDirtyRect[]? DirtyRects { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DesktopCopyRect[]? CopyRects { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InputRouteId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InputChannelToken { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UdpRelayHost { get; init; }

    /// <summary>
    /// Port and channel id are non-nullable, so when no relay is described they serialize as 0
    /// rather than being omitted as UdpRelayHost is.
    /// </summary>
    public int UdpRelayPort { get; init; }

    public ulong UdpChannelId { get; init; }

    /// <summary>
    /// These values travel as Base64 text inside the JSON; the record holds them only as strings
    /// and does no decoding.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UdpBindTokenBase64 { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UdpSessionSecretBase64 { get; init; }

    /// <summary>
    /// 远端鼠标形状。
    /// 随帧信息（或 <see cref="ControlMessageType.CursorShapeUpdated"/>）发送，内容为形状名（如 Arrow、IBeam、Hand），
    /// 仅含形状、不含任何账户信息；
    /// 传 NULL/缺省即“移除形状、镜像端切回本机直显”。旧端忽略。
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CursorShape { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClipboardText { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RemoteMonitorInfo[]? Monitors { get; init; }

    /// <summary>
    /// Nullable so that index 0, a real selection, is still written while no selection is omitted:
    /// null drops the field, but 0 emits "SelectedMonitorIndex":0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SelectedMonitorIndex { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TransferId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FileName { get; init; }

    /// <summary>
    /// The transfer fields are nullable for the same reason: a zero-byte file gives TotalBytes 0,
    /// which is written, whereas null means the message carries no size.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? TotalBytes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ChunkIndex { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TotalChunks { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ChunkDataBase64 { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ContentSha256 { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SavedDisplayPath { get; init; }

    /// <summary>
    /// A false result is written explicitly; only null, meaning the message reports no outcome, is
    /// left out.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TransferSucceeded { get; init; }
}
