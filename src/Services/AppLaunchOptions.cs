/*
 * Turns the process command line into an immutable set of launch options. Parse walks the
 * arguments once, picking out flags, options given as "--option value" or "--option=value", and a
 * quick-support protocol URI whose query supplies the request id, secret and requester name.
 * TryReadOptionValue matches options and may advance the shared loop index to consume a value.
 * Every string value passes through NullIfWhiteSpace, so blank values become null and the rest are
 * trimmed. A later occurrence of an option overwrites an earlier one.
 */
using System.Globalization;

namespace RemoteSupport.App.Services;

public sealed record AppLaunchOptions(bool StartedAtWindowsLogon)
{
    public const string WindowsLogonArgument = "--windows-logon";
    public const string BackgroundArgument = "--background";
    public const string EnrollArgument = "--enroll";
    public const string DeviceNameArgument = "--name";
    public const string SiteArgument = "--site";
    public const string GroupArgument = "--group";
    public const string ServerArgument = "--server";
    public const string WaitForUpdatePidArgument = "--wait-for-update-pid";

    public bool StartInBackground { get; init; }
    public string? EnrollmentCode { get; init; }
    public string? DeviceName { get; init; }
    public string? SiteName { get; init; }
    public string? GroupName { get; init; }
    public string? ServerUrl { get; init; }
    public int? WaitForUpdateProcessId { get; init; }
    public string? QuickSupportRequestId { get; init; }
    public string? QuickSupportWebSecret { get; init; }
    public string? QuickSupportRequesterName { get; init; }

    /// <summary>
    /// True when EnrollmentCode holds non-blank text.
    /// </summary>
    public bool HasEnrollmentRequest => !string.IsNullOrWhiteSpace(EnrollmentCode);
    /// <summary>
    /// A secret by itself does not count; a request id or a requester name is needed.
    /// </summary>
    public bool HasQuickSupportUri => !string.IsNullOrWhiteSpace(QuickSupportRequestId)
        || !string.IsNullOrWhiteSpace(QuickSupportRequesterName);

    public static AppLaunchOptions Parse(IEnumerable<string>? arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // Index-based access is needed because option values are read by moving the index forward.
        // An existing read-only list is used as is, and any other sequence is copied once into an
        // array.
        var argumentList = arguments as IReadOnlyList<string> ?? arguments.ToArray();
        var startedAtWindowsLogon = false;
        var background = false;
        string? enrollmentCode = null;
        string? deviceName = null;
        string? siteName = null;
        string? groupName = null;
        string? serverUrl = null;
        int? waitForUpdateProcessId = null;
        string? qsRequestId = null;
        string? qsSecret = null;
        string? qsRequester = null;

        for (var index = 0; index < argumentList.Count; index++)
        {
            var argument = argumentList[index];
            if (string.IsNullOrWhiteSpace(argument))
            {
                continue;
            }

            // A URI in the quick-support scheme carries its data in the query string. If it does
            // not parse as an absolute URI, it falls through to the option checks.
            if (argument.StartsWith(QuickSupportLocalLoopbackServer.UriScheme + "://", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(argument, UriKind.Absolute, out var protocolUri))
            {
                var pairs = protocolUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
                foreach (var pair in pairs)
                {
                    // Splitting at the first '=' only keeps any later '=' inside the value. For
                    // "?requestId=a%3Db&name=Ann", requestId becomes "a=b" and the requester
                    // becomes "Ann". Unknown keys are ignored, and a repeated key keeps its last
                    // value.
                    var kv = pair.Split('=', 2);
                    var key = Uri.UnescapeDataString(kv[0]);
                    var val = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : string.Empty;
                    if (string.Equals(key, "requestId", StringComparison.OrdinalIgnoreCase))
                        qsRequestId = NullIfWhiteSpace(val);
                    else if (string.Equals(key, "secret", StringComparison.OrdinalIgnoreCase))
                        qsSecret = NullIfWhiteSpace(val);
                    else if (string.Equals(key, "name", StringComparison.OrdinalIgnoreCase))
                        qsRequester = NullIfWhiteSpace(val);
                }
                continue;
            }

            if (string.Equals(argument, WindowsLogonArgument, StringComparison.OrdinalIgnoreCase))
            {
                startedAtWindowsLogon = true;
                continue;
            }

            if (string.Equals(argument, BackgroundArgument, StringComparison.OrdinalIgnoreCase))
            {
                background = true;
                continue;
            }

            // A bare option as the last argument gives a null value, which clears any earlier
            // code. Otherwise the following argument is taken as the value whatever it looks like,
            // so "--enroll --background" yields the code "--background".
            if (TryReadOptionValue(argumentList, ref index, EnrollArgument, out var enrollValue))
            {
                enrollmentCode = NullIfWhiteSpace(enrollValue);
                continue;
            }

            if (TryReadOptionValue(argumentList, ref index, DeviceNameArgument, out var nameValue))
            {
                deviceName = NullIfWhiteSpace(nameValue);
                continue;
            }

            if (TryReadOptionValue(argumentList, ref index, SiteArgument, out var siteValue))
            {
                siteName = NullIfWhiteSpace(siteValue);
                continue;
            }

            if (TryReadOptionValue(argumentList, ref index, GroupArgument, out var groupValue))
            {
                groupName = NullIfWhiteSpace(groupValue);
                continue;
            }

            if (TryReadOptionValue(argumentList, ref index, ServerArgument, out var serverValue))
            {
                serverUrl = NullIfWhiteSpace(serverValue);
                continue;
            }

            // A missing, non-numeric, zero or negative process id is ignored, which keeps any
            // earlier valid one. The value argument is still consumed.
            if (TryReadOptionValue(argumentList, ref index, WaitForUpdatePidArgument, out var pidValue)
                && int.TryParse(pidValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPid)
                && parsedPid > 0)
            {
                waitForUpdateProcessId = parsedPid;
            }
        }

        return new AppLaunchOptions(startedAtWindowsLogon)
        {
            StartInBackground = background,
            EnrollmentCode = enrollmentCode,
            DeviceName = deviceName,
            SiteName = siteName,
            GroupName = groupName,
            ServerUrl = serverUrl,
            WaitForUpdateProcessId = waitForUpdateProcessId,
            QuickSupportRequestId = qsRequestId,
            QuickSupportWebSecret = qsSecret,
            QuickSupportRequesterName = qsRequester
        };
    }

    /// <summary>
    /// Returns true whenever the current argument is this option, matched case-insensitively,
    /// either exactly or followed by "=". In the exact form the next argument becomes the value and
    /// the index moves onto it, so the caller's loop increment skips it. For "--site=Main" the
    /// value is "Main" and the index stays put.
    /// </summary>
    private static bool TryReadOptionValue(
        IReadOnlyList<string> args,
        ref int index,
        string optionName,
        out string? value)
    {
        var current = args[index];
        if (string.Equals(current, optionName, StringComparison.OrdinalIgnoreCase))
        {
            if (index + 1 < args.Count)
            {
                value = args[++index];
                return true;
            }

            value = null;
            return true;
        }

        var prefix = optionName + "=";
        if (current.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            value = current[prefix.Length..];
            return true;
        }

        value = null;
        return false;
    }

    private static string? NullIfWhiteSpace(string? input)
    {
        // "  Lab 2 " becomes "Lab 2", and "   " becomes null.
        return string.IsNullOrWhiteSpace(input) ? null : input.Trim();
    }
}
