using System;
using System.Net;
using System.Security.Authentication;
using RemoteSupport.App.Models;

namespace RemoteSupport.App.Services;

/// <summary>
/// Wendet Reconnect-Backoff und Fehlerklassifikation fuer kurze Streamunterbrechungen an.
/// </summary>
public static class AutoReconnectPolicy
{
    /// <summary>
    /// Maximale Anzahl automatischer Neuverbindungsversuche pro Sitzung.
    /// </summary>
    public const int MaxAttempts = 6;

    private static readonly TimeSpan[] AttemptDelays =
    [
        TimeSpan.FromMilliseconds(1200),
        TimeSpan.FromMilliseconds(2500),
        TimeSpan.FromMilliseconds(4000),
        TimeSpan.FromMilliseconds(6000),
        TimeSpan.FromMilliseconds(7500),
        TimeSpan.FromMilliseconds(9000)
    ];

    /// <summary>
    /// Gibt den Backoff fuer einen ab 1 gezaehlten Retry-Versuch zurueck.
    /// </summary>
    public static TimeSpan GetRetryDelay(int attemptNumberOneBased)
    {
        // Zero or negative attempt numbers get the first delay of 1200 ms.
        if (attemptNumberOneBased <= 0)
        {
            return AttemptDelays[0];
        }

        // Attempts past the table reuse the last entry. Attempt 3 waits 4000 ms, while attempts 6
        // and 10 both wait 9000 ms.
        var index = Math.Min(attemptNumberOneBased - 1, AttemptDelays.Length - 1);
        return AttemptDelays[index];
    }

    /// <summary>
    /// Entscheidet, ob bei einem Streamabbruch automatisch neu verbunden werden darf.
    /// </summary>
    /// <remarks>
    /// Nur unbeabsichtigte Abbrueche mit aktiver verwalteter Sitzung und vorhandenen
    /// Verwaltungs-Zugangsdaten sind wiederholbar.
    /// </remarks>
    public static bool ShouldAttemptManagedAutoReconnect(
        bool closing,
        bool operatorEnding,
        bool localEndInitiated,
        Exception? sessionError,
        bool startedFromManagedDevices,
        ManagedDevice? targetDevice,
        bool hasManagementCredentials)
    {
        // A null sessionError means the stream ended cleanly, so no reconnect is made. A null
        // target device also yields false.
        return !closing
            && !operatorEnding
            && !localEndInitiated
            && sessionError is not null
            && startedFromManagedDevices
            && hasManagementCredentials
            && targetDevice?.AccessPolicy == ManagedDeviceAccessPolicy.UnattendedAllowed;
    }

    /// <summary>
    /// Erkennt Fehler, die ein sofortiges Reconnect nicht sinnvoll loesen kann.
    /// </summary>
    public static bool IsNonRetryableReconnectError(Exception exception)
    {
        if (exception is AuthenticationException)
        {
            return true;
        }

        if (exception is ManagementApiException apiException)
        {
            if (apiException.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            {
                return true;
            }

            // Codes compare case-insensitively; a null code matches none of them.
            var normalizedErrorCode = apiException.ErrorCode?.ToLowerInvariant();
            if (normalizedErrorCode is "device_not_found"
                or "unattended_not_allowed"
                or "device_blocked"
                or "policy_denied")
            {
                return true;
            }
        }

        return false;
    }
}
