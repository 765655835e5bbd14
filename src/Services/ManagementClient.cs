/*
 * Defines the error types, secret wrapper and immutable settings that the management client works
 * with. Server rejections carry the HTTP status and an optional server error code, and malformed
 * protocol data surfaces as an IOException subtype. Credentials are trimmed and checked when
 * created, and their text can only be read through one internal accessor. The configuration checks
 * its server URI in the constructor, so every copy made by the With methods is checked again.
 * Device enrollments check the identifier and heartbeat range before storing anything.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteSupport.App.Services;

public sealed class ManagementApiException : HttpRequestException
{
    /// <summary>
    /// The status code goes to the HttpRequestException base, so callers can read StatusCode, and
    /// the message is built from both values.
    /// </summary>
    public ManagementApiException(HttpStatusCode statusCode, string? errorCode)
        : base(BuildMessage(statusCode, errorCode), inner: null, statusCode)
    {
        ErrorCode = errorCode;
    }

    public string? ErrorCode { get; }

    private static string BuildMessage(HttpStatusCode statusCode, string? errorCode)
    {
        // For example, 401 with a null code gives "(401).", and 401 with code "expired" gives
        // "(401, expired).".
        return errorCode is null
            ? $"The management server rejected the request ({(int)statusCode})."
            : $"The management server rejected the request ({(int)statusCode}, {errorCode}).";
    }
}

public sealed class ManagementProtocolException : IOException
{
    public ManagementProtocolException(string message)
        : base(message)
    {
    }

    public ManagementProtocolException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class ManagementCredential
{
    /// <summary>
    /// The limit is applied to the trimmed text, not the raw input.
    /// </summary>
    private const int MaximumCredentialLength = 4096;

    private readonly string _value;

    private ManagementCredential(string value)
    {
        _value = value;
    }

    /// <summary>
    /// Null, empty or whitespace-only input throws first. The value is then trimmed, so outer
    /// spaces and newlines are removed, but a control character inside it, such as the tab in
    /// "abc\tdef", still rejects it.
    /// </summary>
    public static ManagementCredential FromPlaintext(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        var credential = value.Trim();
        if (credential.Length > MaximumCredentialLength ||
            credential.Any(static character => char.IsControl(character)))
        {
            throw new ArgumentException(
                "The management credential has an unsupported format.",
                nameof(value));
        }

        return new ManagementCredential(credential);
    }

    /// <summary>
    /// This is the only member that returns the secret, and it is internal, so code outside the
    /// assembly cannot read it.
    /// </summary>
    internal string DangerousGetPlaintext()
    {
        return _value;
    }

    /// <summary>
    /// A fixed output keeps the secret out of logs and string interpolation.
    /// </summary>
    public override string ToString()
    {
        return "[REDACTED]";
    }
}

public sealed class ManagementClientConfiguration
{
    public ManagementClientConfiguration(
        Uri serverUri,
        ManagementCredential? operatorCredential = null,
        ManagementDeviceEnrollment? deviceEnrollment = null)
    {
        ServerUri = NormalizeServerUri(serverUri);
        OperatorCredential = operatorCredential;
        DeviceEnrollment = deviceEnrollment;
    }

    public Uri ServerUri { get; }

    public ManagementCredential? OperatorCredential { get; }

    public ManagementDeviceEnrollment? DeviceEnrollment { get; }

    /// <summary>
    /// Returns a new instance and leaves this one unchanged; passing null clears the operator
    /// credential.
    /// </summary>
    public ManagementClientConfiguration WithOperatorCredential(
        ManagementCredential? credential)
    {
        return new ManagementClientConfiguration(
            ServerUri,
            credential,
            DeviceEnrollment);
    }

    public ManagementClientConfiguration WithDeviceEnrollment(
        ManagementDeviceEnrollment enrollment)
    {
        return new ManagementClientConfiguration(
            ServerUri,
            OperatorCredential,
            enrollment);
    }

    /// <summary>
    /// Reports only whether a credential or enrollment exists, never its contents.
    /// </summary>
    public override string ToString()
    {
        return "ManagementClientConfiguration { " +
            $"ServerUri = {ServerUri}, " +
            $"OperatorCredential = {(OperatorCredential is null ? "none" : "[REDACTED]")}, " +
            $"DeviceEnrollment = {(DeviceEnrollment is null ? "none" : "configured")} }}";
    }

    internal static Uri NormalizeServerUri(Uri serverUri)
    {
        ArgumentNullException.ThrowIfNull(serverUri);

        // Relative URLs are rejected, as are URLs with user info, a query or a fragment, because
        // none can be carried into the normalized base.
        if (!serverUri.IsAbsoluteUri ||
            !string.IsNullOrEmpty(serverUri.UserInfo) ||
            !string.IsNullOrEmpty(serverUri.Query) ||
            !string.IsNullOrEmpty(serverUri.Fragment))
        {
            throw new ArgumentException(
                "The management server must be an absolute URL without credentials, query, or fragment.",
                nameof(serverUri));
        }

        var isHttps = string.Equals(
            serverUri.Scheme,
            Uri.UriSchemeHttps,
            StringComparison.OrdinalIgnoreCase);
        var isLoopbackHttp = serverUri.IsLoopback &&
            string.Equals(
                serverUri.Scheme,
                Uri.UriSchemeHttp,
                StringComparison.OrdinalIgnoreCase);

        if (!isHttps && !isLoopbackHttp)
        {
            throw new ArgumentException(
                "The management server must use HTTPS (or loopback HTTP for local testing).",
                nameof(serverUri));
        }

        var builder = new UriBuilder(serverUri)
        {
            Path = serverUri.AbsolutePath.TrimEnd('/') + "/"
        };

        return builder.Uri;
    }
}

public sealed class ManagementDeviceEnrollment
{
    public ManagementDeviceEnrollment(
        string deviceId,
        ManagementCredential credential,
        DateTimeOffset enrolledAtUtc,
        TimeSpan heartbeatInterval)
    {
        // The identifier is checked before the credential, so a bad identifier throws even when
        // the credential is also null.
        if (!ManagementContractValidation.IsBase64UrlIdentifier(deviceId))
        {
            throw new ArgumentException(
                "The managed-device identifier is malformed.",
                nameof(deviceId));
        }

        ArgumentNullException.ThrowIfNull(credential);
        // Both bounds are inclusive; only values strictly outside them throw.
        if (heartbeatInterval < ManagementContractValidation.MinimumHeartbeatInterval ||
            heartbeatInterval > ManagementContractValidation.MaximumHeartbeatInterval)
        {
            throw new ArgumentOutOfRangeException(
                nameof(heartbeatInterval),
                "The heartbeat interval is outside the supported range.");
        }

        DeviceId = deviceId;
        Credential = credential;
        // Stored as UTC, so the "O" format in ToString always prints a +00:00 offset.
        EnrolledAtUtc = enrolledAtUtc.ToUniversalTime();
        HeartbeatInterval = heartbeatInterval;
    }

    public string DeviceId { get; }

    public ManagementCredential Credential { get; }

    public DateTimeOffset EnrolledAtUtc { get; }

    public TimeSpan HeartbeatInterval { get; }

    public override string ToString()
    {
        return "ManagementDeviceEnrollment { " +
            $"DeviceId = {DeviceId}, " +
            $"Credential = [REDACTED], " +
            $"EnrolledAtUtc = {EnrolledAtUtc:O}, " +
            $"HeartbeatInterval = {HeartbeatInterval} }}";
    }
}
