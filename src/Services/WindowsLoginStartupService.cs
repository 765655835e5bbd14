using System.IO;
using System.Security;
using Microsoft.Win32;

namespace RemoteSupport.App.Services;

/// <summary>
/// The per-user logon start entry (HKCU Run key). The entry starts the app with --windows-logon;
/// an enrolled device's entry adds --background so it starts in the tray.
/// </summary>
public sealed class WindowsLoginStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "RemoteSupport";

    private readonly string _executablePath;

    private WindowsLoginStartupService(string executablePath)
    {
        _executablePath = executablePath;
    }

    public static WindowsLoginStartupService CreateForCurrentProcess()
    {
        return new WindowsLoginStartupService(
            Environment.ProcessPath ?? throw new InvalidOperationException("The executable path of this process is unknown."));
    }

    public string ExpectedCommand => BuildCommand(_executablePath, background: false);

    public string? GetRegisteredCommand()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return key?.GetValue(RunValueName) as string;
    }

    /// <summary>
    /// A null or blank command removes the entry.
    /// </summary>
    public void SetRegisteredCommand(string? command)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (string.IsNullOrWhiteSpace(command))
        {
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(RunValueName, command, RegistryValueKind.String);
        }
    }

    public void SetEnabled(bool enabled)
    {
        SetRegisteredCommand(enabled ? ExpectedCommand : null);
    }

    /// <summary>
    /// True when the entry starts this executable, in the foreground or in the tray.
    /// </summary>
    public bool IsEnabledForCurrentExecutable()
    {
        var registered = GetRegisteredCommand();
        return string.Equals(registered, ExpectedCommand, StringComparison.OrdinalIgnoreCase)
            || string.Equals(registered, BuildCommand(_executablePath, background: true), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Where an enrolled device keeps its copy of the app, so it keeps starting after the
    /// downloaded file is deleted: %LOCALAPPDATA%\Programs\RemoteSupport\.
    /// </summary>
    public static string? TryGetDefaultPermanentExecutablePath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var fileName = Path.GetFileName(Environment.ProcessPath);
        if (string.IsNullOrEmpty(localAppData) || string.IsNullOrEmpty(fileName))
        {
            return null;
        }

        return Path.Combine(localAppData, "Programs", "RemoteSupport", fileName);
    }

    /// <summary>
    /// Copies the executable (this process's when null) to the permanent path and registers it to
    /// start in the tray at logon. Failures are logged and reported as false.
    /// </summary>
    public static bool TryEnableBackgroundTrayStartup(string? executablePath = null)
    {
        try
        {
            var source = executablePath ?? Environment.ProcessPath;
            if (string.IsNullOrEmpty(source))
            {
                return false;
            }

            var target = TryGetDefaultPermanentExecutablePath() ?? source;
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, overwrite: true);
            }

            new WindowsLoginStartupService(target).SetRegisteredCommand(BuildCommand(target, background: true));
            return true;
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException
            || exception is SecurityException)
        {
            AgentDiagnosticsLog.WriteException("startup", exception, "Background tray startup could not be registered.");
            return false;
        }
    }

    private static string BuildCommand(string executablePath, bool background)
    {
        return background
            ? $"\"{executablePath}\" {AppLaunchOptions.WindowsLogonArgument} {AppLaunchOptions.BackgroundArgument}"
            : $"\"{executablePath}\" {AppLaunchOptions.WindowsLogonArgument}";
    }
}
