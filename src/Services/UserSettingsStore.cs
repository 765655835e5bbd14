using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteSupport.App.Services;

/// <summary>
/// The user's startup and usability preferences. The options that only apply at Windows logon
/// are kept only while StartWithWindows is on.
/// </summary>
public sealed record UserStartupSettings
{
    private const int MaxOperatorDisplayNameLength = 100;

    public static UserStartupSettings Disabled { get; } = new();

    public bool StartWithWindows { get; init; }

    public bool StartHostAfterLogin { get; init; }

    public bool StartMinimized { get; init; }

    public SessionTransportKind AutoHostTransportKind { get; init; } = SessionTransportKind.InternetRelay;

    public string OperatorDisplayName { get; init; } = string.Empty;

    public RemoteViewPreference PreferredRemoteView { get; init; } = RemoteViewPreference.Fit;

    public UserStartupSettings Normalize()
    {
        var displayName = (OperatorDisplayName ?? string.Empty).Trim();
        return this with
        {
            StartHostAfterLogin = StartWithWindows && StartHostAfterLogin,
            StartMinimized = StartWithWindows && StartMinimized,
            AutoHostTransportKind = Enum.IsDefined(AutoHostTransportKind) ? AutoHostTransportKind : SessionTransportKind.InternetRelay,
            OperatorDisplayName = displayName.Length > MaxOperatorDisplayNameLength ? displayName[..MaxOperatorDisplayNameLength] : displayName,
            PreferredRemoteView = Enum.IsDefined(PreferredRemoteView) ? PreferredRemoteView : RemoteViewPreference.Fit
        };
    }
}

public sealed record UserSettingsLoadResult(UserStartupSettings Settings, bool RecoveredFromInvalidFile);

/// <summary>
/// Plain JSON beside the management file (%LOCALAPPDATA%\RemoteSupport); it holds no secrets.
/// </summary>
public sealed class UserSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _filePath;

    public UserSettingsStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RemoteSupport",
            "user-settings.json");
    }

    public string FilePath => _filePath;

    /// <summary>
    /// A missing file gives the disabled defaults. An unreadable one gives them too, flagged as
    /// recovered, so autostart is never taken from a damaged file.
    /// </summary>
    public UserSettingsLoadResult Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new UserSettingsLoadResult(UserStartupSettings.Disabled, RecoveredFromInvalidFile: false);
            }

            var settings = JsonSerializer.Deserialize<UserStartupSettings>(File.ReadAllBytes(_filePath), JsonOptions)
                ?? throw new JsonException("The settings file is empty.");
            return new UserSettingsLoadResult(settings.Normalize(), RecoveredFromInvalidFile: false);
        }
        catch (Exception exception) when (
            exception is JsonException
            || exception is IOException
            || exception is UnauthorizedAccessException
            || exception is NotSupportedException)
        {
            return new UserSettingsLoadResult(UserStartupSettings.Disabled, RecoveredFromInvalidFile: true);
        }
    }

    public void Save(UserStartupSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var directory = Path.GetDirectoryName(_filePath)
            ?? throw new InvalidOperationException("The user settings path does not have a parent directory.");
        Directory.CreateDirectory(directory);
        // Written beside the target and moved over it, as the management store does, so readers
        // never see a partly written file.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(_filePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(settings.Normalize(), JsonOptions));
            File.Move(temporaryPath, _filePath, overwrite: true);
        }
        finally
        {
            try
            {
                File.Delete(temporaryPath);
            }
            catch (Exception cleanupException) when (
                cleanupException is IOException
                || cleanupException is UnauthorizedAccessException)
            {
            }
        }
    }
}
