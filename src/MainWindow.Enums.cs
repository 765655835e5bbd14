/*
 * Declares two private nested enums for the main window: one lists remote view scale modes (fit,
 * actual size, 150%, 200%, fill, uniform) and one lists host UI states from ready to cleanup
 * stalled.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using RemoteSupport.App.Models;
using RemoteSupport.App.Services;
using RemoteSupport.App.Views;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
    private enum RemoteViewScaleMode
    {
        Fit,
        Actual,
        Zoom150,
        Zoom200,
        Fill,
        Uniform
    }

    private enum HostUiState
    {
        Ready,
        Starting,
        Waiting,
        ApprovalPending,
        Connected,
        CleanupStalled
    }
}
