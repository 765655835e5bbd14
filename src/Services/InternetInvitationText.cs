using System.Collections.Generic;
using System.IO;
using RemoteSupport.Server.Engine.Security;

namespace RemoteSupport.App.Services;

internal readonly record struct InternetInvitation(string RouteId, string AccessCode);

/// <summary>
/// Builds and reads the invitation block. Labels are matched with whitespace removed and case
/// ignored, so the spaced labels written by Create parse back.
/// </summary>
internal static class InternetInvitationText
{
    /// <summary>
    /// Bounds the work done on pasted text.
    /// </summary>
    private const int MaxClipboardTextLength = 2048;
    private static readonly HashSet<string> RouteLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "인터넷연결ID", "인터넷연결아이디", "연결ID", "연결아이디"
    };
    private static readonly HashSet<string> CodeLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "일회용코드", "보안코드", "연결코드", "비밀번호", "비번"
    };

    public static string Create(string routeId, string accessCode)
    {
        var normalizedRoute = NormalizeRouteId(routeId);
        if (!RelayProtocol.IsBase64UrlIdentifier(normalizedRoute, RelayProtocol.RouteIdLength))
        {
            throw new ArgumentException("The relay route identifier is malformed.", nameof(routeId));
        }

        var normalizedCode = OneTimeCodeService.Normalize(accessCode)
            ?? throw new ArgumentException("The one-time access code is malformed.", nameof(accessCode));

        return
            $"원격지원 초대{Environment.NewLine}" +
            $"인터넷 연결 ID: {FormatRouteId(normalizedRoute)}{Environment.NewLine}" +
            $"일회용 코드: {FormatAccessCode(normalizedCode)}";
    }

    public static bool TryParse(string? text, out InternetInvitation invitation)
    {
        invitation = default;
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxClipboardTextLength)
        {
            return false;
        }

        string? routeId = null;
        string? accessCode = null;
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            // Lines without both a label and a value, such as the heading line, are skipped.
            if (!TrySplitLabelAndValue(line, out var label, out var value))
            {
                continue;
            }

            var normalizedLabel = new string(label.Where(character => !char.IsWhiteSpace(character)).ToArray());
            if (RouteLabels.Contains(normalizedLabel))
            {
                // A repeated label fails the whole parse rather than picking one.
                if (routeId is not null)
                {
                    return false;
                }

                // Whitespace is stripped first, so the space-separated groups from FormatRouteId
                // are accepted.
                var normalizedRoute = NormalizeRouteId(value);
                if (!RelayProtocol.IsBase64UrlIdentifier(normalizedRoute, RelayProtocol.RouteIdLength))
                {
                    return false;
                }

                routeId = normalizedRoute;
                continue;
            }

            if (CodeLabels.Contains(normalizedLabel))
            {
                if (accessCode is not null)
                {
                    return false;
                }

                accessCode = OneTimeCodeService.Normalize(value);
                if (accessCode is null)
                {
                    return false;
                }
            }
        }

        if (routeId is null || accessCode is null)
        {
            return false;
        }

        invitation = new InternetInvitation(routeId, accessCode);
        return true;
    }

    public static string NormalizeRouteId(string input)
    {
        return new string(input.Where(
            character => !char.IsWhiteSpace(character)).ToArray());
    }

    /// <summary>
    /// Groups of four separated by spaces; 22 characters give five groups of four and one of two.
    /// </summary>
    public static string FormatRouteId(string routeId)
    {
        var normalized = NormalizeRouteId(routeId);
        var groups = new List<string>();
        for (var offset = 0; offset < normalized.Length; offset += 4)
        {
            groups.Add(normalized.Substring(
                offset, Math.Min(4, normalized.Length - offset)));
        }

        return string.Join(' ', groups);
    }

    public static string FormatAccessCode(string accessCode)
    {
        var normalized = OneTimeCodeService.Normalize(accessCode)
            ?? throw new ArgumentException("The one-time access code is malformed.", nameof(accessCode));
        // Needs a normalized code of at least 12 characters; only the first 12 are written.
        return $"{normalized[..4]}-{normalized[4..8]}-{normalized[8..12]}";
    }

    internal static bool TrySplitLabelAndValue(
        string line,
        out string label,
        out string value)
    {
        label = string.Empty;
        value = string.Empty;
        var ascii = line.IndexOf(':');
        var fullWidth = line.IndexOf('：');
        // The earliest ASCII or full-width colon splits the line. Later colons stay in the value,
        // so "LAN 주소: host:5000" yields "host:5000".
        var separator = ascii < 0
            ? fullWidth
            : fullWidth < 0
                ? ascii
                : Math.Min(ascii, fullWidth);
        // A separator at index 0 leaves no label.
        if (separator <= 0)
        {
            return false;
        }

        label = line[..separator].Trim();
        value = line[(separator + 1)..].Trim();
        return label.Length > 0 && value.Length > 0;
    }
}
