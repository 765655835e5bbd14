/*
 * Adds a private enumeration of six view scale modes to the partial remote session window class,
 * without any logic that uses them.
 */
using RemoteSupport.App.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace RemoteSupport.App.Views;

public partial class RemoteSessionWindow : Window
{
    private enum RemoteViewScaleMode
    {
        Fit,
        Fill,
        Uniform,
        Actual,
        Zoom150,
        Zoom200
    }
}
