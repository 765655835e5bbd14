using System.Security.Cryptography;

namespace RemoteSupport.App.Services;

/// <summary>
/// Identifiers of the internet relay. A route ID is 16 random bytes in base64url without padding:
/// 22 characters.
/// </summary>
/// <remarks>
/// The relay's wire format: each side opens a WebSocket to <c>{relay}?route={routeId}&amp;role=host</c>
/// or <c>…&amp;role=operator</c>. A host waits on its route; an operator is paired with the host
/// waiting on the same route, or refused (the relay closes with a reason). Once paired, the relay
/// sends the text message <see cref="PairedMessage"/> to both and then passes binary messages
/// from one to the other unchanged, until either side closes.
/// </remarks>
public static class RelayProtocol
{
    public const int RouteIdLength = 22;

    public const string HostRole = "host";

    public const string OperatorRole = "operator";

    public const string PairedMessage = "paired";

    public static bool IsBase64UrlIdentifier(string? value, int length)
    {
        if (value is null || value.Length != length)
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (!(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))
            {
                return false;
            }
        }

        return true;
    }

    public static string CreateRouteId()
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static Uri CreateRouteUri(Uri relayUri, string routeId, string role)
    {
        ArgumentNullException.ThrowIfNull(relayUri);
        if (!IsBase64UrlIdentifier(routeId, RouteIdLength))
        {
            throw new ArgumentException("A relay route ID is 22 base64url characters.", nameof(routeId));
        }

        var builder = new UriBuilder(relayUri)
        {
            Query = "route=" + routeId + "&role=" + role
        };
        return builder.Uri;
    }
}
