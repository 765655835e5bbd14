using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace RemoteSupport.App.Services;

/// <summary>
/// The Windows clipboard through user32: Unicode text, and images as the registered "PNG" format
/// with a CF_DIB copy for programs that only read bitmaps.
/// </summary>
public sealed class WindowsRemoteClipboardService : IRemoteClipboardService
{
    private const uint CF_UNICODETEXT = 13;
    private const uint CF_DIB = 8;
    private const uint CF_DIBV5 = 17;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const int OpenAttempts = 10;

    public static WindowsRemoteClipboardService Shared { get; } = new();

    private readonly object _gate = new();
    private uint _pngFormat;

    private WindowsRemoteClipboardService()
    {
    }

    private uint PngFormat => _pngFormat != 0 ? _pngFormat : _pngFormat = RegisterClipboardFormatW("PNG");

    public uint GetSequenceNumber() => GetClipboardSequenceNumber();

    public bool HasImage()
        => IsClipboardFormatAvailable(PngFormat) || IsClipboardFormatAvailable(CF_DIBV5) || IsClipboardFormatAvailable(CF_DIB);

    public bool TryGetUnicodeText(out string text)
    {
        text = string.Empty;
        lock (_gate)
        {
            if (!IsClipboardFormatAvailable(CF_UNICODETEXT) || !TryOpen())
            {
                return false;
            }

            try
            {
                byte[]? bytes = ReadGlobal(GetClipboardData(CF_UNICODETEXT));
                if (bytes is null)
                {
                    return false;
                }

                string value = System.Text.Encoding.Unicode.GetString(bytes);
                int terminator = value.IndexOf('\0');
                text = terminator >= 0 ? value[..terminator] : value;
                return true;
            }
            finally
            {
                CloseClipboard();
            }
        }
    }

    public bool TrySetUnicodeText(string text, out uint sequenceNumber)
    {
        ArgumentNullException.ThrowIfNull(text);
        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(text + "\0");
        return TrySet([(CF_UNICODETEXT, bytes)], out sequenceNumber);
    }

    public bool TryGetPngImage(out byte[]? pngBytes)
    {
        pngBytes = null;
        byte[]? png = null;
        byte[]? dib = null;
        lock (_gate)
        {
            if (!HasImage() || !TryOpen())
            {
                return false;
            }

            try
            {
                if (IsClipboardFormatAvailable(PngFormat))
                {
                    png = ReadGlobal(GetClipboardData(PngFormat));
                }
                else
                {
                    dib = ReadGlobal(GetClipboardData(CF_DIB));
                }
            }
            finally
            {
                CloseClipboard();
            }
        }

        if (png is null && dib is not null)
        {
            png = ConvertDibToPng(dib);
        }

        pngBytes = png;
        return png is { Length: > 0 };
    }

    public bool TrySetPngImage(byte[] pngBytes, out uint sequenceNumber)
    {
        RemoteClipboardImageValidator.ValidatePngOrThrow(pngBytes);
        return TrySet([(PngFormat, pngBytes), (CF_DIB, ConvertPngToDib(pngBytes))], out sequenceNumber);
    }

