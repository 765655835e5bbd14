using System.Windows.Input;

namespace RemoteSupport.App.Services;

/// <summary>
/// The host reports its mouse cursor by the name of the matching standard cursor ("Arrow",
/// "IBeam", "Hand", …), which is also the name of the WPF Cursors property. The supporter's view
/// shows that cursor over the remote screen.
/// </summary>
public static class RemoteCursorShapeDetector
{
    private static readonly Dictionary<string, Cursor> CursorsByName = new(StringComparer.Ordinal)
    {
        ["Arrow"] = Cursors.Arrow,
        ["IBeam"] = Cursors.IBeam,
        ["Wait"] = Cursors.Wait,
        ["AppStarting"] = Cursors.AppStarting,
        ["Cross"] = Cursors.Cross,
        ["UpArrow"] = Cursors.UpArrow,
        ["SizeNWSE"] = Cursors.SizeNWSE,
        ["SizeNESW"] = Cursors.SizeNESW,
        ["SizeWE"] = Cursors.SizeWE,
        ["SizeNS"] = Cursors.SizeNS,
        ["SizeAll"] = Cursors.SizeAll,
        ["No"] = Cursors.No,
        ["Hand"] = Cursors.Hand,
        ["Help"] = Cursors.Help,
    };

    public static bool IsSupportedShapeName(string shapeName)
        => CursorsByName.ContainsKey(shapeName);

    /// <summary>
    /// An unknown name shows the arrow.
    /// </summary>
    public static Cursor ToWpfCursor(string shapeName)
        => CursorsByName.TryGetValue(shapeName, out var cursor) ? cursor : Cursors.Arrow;
}
