using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteSupport.App.Services;

/// <summary>
/// The quick-support server: the supported PC registers its relay route and one-time code as a
/// waiting room and gets a 6-digit PIN; the supporter lists the waiting requests and trades a PIN
/// for the route and code. The server is the relay's host (ws/wss map to http/https) or the
/// management server, under <c>quick-support/v1/</c>.
/// </summary>
public sealed class QuickSupportClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<QuickSupportRegistrationResult?> RegisterWaitingRoomAsync(
        Uri serverUri,
        string routeId,
        string accessCode,
        string displayName,
        string machineName,
        string? fcmToken,
        string? webRequestId,
        string? webSecret,
        CancellationToken cancellationToken)
    {
        var request = new RegisterWaitingRoomRequest(
            routeId, accessCode, displayName, machineName, fcmToken, webRequestId, webSecret);
        using var response = await _httpClient.PostAsJsonAsync(
            CreateEndpointUri(serverUri, "quick-support/v1/rooms"), request, JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<QuickSupportRegistrationResult>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<QuickSupportQueueItem>> ListActiveRequestsAsync(
        Uri serverUri,
        CancellationToken cancellationToken)
    {
        var queue = await _httpClient.GetFromJsonAsync<QuickSupportQueueResponse>(
            CreateEndpointUri(serverUri, "quick-support/v1/requests"), JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        return queue?.Requests ?? [];
    }

    /// <summary>
    /// A PIN the server does not know (wrong, expired, or not the selected request's) gives a null
    /// session and the server's reason, if it sent one.
    /// </summary>
    public async Task<(QuickSupportResolvedSession? Session, string? InvalidReason)> ResolvePinAsync(
        Uri serverUri,
        string pin,
        string? requestId,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            CreateEndpointUri(serverUri, "quick-support/v1/resolve"), new ResolvePinRequest(pin, requestId),
            JsonOptions, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            string? reason = null;
            try
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                reason = string.IsNullOrWhiteSpace(body)
                    ? null
                    : JsonSerializer.Deserialize<ResolvePinRefusal>(body, JsonOptions)?.Reason;
            }
            catch (JsonException)
            {
                // No reason given.
            }

            return (null, string.IsNullOrWhiteSpace(reason) ? null : reason);
        }

        response.EnsureSuccessStatusCode();
        var session = await response.Content.ReadFromJsonAsync<QuickSupportResolvedSession>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        return (session, null);
    }

    /// <summary>
    /// "482 915", "482-915" and "482915" give "482915"; anything else gives null.
    /// </summary>
    public static string? NormalizeSixDigitPin(string? input)
    {
        if (input is null)
        {
            return null;
        }

        var digits = string.Concat(input.Where(ch => !char.IsWhiteSpace(ch) && ch != '-'));
        return digits.Length == 6 && digits.All(char.IsAsciiDigit) ? digits : null;
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private static Uri CreateEndpointUri(Uri serverUri, string path)
    {
        var builder = new UriBuilder(serverUri) { Query = string.Empty, Fragment = string.Empty };
        if (string.Equals(builder.Scheme, "wss", StringComparison.OrdinalIgnoreCase))
        {
            builder.Scheme = Uri.UriSchemeHttps;
        }
        else if (string.Equals(builder.Scheme, "ws", StringComparison.OrdinalIgnoreCase))
        {
            builder.Scheme = Uri.UriSchemeHttp;
        }

        return new Uri(builder.Uri, path);
    }

    private sealed record RegisterWaitingRoomRequest(
        string RouteId,
        string AccessCode,
        string DisplayName,
        string MachineName,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FcmToken,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WebRequestId,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WebSecret);

    private sealed record ResolvePinRequest(
        string Pin,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RequestId);

    private sealed record ResolvePinRefusal(string? Reason);
}
