using System.Collections.Generic;
using System.IO;
using RemoteSupport.Server.Engine.Security;

namespace RemoteSupport.App.Services;

internal readonly record struct LanInvitation(
    string Address,
    string AccessCode);

/// <summary>
/// Same label rules as InternetInvitationText, with an address line in place of a route.
/// </summary>
internal static class LanInvitationText
{
    private const int MaxClipboardTextLength = 2048;
    private static readonly HashSet<string> AddressLabels = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "LAN주소", "내주소", "상대PC주소"
    };
    private static readonly HashSet<string> CodeLabels = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "일회용코드", "보안코드", "연결코드", "비밀번호", "비번"
    };

    public static bool TryParse(string? text, out LanInvitation invitation)
    {
        invitation = default;
        if (string.IsNullOrWhiteSpace(text) ||
            text.Length > MaxClipboardTextLength)
        {
            return false;
        }

        string? address = null;
        string? code = null;
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            if (!InternetInvitationText.TrySplitLabelAndValue(
                line,
                out var label,
                out var value))
            {
                continue;
            }

            var normalizedLabel = new string(label
                .Where(character => !char.IsWhiteSpace(character))
                .ToArray());
            if (AddressLabels.Contains(normalizedLabel))
            {
                // A repeated address label or an implausible address fails the whole parse.
                if (address is not null || !IsPlausibleEndpoint(value))
                {
                    return false;
                }

                address = value.Trim();
                continue;
            }

            if (CodeLabels.Contains(normalizedLabel))
            {
                if (code is not null)
                {
                    return false;
                }

                code = OneTimeCodeService.Normalize(value);
                if (code is null)
                {
                    return false;
                }
            }
        }

        if (address is null || code is null)
        {
            return false;
        }

        invitation = new LanInvitation(address, code);
        return true;
    }

    private static bool IsPlausibleEndpoint(string value)
    {
        value = value.Trim();
        if (value.Length is > 256 or 0 ||
            value.Contains("://", StringComparison.Ordinal) ||
            value.Any(char.IsControl))
        {
            return false;
        }

        if (!Uri.TryCreate(
            $"tcp://{value}",
            UriKind.Absolute,
            out var parsed) ||
            string.IsNullOrWhiteSpace(parsed.Host) ||
            parsed.AbsolutePath != "/")
        {
            return false;
        }

        return parsed.IsDefaultPort || parsed.Port is >= 1 and <= 65535;
    }
}
