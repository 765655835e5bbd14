using System.Runtime.InteropServices;

namespace RemoteSupport.App.Services;

/// <summary>
/// Applies a supporter's input on the host. Coordinates are normalized to the shared screen: the
/// whole virtual desktop, or one monitor when the session shares a single monitor.
/// </summary>
internal interface IRemoteInputService
{
    /// <summary>The host's monitors in the order the session numbers them.</summary>
    IReadOnlyList<RemoteMonitorInfo> GetMonitors();

    void Apply(RemoteInputEvent input, RemoteMonitorInfo? targetMonitor);

    /// <summary>Lifts every key and mouse button this service pressed and has not released.</summary>
    void ReleaseAll();
}

/// <summary>
/// Windows input injection through SendInput. Validate is portable: both session sides call it
/// before an event is queued.
/// </summary>
internal sealed class WindowsRemoteInputService : IRemoteInputService
{
    /// <summary>Typed runs and replacements are sent in pieces of at most 256 UTF-16 units.</summary>
    public const int MaxTextLength = 256;

    private const uint INPUT_MOUSE = 0;
    private const uint INPUT_KEYBOARD = 1;
    private const uint MOUSEEVENTF_MOVE = 0x0001;
    private const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    private const uint MOUSEEVENTF_LEFTUP = 0x0004;
    private const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
    private const uint MOUSEEVENTF_RIGHTUP = 0x0010;
    private const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
    private const uint MOUSEEVENTF_MIDDLEUP = 0x0040;
    private const uint MOUSEEVENTF_XDOWN = 0x0080;
    private const uint MOUSEEVENTF_XUP = 0x0100;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    private const uint MOUSEEVENTF_VIRTUALDESK = 0x4000;
    private const uint MOUSEEVENTF_ABSOLUTE = 0x8000;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const ushort VK_BACK = 0x08;

    private readonly object _gate = new();
    private readonly HashSet<ushort> _pressedKeys = new();
    private readonly HashSet<RemoteMouseButton> _pressedButtons = new();

    public static void Validate(RemoteInputEvent input)
    {
        ArgumentNullException.ThrowIfNull(input);
        switch (input.Kind)
        {
            case RemoteInputKind.MouseMove:
                ValidatePoint(input);
                break;
            case RemoteInputKind.MouseButton:
                ValidatePoint(input);
                if (input.MouseButton is <= RemoteMouseButton.None or > RemoteMouseButton.XButton2)
                {
                    throw new RemoteProtocolException("The remote mouse button is invalid.");
                }
                break;
            case RemoteInputKind.MouseWheel:
                ValidatePoint(input);
                if (input.WheelDelta == 0 || Math.Abs(input.WheelDelta) > LowLatencyInputSender.MaxCoalescedWheelDelta)
                {
                    throw new RemoteProtocolException("The remote wheel delta is invalid.");
                }
                break;
            case RemoteInputKind.Key:
                if (input.VirtualKey is < 1 or > 254)
                {
                    throw new RemoteProtocolException("The remote virtual key is invalid.");
                }
                break;
            case RemoteInputKind.UnicodeText:
                if (string.IsNullOrEmpty(input.Text) || input.Text.Length > MaxTextLength || input.DeleteTextElements != 0 || input.Text.Contains('\0'))
                {
                    throw new RemoteProtocolException("The remote text input is invalid.");
                }
                break;
            case RemoteInputKind.ReplaceUnicodeText:
                if (input.Text is null || input.Text.Length > MaxTextLength || input.Text.Contains('\0') ||
                    input.DeleteTextElements is < 0 or > MaxTextLength ||
                    (input.Text.Length == 0 && input.DeleteTextElements == 0))
                {
                    throw new RemoteProtocolException("The remote text replacement is invalid.");
                }
                break;
            default:
                throw new RemoteProtocolException("The remote input kind is invalid.");
        }
    }

    private static void ValidatePoint(RemoteInputEvent input)
    {
        if (!double.IsFinite(input.NormalizedX) || !double.IsFinite(input.NormalizedY) ||
            input.NormalizedX is < 0 or > 1 || input.NormalizedY is < 0 or > 1)
        {
            throw new RemoteProtocolException("The remote pointer position is invalid.");
        }
    }

    /// <summary>The same list, in the same order, as the capture's monitor projection uses.</summary>
    public IReadOnlyList<RemoteMonitorInfo> GetMonitors() => MonitorSubregionProjector.EnumerateMonitors();

