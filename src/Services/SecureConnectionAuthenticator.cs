using System.Text.Json.Serialization;
using RemoteSupport.App.Models;

namespace RemoteSupport.App.Services;

/// <summary>
/// Describes the human operator attached to a direct session.
/// </summary>
public sealed record OperatorIdentity(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string DisplayName,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string DeviceFingerprint);

/// <summary>
/// Carries the information the host must present through out-of-band channels.
/// </summary>
public sealed record HostInvitation(
    string AccessCode,
    string DisplayCode,
    DateTimeOffset ExpiresAt,
    int Port,
    IReadOnlyList<System.Net.IPAddress> LanAddresses,
    string CertificateThumbprint)
{
    /// <summary>
    /// Not positional: when omitted from an initializer it holds the enum's default (zero) value.
    /// </summary>
    public SessionTransportKind TransportKind { get; init; }

    /// <summary>
    /// Nullable and optional; stays null unless an initializer or with-expression sets it.
    /// </summary>
    public string? RelayRouteId { get; init; }
}

/// <summary>
/// Represents one incoming support session awaiting a human approval decision.
/// </summary>
public sealed record HostApprovalRequest(
    Guid RequestId,
    OperatorIdentity Operator,
    SessionPermissions RequestedPermissions,
    System.Net.IPEndPoint RemoteEndPoint);

/// <summary>
/// Carries the host's final approval state and session identifier back to the accepted socket.
/// </summary>
public sealed record OperatorConnectionResult(
    bool Approved,
    Guid SessionId,
    SessionPermissions GrantedPermissions,
    string Reason);
