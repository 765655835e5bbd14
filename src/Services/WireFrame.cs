namespace RemoteSupport.App.Services;

public sealed record WireFrame(WirePayloadKind Kind, byte[] Payload);

/// <summary>
/// A peer broke the session protocol: bad framing, a message out of place or a value out of range.
/// </summary>
public sealed class RemoteProtocolException(string message) : Exception(message);
