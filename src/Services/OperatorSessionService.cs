/*
 * Gathers the settings an operator supplies to open a remote support session, and defines a value
 * carrying one outbound action. The options record holds the connection target (host and port, or
 * relay URI and route), the access code, the operator identity, the requested permissions and a
 * set of feature flags that all default to on. Each action holds at most one payload. Its setters
 * are private init, so only the factory methods can fill it, and each factory checks its argument
 * first.
 */
using System;

namespace RemoteSupport.App.Services;

public sealed record OperatorConnectionOptions
{
    public SessionTransportKind TransportKind { get; init; } = SessionTransportKind.DirectTcp;
    public required string Host { get; init; }
    public int Port { get; init; } = 5643;
    public Uri? RelayUri { get; init; }
    public string? RelayRouteId { get; init; }
    public required string AccessCode { get; init; }
    public required OperatorIdentity Operator { get; init; }
    public SessionPermissions RequestedPermissions { get; init; } = RemoteSupportUsability.DefaultOperatorRequestedPermissions;
    public bool EnableMotionPreviewJpegV1 { get; init; } = true;
    public bool EnableIncrementalTileDeltaV2 { get; init; } = true;
    public bool EnableJpegTileDeltaV3 { get; init; } = true;
    public bool EnableJpegTileMotionHalfScaleV1 { get; init; } = true;
    public bool EnableDesktopCopyRectV1 { get; init; } = true;
    public bool EnableDedicatedInputChannelV1 { get; init; } = true;
    public bool EnableH264HybridStreamV1 { get; init; } = true;
    public bool EnableUdpMediaTransportV1 { get; init; } = true;
    public bool EnableWebRtcTransportV1 { get; init; } = true;
    public bool EnableRemoteCursorV1 { get; init; } = true;
    public bool EnableClipboardSyncV1 { get; init; } = true;
    public bool EnableClipboardImageV1 { get; init; } = true;
    public bool EnableMultiMonitorV1 { get; init; } = true;
    public bool EnableFileTransferV1 { get; init; } = true;
}

public readonly record struct OutboundOperatorAction
{
    public RemoteInputEvent? Input { get; private init; }
    public string? ClipboardText { get; private init; }
    public byte[]? ClipboardPngBytes { get; private init; }

    public static OutboundOperatorAction FromInput(RemoteInputEvent input)
    {
        // A null input throws instead of yielding an empty action, since a default value has all
        // three payloads null.
        return new OutboundOperatorAction { Input = input ?? throw new ArgumentNullException(nameof(input)) };
    }

    public static OutboundOperatorAction FromClipboard(string text)
    {
        // Validation runs before construction, so invalid text throws and no action is created.
        RemoteClipboardTextValidator.Validate(text);
        return new OutboundOperatorAction { ClipboardText = text };
    }

    public static OutboundOperatorAction FromClipboardImage(byte[] pngBytes)
    {
        // The null check comes before PNG validation, so the validator never receives null.
        ArgumentNullException.ThrowIfNull(pngBytes);
        RemoteClipboardImageValidator.ValidatePngOrThrow(pngBytes);
        return new OutboundOperatorAction { ClipboardPngBytes = pngBytes };
    }
}
