/*
 * Stores the management client configuration in a per-user file. Save builds a JSON document
 * holding the plaintext credentials, encrypts it with Windows DPAPI for the current user plus
 * fixed extra entropy, writes it to a temporary file and moves that over the target. Load reverses
 * these steps and rebuilds the configuration. A file that fails to read, decrypt, parse or
 * validate with one of the listed exception types comes back as a recovered-invalid result instead
 * of throwing. Both methods zero their plaintext and ciphertext buffers afterwards.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteSupport.App.Services;

public sealed class ManagementSettingsStore
{
    /// <summary>
    /// Load rejects any file whose schemaVersion differs, so raising this makes earlier files load
    /// as invalid rather than being migrated.
    /// </summary>
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Passed to both Protect and Unprotect; changing it makes every existing file fail decryption
    /// and load as invalid.
    /// </summary>
    private static readonly byte[] OptionalEntropy = Encoding.UTF8.GetBytes("RemoteSupport.Management.v1");
    /// <summary>
    /// Web defaults read property names case-insensitively, and MaxDepth caps nesting while parsing
    /// the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 12,
        WriteIndented = false
    };

    private readonly string _filePath;

    public ManagementSettingsStore(string? filePath = null)
    {
        // Without an explicit path, the file goes under the user's local application data folder.
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RemoteSupport",
            "management.dat");
    }

    public string FilePath => _filePath;

    public void Save(ManagementClientConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // The checked cast truncates the heartbeat to whole seconds, so 90.7 s is stored as 90. An
        // interval beyond int range throws OverflowException before anything is written.
        var document = new PersistedSettings(
            CurrentSchemaVersion,
            configuration.ServerUri.AbsoluteUri,
            configuration.OperatorCredential?.DangerousGetPlaintext(),
            configuration.DeviceEnrollment is null
                ? null
                : new PersistedDeviceEnrollment(
                    configuration.DeviceEnrollment.DeviceId,
                    configuration.DeviceEnrollment.Credential.DangerousGetPlaintext(),
                    configuration.DeviceEnrollment.EnrolledAtUtc,
                    checked((int)configuration.DeviceEnrollment.HeartbeatInterval.TotalSeconds)));

        var directory = Path.GetDirectoryName(_filePath);
        // GetDirectoryName returns null for a root path such as "C:\".
        if (directory is null)
        {
            throw new InvalidOperationException("The management settings path does not have a parent directory.");
        }

        Directory.CreateDirectory(directory);
        byte[]? payload = null;
        byte[]? encrypted = null;
        // The temporary file sits in the target's directory so the move stays within one volume.
        // The GUID keeps concurrent saves from sharing a temporary name.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(_filePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            payload = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
            encrypted = ProtectedData.Protect(payload, OptionalEntropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(temporaryPath, encrypted);
            // Until this move succeeds, a failed write leaves the previous settings file
            // untouched.
            File.Move(temporaryPath, _filePath, overwrite: true);
        }
        finally
        {
            if (payload is not null)
            {
                CryptographicOperations.ZeroMemory(payload);
            }

            if (encrypted is not null)
            {
                CryptographicOperations.ZeroMemory(encrypted);
            }

            try
            {
                // After a successful move the temporary path no longer exists and this does
                // nothing. After a failure it removes the partial file.
                File.Delete(temporaryPath);
            }
            catch (Exception cleanupException) when (
                cleanupException is IOException
                || cleanupException is UnauthorizedAccessException)
            {
                // The atomic move has either completed or the write already failed. Secret
                // buffers are always scrubbed before temporary-file cleanup.
            }
        }
    }

    public ManagementSettingsLoadResult Load()
    {
        if (!File.Exists(_filePath))
        {
            // A missing file means nothing is configured yet, which is distinct from recovering
            // from a damaged file.
            return new ManagementSettingsLoadResult(Configuration: null, RecoveredFromInvalidFile: false);
        }

        byte[]? encrypted = null;
        byte[]? payload = null;
        try
        {
            encrypted = File.ReadAllBytes(_filePath);
            // This succeeds only for the same Windows user and the same entropy. Otherwise it
            // throws CryptographicException, which is caught below.
            payload = ProtectedData.Unprotect(encrypted, OptionalEntropy, DataProtectionScope.CurrentUser);
            // A file containing the JSON literal null deserializes to a null document, which the
            // check below treats as unsupported.
            var document = JsonSerializer.Deserialize<PersistedSettings>(payload, JsonOptions);
            if (document is null
                || document.SchemaVersion != CurrentSchemaVersion
                || !Uri.TryCreate(document.ServerUrl, UriKind.Absolute, out var serverUri))
            {
                return InvalidResult("The management settings file has an unsupported format.");
            }

            // The same checks as on first entry apply: a credential or enrollment that would be
            // refused now makes the whole file invalid.
            var operatorCredential = string.IsNullOrWhiteSpace(document.OperatorCredential)
                ? null
                : ManagementCredential.FromPlaintext(document.OperatorCredential);
            var enrollment = document.Device is null
                ? null
                : new ManagementDeviceEnrollment(
                    document.Device.DeviceId,
                    ManagementCredential.FromPlaintext(document.Device.Credential),
                    document.Device.EnrolledAtUtc,
                    TimeSpan.FromSeconds(document.Device.HeartbeatIntervalSeconds));
            return new ManagementSettingsLoadResult(
                new ManagementClientConfiguration(serverUri, operatorCredential, enrollment),
                RecoveredFromInvalidFile: false);
        }
        catch (Exception exception) when (
            exception is CryptographicException
            || exception is JsonException
            || exception is ArgumentException
            || exception is IOException
            || exception is UnauthorizedAccessException)
        {
            // Only the exception types listed above become an invalid result. Any other exception
            // propagates to the caller.
            return InvalidResult(exception.Message);
        }
        finally
        {
            // The finally block also runs on the early returns, so the buffers are zeroed on every
            // exit path.
            if (payload is not null)
            {
                CryptographicOperations.ZeroMemory(payload);
            }

            if (encrypted is not null)
            {
                CryptographicOperations.ZeroMemory(encrypted);
            }
        }
    }

    public void Delete()
    {
        try
        {
            // File.Delete does not throw when the file itself is absent. Only a missing directory
            // raises the exception caught here.
            File.Delete(_filePath);
        }
        catch (DirectoryNotFoundException)
        {
            // Deleting an already-absent management configuration is idempotent.
        }
    }

    /// <summary>
    /// Null Configuration together with RecoveredFromInvalidFile true lets callers tell a damaged
    /// file apart from an absent one.
    /// </summary>
    private static ManagementSettingsLoadResult InvalidResult(string message)
        => new(
            Configuration: null,
            RecoveredFromInvalidFile: true,
            ErrorMessage: message);

    /// <summary>
    /// Fixes the on-disk JSON shape through explicit property names, so renaming these properties
    /// does not change the file format.
    /// </summary>
    private sealed record PersistedSettings(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("serverUrl")] string ServerUrl,
        [property: JsonPropertyName("operatorCredential")] string? OperatorCredential,
        [property: JsonPropertyName("device")] PersistedDeviceEnrollment? Device);

    private sealed record PersistedDeviceEnrollment(
        [property: JsonPropertyName("deviceId")] string DeviceId,
        [property: JsonPropertyName("credential")] string Credential,
        [property: JsonPropertyName("enrolledAtUtc")] DateTimeOffset EnrolledAtUtc,
        [property: JsonPropertyName("heartbeatIntervalSeconds")] int HeartbeatIntervalSeconds);
}
