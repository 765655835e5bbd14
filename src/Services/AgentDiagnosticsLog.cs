/*
 * Appends diagnostic entries to a per-user log file under local application data, or to a
 * caller-given path. Each entry carries a UTC timestamp, a short assembly version and a category.
 * Events are written as one line, while exception entries also include stack traces. Both entry
 * kinds pass through WriteLineCore, which rotates the file into a single ".1" archive under a lock
 * and swallows every failure.
 */
using System.IO;
using System.Text;

namespace RemoteSupport.App.Services;

internal static class AgentDiagnosticsLog
{
    /// <summary>
    /// 256 KiB. The size is checked before appending, so a file can exceed the limit by one entry,
    /// and each rotation overwrites the previous archive.
    /// </summary>
    public const int MaxLogFileBytes = 262_144;
    /// <summary>
    /// Serializes rotation and appending within this process.
    /// </summary>
    private static readonly object Gate = new();

    public static string DefaultLogFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RemoteSupport",
        "agent-diagnostics.log");

    public static void WriteEvent(string category, string message, string? customLogPath = null)
    {
        // An entry is skipped only when both category and message are blank.
        if (string.IsNullOrWhiteSpace(category) && string.IsNullOrWhiteSpace(message))
            return;

        WriteLineCore(
            $"[{DateTimeOffset.UtcNow:O}] [{GetDisplayVersion()}] [{category}] {SanitizeSingleLine(message)}",
            customLogPath);
    }

    public static void WriteException(
        string category,
        Exception exception,
        string? context = null,
        string? customLogPath = null)
    {
        // With no exception, any context is still recorded as a plain event.
        if (exception is null)
        {
            if (!string.IsNullOrWhiteSpace(context))
                WriteEvent(category, context, customLogPath);

            return;
        }

        var builder = new StringBuilder(512);
        builder.Append('[').Append(DateTimeOffset.UtcNow.ToString("O")).Append("] [")
            .Append(GetDisplayVersion()).Append("] [")
            .Append(category).Append("] ");
        // Context and messages are flattened to one line, but stack traces keep their line breaks,
        // so an exception entry spans several lines.
        if (!string.IsNullOrWhiteSpace(context))
            builder.Append(SanitizeSingleLine(context)).Append(" | ");

        builder.Append(exception.GetType().FullName)
            .Append(": ")
            .AppendLine(SanitizeSingleLine(exception.Message));

        if (!string.IsNullOrWhiteSpace(exception.StackTrace))
            builder.AppendLine(exception.StackTrace.TrimEnd());

        if (exception.InnerException is not null)
        {
            builder.Append("  ---> ")
                .Append(exception.InnerException.GetType().FullName)
                .Append(": ")
                .AppendLine(SanitizeSingleLine(exception.InnerException.Message));
            if (!string.IsNullOrWhiteSpace(exception.InnerException.StackTrace))
                builder.AppendLine(exception.InnerException.StackTrace.TrimEnd());
        }

        // Trimming removes the trailing newline from AppendLine, so the entry ends with exactly
        // the one newline that WriteLineCore adds.
        WriteLineCore(builder.ToString().TrimEnd(), customLogPath);
    }

    private static void WriteLineCore(string entry, string? customLogPath)
    {
        try
        {
            var logFilePath = string.IsNullOrWhiteSpace(customLogPath)
                ? DefaultLogFilePath
                : customLogPath;
            var directory = Path.GetDirectoryName(logFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            lock (Gate)
            {
                try
                {
                    var existing = new FileInfo(logFilePath);
                    // Example: a log that has reached 262,144 bytes is moved to
                    // "agent-diagnostics.log.1", and the new entry starts a fresh file.
                    if (existing.Exists && existing.Length >= MaxLogFileBytes)
                    {
                        var archivedPath = logFilePath + ".1";
                        File.Move(logFilePath, archivedPath, overwrite: true);
                    }
                }
                catch
                {
                    // Nonessential rotation must not prevent an active diagnostic append.
                }

                File.AppendAllText(logFilePath, entry + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Diagnostics are intentionally best-effort and must never throw from the agent.
        }
    }

    private static string SanitizeSingleLine(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // "\r\n" is replaced first so the pair becomes one space, not two.
        return value
            .Replace("\r\n", " ")
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
    }
    /// <summary>
    /// An undefined Build component is -1, and Math.Max turns it into 0; for example, 2.3 with no
    /// build yields "v2.3.0".
    /// </summary>
    private static string GetDisplayVersion()
    {
        var version = typeof(AgentDiagnosticsLog).Assembly.GetName().Version;
        return version is null
            ? "v1.1.2"
            : $"v{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }
}
