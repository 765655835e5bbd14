using System.Buffers.Binary;
using System.Text;

namespace RemoteSupport.App.Services;

/// <summary>
/// Clipboard text that may cross a session: at most MaxTextLength UTF-16 units, with no NUL.
/// </summary>
public static class RemoteClipboardTextValidator
{
    public const int MaxTextLength = 256 * 1024;

    public static void Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > MaxTextLength)
        {
            throw new RemoteProtocolException("Clipboard text exceeds the session limit.");
        }

        if (text.Contains('\0'))
        {
            throw new RemoteProtocolException("Clipboard text contains a NUL character.");
        }
    }

    /// <summary>
    /// Drops control characters other than tab, CR and LF, and cuts the text to MaxTextLength
    /// without splitting a surrogate pair. Null gives an empty string.
    /// </summary>
    public static string SanitizeOutgoing(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(Math.Min(text.Length, MaxTextLength));
        foreach (var ch in text)
        {
            if (char.IsControl(ch) && ch is not ('\t' or '\r' or '\n'))
            {
                continue;
            }

            if (builder.Length == MaxTextLength)
            {
                break;
            }

            builder.Append(ch);
        }

        if (builder.Length > 0 && char.IsHighSurrogate(builder[^1]))
        {
            builder.Length--;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Turns lone LF and lone CR into CRLF, as the Windows clipboard expects.
    /// </summary>
    public static string NormalizeWindowsNewlines(string text)
        => text.ReplaceLineEndings("\r\n");
}

/// <summary>
/// Clipboard images cross a session as PNG: a PNG signature, an IHDR chunk first, and at most
/// MaxImageBytes and MaxDimension pixels a side.
/// </summary>
public static class RemoteClipboardImageValidator
{
    public const int MaxImageBytes = 16 * 1024 * 1024;
    public const int MaxDimension = 16384;

    private static ReadOnlySpan<byte> Signature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static bool TryValidatePng(byte[]? png, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Signature (8), IHDR length and type (8), width and height (8).
        if (png is null || png.Length < 24 || png.Length > MaxImageBytes ||
            !png.AsSpan(0, 8).SequenceEqual(Signature) ||
            BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(8, 4)) != 13 ||
            !png.AsSpan(12, 4).SequenceEqual("IHDR"u8))
        {
            return false;
        }

        var w = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
        var h = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        if (w is <= 0 or > MaxDimension || h is <= 0 or > MaxDimension)
        {
            return false;
        }

        width = w;
        height = h;
        return true;
    }

    public static void ValidatePngOrThrow(byte[] png)
    {
        if (!TryValidatePng(png, out _, out _))
        {
            throw new RemoteProtocolException("The clipboard image is not a valid PNG within the session limits.");
        }
    }
}
