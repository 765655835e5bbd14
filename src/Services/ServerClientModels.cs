/*
 * Defines the JSON shapes exchanged with the support server for quick-support requests: the
 * registration result, the queue listing and the resolved session. JsonPropertyName maps each
 * property to its camelCase wire name. The queue item adds JsonIgnore display properties derived
 * from Status, Note and CreatedAtUtc, so they are computed on read and never serialized.
 */
using System.Text.Json.Serialization;

namespace RemoteSupport.App.Services;

public sealed record QuickSupportRegistrationResult(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("pinCode")] string PinCode,
    [property: JsonPropertyName("displayPin")] string DisplayPin,
    [property: JsonPropertyName("routeId")] string RouteId,
    [property: JsonPropertyName("requesterName")] string RequesterName,
    [property: JsonPropertyName("machineName")] string MachineName,
    [property: JsonPropertyName("note")] string Note,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc);

public sealed record QuickSupportQueueItem(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("requesterName")] string RequesterName,
    [property: JsonPropertyName("machineName")] string MachineName,
    [property: JsonPropertyName("note")] string Note,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("maskedPin")] string MaskedPin,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Status is compared case-insensitively, so "Ready" or "READY" also count; any other value,
    /// including null, is treated as still waiting.
    /// </summary>
    [JsonIgnore]
    public bool IsReady => string.Equals(Status, "ready", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The badge and the action button both branch on IsReady, so changing the ready test changes
    /// both labels together.
    /// </summary>
    [JsonIgnore]
    public string StatusBadgeText => IsReady ? "● 6자리 번호 대기 중" : "◌ 프로그램 실행 대기 중";

    [JsonIgnore]
    public string ActionButtonText => IsReady ? "선택 · 번호 입력" : "대기 중";

    /// <summary>
    /// A blank or whitespace Note drops the note segment: requester "A", machine "PC1" and an empty
    /// note give "A (PC1)", while the note "printer" gives "A · printer (PC1)".
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle => string.IsNullOrWhiteSpace(Note)
        ? RequesterName + " (" + MachineName + ")"
        : RequesterName + " · " + Note + " (" + MachineName + ")";

    /// <summary>
    /// The creation time is shifted to the machine's local time zone before 24-hour formatting, and
    /// the literal text after the time is copied unchanged.
    /// </summary>
    [JsonIgnore]
    public string RequestedAtText => CreatedAtUtc.ToLocalTime().ToString("HH:mm:ss 요청");
}

public sealed record QuickSupportQueueResponse(
    [property: JsonPropertyName("requests")] IReadOnlyList<QuickSupportQueueItem> Requests);

/// <summary>
/// Carries the same fields as the registration result plus AccessCode.
/// </summary>
public sealed record QuickSupportResolvedSession(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("pinCode")] string PinCode,
    [property: JsonPropertyName("displayPin")] string DisplayPin,
    [property: JsonPropertyName("routeId")] string RouteId,
    [property: JsonPropertyName("accessCode")] string AccessCode,
    [property: JsonPropertyName("requesterName")] string RequesterName,
    [property: JsonPropertyName("machineName")] string MachineName,
    [property: JsonPropertyName("note")] string Note,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc);
