using System.Timers;
namespace RemoteSupport.App.Services;

public enum ManagedDevicePresenceState
{
    Connecting,
    Online,
    Degraded,
    Unauthorized,
}

/// <summary>Normalized remote device presence state derived from the latest authenticated heartbeat result.</summary>
public sealed record ManagedDevicePresenceStatus(
    ManagedDevicePresenceState State,
    DateTimeOffset? LastSuccessfulHeartbeatUtc,
    int ConsecutiveFailures,
    string? ErrorCode = null);

/// <summary>Raised only when <see cref="ManagedDevicePresenceService.Status"/> actually changes.</summary>
public sealed class ManagedDevicePresenceChangedEventArgs : EventArgs
{
    public ManagedDevicePresenceChangedEventArgs(ManagedDevicePresenceStatus status)
    {
        // Status is never null, so handlers can read it without checking.
        Status = status ?? throw new ArgumentNullException(nameof(status));
    }

    /// <summary>
    /// This holds the new status after the change.
    /// </summary>
    public ManagedDevicePresenceStatus Status { get; }
}
