namespace RemoteSupport.App.Services;

[Flags]
public enum SessionPermissions
{
    None = 0,
    ViewScreen = 1,
    ControlInput = 2,
}

public enum SessionTransportKind
{
    /// <summary>
    /// Direct TCP to a LAN or IP address; the UI calls the same choice Lan.
    /// </summary>
    DirectTcp = 0,
    Lan = DirectTcp,
    DirectIpv6 = 1,
    InternetRelay = 2,
}

/// <summary>
/// Order matters: the states from Starting through Ending are the live ones.
/// </summary>
public enum RemoteSessionState
{
    Idle,
    Starting,
    WaitingForOperator,
    Connecting,
    Authenticating,
    AwaitingApproval,
    Connected,
    Reconnecting,
    Stopping,
    Ending,
    Ended,
    Stopped,
    Faulted,
}

public enum SessionLatencyMetric
{
    HostCapture,
    HostEncode,
    HostWrite,
    HostAcknowledgementRoundTrip,
    HostInputApply,
    OperatorReceiveToDecode,
    OperatorDecodeToPresent,
    OperatorReceiveToPresent,
    OperatorInputToVisible,
}

public enum RemoteInputKind
{
    MouseMove,
    MouseButton,
    MouseWheel,
    Key,
    UnicodeText,
    ReplaceUnicodeText,
}

public enum RemoteMouseButton
{
    None,
    Left,
    Right,
    Middle,
    XButton1,
    XButton2,
}