    public void Apply(RemoteInputEvent input, RemoteMonitorInfo? targetMonitor)
    {
        Validate(input);
        lock (_gate)
        {
            switch (input.Kind)
            {
                case RemoteInputKind.MouseMove:
                    Send(MouseInput(input, targetMonitor, 0, 0));
                    break;
                case RemoteInputKind.MouseButton:
                    Send(MouseInput(input, targetMonitor, 0, 0), ButtonInput(input.MouseButton, input.IsButtonDown));
                    if (input.IsButtonDown) _pressedButtons.Add(input.MouseButton);
                    else _pressedButtons.Remove(input.MouseButton);
                    break;
                case RemoteInputKind.MouseWheel:
                    Send(MouseInput(input, targetMonitor, 0, 0), MouseData(MOUSEEVENTF_WHEEL, unchecked((uint)input.WheelDelta)));
                    break;
                case RemoteInputKind.Key:
                    var key = (ushort)input.VirtualKey;
                    Send(KeyInput(key, 0, (input.IsKeyDown ? 0 : KEYEVENTF_KEYUP) | (IsExtendedKey(key) ? KEYEVENTF_EXTENDEDKEY : 0)));
                    if (input.IsKeyDown) _pressedKeys.Add(key);
                    else _pressedKeys.Remove(key);
                    break;
                case RemoteInputKind.UnicodeText:
                case RemoteInputKind.ReplaceUnicodeText:
                    var inputs = new List<INPUT>((input.DeleteTextElements + input.Text.Length) * 2);
                    for (var i = 0; i < input.DeleteTextElements; i++)
                    {
                        inputs.Add(KeyInput(VK_BACK, 0, 0));
                        inputs.Add(KeyInput(VK_BACK, 0, KEYEVENTF_KEYUP));
                    }
                    foreach (char c in input.Text)
                    {
                        inputs.Add(KeyInput(0, c, KEYEVENTF_UNICODE));
                        inputs.Add(KeyInput(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
                    }
                    Send([.. inputs]);
                    break;
            }
        }
    }

    public void ReleaseAll()
    {
        lock (_gate)
        {
            var inputs = new List<INPUT>();
            foreach (RemoteMouseButton button in _pressedButtons)
            {
                inputs.Add(ButtonInput(button, false));
            }
            foreach (ushort key in _pressedKeys)
            {
                inputs.Add(KeyInput(key, 0, KEYEVENTF_KEYUP | (IsExtendedKey(key) ? KEYEVENTF_EXTENDEDKEY : 0)));
            }
            _pressedButtons.Clear();
            _pressedKeys.Clear();
            if (inputs.Count > 0)
            {
                Send([.. inputs]);
            }
        }
    }

    /// <summary>
    /// Windows refuses injection into a more privileged window (or the secure desktop); that input
    /// is lost and logged, and the session goes on.
    /// </summary>
    private static void Send(params INPUT[] inputs)
    {
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) != inputs.Length)
        {
            AgentDiagnosticsLog.WriteEvent("host-input", $"SendInput was refused ({Marshal.GetLastPInvokeError()}).");
        }
    }

    /// <summary>
    /// Maps the normalized point into the target monitor (or the virtual desktop), then into the
    /// 0–65535 absolute range SendInput uses across the virtual desktop.
    /// </summary>
    private static INPUT MouseInput(RemoteInputEvent input, RemoteMonitorInfo? target, uint extraFlags, uint mouseData)
    {
        DesktopCaptureGeometry desktop = WindowsScreenCaptureService.GetVirtualDesktopBounds();
        int virtualLeft = desktop.Left;
        int virtualTop = desktop.Top;
        int virtualWidth = Math.Max(1, desktop.PixelWidth);
        int virtualHeight = Math.Max(1, desktop.PixelHeight);
        double left = target?.Left ?? virtualLeft;
        double top = target?.Top ?? virtualTop;
        double width = target?.PixelWidth ?? virtualWidth;
        double height = target?.PixelHeight ?? virtualHeight;
        double x = left + input.NormalizedX * Math.Max(0, width - 1);
        double y = top + input.NormalizedY * Math.Max(0, height - 1);
        int absoluteX = (int)Math.Round((x - virtualLeft) * 65535d / Math.Max(1, virtualWidth - 1));
        int absoluteY = (int)Math.Round((y - virtualTop) * 65535d / Math.Max(1, virtualHeight - 1));
        return new INPUT
        {
            type = INPUT_MOUSE,
            U = new InputUnion
            {
                mi = new MOUSEINPUT
                {
                    dx = Math.Clamp(absoluteX, 0, 65535),
                    dy = Math.Clamp(absoluteY, 0, 65535),
                    mouseData = mouseData,
                    dwFlags = MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK | extraFlags
                }
            }
        };
    }

    private static INPUT MouseData(uint flags, uint mouseData)
        => new() { type = INPUT_MOUSE, U = new InputUnion { mi = new MOUSEINPUT { mouseData = mouseData, dwFlags = flags } } };

    private static INPUT ButtonInput(RemoteMouseButton button, bool down)
        => button switch
        {
            RemoteMouseButton.Left => MouseData(down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP, 0),
            RemoteMouseButton.Right => MouseData(down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP, 0),
            RemoteMouseButton.Middle => MouseData(down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP, 0),
            RemoteMouseButton.XButton1 => MouseData(down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP, 1),
            _ => MouseData(down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP, 2),
        };

    private static INPUT KeyInput(ushort virtualKey, ushort scan, uint flags)
        => new() { type = INPUT_KEYBOARD, U = new InputUnion { ki = new KEYBDINPUT { wVk = virtualKey, wScan = scan, dwFlags = flags } } };

    /// <summary>Keys that SendInput must flag as extended so they are not read as their numpad twins.</summary>
    private static bool IsExtendedKey(ushort virtualKey)
        => virtualKey is >= 0x21 and <= 0x28 // PageUp, PageDown, End, Home, arrows
            or 0x2D or 0x2E // Insert, Delete
            or 0x5B or 0x5C or 0x5D // Windows keys, Apps
            or 0x6F // Divide
            or 0x90 // NumLock
            or 0xA3 or 0xA5; // right Ctrl, right Alt

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, [In] INPUT[] inputs, int size);
}
