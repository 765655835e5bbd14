using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using RemoteSupport.Core.Contracts;

namespace RemoteSupport.App.Services;

/// <summary>
/// Checks the management server for a newer agent, downloads it beside the running executable,
/// verifies its size and SHA-256 against the manifest, swaps it in and restarts into it.
/// </summary>
public sealed class AutoUpdateService
{
    /// <summary>
    /// Resolved against the management server URI, like the manage/v1 API.
    /// </summary>
    internal const string ManifestPath = "manage/v1/agent-updates/latest";

    private const string StagedFileSuffix = ".update.part";
    private const string ReplacedFileSuffix = ".update.old";
    private const int MaxManifestBytes = 64 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8
    };

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static Version NormalizeVersion(Version version)
        => new(Math.Max(0, version.Major), Math.Max(0, version.Minor), Math.Max(0, version.Build));

    /// <summary>
    /// Both sides are read like "v1.2.3" or "1.2.3-beta"; an unreadable side means no update.
    /// </summary>
    public static bool IsNewerVersionAvailable(string currentVersion, string latestVersion)
        => TryParseVersion(currentVersion, out var current)
            && TryParseVersion(latestVersion, out var latest)
            && latest > current;

    /// <summary>
    /// Only a single-file executable carries the whole app, so only it can be replaced in place;
    /// a run through dotnet or from a build folder is not updated.
    /// </summary>
    public static bool IsRunningSelfContainedExecutable(out string executablePath)
    {
        executablePath = Environment.ProcessPath ?? string.Empty;
        return executablePath.Length > 0
            && File.Exists(executablePath)
            && !string.Equals(Path.GetFileNameWithoutExtension(executablePath), "dotnet", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(typeof(AutoUpdateService).Assembly.Location);
    }

    /// <summary>
    /// Removes what an earlier update left beside the executable: an interrupted download and the
    /// replaced executable, which can only be deleted once its process has exited.
    /// </summary>
    public static void CleanupStaleUpdateFilesBestEffort()
    {
        if (Environment.ProcessPath is not { Length: > 0 } executablePath)
        {
            return;
        }

        foreach (var path in new[] { executablePath + StagedFileSuffix, executablePath + ReplacedFileSuffix })
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // The previous process may still hold the file; the next start tries again.
            }
        }
    }

    public async Task<AutoUpdateCheckResult> CheckForUpdateAsync(Uri serverUri, Version currentVersion, CancellationToken cancellationToken)
    {
        currentVersion = NormalizeVersion(currentVersion);
        try
        {
            using var response = await _httpClient.GetAsync(new Uri(serverUri, ManifestPath), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent)
            {
                return new AutoUpdateCheckResult(AutoUpdateCheckOutcome.ManifestUnavailable, currentVersion, null, null);
            }

            if (!response.IsSuccessStatusCode)
            {
                return new AutoUpdateCheckResult(AutoUpdateCheckOutcome.Error, currentVersion, null, null,
                    $"업데이트 서버가 요청을 거절했습니다. (HTTP {(int)response.StatusCode})");
            }

            if (response.Content.Headers.ContentLength > MaxManifestBytes)
            {
                throw new InvalidDataException("The update manifest is too large.");
            }

            var manifest = JsonSerializer.Deserialize<AgentUpdateManifestDto>(
                await response.Content.ReadAsByteArrayAsync(cancellationToken), JsonOptions);
            if (manifest is null
                || !TryParseVersion(manifest.Version, out var latestVersion)
                || manifest.SizeBytes <= 0
                || !IsSha256Hex(manifest.Sha256)
                || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                throw new InvalidDataException("The update manifest is incomplete.");
            }

            return latestVersion > currentVersion
                ? new AutoUpdateCheckResult(AutoUpdateCheckOutcome.UpdateAvailable, currentVersion, latestVersion, manifest)
                : new AutoUpdateCheckResult(AutoUpdateCheckOutcome.UpToDate, currentVersion, latestVersion, null);
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            || exception is JsonException
            || exception is InvalidDataException
            || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new AutoUpdateCheckResult(AutoUpdateCheckOutcome.Error, currentVersion, null, null,
                $"업데이트 서버를 확인하지 못했습니다: {exception.Message}");
        }
    }

    /// <summary>
    /// Streams the file to <paramref name="destinationPath"/> while hashing it. Anything longer or
    /// shorter than the manifest's size, or with another SHA-256, is deleted and refused.
    /// </summary>
    public async Task DownloadAndVerifyInstallerAsync(
        Uri serverUri,
        AgentUpdateManifestDto manifest,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // The download URL may be relative to the management server or absolute.
        var downloadUri = new Uri(serverUri, manifest.DownloadUrl);
        try
        {
            using (var response = await _httpClient.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    if (total > manifest.SizeBytes)
                    {
                        throw new InvalidDataException("The downloaded update is larger than its manifest says.");
                    }

                    hash.AppendData(buffer, 0, read);
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }

                if (total != manifest.SizeBytes)
                {
                    throw new InvalidDataException("The downloaded update is shorter than its manifest says.");
                }

                if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The downloaded update does not match the SHA-256 of its manifest.");
                }

                await destination.FlushAsync(cancellationToken);
            }
        }
        catch
        {
            try
            {
                File.Delete(destinationPath);
            }
            catch (Exception cleanupException) when (cleanupException is IOException || cleanupException is UnauthorizedAccessException)
            {
            }

            throw;
        }
    }

    /// <summary>
    /// A running executable cannot be overwritten on Windows but can be renamed, so it is moved
    /// aside and the verified file takes its name. A permanent installed copy elsewhere is
    /// refreshed too, so the logon entry starts the new version.
    /// </summary>
    public static void ApplyVerifiedInstallerInPlace(string stagedPath, string executablePath, string? permanentExecutablePath)
    {
        var replacedPath = executablePath + ReplacedFileSuffix;
        File.Move(executablePath, replacedPath, overwrite: true);
        try
        {
            File.Move(stagedPath, executablePath);
        }
        catch
        {
            File.Move(replacedPath, executablePath, overwrite: true);
            throw;
        }

        if (permanentExecutablePath is not null
            && File.Exists(permanentExecutablePath)
            && !string.Equals(Path.GetFullPath(permanentExecutablePath), Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(executablePath, permanentExecutablePath, overwrite: true);
        }
    }

    /// <summary>
    /// The new process waits for this one to exit before taking the single-instance lock. One
    /// that was running hidden comes back in the tray.
    /// </summary>
    public static void LaunchUpdatedProcess(string executablePath, int currentProcessId, bool startInBackground)
    {
        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty
        };
        startInfo.ArgumentList.Add(AppLaunchOptions.WaitForUpdatePidArgument);
        startInfo.ArgumentList.Add(currentProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (startInBackground)
        {
            startInfo.ArgumentList.Add(AppLaunchOptions.BackgroundArgument);
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The updated agent did not start.");
    }

    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        var trimmed = (text ?? string.Empty).Trim().TrimStart('v', 'V');
        var suffix = trimmed.IndexOfAny(['-', '+', ' ']);
        if (suffix >= 0)
        {
            trimmed = trimmed[..suffix];
        }

        if (!Version.TryParse(trimmed.Contains('.') ? trimmed : trimmed + ".0", out var parsed))
        {
            return false;
        }

        version = NormalizeVersion(parsed);
        return true;
    }

    private static bool IsSha256Hex(string? value)
        => value is not null && value.Trim().Length == 64 && value.Trim().All(Uri.IsHexDigit);
}
