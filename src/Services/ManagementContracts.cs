/*
 * Holds the payload records exchanged during enrollment, metadata updates and heartbeats. Each
 * record's Normalize returns a new copy and leaves the original unchanged. Text fields pass
 * through ManagementContractValidation.NormalizeText with per-field length limits and a required
 * flag, and the boolean is copied as is. The enrollment code ticket is different: it normalizes
 * its code and converts its expiry to UTC in the constructor, and it hides the code when
 * formatted.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteSupport.App.Services;

public sealed record ManagementEnrollmentCodeTicket
{
    /// <summary>
    /// The code goes through ManagementEnrollmentCode.Normalize at construction, so every ticket
    /// holds the normalized form.
    /// </summary>
    public ManagementEnrollmentCodeTicket(
        string code,
        DateTimeOffset expiresAtUtc)
    {
        Code = ManagementEnrollmentCode.Normalize(code);
        ExpiresAtUtc = expiresAtUtc.ToUniversalTime();
    }

    public string Code { get; }

    public DateTimeOffset ExpiresAtUtc { get; }

    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise print Code, and shows only
    /// the expiry.
    /// </summary>
    public override string ToString()
    {
        return $"ManagementEnrollmentCodeTicket {{ Code = [REDACTED], ExpiresAtUtc = {ExpiresAtUtc:O} }}";
    }
}

public sealed record ManagementDeviceIdentity(
    string DeviceName,
    string? SiteName,
    string? GroupName,
    string AgentVersion,
    string OperatingSystem,
    bool? SupportsUnattended = null)
{
    /// <summary>
    /// Only DeviceName is required. The limits are 120 for the device, site and group names, 64 for
    /// the version and 160 for the operating system.
    /// </summary>
    public ManagementDeviceIdentity Normalize()
    {
        return new ManagementDeviceIdentity(
            ManagementContractValidation.NormalizeText(
                DeviceName,
                120,
                required: true),
            ManagementContractValidation.NormalizeText(
                SiteName,
                120,
                required: false),
            ManagementContractValidation.NormalizeText(
                GroupName,
                120,
                required: false),
            ManagementContractValidation.NormalizeText(
                AgentVersion,
                64,
                required: false),
            ManagementContractValidation.NormalizeText(
                OperatingSystem,
                160,
                required: false),
            SupportsUnattended);
    }
}

public sealed record ManagementEnrollmentDefaults(
    string? DeviceName,
    string? SiteName,
    string? GroupName)
{
    /// <summary>
    /// All three fields are optional, with the same 120 limit that enrollment identities use.
    /// </summary>
    public ManagementEnrollmentDefaults Normalize()
    {
        return new ManagementEnrollmentDefaults(
            ManagementContractValidation.NormalizeText(
                DeviceName,
                120,
                required: false),
            ManagementContractValidation.NormalizeText(
                SiteName,
                120,
                required: false),
            ManagementContractValidation.NormalizeText(
                GroupName,
                120,
                required: false));
    }
}

public sealed record ManagementDeviceMetadataUpdate(
    string DeviceName,
    string? SiteName,
    string? GroupName)
{
    /// <summary>
    /// Uses the same limits as ManagementDeviceIdentity, and a device name must again be present.
    /// </summary>
    public ManagementDeviceMetadataUpdate Normalize()
    {
        return new ManagementDeviceMetadataUpdate(
            ManagementContractValidation.NormalizeText(
                DeviceName,
                120,
                required: true),
            ManagementContractValidation.NormalizeText(
                SiteName,
                120,
                required: false),
            ManagementContractValidation.NormalizeText(
                GroupName,
                120,
                required: false));
    }
}

public sealed record ManagementHeartbeatMetadata(
    string? DeviceName,
    string AgentVersion,
    string OperatingSystem,
    bool? SupportsUnattended = null)
{
    public ManagementHeartbeatMetadata Normalize()
    {
        // A null DeviceName stays null and skips NormalizeText, so a heartbeat can omit the name
        // without it being treated as a value. A non-null name goes through the optional check.
        return new ManagementHeartbeatMetadata(
            DeviceName is null
                ? null
                : ManagementContractValidation.NormalizeText(
                    DeviceName,
                    120,
                    required: false),
            ManagementContractValidation.NormalizeText(
                AgentVersion,
                64,
                required: false),
            ManagementContractValidation.NormalizeText(
                OperatingSystem,
                160,
                required: false),
            SupportsUnattended);
    }
}
