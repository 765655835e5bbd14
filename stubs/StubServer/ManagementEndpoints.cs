// Stand-in for the management server, which commands other machines: operators list, rename and
// delete enrolled devices and ask them for sessions. It is not the real service: it keeps
// everything in memory, serves only the manage/v1 calls that ManagementApiClient makes, and
// listens on loopback only.
using System.Security.Cryptography;
using System.Text;

namespace StubServer;

/// <summary>
/// The manage/v1 endpoints of the management server.
/// </summary>
internal static class ManagementEndpoints
{
    private const int HeartbeatIntervalSeconds = 15;
    private const int OfflineAfterSeconds = 45;
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private static readonly TimeSpan EnrollmentCodeLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan SessionRequestLifetime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The operator's connect call waits this long for the device's ready report, under the
    /// client's 25-second request timeout.
    /// </summary>
    private static readonly TimeSpan ConnectWait = TimeSpan.FromSeconds(20);

    public static void MapManagement(this WebApplication app, string operatorKey)
    {
        var state = new ManagementState();
        var api = app.MapGroup("/manage/v1");

        api.MapPost("/enrollment-codes", (HttpContext context, EnrollmentCodeRequest request) =>
        {
            if (!IsOperator(context, operatorKey))
            {
                return Error(401, "unauthorized");
            }

            var code = RandomNumberGenerator.GetString(CodeAlphabet, 8);
            var expiresAt = DateTimeOffset.UtcNow + EnrollmentCodeLifetime;
            lock (state)
            {
                state.Codes[code] = new EnrollmentCode(request.DeviceName, request.SiteName, request.GroupName, expiresAt);
            }

            return Results.Json(new { code, expiresAtUtc = expiresAt }, statusCode: 201);
        });

        api.MapPost("/devices/enroll", (EnrollRequest request) =>
        {
            var code = new string((request.Code ?? string.Empty).Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
            var now = DateTimeOffset.UtcNow;
            Device device;
            lock (state)
            {
                if (!state.Codes.TryGetValue(code, out var entry))
                {
                    return Error(400, "invalid_enrollment_code");
                }

                if (entry.Used)
                {
                    return Error(409, "enrollment_code_used");
                }

                if (entry.ExpiresAt <= now)
                {
                    return Error(410, "expired_enrollment_code");
                }

                var name = FirstText(request.DeviceName, entry.DeviceName);
                if (name is null)
                {
                    return Error(400, "invalid_request");
                }

                entry.Used = true;
                device = new Device(NewIdentifier(), NewIdentifier(32), now)
                {
                    Name = name,
                    SiteName = FirstText(request.SiteName, entry.SiteName),
                    GroupName = FirstText(request.GroupName, entry.GroupName),
                    AgentVersion = request.AgentVersion,
                    OperatingSystem = request.OperatingSystem,
                    SupportsUnattended = request.SupportsUnattended == true,
                };
                state.Devices[device.Id] = device;
            }

            return Results.Json(
                new
                {
                    deviceId = device.Id,
                    deviceCredential = device.Credential,
                    enrolledAtUtc = device.EnrolledAt,
                    heartbeatIntervalSeconds = HeartbeatIntervalSeconds
                },
                statusCode: 201);
        });

        api.MapPost("/devices/{id}/heartbeat", async (HttpContext context, string id, int? waitSeconds, HeartbeatRequest request) =>
        {
            Device? device;
            Task signal;
            PendingSession? pending;
            lock (state)
            {
                device = FindDevice(state, context, id);
                if (device is null)
                {
                    return Error(401, "unauthorized");
                }

                device.LastSeen = DateTimeOffset.UtcNow;
                device.Name = FirstText(request.DeviceName) ?? device.Name;
                device.AgentVersion = request.AgentVersion ?? device.AgentVersion;
                device.OperatingSystem = request.OperatingSystem ?? device.OperatingSystem;
                device.SupportsUnattended = request.SupportsUnattended ?? device.SupportsUnattended;
                pending = TakePending(device);
                signal = device.Signal.Task;
                device.Waiting++;
            }

            try
            {
                // Long poll: the call is held until a session request arrives or the wait ends.
                if (pending is null && waitSeconds is > 0)
                {
                    var wait = TimeSpan.FromSeconds(Math.Min(waitSeconds.Value, 60));
                    await Task.WhenAny(signal, Task.Delay(wait, context.RequestAborted));
                    lock (state)
                    {
                        pending = TakePending(device);
                    }
                }
            }
            finally
            {
                lock (state)
                {
                    device.Waiting--;
                    device.LastSeen = DateTimeOffset.UtcNow;
                }
            }

            return Results.Json(new
            {
                serverTimeUtc = DateTimeOffset.UtcNow,
                heartbeatIntervalSeconds = HeartbeatIntervalSeconds,
                pendingSession = pending is null
                    ? null
                    : new
                    {
                        requestId = pending.RequestId,
                        operatorName = pending.OperatorName,
                        requestControl = pending.RequestControl,
                        relayUri = pending.RelayUri,
                        expiresAtUtc = pending.ExpiresAt,
                        operatorPublicKey = pending.OperatorPublicKey
                    },
                latestAgentVersion = (string?)null
            });
        });

        api.MapPost("/devices/{id}/connect", async (HttpContext context, string id, ConnectRequest request) =>
        {
            if (!IsOperator(context, operatorKey))
            {
                return Error(401, "unauthorized");
            }

            PendingSession session;
            lock (state)
            {
                if (!state.Devices.TryGetValue(id, out var device))
                {
                    return Error(404, "device_not_found");
                }

                if (!IsOnline(device))
                {
                    return Error(409, "device_offline");
                }

                if (state.Sessions.Values.Any(item => item.DeviceId == id))
                {
                    return Error(409, "connect_already_pending");
                }

                session = new PendingSession(
                    NewIdentifier(),
                    id,
                    string.IsNullOrWhiteSpace(request.OperatorName) ? "operator" : request.OperatorName.Trim(),
                    request.RequestControl,
                    $"ws://{context.Request.Host}/relay",
                    DateTimeOffset.UtcNow + SessionRequestLifetime,
                    request.OperatorPublicKey);
                state.Sessions[session.RequestId] = session;
                device.Pending = session;
                device.Signal.TrySetResult();
            }

            try
            {
                var ready = await session.Ready.Task.WaitAsync(ConnectWait, context.RequestAborted);
                return Results.Json(new
                {
                    requestId = session.RequestId,
                    relayUri = session.RelayUri,
                    routeId = ready.RouteId,
                    accessCode = ready.AccessCode,
                    encryptedAccessCode = ready.EncryptedAccessCode,
                    expiresAtUtc = ready.ExpiresAtUtc,
                    controlGranted = ready.ControlGranted
                });
            }
            catch (TimeoutException)
            {
                return Error(504, "device_timeout");
            }
            finally
            {
                lock (state)
                {
                    state.Sessions.Remove(session.RequestId);
                    if (state.Devices.TryGetValue(id, out var device) && ReferenceEquals(device.Pending, session))
                    {
                        device.Pending = null;
                    }
                }
            }
        });

        api.MapPost("/devices/{id}/session-ready", (HttpContext context, string id, SessionReadyRequest request) =>
        {
            lock (state)
            {
                if (FindDevice(state, context, id) is null)
                {
                    return Error(401, "unauthorized");
                }

                if (request.RequestId is null
                    || !state.Sessions.TryGetValue(request.RequestId, out var session)
                    || session.DeviceId != id)
                {
                    return Error(404, "session_not_found");
                }

                if (string.IsNullOrWhiteSpace(request.RouteId)
                    || string.IsNullOrWhiteSpace(request.AccessCode) == string.IsNullOrWhiteSpace(request.EncryptedAccessCode))
                {
                    return Error(400, "invalid_request");
                }

                session.Ready.TrySetResult(request);
            }

            return Results.Json(new { accepted = true });
        });

        api.MapGet("/devices", (HttpContext context) =>
        {
            if (!IsOperator(context, operatorKey))
            {
                return Error(401, "unauthorized");
            }

            lock (state)
            {
                return Results.Json(new
                {
                    serverTimeUtc = DateTimeOffset.UtcNow,
                    offlineAfterSeconds = OfflineAfterSeconds,
                    devices = state.Devices.Values.OrderBy(device => device.EnrolledAt).Select(ToDto).ToArray()
                });
            }
        });

        api.MapPatch("/devices/{id}", (HttpContext context, string id, UpdateDeviceRequest request) =>
        {
            if (!IsOperator(context, operatorKey))
            {
                return Error(401, "unauthorized");
            }

            lock (state)
            {
                if (!state.Devices.TryGetValue(id, out var device))
                {
                    return Error(404, "device_not_found");
                }

                var name = FirstText(request.DeviceName);
                if (name is null)
                {
                    return Error(400, "invalid_request");
                }

                device.Name = name;
                device.SiteName = FirstText(request.SiteName);
                device.GroupName = FirstText(request.GroupName);
                return Results.Json(new { updated = true, device = ToDto(device) });
            }
        });

        api.MapDelete("/devices/{id}", (HttpContext context, string id) =>
        {
            if (!IsOperator(context, operatorKey))
            {
                return Error(401, "unauthorized");
            }

            lock (state)
            {
                if (!state.Devices.Remove(id, out var device))
                {
                    return Error(404, "device_not_found");
                }

                // A long poll held for the deleted device is let go at once.
                device.Signal.TrySetResult();
            }

            return Results.Json(new { deleted = true });
        });
    }

    private static IResult Error(int status, string code) => Results.Json(new { code }, statusCode: status);

    private static bool IsOperator(HttpContext context, string operatorKey)
        => TryGetCredential(context, "Bearer", out var key) && FixedTimeEquals(key, operatorKey);

    private static Device? FindDevice(ManagementState state, HttpContext context, string id)
        => TryGetCredential(context, "Device", out var credential)
            && state.Devices.TryGetValue(id, out var device)
            && FixedTimeEquals(credential, device.Credential)
                ? device
                : null;

    private static bool TryGetCredential(HttpContext context, string scheme, out string credential)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var prefix = scheme + " ";
        credential = header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? header[prefix.Length..].Trim() : string.Empty;
        return credential.Length > 0;
    }

