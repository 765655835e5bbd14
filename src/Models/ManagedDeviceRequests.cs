namespace RemoteSupport.App.Models;

/// <summary>
/// The management server's state as the managed-devices page shows it.
/// </summary>
public enum ManagedControlServerState
{
    Unconfigured,
    Connecting,
    Online,
    Degraded,
    Offline,
}

public sealed class ManagedDeviceConnectRequestedEventArgs(ManagedDevice device, bool requestView, bool requestControl) : EventArgs
{
    public ManagedDevice Device { get; } = device;

    public bool RequestView { get; } = requestView;

    public bool RequestControl { get; } = requestControl;
}

public sealed class ManagedDeviceEditRequestedEventArgs(ManagedDevice device) : EventArgs
{
    public ManagedDevice Device { get; } = device;
}

public sealed class ManagedDeviceDeleteRequestedEventArgs(ManagedDevice device) : EventArgs
{
    public ManagedDevice Device { get; } = device;
}
