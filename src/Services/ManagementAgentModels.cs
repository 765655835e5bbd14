/*
 * Defines the records exchanged with the management server (heartbeat receipts, pending and
 * granted sessions, device list snapshots, settings load results), plus two static helper classes
 * that check and normalize input. Enrollment codes are stripped of spaces, hyphens and other
 * whitespace. They are then accepted only as six ASCII digits or as eight characters from a fixed
 * alphabet, and can be regrouped for display. Contract validation checks identifiers, relay URIs
 * and free text against fixed length and character rules. The helpers keep no state.
 */
#pragma warning disable SYSLIB1045

using RemoteSupport.App.Models;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RemoteSupport.App.Services;

public sealed record PendingManagedSessionGrant(
    string RequestId,
    string OperatorName,
    bool RequestControl,
    Uri RelayUri,
    DateTimeOffset ExpiresAtUtc,
    string? OperatorPublicKey = null);

public sealed record ManagementHeartbeatReceipt(
    DateTimeOffset ServerTimeUtc,
    TimeSpan HeartbeatInterval,
    PendingManagedSessionGrant? PendingSession = null,
    string? LatestAgentVersion = null);

public sealed record ManagedSessionConnectionGrant(
    string RequestId,
    Uri RelayUri,
    string RouteId,
    string AccessCode,
    DateTimeOffset ExpiresAtUtc,
    bool ControlGranted)
{
    /// <summary>
    /// The access code is replaced with a marker, so it never appears in this record's string form.
    /// Every other member is printed, with ExpiresAtUtc in round-trip "O" format.
    /// </summary>
    public override string ToString()
    {
        return $"ManagedSessionConnectionGrant {{ RequestId = {RequestId}, " +
            $"RelayUri = {RelayUri}, RouteId = {RouteId}, AccessCode = [REDACTED], " +
            $"ExpiresAtUtc = {ExpiresAtUtc:O}, ControlGranted = {ControlGranted} }}";
    }
}

public sealed record ManagementDeviceListSnapshot(
    DateTimeOffset ServerTimeUtc,
    TimeSpan OfflineAfter,
    IReadOnlyList<ManagedDevice> Devices);

public static class ManagementEnrollmentCode
{
    /// <summary>
    /// The alphabet omits I, O, 0 and 1, leaving 32 characters. Eight-character codes are checked
    /// against it after upper-casing.
    /// </summary>
    public const string AlphanumericAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static bool TryNormalize(string? input, out string code)
    {
        code = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // The buffer holds eight characters, and a ninth significant character returns false. For
        // example, "abcd-ef23" becomes "ABCDEF23", which has length 8 and is accepted.
        Span<char> normalized = stackalloc char[8];
        var length = 0;
        foreach (var character in input)
        {
            if (character is ' ' or '-')
            {
                continue;
            }

            if (char.IsWhiteSpace(character))
            {
                continue;
            }

            // Non-ASCII characters are rejected before upper-casing, so no culture-specific
            // mapping can turn them into alphabet letters.
            if (character > 127 || length >= normalized.Length)
            {
                return false;
            }

            normalized[length++] = char.ToUpperInvariant(character);
        }

        // Six-character codes must be all digits, so "123 456" becomes "123456". Lengths other
        // than 6 or 8 fall through to false.
        if (length == 6)
        {
            for (var index = 0; index < 6; index++)
            {
                if (normalized[index] is < '0' or > '9')
                {
                    return false;
                }
            }

            code = new string(normalized[..6]);
            return true;
        }

        if (length == 8)
        {
            for (var index = 0; index < 8; index++)
            {
                // Lowercase input passes here because each character was upper-cased with
                // ToUpperInvariant while buffering.
                if (!AlphanumericAlphabet.Contains(normalized[index], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            code = new string(normalized[..8]);
            return true;
        }

        return false;
    }

    public static string Normalize(string? input)
    {
        return TryNormalize(input, out var code)
            ? code
            : throw new ArgumentException("The enrollment code must contain 8 alphanumeric characters or 6 ASCII digits.", nameof(input));
    }

    /// <summary>
    /// "ABCDEF23" becomes "ABCD-EF23" and "123456" becomes "123 456". A string of any other length
    /// is returned unchanged.
    /// </summary>
    public static string FormatForDisplay(string normalizedCode)
    {
        return normalizedCode.Length switch
        {
            8 => normalizedCode[..4] + "-" + normalizedCode[4..],
            6 => normalizedCode[..3] + " " + normalizedCode[3..],
            _ => normalizedCode
        };
    }
}

internal static partial class ManagementContractValidation
{
    public static readonly TimeSpan MinimumHeartbeatInterval = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan MaximumHeartbeatInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Accepts 16 to 192 characters from the base64url alphabet, with no padding.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{16,192}$", RegexOptions.CultureInvariant)]
    private static partial Regex Base64UrlIdentifierRegex();

    public static bool IsBase64UrlIdentifier(string? value)
    {
        return value is not null && Base64UrlIdentifierRegex().IsMatch(value);
    }

    /// <summary>
    /// Uses the same character set as the regex, but with no minimum length, so a single "a"
    /// passes. Any whitespace character fails the All check.
    /// </summary>
    public static bool IsValidSessionIdentifier(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Length <= 192 && value.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    }

    public static bool IsAllowedRelayUri(Uri? relayUri)
    {
        return relayUri is not null &&
            relayUri.IsAbsoluteUri &&
            string.IsNullOrEmpty(relayUri.UserInfo) &&
            (string.Equals(relayUri.Scheme, "wss", StringComparison.OrdinalIgnoreCase) ||
             (relayUri.IsLoopback && string.Equals(relayUri.Scheme, "ws", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Trims, drops control characters, then truncates. With maximumLength 2, "  ab\tc  " trims to
    /// "ab\tc", loses the tab to become "abc", and returns "ab".
    /// </summary>
    public static string NormalizeText(string? value, int maximumLength, bool required = false)
    {
        var normalized = new string((value ?? string.Empty).Trim()
            .Where(character => !char.IsControl(character))
            .Take(maximumLength)
            .ToArray());
        return required && normalized.Length == 0
            ? throw new ArgumentException("A device name is required.", nameof(value))
            : normalized;
    }
}

public sealed record ManagementSettingsLoadResult(
    ManagementClientConfiguration? Configuration,
    bool RecoveredFromInvalidFile,
    string? ErrorMessage = null);
