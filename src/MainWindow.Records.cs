/*
 * Declares small immutable records that MainWindow uses to pass results and state: the outcome of
 * decoding a batch of H.264 frames, an unattended-host grant with an expiry, a decoded BGR24 frame
 * buffer, and a session history row. Positional records get value equality and a with-copy form
 * from the compiler.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using RemoteSupport.App.Services;
using RemoteSupport.App.Models;
using Drawing = System.Drawing;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
    private readonly partial record struct DecodedH264BatchResult
    {
        /// <summary>
        /// Each read builds a fresh failure value; -1 lies outside any valid index, no rects are
        /// merged and no tiles are counted.
        /// </summary>
        public static DecodedH264BatchResult Failed => new(
            Succeeded: false,
            LastDisplayableIndex: -1,
            MergedDirtyRects: null,
            ModifiedTileCount: 0);
    }

    private sealed record UnattendedHostGrantState(
        string RequestId,
        string OperatorName,
        bool AllowControl,
        DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Stride is kept apart from Width because a BGR24 row holds three bytes per pixel and may be
    /// padded.
    /// </summary>
    private sealed record DecodedBgr24Frame(int Width, int Height, int Stride, byte[] Pixels);

    /// <summary>
    /// Every field is a string, so values are formatted before the row is built.
    /// </summary>
    public sealed record HistoryRow(
        string StartedAt,
        string Role,
        string Peer,
        string Permission,
        string Duration,
        string Status);
}
