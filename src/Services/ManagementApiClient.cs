/*
 * Calls a management server's JSON endpoints under manage/v1, both as an operator (Bearer
 * credential) and as an enrolled device (Device credential): it creates enrollment codes, enrolls
 * devices, sends heartbeats, requests and reports unattended sessions, and lists, updates and
 * deletes devices. Each public method validates its inputs, builds a message with CreateRequest,
 * and sends it through SendAsync or SendStatusOnlyAsync. Both of those require an exact status,
 * read the body through the size-capped ReadLimitedPayloadAsync, and raise ManagementApiException
 * or ManagementProtocolException on failure. Responses land in private DTO records and are checked
 * before they are mapped to model types. The _disposed flag is shared by Dispose and
 * CreateRequest, so no request can be built after disposal.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteSupport.App.Models;
using RemoteSupport.Server.Engine.Security;

namespace RemoteSupport.App.Services;

/// <summary>
/// Holds no per-call state beyond the disposal flag. Each method builds and disposes its own
/// HttpRequestMessage, and the shared HttpClient is the only long-lived resource.
/// </summary>
public sealed class ManagementApiClient : IDisposable
{
    /// <summary>
    /// Caps a response body at 8 * 1024 * 1024 = 8,388,608 bytes. The cap applies to success
    /// bodies, to bodies discarded by status-only calls, and to error bodies.
    /// </summary>
    private const int MaximumResponseBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Web defaults give camelCase names. MaxDepth 16 makes more deeply nested input fail as a
    /// JsonException, which SendAsync rewraps as ManagementProtocolException. The instance is
    /// static and shared by every serialize and deserialize call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Decides whether Dispose also disposes _httpClient. An injected client stays owned by the
    /// caller unless this is set to true.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly Uri _serverUri;
    /// <summary>
    /// Holds 0 while live and 1 once disposed. It is an int so Interlocked.Exchange and
    /// Volatile.Read can operate on it.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Throws ArgumentNullException for a null httpClient before the URI is normalized.
    /// </summary>
    public ManagementApiClient(HttpClient httpClient, Uri serverUri, bool ownsHttpClient = false)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Normalized once here. Every request path is later resolved against this base with new
        // Uri(_serverUri, relativePath).
        _serverUri = ManagementClientConfiguration.NormalizeServerUri(serverUri);
        _ownsHttpClient = ownsHttpClient;
    }

    public Uri ServerUri => _serverUri;

    /// <summary>
    /// Builds a dedicated client and handler owned by the returned instance, so disposing it
    /// releases both.
    /// </summary>
    public static ManagementApiClient CreateDefault(Uri serverUri)
    {
        // With redirects off, a 3xx response comes back as is. It fails the exact-status check and
        // surfaces as ManagementApiException instead of being followed.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            // Removes Nagle latency for JSON request/response and other small
            // management commands.
            ConnectCallback = WebSocketRelayConnector.ConnectNoDelaySocketAsync
        };
        // When the whole-request Timeout elapses, HttpClient raises TaskCanceledException. That
        // exception is not rewrapped by this class.
        var httpClient = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(25)
        };
        return new ManagementApiClient(httpClient, serverUri, ownsHttpClient: true);
    }

    /// <summary>
    /// Operator call that expects 201 Created and returns the normalized code with its expiry.
    /// </summary>
    public async Task<ManagementEnrollmentCodeTicket> CreateEnrollmentCodeAsync(
        ManagementCredential operatorCredential,
        ManagementEnrollmentDefaults? defaults = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operatorCredential);
        // When no defaults are given, three empty strings are used. Any value that is empty after
        // Normalize is sent as null by NullIfEmpty.
        var normalizedDefaults = (defaults ?? new ManagementEnrollmentDefaults(string.Empty, string.Empty, string.Empty)).Normalize();
        var request = new EnrollmentCodeRequestDto(
            DeviceName: NullIfEmpty(normalizedDefaults.DeviceName),
            SiteName: NullIfEmpty(normalizedDefaults.SiteName),
            GroupName: NullIfEmpty(normalizedDefaults.GroupName));

        using var message = CreateRequest(HttpMethod.Post, "manage/v1/enrollment-codes", "Bearer", operatorCredential);
        message.Content = JsonContent.Create(request, options: JsonOptions);
        var response = await SendAsync<EnrollmentCodeResponseDto>(message, HttpStatusCode.Created, cancellationToken).ConfigureAwait(false);
        // The server's code is normalized again before it is handed back, so callers always
        // receive the normalized form.
        return new ManagementEnrollmentCodeTicket(ManagementEnrollmentCode.Normalize(response.Code), response.ExpiresAtUtc);
    }

    /// <summary>
    /// Enrollment carries no Authorization header; the enrollment code in the body is what the
    /// server checks. The response's device credential and heartbeat interval become the
    /// ManagementDeviceEnrollment used for later Device-scheme calls.
    /// </summary>
    public async Task<ManagementDeviceEnrollment> EnrollDeviceAsync(
        string enrollmentCode,
        ManagementDeviceIdentity identity,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var normalizedIdentity = identity.Normalize();
        var request = new DeviceEnrollmentRequestDto(
            Code: ManagementEnrollmentCode.Normalize(enrollmentCode),
            DeviceName: normalizedIdentity.DeviceName,
            SiteName: NullIfEmpty(normalizedIdentity.SiteName),
            GroupName: NullIfEmpty(normalizedIdentity.GroupName),
            AgentVersion: NullIfEmpty(normalizedIdentity.AgentVersion),
            OperatingSystem: NullIfEmpty(normalizedIdentity.OperatingSystem),
            SupportsUnattended: normalizedIdentity.SupportsUnattended);

        // No scheme is passed, so CreateRequest adds no Authorization header.
        using var message = CreateRequest(HttpMethod.Post, "manage/v1/devices/enroll");
        message.Content = JsonContent.Create(request, options: JsonOptions);
        var response = await SendAsync<DeviceEnrollmentResponseDto>(message, HttpStatusCode.Created, cancellationToken).ConfigureAwait(false);
        // Throws ManagementProtocolException when the server's interval falls outside the
        // contract's bounds, before any enrollment object is built.
        var heartbeatInterval = ParseHeartbeatInterval(response.HeartbeatIntervalSeconds);
        return new ManagementDeviceEnrollment(
            deviceId: response.DeviceId,
            credential: ManagementCredential.FromPlaintext(response.DeviceCredential),
            enrolledAtUtc: response.EnrolledAtUtc,
            heartbeatInterval: heartbeatInterval);
    }

    /// <summary>
    /// Sends a plain heartbeat with waitSeconds 0, so no waitSeconds query parameter is added.
    /// </summary>
    public Task<ManagementHeartbeatReceipt> SendHeartbeatAsync(
        ManagementDeviceEnrollment enrollment,
        ManagementHeartbeatMetadata? metadata = null,
        CancellationToken cancellationToken = default)
    {
        return SendHeartbeatAsync(enrollment, metadata, waitSeconds: 0, cancellationToken);
    }

    public async Task<ManagementHeartbeatReceipt> SendHeartbeatAsync(
        ManagementDeviceEnrollment enrollment,
        ManagementHeartbeatMetadata? metadata,
        int waitSeconds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(enrollment);
        // Accepts 0 to 60 inclusive. For example, -1 or 61 throws ArgumentOutOfRangeException
        // before any request is made.
        if (waitSeconds is < 0 or > 60)
        {
            throw new ArgumentOutOfRangeException(nameof(waitSeconds), "The heartbeat wait duration must be between 0 and 60 seconds.");
        }
        // Missing metadata becomes empty fields, which NullIfEmpty turns into nulls in the body.
        var normalized = (metadata ?? new ManagementHeartbeatMetadata(null, string.Empty, string.Empty, null)).Normalize();
        var request = new HeartbeatRequestDto(
            DeviceName: NullIfEmpty(normalized.DeviceName),
            AgentVersion: NullIfEmpty(normalized.AgentVersion),
            OperatingSystem: NullIfEmpty(normalized.OperatingSystem),
            SupportsUnattended: normalized.SupportsUnattended);

        // waitSeconds > 0 puts the request into the server's long-poll mode: the call can
        // block up to ~waitSeconds seconds waiting for a new support request to arrive.
        var relativePath = waitSeconds > 0
            ? $"manage/v1/devices/{enrollment.DeviceId}/heartbeat?waitSeconds={waitSeconds.ToString(CultureInfo.InvariantCulture)}"
            : $"manage/v1/devices/{enrollment.DeviceId}/heartbeat";
        // Authenticates with the device's own credential under the "Device" scheme, not with an
        // operator token.
        using var message = CreateRequest(
            HttpMethod.Post,
            relativePath,
            "Device",
            enrollment.Credential);
        message.Content = JsonContent.Create(request, options: JsonOptions);
        // A status other than 200 fails through CreateApiExceptionAsync, and the pending session
        // is never read.
        var response = await SendAsync<HeartbeatResponseDto>(message, HttpStatusCode.OK, cancellationToken).ConfigureAwait(false);
        // MapPendingSession may throw on a malformed pending session, which fails the whole
        // heartbeat even though the server accepted it.
        return new ManagementHeartbeatReceipt(
            ServerTimeUtc: response.ServerTimeUtc.ToUniversalTime(),
            HeartbeatInterval: ParseHeartbeatInterval(response.HeartbeatIntervalSeconds),
            PendingSession: MapPendingSession(response.PendingSession),
            // An empty result means the server reports no published release yet.
            LatestAgentVersion: NullIfEmpty(response.LatestAgentVersion?.Trim() ?? string.Empty));
    }

    /// <summary>
    /// Delegates with no known device agent version, so RequiresZeroKnowledgeEncryption is asked
    /// about a null version.
    /// </summary>
    public Task<ManagedSessionConnectionGrant> RequestDeviceSessionAsync(
        ManagementCredential operatorCredential,
        string deviceId,
        string operatorName,
        bool requestControl,
        CancellationToken cancellationToken = default)
    {
        return RequestDeviceSessionAsync(
            operatorCredential,
            deviceId,
            operatorName,
            requestControl,
            knownDeviceAgentVersion: null,
            cancellationToken);
    }

    /// <summary>
    /// Generates a fresh operator key pair and sends its public key with the connect request. It
    /// then checks the grant's identifiers, relay URI and route, and obtains the access code either
    /// by decrypting the encrypted form with that key pair or by normalizing the plaintext form.
    /// </summary>
    public async Task<ManagedSessionConnectionGrant> RequestDeviceSessionAsync(
        ManagementCredential operatorCredential,
        string deviceId,
        string operatorName,
        bool requestControl,
        string? knownDeviceAgentVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operatorCredential);
        // The identifier is validated before it is interpolated into the request path.
        if (!ManagementContractValidation.IsBase64UrlIdentifier(deviceId))
        {
            throw new ArgumentException("The managed-device identifier is malformed.", nameof(deviceId));
        }
        // Truncates or cleans the operator name to at most 100 characters through NormalizeText
        // before it is sent.
        var normalizedOperatorName = ManagementContractValidation.NormalizeText(operatorName, maximumLength: 100);
        // A new key pair is made for every call, so each session request has its own operator
        // public key.
        var keyPair = UnattendedSessionCrypto.CreateOperatorKeyPair();
        // The using declaration disposes the key pair when the method ends, whether it returns or
        // throws, and only after OpenAccessCode has used it.
        using var operatorKeyPair = keyPair.KeyPair;
        var operatorPublicKey = keyPair.PublicKeyBase64Url;
        var request = new DeviceSessionConnectRequestDto(normalizedOperatorName, requestControl, operatorPublicKey);
        using var message = CreateRequest(
            HttpMethod.Post,
            $"manage/v1/devices/{deviceId}/connect",
            "Bearer",
            operatorCredential);
        message.Content = JsonContent.Create(request, options: JsonOptions);
        var response = await SendAsync<DeviceSessionConnectResponseDto>(message, HttpStatusCode.OK, cancellationToken).ConfigureAwait(false);
        if (!ManagementContractValidation.IsValidSessionIdentifier(response.RequestId))
        {
            throw new ManagementProtocolException("The management server returned an invalid session request identifier.");
        }
        // The first non-null of relayUri and relayUrl must parse as an absolute URI and must pass
        // IsAllowedRelayUri.
        if (!Uri.TryCreate(response.RelayUri ?? response.RelayUrl, UriKind.Absolute, out var relayUri)
            || !ManagementContractValidation.IsAllowedRelayUri(relayUri))
        {
            throw new ManagementProtocolException("The management server returned an invalid relay URI.");
        }
        // Route identifiers must pass the relay protocol's base64url check at
        // RelayProtocol.RouteIdLength.
        if (!RelayProtocol.IsBase64UrlIdentifier(response.RouteId, RelayProtocol.RouteIdLength))
        {
            throw new ManagementProtocolException("The management server returned an invalid relay route identifier.");
        }
        var hasPlaintextAccessCode = !string.IsNullOrWhiteSpace(response.AccessCode);
        var hasEncryptedAccessCode = !string.IsNullOrWhiteSpace(response.EncryptedAccessCode);
        // Exactly one access-code form must be present. If both fields are filled, or both are
        // blank or whitespace, the call throws. For example, accessCode set with
        // encryptedAccessCode null takes the plaintext branch.
        if (hasPlaintextAccessCode == hasEncryptedAccessCode)
        {
            throw new ManagementProtocolException("The management server returned an ambiguous unattended access-code payload.");
        }
        // When the known agent version calls for encryption, a plaintext-only response is rejected
        // instead of used.
        if (UnattendedSessionCrypto.RequiresZeroKnowledgeEncryption(knownDeviceAgentVersion) && !hasEncryptedAccessCode)
        {
            throw new ManagementProtocolException("Zero-knowledge encrypted access code is required for v0.9.6+ managed devices.");
        }

        string normalizedAccessCode;
        if (hasEncryptedAccessCode)
        {
            try
            {
                // Passes deviceId, RequestId, RouteId and ControlGranted in the same order that
                // ReportDeviceSessionReadyAsync passes them to SealAccessCode on the device side.
                normalizedAccessCode = UnattendedSessionCrypto.OpenAccessCode(
                    operatorKeyPair,
                    response.EncryptedAccessCode!,
                    deviceId,
                    response.RequestId,
                    response.RouteId,
                    response.ControlGranted);
            }
            catch (System.Security.Cryptography.CryptographicException cryptoEx)
            {
                // Cryptographic failures are rewrapped as a protocol error, with the original kept
                // as the inner exception.
                throw new ManagementProtocolException("Failed to authenticate and decrypt the unattended session access code.", cryptoEx);
            }
        }
        else
        {
            // A null result from Normalize means the plaintext code is rejected as malformed.
            normalizedAccessCode = OneTimeCodeService.Normalize(response.AccessCode!)
                ?? throw new ManagementProtocolException("The management server returned an invalid one-time access code.");
        }

        // The expiry is converted to UTC, and the grant carries the normalized plaintext code
        // whichever form arrived.
        return new ManagedSessionConnectionGrant(
            response.RequestId,
            relayUri,
            response.RouteId,
            normalizedAccessCode,
            response.ExpiresAtUtc.ToUniversalTime(),
            response.ControlGranted);
    }

    /// <summary>
    /// Reports readiness without an operator key, so the access code is sent in plaintext.
    /// </summary>
    public Task ReportDeviceSessionReadyAsync(
        ManagementDeviceEnrollment enrollment,
        string requestId,
        string routeId,
        string accessCode,
        DateTimeOffset expiresAtUtc,
        bool controlGranted,
        CancellationToken cancellationToken = default)
    {
        return ReportDeviceSessionReadyAsync(
            enrollment,
            requestId,
            routeId,
            accessCode,
            expiresAtUtc,
            controlGranted,
            operatorPublicKey: null,
            cancellationToken);
    }

    /// <summary>
    /// Device-side counterpart of RequestDeviceSessionAsync. It validates the identifiers and the
    /// access code, seals the code when an operator public key is supplied, and posts the ready
    /// notice, which must receive 200.
    /// </summary>
    public async Task ReportDeviceSessionReadyAsync(
        ManagementDeviceEnrollment enrollment,
        string requestId,
        string routeId,
        string accessCode,
        DateTimeOffset expiresAtUtc,
        bool controlGranted,
        string? operatorPublicKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(enrollment);
        if (!ManagementContractValidation.IsValidSessionIdentifier(requestId))
        {
            throw new ArgumentException("The session request identifier is malformed.", nameof(requestId));
        }
        if (!RelayProtocol.IsBase64UrlIdentifier(routeId, RelayProtocol.RouteIdLength))
        {
            throw new ArgumentException("The relay route identifier is malformed.", nameof(routeId));
        }
        // The code is normalized first, so both the sealed and the plaintext paths use the same
        // canonical value.
        var normalizedAccessCode = OneTimeCodeService.Normalize(accessCode)
            ?? throw new ArgumentException("The one-time access code is malformed.", nameof(accessCode));
        DeviceSessionReadyRequestDto request;
        // A whitespace-only key counts as absent. The unused field is left null, and
        // WhenWritingNull omits it from the JSON, so the body carries exactly one access-code
        // form. This matches the exactly-one rule that RequestDeviceSessionAsync applies to its
        // response.
        if (!string.IsNullOrWhiteSpace(operatorPublicKey))
        {
            // The key string is passed as given; no trimming happens here.
            var encryptedAccessCode = UnattendedSessionCrypto.SealAccessCode(
                operatorPublicKey,
                normalizedAccessCode,
                enrollment.DeviceId,
                requestId,
                routeId,
                controlGranted);
            request = new DeviceSessionReadyRequestDto(
                RequestId: requestId,
                RouteId: routeId,
                AccessCode: null,
                ExpiresAtUtc: expiresAtUtc.ToUniversalTime(),
                ControlGranted: controlGranted,
                EncryptedAccessCode: encryptedAccessCode);
        }
        else
        {
            request = new DeviceSessionReadyRequestDto(
                RequestId: requestId,
                RouteId: routeId,
                AccessCode: normalizedAccessCode,
                ExpiresAtUtc: expiresAtUtc.ToUniversalTime(),
                ControlGranted: controlGranted,
                EncryptedAccessCode: null);
        }
        using var message = CreateRequest(
            HttpMethod.Post,
            $"manage/v1/devices/{enrollment.DeviceId}/session-ready",
            "Device",
            enrollment.Credential);
        message.Content = JsonContent.Create(request, options: JsonOptions);
        // The response body is read only to enforce the size cap and is then discarded.
        await SendStatusOnlyAsync(message, HttpStatusCode.OK, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Operator deletion expects exactly 200, so a 204 No Content response would still raise
    /// ManagementApiException.
    /// </summary>
    public async Task DeleteDeviceAsync(
        ManagementCredential operatorCredential,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operatorCredential);
        if (!ManagementContractValidation.IsBase64UrlIdentifier(deviceId))
        {
            throw new ArgumentException("The managed-device identifier is malformed.", nameof(deviceId));
        }

        using var message = CreateRequest(
            HttpMethod.Delete,
            $"manage/v1/devices/{deviceId}",
            "Bearer",
            operatorCredential);
        await SendStatusOnlyAsync(message, HttpStatusCode.OK, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ManagedDevice> UpdateDeviceAsync(
        ManagementCredential operatorCredential,
        string deviceId,
        ManagementDeviceMetadataUpdate metadata,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operatorCredential);
        ArgumentNullException.ThrowIfNull(metadata);
        if (!ManagementContractValidation.IsBase64UrlIdentifier(deviceId))
        {
            throw new ArgumentException("The managed-device identifier is malformed.", nameof(deviceId));
        }

        // An empty DeviceName is sent as is, but an empty SiteName or GroupName is sent as null.
        var normalized = metadata.Normalize();
        var request = new UpdateDeviceRequestDto(
            normalized.DeviceName,
            NullIfEmpty(normalized.SiteName),
            NullIfEmpty(normalized.GroupName));
        using var message = CreateRequest(
            HttpMethod.Patch,
            $"manage/v1/devices/{deviceId}",
            "Bearer",
            operatorCredential);
        message.Content = JsonContent.Create(request, options: JsonOptions);
        var response = await SendAsync<UpdateDeviceResponseDto>(message, HttpStatusCode.OK, cancellationToken).ConfigureAwait(false);
        // The update is accepted only if the server reports Updated, includes a device, and that
        // device's Id equals the requested deviceId under ordinal comparison. Otherwise the method
        // throws rather than returning a mismatched device.
        if (!response.Updated
            || response.Device is null
            || !string.Equals(response.Device.Id, deviceId, StringComparison.Ordinal))
        {
            throw new ManagementProtocolException("The management server returned an invalid updated device payload.");
        }

        return MapDevice(response.Device);
    }

    /// <summary>
    /// Fetches all devices as an operator and returns them with the server time and offline
    /// threshold.
    /// </summary>
    public async Task<ManagementDeviceListSnapshot> GetDevicesAsync(
        ManagementCredential operatorCredential,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operatorCredential);
        using var message = CreateRequest(
            HttpMethod.Get,
            "manage/v1/devices",
            "Bearer",
            operatorCredential);
        var response = await SendAsync<DeviceListResponseDto>(message, HttpStatusCode.OK, cancellationToken)
            .ConfigureAwait(false);
        // Accepts thresholds from 5 to 86,400 seconds inclusive, which is up to one day. For
        // example, 4 or 86,401 throws.
        if (response.OfflineAfterSeconds is < 5 or > 86_400)
        {
            throw new ManagementProtocolException("The management server returned an unsupported offline threshold.");
        }

        // Preallocates for the reported count; a missing list gives capacity 0.
        var devices = new List<ManagedDevice>(response.Devices?.Count ?? 0);
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        // A null devices array yields an empty snapshot instead of an error.
        foreach (var item in response.Devices ?? [])
        {
            // Each Id must be well formed and unique under ordinal comparison. One bad or
            // duplicate Id rejects the entire list instead of being skipped.
            if (!ManagementContractValidation.IsBase64UrlIdentifier(item.Id) || !identifiers.Add(item.Id))
            {
                throw new ManagementProtocolException("The management server returned an invalid device list.");
            }

            devices.Add(MapDevice(item));
        }

        return new ManagementDeviceListSnapshot(
            response.ServerTimeUtc.ToUniversalTime(),
            TimeSpan.FromSeconds(response.OfflineAfterSeconds),
            devices);
    }

    /// <summary>
    /// Safe to call more than once. Exchange lets only the first caller, even under concurrency,
    /// reach the disposal below.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// Builds every outgoing message with an Accept header for application/json and, when a scheme
    /// is given, an Authorization header.
    /// </summary>
    private HttpRequestMessage CreateRequest(
        HttpMethod method,
        string relativePath,
        string? authenticationScheme = null,
        ManagementCredential? credential = null)
    {
        // New requests fail with ObjectDisposedException after Dispose. The check happens when a
        // message is built, so a send that already started is not affected.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var message = new HttpRequestMessage(method, new Uri(_serverUri, relativePath));
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (authenticationScheme is not null)
        {
            // Passing a scheme without a credential throws here instead of sending an empty
            // header.
            ArgumentNullException.ThrowIfNull(credential);
            // The plaintext credential becomes the header parameter, for example "Bearer <token>"
            // or "Device <credential>".
            message.Headers.Authorization = new AuthenticationHeaderValue(
                authenticationScheme,
                credential.DangerousGetPlaintext());
        }
        return message;
    }

    /// <summary>
    /// Sends the request, requires the exact expected status, reads the capped body, and
    /// deserializes it into T.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpRequestMessage request,
        HttpStatusCode expectedStatus,
        CancellationToken cancellationToken)
    {
        // With ResponseHeadersRead, the call returns after the headers arrive. The body is then
        // streamed through ReadLimitedPayloadAsync under the size cap instead of being buffered
        // whole by HttpClient.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // The status must match exactly. For example, a 200 where 201 is expected is treated as an
        // API error.
        if (response.StatusCode != expectedStatus)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }

        var payload = await ReadLimitedPayloadAsync(response, cancellationToken).ConfigureAwait(false);
        try
        {
            // A literal JSON null makes Deserialize return null, which becomes the empty-response
            // error. A zero-byte body raises JsonException and is reported as malformed JSON.
            return JsonSerializer.Deserialize<T>(payload, JsonOptions)
                ?? throw new ManagementProtocolException("The management server returned an empty JSON response.");
        }
        catch (JsonException exception)
        {
            throw new ManagementProtocolException("The management server returned malformed JSON.", exception);
        }
    }

    /// <summary>
    /// Sends a request whose response body is intentionally ignored while retaining
    /// every response-size and protocol-status guard used by JSON endpoints.
    /// </summary>
    private async Task SendStatusOnlyAsync(
        HttpRequestMessage request,
        HttpStatusCode expectedStatus,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != expectedStatus)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }

        // The size-limit exception can still fire here, even though the body is not used.
        _ = await ReadLimitedPayloadAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a non-success response into ManagementApiException. It keeps the HTTP status and, when
    /// possible, a validated error code taken from the body.
    /// </summary>
    private static async Task<ManagementApiException> CreateApiExceptionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        string? errorCode = null;
        try
        {
            var payload = await ReadLimitedPayloadAsync(response, cancellationToken).ConfigureAwait(false);
            var errorEnvelope = JsonSerializer.Deserialize<ErrorResponseDto>(payload, JsonOptions);
            var rawCode = errorEnvelope?.Code;
            // Keeps the code only when it is 1 to 64 characters drawn from ASCII letters, digits,
            // '-', '.' and '_'. For example, "device_not_found" is kept, while "bad code!" yields
            // a null code.
            if (rawCode is { Length: > 0 and <= 64 }
                && rawCode.All(character => char.IsAsciiLetterOrDigit(character)
                    || character is '-' or '.' or '_'))
            {
                errorCode = rawCode;
            }
        }
        catch (Exception exception) when (exception is JsonException or ManagementProtocolException)
        {
            // The body is not a usable error envelope; keep the HTTP status alone.
        }
        // Oversized or malformed error bodies still produce this exception with a null code. Other
        // exceptions, such as I/O errors or cancellation, propagate instead.
        return new ManagementApiException(response.StatusCode, errorCode);
    }

    private static async Task<byte[]> ReadLimitedPayloadAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // Rejects a declared Content-Length above the cap before any read. When no length is
        // declared, the cap is enforced by the loop below.
        if (response.Content.Headers.ContentLength is > MaximumResponseBytes)
        {
            throw new ManagementProtocolException("The management server response exceeds the size limit.");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        // Reads in 8,192-byte chunks.
        var scratch = new byte[8192];
        while (true)
        {
            var read = await stream.ReadAsync(scratch, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            // Checks before writing, so the buffer never exceeds the cap. For example, with
            // 8,388,000 bytes buffered, a read of 8,192 gives 8,396,192, which is over 8,388,608,
            // so the method throws.
            if (buffer.Length + read > MaximumResponseBytes)
            {
                throw new ManagementProtocolException("The management server response exceeds the size limit.");
            }
            buffer.Write(scratch, 0, read);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Maps a device DTO to the model by trimming and lowercasing the status and policy strings
    /// before matching them. A null or unrecognized status becomes Offline, and a null or
    /// unrecognized policy becomes Blocked. For example, " UnattendedAllowed " maps to
    /// UnattendedAllowed.
    /// </summary>
    private static ManagedDevice MapDevice(DeviceDto item)
    {
        var status = item.Status?.Trim().ToLowerInvariant() switch
        {
            "online" => ManagedDeviceStatus.Online,
            "connected" => ManagedDeviceStatus.Connected,
            _ => ManagedDeviceStatus.Offline
        };
        var accessPolicy = item.AccessPolicy?.Trim().ToLowerInvariant() switch
        {
            "unattendedallowed" => ManagedDeviceAccessPolicy.UnattendedAllowed,
            "approvalrequired" => ManagedDeviceAccessPolicy.ApprovalRequired,
            "presenceonly" => ManagedDeviceAccessPolicy.PresenceOnly,
            _ => ManagedDeviceAccessPolicy.Blocked
        };
        // The Id is copied unchanged. The text fields go through NormalizeText with limits of 120
        // for name, site and group, 64 for agent version, 160 for operating system and 100 for
        // operator name.
        return new ManagedDevice(item.Id)
        {
            Name = ManagementContractValidation.NormalizeText(item.Name, maximumLength: 120),
            SiteName = ManagementContractValidation.NormalizeText(item.SiteName, maximumLength: 120),
            GroupName = ManagementContractValidation.NormalizeText(item.GroupName, maximumLength: 120),
            AgentVersion = ManagementContractValidation.NormalizeText(item.AgentVersion, maximumLength: 64),
            OperatingSystem = ManagementContractValidation.NormalizeText(item.OperatingSystem, maximumLength: 160),
            LastSeenAt = item.LastSeenAtUtc?.ToUniversalTime(),
            Status = status,
            AccessPolicy = accessPolicy,
            CurrentOperatorName = ManagementContractValidation.NormalizeText(item.CurrentOperatorName, maximumLength: 100)
        };
    }

    /// <summary>
    /// Returns null when the heartbeat carries no pending session. Otherwise it validates the
    /// request identifier, the relay URI and any operator key, and throws
    /// ManagementProtocolException on the first failure.
    /// </summary>
    private static PendingManagedSessionGrant? MapPendingSession(PendingSessionDto? dto)
    {
        if (dto is null)
        {
            return null;
        }
        if (!ManagementContractValidation.IsValidSessionIdentifier(dto.RequestId))
        {
            throw new ManagementProtocolException("The management server returned an invalid pending session request identifier.");
        }
        // The same relayUri-then-relayUrl precedence and allow check used for connect responses
        // applies here.
        if (!Uri.TryCreate(dto.RelayUri ?? dto.RelayUrl, UriKind.Absolute, out var relayUri)
            || !ManagementContractValidation.IsAllowedRelayUri(relayUri))
        {
            throw new ManagementProtocolException("The management server returned an invalid pending session relay URI.");
        }
        var operatorName = ManagementContractValidation.NormalizeText(dto.OperatorName, maximumLength: 100);
        // An operator name that is empty after normalization is replaced with a fixed default
        // string.
        if (operatorName.Length == 0)
        {
            operatorName = "지원자";
        }
        string? operatorPublicKey = null;
        if (!string.IsNullOrWhiteSpace(dto.OperatorPublicKey))
        {
            var candidate = dto.OperatorPublicKey.Trim();
            // After trimming, the key must be 110 to 180 characters from the base64url alphabet of
            // letters, digits, '-' and '_'. For example, a 100-character key or one containing '+'
            // throws.
            if (candidate.Length is < 110 or > 180
                || !candidate.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))
            {
                throw new ManagementProtocolException("The management server returned a malformed operator ECDH public key.");
            }
            operatorPublicKey = candidate;
        }
        return new PendingManagedSessionGrant(
            dto.RequestId,
            operatorName,
            dto.RequestControl,
            relayUri,
            dto.ExpiresAtUtc.ToUniversalTime(),
            operatorPublicKey);
    }

    /// <summary>
    /// Converts whole seconds to a TimeSpan and accepts only values within the contract's minimum
    /// and maximum heartbeat intervals, inclusive at both ends.
    /// </summary>
    private static TimeSpan ParseHeartbeatInterval(int seconds)
    {
        var interval = TimeSpan.FromSeconds(seconds);
        if (interval < ManagementContractValidation.MinimumHeartbeatInterval
            || interval > ManagementContractValidation.MaximumHeartbeatInterval)
        {
            throw new ManagementProtocolException("The management server returned an unsupported heartbeat interval.");
        }
        return interval;
    }

    /// <summary>
    /// Only the empty string becomes null; a whitespace-only value such as "  " is sent unchanged.
    /// </summary>
    private static string? NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Request body for creating an enrollment code. A null field is serialized as JSON null.
    /// </summary>
    private sealed record EnrollmentCodeRequestDto(
        [property: JsonPropertyName("deviceName")] string? DeviceName,
        [property: JsonPropertyName("siteName")] string? SiteName,
        [property: JsonPropertyName("groupName")] string? GroupName);

    private sealed record EnrollmentCodeResponseDto(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// SupportsUnattended is omitted from the JSON when it is null.
    /// </summary>
    private sealed record DeviceEnrollmentRequestDto(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("deviceName")] string DeviceName,
        [property: JsonPropertyName("siteName")] string? SiteName,
        [property: JsonPropertyName("groupName")] string? GroupName,
        [property: JsonPropertyName("agentVersion")] string? AgentVersion,
        [property: JsonPropertyName("operatingSystem")] string? OperatingSystem,
        [property: JsonPropertyName("supportsUnattended"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        bool? SupportsUnattended = null);

    /// <summary>
    /// Enrollment response whose credential is wrapped by ManagementCredential.FromPlaintext and
    /// whose interval goes through ParseHeartbeatInterval.
    /// </summary>
    private sealed record DeviceEnrollmentResponseDto(
        [property: JsonPropertyName("deviceId")] string DeviceId,
        [property: JsonPropertyName("deviceCredential")] string DeviceCredential,
        [property: JsonPropertyName("enrolledAtUtc")] DateTimeOffset EnrolledAtUtc,
        [property: JsonPropertyName("heartbeatIntervalSeconds")] int HeartbeatIntervalSeconds);

    /// <summary>
    /// Heartbeat body; supportsUnattended is left out when it is null.
    /// </summary>
    private sealed record HeartbeatRequestDto(
        [property: JsonPropertyName("deviceName")] string? DeviceName,
        [property: JsonPropertyName("agentVersion")] string? AgentVersion,
        [property: JsonPropertyName("operatingSystem")] string? OperatingSystem,
        [property: JsonPropertyName("supportsUnattended"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        bool? SupportsUnattended = null);

    /// <summary>
    /// The optional members default to null, so a response without pendingSession or
    /// latestAgentVersion still deserializes.
    /// </summary>
    private sealed record HeartbeatResponseDto(
        [property: JsonPropertyName("serverTimeUtc")] DateTimeOffset ServerTimeUtc,
        [property: JsonPropertyName("heartbeatIntervalSeconds")] int HeartbeatIntervalSeconds,
        [property: JsonPropertyName("pendingSession")] PendingSessionDto? PendingSession = null,
        [property: JsonPropertyName("latestAgentVersion")] string? LatestAgentVersion = null);

    /// <summary>
    /// Pending session carried in a heartbeat response. OperatorPublicKey, when present, is the key
    /// that MapPendingSession validates.
    /// </summary>
    private sealed record PendingSessionDto(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("operatorName")] string OperatorName,
        [property: JsonPropertyName("requestControl")] bool RequestControl,
        [property: JsonPropertyName("relayUri")] string RelayUri,
        [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc,
        // Compatibility input: accepted when a server sends relayUrl.
        [property: JsonPropertyName("relayUrl")] string? RelayUrl = null,
        [property: JsonPropertyName("operatorPublicKey")] string? OperatorPublicKey = null);

    /// <summary>
    /// The operator public key is omitted when null, although RequestDeviceSessionAsync always
    /// supplies one.
    /// </summary>
    private sealed record DeviceSessionConnectRequestDto(
        [property: JsonPropertyName("operatorName")] string OperatorName,
        [property: JsonPropertyName("requestControl")] bool RequestControl,
        [property: JsonPropertyName("operatorPublicKey"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? OperatorPublicKey = null);

    /// <summary>
    /// Exactly one of AccessCode and EncryptedAccessCode is expected to be filled, as enforced in
    /// RequestDeviceSessionAsync.
    /// </summary>
    private sealed record DeviceSessionConnectResponseDto(
        [property: JsonPropertyName("requestId")] string RequestId,
        // Compatibility input: relayUri is preferred; relayUrl is accepted as a fallback.
        [property: JsonPropertyName("relayUri")] string RelayUri,
        [property: JsonPropertyName("routeId")] string RouteId,
        [property: JsonPropertyName("accessCode")] string? AccessCode,
        [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc,
        [property: JsonPropertyName("controlGranted")] bool ControlGranted,
        [property: JsonPropertyName("relayUrl")] string? RelayUrl = null,
        [property: JsonPropertyName("encryptedAccessCode")] string? EncryptedAccessCode = null);

    /// <summary>
    /// Both access-code members are omitted when null, so the request carries only the form that
    /// was chosen.
    /// </summary>
    private sealed record DeviceSessionReadyRequestDto(
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("routeId")] string RouteId,
        [property: JsonPropertyName("accessCode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? AccessCode,
        [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc,
        [property: JsonPropertyName("controlGranted")] bool ControlGranted,
        [property: JsonPropertyName("encryptedAccessCode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? EncryptedAccessCode = null);

    /// <summary>
    /// Devices may be null; GetDevicesAsync treats that as an empty list.
    /// </summary>
    private sealed record DeviceListResponseDto(
        [property: JsonPropertyName("serverTimeUtc")] DateTimeOffset ServerTimeUtc,
        [property: JsonPropertyName("offlineAfterSeconds")] int OfflineAfterSeconds,
        [property: JsonPropertyName("devices")] List<DeviceDto>? Devices);

    private sealed record UpdateDeviceRequestDto(
        [property: JsonPropertyName("deviceName")] string? DeviceName,
        [property: JsonPropertyName("siteName")] string? SiteName,
        [property: JsonPropertyName("groupName")] string? GroupName);

    /// <summary>
    /// Both Updated and a matching Device are required by UpdateDeviceAsync.
    /// </summary>
    private sealed record UpdateDeviceResponseDto(
        [property: JsonPropertyName("updated")] bool Updated,
        [property: JsonPropertyName("device")] DeviceDto? Device);

    /// <summary>
    /// Status and AccessPolicy are declared non-nullable, yet MapDevice still handles them as null.
    /// </summary>
    private sealed record DeviceDto(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("siteName")] string? SiteName,
        [property: JsonPropertyName("groupName")] string? GroupName,
        [property: JsonPropertyName("agentVersion")] string? AgentVersion,
        [property: JsonPropertyName("operatingSystem")] string? OperatingSystem,
        [property: JsonPropertyName("enrolledAtUtc")] DateTimeOffset EnrolledAtUtc,
        [property: JsonPropertyName("lastSeenAtUtc")] DateTimeOffset? LastSeenAtUtc,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("accessPolicy")] string AccessPolicy,
        [property: JsonPropertyName("currentOperatorName")]
        string? CurrentOperatorName = null);


    /// <summary>
    /// Error envelope read only by CreateApiExceptionAsync, which validates Code before using it.
    /// </summary>
    private sealed record ErrorResponseDto([property: JsonPropertyName("code")] string Code);
}