    private bool TrySet((uint Format, byte[] Data)[] entries, out uint sequenceNumber)
    {
        sequenceNumber = 0;
        lock (_gate)
        {
            if (!TryOpen())
            {
                return false;
            }

            try
            {
                if (!EmptyClipboard())
                {
                    return false;
                }

                foreach (var (format, data) in entries)
                {
                    nint handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);
                    if (handle == nint.Zero)
                    {
                        return false;
                    }

                    nint target = GlobalLock(handle);
                    Marshal.Copy(data, 0, target, data.Length);
                    GlobalUnlock(handle);
                    // On success the clipboard owns the memory.
                    if (SetClipboardData(format, handle) == nint.Zero)
                    {
                        GlobalFree(handle);
                        return false;
                    }
                }
            }
            finally
            {
                CloseClipboard();
            }

            sequenceNumber = GetClipboardSequenceNumber();
            return true;
        }
    }

    /// <summary>Another program may hold the clipboard for a moment, so opening is retried briefly.</summary>
    private static bool TryOpen()
    {
        for (var attempt = 0; attempt < OpenAttempts; attempt++)
        {
            if (OpenClipboard(nint.Zero))
            {
                return true;
            }
            Thread.Sleep(10);
        }
        return false;
    }

    private static byte[]? ReadGlobal(nint handle)
    {
        if (handle == nint.Zero)
        {
            return null;
        }

        nint source = GlobalLock(handle);
        if (source == nint.Zero)
        {
            return null;
        }

        try
        {
            var bytes = new byte[checked((int)GlobalSize(handle))];
            Marshal.Copy(source, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    /// <summary>A CF_DIB block is a BMP file without its 14-byte file header.</summary>
    private static byte[] ConvertDibToPng(byte[] dib)
    {
        int headerSize = BitConverter.ToInt32(dib, 0);
        int bitCount = BitConverter.ToInt16(dib, 14);
        int compression = BitConverter.ToInt32(dib, 16);
        int colorsUsed = BitConverter.ToInt32(dib, 32);
        int paletteEntries = colorsUsed != 0 ? colorsUsed : bitCount <= 8 ? 1 << bitCount : 0;
        int masks = compression == 3 && headerSize == 40 ? 12 : 0;
        var bmp = new byte[14 + dib.Length];
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
        BitConverter.GetBytes(14 + headerSize + masks + paletteEntries * 4).CopyTo(bmp, 10);
        dib.CopyTo(bmp, 14);

        using var input = new MemoryStream(bmp);
        var decoder = new BmpBitmapDecoder(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(decoder.Frames[0]);
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    private static byte[] ConvertPngToDib(byte[] png)
    {
        using var input = new MemoryStream(png);
        var decoder = new PngBitmapDecoder(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var encoder = new BmpBitmapEncoder();
        encoder.Frames.Add(decoder.Frames[0]);
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray()[14..];
    }

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormatW(string format);

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint format, nint handle);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint handle);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint handle);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint handle);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(nint handle);
}

/// <summary>A clipboard with nothing on it that ignores writes; the session runs no clipboard watch for it.</summary>
public sealed class NoOpRemoteClipboardService : IRemoteClipboardService
{
    public uint GetSequenceNumber() => 0;

    public bool HasImage() => false;

    public bool TryGetUnicodeText(out string text)
    {
        text = string.Empty;
        return false;
    }

    public bool TrySetUnicodeText(string text, out uint sequenceNumber)
    {
        sequenceNumber = 0;
        return false;
    }

    public bool TryGetPngImage(out byte[]? pngBytes)
    {
        pngBytes = null;
        return false;
    }

    public bool TrySetPngImage(byte[] pngBytes, out uint sequenceNumber)
    {
        sequenceNumber = 0;
        return false;
    }
}

/// <summary>
/// The host clipboard's sequence as the session last saw it. Writes that came from the supporter
/// move the baseline too, so they are not sent back as host changes.
/// </summary>
internal sealed class SessionClipboardSyncState
{
    private readonly object _gate = new();
    private uint _lastSequence;

    public SessionClipboardSyncState(uint hostClipboardSequence)
    {
        _lastSequence = hostClipboardSequence;
    }

    /// <summary>True once per new host sequence; the caller then reads and sends the clipboard.</summary>
    public bool TryObserveHostChange(uint currentSequence)
    {
        lock (_gate)
        {
            if (currentSequence == _lastSequence)
            {
                return false;
            }

            _lastSequence = currentSequence;
            return true;
        }
    }

    public void MarkAppliedFromRemote(uint sequenceNumber)
    {
        lock (_gate)
        {
            _lastSequence = sequenceNumber;
        }
    }
}
