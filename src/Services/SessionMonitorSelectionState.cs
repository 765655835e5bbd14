namespace RemoteSupport.App.Services;

/// <summary>
/// The monitor the operator chose for one session. The control loop writes it and the capture
/// loop reads it before every capture. -1 selects the whole virtual desktop.
/// </summary>
public sealed class SessionMonitorSelectionState
{
    private int _selectedMonitorIndex = -1;

    public int SelectedMonitorIndex
    {
        get => Volatile.Read(ref _selectedMonitorIndex);
        set => Volatile.Write(ref _selectedMonitorIndex, value);
    }
}
