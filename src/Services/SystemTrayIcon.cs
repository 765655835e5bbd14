using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace RemoteSupport.App.Services;

/// <summary>
/// The notification-area icon that keeps the agent reachable while its window is hidden. Events
/// are raised on the thread that created the icon.
/// </summary>
internal sealed class SystemTrayIcon : IDisposable
{
    /// <summary>
    /// Windows refuses tooltips of 128 characters or more.
    /// </summary>
    private const int MaxTooltipLength = 127;

    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly Forms.ContextMenuStrip _menu;
    private readonly Drawing.Icon _icon;

    public SystemTrayIcon(string tooltip)
    {
        _icon = (Environment.ProcessPath is { } processPath ? Drawing.Icon.ExtractAssociatedIcon(processPath) : null)
            ?? (Drawing.Icon)Drawing.SystemIcons.Application.Clone();
        _menu = new Forms.ContextMenuStrip();
        _menu.Items.Add("열기", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add("종료", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));
        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = _icon,
            Text = Truncate(tooltip),
            ContextMenuStrip = _menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? OpenRequested;

    public event EventHandler? ExitRequested;

    public void UpdateTooltip(string tooltip)
    {
        _notifyIcon.Text = Truncate(tooltip);
    }

    public void Dispose()
    {
        // Hidden first so the icon leaves the notification area at once instead of lingering
        // until the pointer passes over it.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
        _icon.Dispose();
    }

    private static string Truncate(string text)
        => text.Length > MaxTooltipLength ? text[..MaxTooltipLength] : text;
}
