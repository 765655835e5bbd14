// Stand-in for the quick-support server: waiting rooms with a 6-digit PIN, the queue of waiting
// requests and resolve by PIN. It is not the real service: it keeps everything in memory and listens
// on loopback only.
using System.Security.Cryptography;

namespace StubServer;

/// <summary>
/// The quick-support server under quick-support/v1: a host registers its relay route and
/// one-time code as a waiting room and gets a 6-digit PIN that expires; supporters list the
/// waiting rooms and trade a PIN for the route and code.
/// </summary>
internal static class QuickSupportEndpoints
{
    private static readonly TimeSpan PinLifetime = TimeSpan.FromMinutes(30);

    public static void MapQuickSupport(this WebApplication app)
    {
        var gate = new object();
        var rooms = new List<Room>();

        app.MapPost("/quick-support/v1/rooms", (RegisterRequest request) =>
        {
            if (request.RouteId is not { Length: 22 } || string.IsNullOrWhiteSpace(request.AccessCode))
            {
                return Results.BadRequest();
            }

            lock (gate)
            {
                var now = DateTimeOffset.UtcNow;
                rooms.RemoveAll(room => room.ExpiresAtUtc <= now);
                var room = rooms.Find(candidate => candidate.RouteId == request.RouteId);
                if (room is not null && room.AccessCode != request.AccessCode)
                {
                    return Results.Conflict();
                }

                // A web request joins this room when the link's secret matches the one it was
                // first registered with; a room it was joined to before is replaced.
                var requestId = string.IsNullOrWhiteSpace(request.WebRequestId)
                    ? room?.RequestId ?? Guid.NewGuid().ToString("N")
                    : request.WebRequestId.Trim();
                var other = rooms.Find(candidate => candidate.RequestId == requestId && candidate != room);
                if (other is not null)
                {
                    if (other.WebSecret != request.WebSecret)
                    {
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    }

                    rooms.Remove(other);
                }

                var created = room is null;
                if (created)
                {
                    string pin;
                    do
                    {
                        pin = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                    }
                    while (rooms.Exists(candidate => candidate.PinCode == pin));
                    room = new Room(request.RouteId, request.AccessCode, pin, now, now + PinLifetime);
                    rooms.Add(room);
                }

                room!.RequestId = requestId;
                room.WebSecret = request.WebSecret ?? room.WebSecret;
                room.RequesterName = request.DisplayName ?? string.Empty;
                room.MachineName = request.MachineName ?? string.Empty;
                var result = new RegistrationResult(
                    room.RequestId, room.PinCode, room.DisplayPin, room.RouteId, room.RequesterName,
                    room.MachineName, room.Note, room.ExpiresAtUtc);
                return created ? Results.Created((string?)null, result) : Results.Ok(result);
            }
        });

        app.MapGet("/quick-support/v1/requests", () =>
        {
            lock (gate)
            {
                var now = DateTimeOffset.UtcNow;
                rooms.RemoveAll(room => room.ExpiresAtUtc <= now);
                return Results.Ok(new
                {
                    requests = rooms.Select(room => new QueueItem(
                        room.RequestId, room.RequesterName, room.MachineName, room.Note, "ready",
                        "****" + room.PinCode[4..], room.CreatedAtUtc, room.ExpiresAtUtc)).ToArray()
                });
            }
        });

        app.MapPost("/quick-support/v1/resolve", (ResolveRequest request) =>
        {
            lock (gate)
            {
                var now = DateTimeOffset.UtcNow;
                var room = rooms.Find(candidate => candidate.PinCode == request.Pin && candidate.ExpiresAtUtc > now &&
                    (request.RequestId is null || candidate.RequestId == request.RequestId));
                if (room is null)
                {
                    return Results.NotFound();
                }

                return Results.Ok(new ResolvedSession(
                    room.RequestId, room.PinCode, room.DisplayPin, room.RouteId, room.AccessCode,
                    room.RequesterName, room.MachineName, room.Note, room.ExpiresAtUtc));
            }
        });
    }

    private sealed record RegisterRequest(
        string? RouteId, string? AccessCode, string? DisplayName, string? MachineName,
        string? FcmToken, string? WebRequestId, string? WebSecret);

    private sealed record ResolveRequest(string? Pin, string? RequestId);

    private sealed record RegistrationResult(
        string RequestId, string PinCode, string DisplayPin, string RouteId, string RequesterName,
        string MachineName, string Note, DateTimeOffset ExpiresAtUtc);

    private sealed record QueueItem(
        string RequestId, string RequesterName, string MachineName, string Note, string Status,
        string MaskedPin, DateTimeOffset CreatedAtUtc, DateTimeOffset ExpiresAtUtc);

    private sealed record ResolvedSession(
        string RequestId, string PinCode, string DisplayPin, string RouteId, string AccessCode,
        string RequesterName, string MachineName, string Note, DateTimeOffset ExpiresAtUtc);

    private sealed class Room(string routeId, string accessCode, string pinCode, DateTimeOffset createdAtUtc, DateTimeOffset expiresAtUtc)
    {
        public string RouteId { get; } = routeId;

        public string AccessCode { get; } = accessCode;

        public string PinCode { get; } = pinCode;

        public string DisplayPin => PinCode[..3] + " " + PinCode[3..];

        public DateTimeOffset CreatedAtUtc { get; } = createdAtUtc;

        public DateTimeOffset ExpiresAtUtc { get; } = expiresAtUtc;

        public string RequestId { get; set; } = string.Empty;

        public string? WebSecret { get; set; }

        public string RequesterName { get; set; } = string.Empty;

        public string MachineName { get; set; } = string.Empty;

        public string Note => string.Empty;
    }
}