    private static bool FixedTimeEquals(string left, string right)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));

    /// <summary>
    /// A request is handed to the device once; a new signal is armed for the next one.
    /// </summary>
    private static PendingSession? TakePending(Device device)
    {
        var pending = device.Pending;
        device.Pending = null;
        if (device.Signal.Task.IsCompleted)
        {
            device.Signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        return pending is not null && pending.ExpiresAt > DateTimeOffset.UtcNow ? pending : null;
    }

    private static bool IsOnline(Device device)
        => device.Waiting > 0
            || (device.LastSeen is { } lastSeen && DateTimeOffset.UtcNow - lastSeen < TimeSpan.FromSeconds(OfflineAfterSeconds));

    private static object ToDto(Device device) => new
    {
        id = device.Id,
        name = device.Name,
        siteName = device.SiteName,
        groupName = device.GroupName,
        agentVersion = device.AgentVersion,
        operatingSystem = device.OperatingSystem,
        enrolledAtUtc = device.EnrolledAt,
        lastSeenAtUtc = device.LastSeen,
        status = IsOnline(device) ? "online" : "offline",
        accessPolicy = device.SupportsUnattended ? "unattendedAllowed" : "approvalRequired",
        currentOperatorName = (string?)null
    };

    private static string? FirstText(params string?[] values)
        => values.Select(value => value?.Trim()).FirstOrDefault(value => !string.IsNullOrEmpty(value));

    private static string NewIdentifier(int bytes = 16)
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed class ManagementState
    {
        public Dictionary<string, EnrollmentCode> Codes { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, Device> Devices { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, PendingSession> Sessions { get; } = new(StringComparer.Ordinal);
    }

    private sealed record EnrollmentCode(string? DeviceName, string? SiteName, string? GroupName, DateTimeOffset ExpiresAt)
    {
        public bool Used { get; set; }
    }

    private sealed class Device(string id, string credential, DateTimeOffset enrolledAt)
    {
        public string Id { get; } = id;

        public string Credential { get; } = credential;

        public DateTimeOffset EnrolledAt { get; } = enrolledAt;

        public required string Name { get; set; }

        public string? SiteName { get; set; }

        public string? GroupName { get; set; }

        public string? AgentVersion { get; set; }

        public string? OperatingSystem { get; set; }

        public bool SupportsUnattended { get; set; }

        public DateTimeOffset? LastSeen { get; set; }

        public int Waiting { get; set; }

        public PendingSession? Pending { get; set; }

        public TaskCompletionSource Signal { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed record PendingSession(
        string RequestId,
        string DeviceId,
        string OperatorName,
        bool RequestControl,
        string RelayUri,
        DateTimeOffset ExpiresAt,
        string? OperatorPublicKey)
    {
        public TaskCompletionSource<SessionReadyRequest> Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed record EnrollmentCodeRequest(string? DeviceName, string? SiteName, string? GroupName);

    private sealed record EnrollRequest(
        string? Code,
        string? DeviceName,
        string? SiteName,
        string? GroupName,
        string? AgentVersion,
        string? OperatingSystem,
        bool? SupportsUnattended);

    private sealed record HeartbeatRequest(string? DeviceName, string? AgentVersion, string? OperatingSystem, bool? SupportsUnattended);

    private sealed record ConnectRequest(string? OperatorName, bool RequestControl, string? OperatorPublicKey);

    private sealed record SessionReadyRequest(
        string? RequestId,
        string? RouteId,
        string? AccessCode,
        string? EncryptedAccessCode,
        DateTimeOffset ExpiresAtUtc,
        bool ControlGranted);

    private sealed record UpdateDeviceRequest(string? DeviceName, string? SiteName, string? GroupName);
}
