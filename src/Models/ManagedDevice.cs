using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RemoteSupport.App.Models;

public enum ManagedDeviceStatus
{
    Offline,
    Online,
    Connected,
}

public enum ManagedDeviceAccessPolicy
{
    Blocked,
    UnattendedAllowed,
    ApprovalRequired,
    PresenceOnly,
}

/// <summary>
/// One device of the management server's list, as the list views bind it.
/// </summary>
public sealed class ManagedDevice(string id) : INotifyPropertyChanged
{
    private string? _name;
    private string? _siteName;
    private string? _groupName;
    private ManagedDeviceStatus _status;
    private bool _isLocallyOpen;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; } = id;

    public string? Name { get => _name; set => Set(ref _name, value); }

    public string? SiteName { get => _siteName; set => Set(ref _siteName, value); }

    public string? GroupName { get => _groupName; set => Set(ref _groupName, value); }

    public string? AgentVersion { get; set; }

    public string? OperatingSystem { get; set; }

    public string? CurrentOperatorName { get; set; }

    public DateTimeOffset? LastSeenAt { get; set; }

    public ManagedDeviceAccessPolicy AccessPolicy { get; set; }

    public ManagedDeviceStatus Status
    {
        get => _status;
        set
        {
            if (Set(ref _status, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnectable)));
            }
        }
    }

    public string StatusText => Status switch
    {
        ManagedDeviceStatus.Online => "온라인",
        ManagedDeviceStatus.Connected => "접속 중",
        _ => "오프라인"
    };

    /// <summary>
    /// A session can be asked for: the device is online and its policy lets an operator in.
    /// </summary>
    public bool IsConnectable => Status == ManagedDeviceStatus.Online
        && AccessPolicy is ManagedDeviceAccessPolicy.UnattendedAllowed or ManagedDeviceAccessPolicy.ApprovalRequired;

    /// <summary>
    /// True while this app has a session window open to the device.
    /// </summary>
    public bool IsLocallyOpen { get => _isLocallyOpen; set => Set(ref _isLocallyOpen, value); }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
