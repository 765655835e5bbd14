/*
 * Reports one update check: its outcome and the running version, plus the latest version, manifest
 * and error message when known.
 */
namespace RemoteSupport.Core.Contracts;

public enum AutoUpdateCheckOutcome
{
    UpToDate,
    UpdateAvailable,
    ManifestUnavailable,
    Error,
}

public sealed record AutoUpdateCheckResult(
    AutoUpdateCheckOutcome Outcome,
    Version CurrentVersion,
    Version? LatestVersion,
    AgentUpdateManifestDto? Manifest,
    string? ErrorMessage = null);
