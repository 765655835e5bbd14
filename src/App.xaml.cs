/*
 * Starts the agent as one instance per logon session. At launch it may wait for an updater process
 * to exit, cleans up stale update files and runs command-line device enrollment. Then it tries to
 * claim a named mutex. A later instance passes its intent to the holder and exits, either by
 * signalling one of three named auto-reset events or by posting a quick-support request to the
 * local loopback server. The primary instance waits on those events from the thread pool; each
 * signal sets a pending flag and queues an Apply method on the dispatcher, which consumes the flag
 * once the main window exists.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace RemoteSupport.App;

public partial class App : System.Windows.Application
{
    private const uint RestartNoReboot = 8; // RESTART_NO_REBOOT
    /// <summary>
    /// The Local\ prefix puts the mutex and all three events in the current session's namespace, so
    /// instances in other logon sessions neither block nor signal this one.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\RemoteSupport.UserAgent.SingleInstance";
    private const string ActivateWindowEventName = @"Local\RemoteSupport.UserAgent.ActivateWindow";
    private const string WindowsLogonIntentEventName = @"Local\RemoteSupport.UserAgent.WindowsLogonIntent";
    private const string ReloadConfigurationEventName = @"Local\RemoteSupport.UserAgent.ReloadConfiguration";

    /// <summary>
    /// Held from creation by the primary instance only; a secondary instance keeps an unowned
    /// handle to it.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    private EventWaitHandle? _activateWindowEvent;
    private EventWaitHandle? _windowsLogonIntentEvent;
    private EventWaitHandle? _reloadConfigurationEvent;
    private RegisteredWaitHandle? _activationRegistration;
    private RegisteredWaitHandle? _windowsLogonIntentRegistration;
    private RegisteredWaitHandle? _reloadConfigurationRegistration;
    /// <summary>
    /// Each pending flag is 0 or 1. A thread-pool callback sets it and the dispatcher clears it, so
    /// a signal that arrives before the main window exists is kept until it can be applied.
    /// </summary>
    private int _pendingActivation;
    private int _pendingWindowsLogonIntent;
    private int _pendingReloadConfiguration;
    /// <summary>
    /// Read by the dispatcher exception handler to tell startup failures from failures while
    /// running.
    /// </summary>
    private volatile bool _startupCompleted;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegisterApplicationRestart(string pwzCommandline, uint dwFlags);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern int UnregisterApplicationRestart();

    /// <summary>
    /// Because this is async void, the method returns to WPF at its first await, and the rest of
    /// startup runs later on the UI thread.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Installed first so that failures anywhere later in startup are logged.
        InstallGlobalExceptionDiagnostics();

        Services.AppLaunchOptions launchOptions = Services.AppLaunchOptions.Parse(e.Args);
        // Only a positive process id other than this process is waited on, so a bad argument
        // cannot make the agent wait on itself for the full timeout.
        if (launchOptions.WaitForUpdateProcessId is { } updaterProcessId
            && updaterProcessId > 0
            && updaterProcessId != Environment.ProcessId)
        {
            await WaitForProcessExitBestEffortAsync(updaterProcessId, TimeSpan.FromSeconds(10));
        }

        Services.AutoUpdateService.CleanupStaleUpdateFilesBestEffort();

        if (launchOptions.HasEnrollmentRequest)
        {
            // Enrollment is awaited before any window exists, so the app stays alive until
            // Shutdown is called explicitly; this changes to main-window-close mode once the
            // window is about to be created.
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            // Enrollment runs before the single-instance check, so a second instance still saves
            // the configuration and then asks the primary to reload it.
            bool enrolled = await ProvisionDeviceFromCommandLineAsync(launchOptions);
            if (!enrolled)
            {
                Environment.ExitCode = 1;
                Shutdown(1);
                return;
            }
        }

        // Every instance creates or opens these events before the mutex check, because a secondary
        // instance needs them to signal the primary. With auto-reset, each Set wakes one wait and
        // then resets the event.
        _activateWindowEvent = new EventWaitHandle(
            initialState: false,
            mode: EventResetMode.AutoReset,
            name: ActivateWindowEventName);
        _windowsLogonIntentEvent = new EventWaitHandle(
            initialState: false,
            mode: EventResetMode.AutoReset,
            name: WindowsLogonIntentEventName);
        _reloadConfigurationEvent = new EventWaitHandle(
            initialState: false,
            mode: EventResetMode.AutoReset,
            name: ReloadConfigurationEventName);

        bool createdNew = false;
        // After an update the previous instance may still hold the mutex briefly. Up to 25
        // attempts with 200 ms pauses between them give roughly 4.8 seconds of retrying, while a
        // normal launch tries once.
        int maxMutexAttempts = launchOptions.WaitForUpdateProcessId is null ? 1 : 25;
        for (int attempt = 0; attempt < maxMutexAttempts; attempt++)
        {
            // initiallyOwned only takes effect when the mutex is created; opening an existing one
            // leaves this instance without ownership.
            _singleInstanceMutex = new Mutex(
                initiallyOwned: true,
                name: SingleInstanceMutexName,
                createdNew: out createdNew);

            if (createdNew)
            {
                break;
            }

            // On the last failed attempt the handle is kept, and DisposeInstanceHandles disposes
            // it on the secondary path.
            if (attempt + 1 < maxMutexAttempts)
            {
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                await Task.Delay(TimeSpan.FromMilliseconds(200));
            }
        }

        // Another instance holds the mutex, so this process forwards its request and exits.
        if (!createdNew)
        {
            // The quick-support request is sent to the running instance's loopback endpoint with a
            // 1.2 s timeout. Missing values are sent as empty strings, and the name falls back to
            // the device name.
            if (launchOptions.HasQuickSupportUri)
            {
                try
                {
                    using System.Net.Http.HttpClient http = new()
                    {
                        Timeout = TimeSpan.FromMilliseconds(1200)
                    };
                    string url =
                        $"http://127.0.0.1:{Services.QuickSupportLocalLoopbackServer.DefaultPort}/quick-support/start" +
                        $"?requestId={Uri.EscapeDataString(launchOptions.QuickSupportRequestId ?? string.Empty)}" +
                        $"&secret={Uri.EscapeDataString(launchOptions.QuickSupportWebSecret ?? string.Empty)}" +
                        $"&name={Uri.EscapeDataString(launchOptions.QuickSupportRequesterName ?? launchOptions.DeviceName ?? string.Empty)}";
                    using System.Net.Http.HttpRequestMessage request = new(System.Net.Http.HttpMethod.Post, url);
                    request.Headers.TryAddWithoutValidation("Origin", "https://support-portal.example");
                    request.Headers.TryAddWithoutValidation("X-FenveBex-QuickSupport", "1");
                    // The response status is not inspected; any failure, including the timeout,
                    // ends in the catch below.
                    await http.SendAsync(request);
                }
                catch
                {
                    // Handing the request to the running instance is best effort.
                }
            }

            // At most one event is signalled, in priority order enrollment, Windows logon, then
            // foreground activation. A plain background launch signals nothing.
            if (launchOptions.HasEnrollmentRequest)
            {
                _ = _reloadConfigurationEvent.Set();
            }
            else if (launchOptions.StartedAtWindowsLogon)
            {
                _ = _windowsLogonIntentEvent.Set();
            }
            else if (!launchOptions.StartInBackground)
            {
                _ = _activateWindowEvent.Set();
            }
            // The mutex is not released because this instance never owned it.
            DisposeInstanceHandles(releaseMutex: false);
            Shutdown();
            return;
        }

        // These callbacks run on thread-pool threads, so they only set a flag and queue the UI
        // work onto the dispatcher. With Timeout.Infinite, timedOut stays false, and the check
        // just ignores that case.
        _activationRegistration = ThreadPool.RegisterWaitForSingleObject(
            _activateWindowEvent,
            (_, timedOut) =>
            {
                if (timedOut) { return; }
                _ = Interlocked.Exchange(ref _pendingActivation, 1);
                TryQueueOnDispatcher(ApplyPendingActivation);
            },
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
        _windowsLogonIntentRegistration = ThreadPool.RegisterWaitForSingleObject(
            _windowsLogonIntentEvent,
            (_, timedOut) =>
            {
                if (timedOut) { return; }
                _ = Interlocked.Exchange(ref _pendingWindowsLogonIntent, 1);
                TryQueueOnDispatcher(ApplyPendingWindowsLogonIntent);
            },
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
        _reloadConfigurationRegistration = ThreadPool.RegisterWaitForSingleObject(
            _reloadConfigurationEvent,
            (_, timedOut) =>
            {
                if (timedOut) { return; }
                _ = Interlocked.Exchange(ref _pendingReloadConfiguration, 1);
                TryQueueOnDispatcher(ApplyPendingReloadConfiguration);
            },
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);

        // From here on, closing the main window ends the application.
        ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
        base.OnStartup(e);
        // A device counts as enrolled when stored management configuration with a device
        // enrollment exists; missing configuration counts as not enrolled.
        bool managementEnrolled = new Services.ManagementSettingsStore().Load().Configuration?.DeviceEnrollment is not null;
        Services.UserStartupSettings startupAppSettings = new Services.UserSettingsStore().Load().Settings;
        // Silent-start contract:
        // 1. Any provisioning request and any explicit background launch start in the tray.
        // 2. A Windows-login launch starts in the tray for enrolled devices, or when the user
        //    chose to start with Windows minimized.
        bool startSilently =
            launchOptions.HasEnrollmentRequest ||
            launchOptions.StartInBackground ||
            (launchOptions.StartedAtWindowsLogon &&
             (managementEnrolled || (startupAppSettings.StartWithWindows && startupAppSettings.StartMinimized)));

        // Crash restart is registered only for enrolled devices or users who start the agent with
        // Windows.
        if (managementEnrolled || startupAppSettings.StartWithWindows)
        {
            // Ordinary exits deliberately unregister the recovery restart. A crash leaves this
            // registration active so the system relaunches the agent in tray mode.
            RegisterCrashRestartBestEffort();
        }

        var window = new MainWindow(launchOptions);
        MainWindow = window;
        if (startSilently)
        {
            window.StartSilentlyInTray();
        }
        else
        {
            window.Show();
        }
        // Setting this flag and then draining all three pending flags applies any signal that
        // arrived after the waits were registered but before MainWindow was assigned, when the
        // Apply methods returned early and left the flag set.
        _startupCompleted = true;
        ApplyPendingActivation();
        ApplyPendingWindowsLogonIntent();
        ApplyPendingReloadConfiguration();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Unregistering on every normal exit means only a crash leaves the relaunch registration
        // active.
        UnregisterCrashRestartBestEffort();
        DisposeInstanceHandles(releaseMutex: true);
        base.OnExit(e);
    }

    internal static void RegisterCrashRestartBestEffort()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // The restart command line is --background, so a crash relaunch starts in the tray.
            // The returned HRESULT is ignored, and the catch covers a missing entry point.
            _ = RegisterApplicationRestart("--background", RestartNoReboot);
        }
        catch
        {
            // Restart registration is best effort.
        }
    }

    internal static void UnregisterCrashRestartBestEffort()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            _ = UnregisterApplicationRestart();
        }
        catch
        {
            // Cleanup must never compromise normal exit handling.
        }
    }

    private void InstallGlobalExceptionDiagnostics()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Services.AgentDiagnosticsLog.WriteException("DispatcherUnhandledException", e.Exception);

        // For these exceptions the handler leaves e.Handled false, so the exception stays
        // unhandled and WPF's default handling applies.
        bool criticalFailure =
            e.Exception is OutOfMemoryException
            || e.Exception is AccessViolationException
            || e.Exception is StackOverflowException;
        if (criticalFailure)
        {
            return;
        }

        // A failure before startup completes is also left unhandled, after the handles are
        // released and shutdown with code 1 is requested.
        if (!_startupCompleted)
        {
            // A failure before startup completes ends the agent with an error code.
            DisposeInstanceHandles(releaseMutex: true);
            Shutdown(exitCode: 1);
        }
        else if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
        {
            // Once running, the logged failure is handled so the agent stays usable.
            e.Handled = true;
        }
    }

    /// <summary>
    /// ExceptionObject need not derive from Exception, so in that case only its type name is
    /// logged.
    /// </summary>
    private static void OnDomainUnhandledException(
        object? sender,
        UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
        {
            Services.AgentDiagnosticsLog.WriteException(
                "AppDomainUnhandledException",
                exception,
                context: $"IsTerminating={e.IsTerminating}");
        }
        else
        {
            Services.AgentDiagnosticsLog.WriteEvent(
                "AppDomainUnhandledException",
                $"Non-Exception object ({e.ExceptionObject?.GetType().FullName ?? "null"}), IsTerminating={e.IsTerminating}");
        }
    }

    private static void OnUnobservedTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs e)
    {
        Services.AgentDiagnosticsLog.WriteException("UnobservedTaskException", e.Exception);
        // Marking the exception observed keeps the runtime's unobserved-exception policy from
        // escalating it after it has been logged.
        e.SetObserved();
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no such process is running. The timeout cancels
    /// the wait with OperationCanceledException, which the filter catches, so the method returns
    /// quietly in every listed case.
    /// </summary>
    private static async Task WaitForProcessExitBestEffortAsync(int processId, TimeSpan timeout)
    {
        try
        {
            using var previousProcess = Process.GetProcessById(processId);
            if (previousProcess.HasExited)
            {
                return;
            }

            using var cts = new CancellationTokenSource(timeout);
            await previousProcess.WaitForExitAsync(cts.Token);
        }
        catch (Exception exception) when (
            exception is ArgumentException ||
            exception is InvalidOperationException ||
            exception is OperationCanceledException ||
            exception is Win32Exception)
        {
            // The previous process may have exited between discovery and wait, or Windows may
            // deny access to process metadata. The single-instance mutex remains authoritative.
        }
    }

    /// <summary>
    /// Returns true only after the enrollment is saved. It returns false for an unparsable server
    /// URL or any exception other than the two critical types.
    /// </summary>
    private static async Task<bool> ProvisionDeviceFromCommandLineAsync(
        Services.AppLaunchOptions launchOptions)
    {
        try
        {
            Services.ManagementSettingsStore settingsStore = new();
            Services.ManagementClientConfiguration? existingConfiguration = settingsStore.Load().Configuration;
            Uri serverUri;
            // The server is chosen in this order: the explicit URL, then the stored server, then
            // the setup window's default.
            if (!string.IsNullOrWhiteSpace(launchOptions.ServerUrl))
            {
                if (!Uri.TryCreate(launchOptions.ServerUrl.Trim(), UriKind.Absolute, out Uri? requestedServerUri))
                {
                    return false;
                }
                serverUri = Services.ManagementClientConfiguration.NormalizeServerUri(requestedServerUri);
            }
            else
            {
                serverUri = existingConfiguration?.ServerUri ?? Views.ManagementSetupWindow.DefaultServerUri;
            }

            // Assumes EnrollmentCode is set whenever this runs.
            string enrollmentCode = Services.ManagementEnrollmentCode.Normalize(launchOptions.EnrollmentCode!);
            Services.ManagementDeviceIdentity identity = new(
                string.IsNullOrWhiteSpace(launchOptions.DeviceName)
                    ? Environment.MachineName
                    : launchOptions.DeviceName.Trim(),
                launchOptions.SiteName ?? string.Empty,
                launchOptions.GroupName ?? string.Empty,
                GetAgentVersion(),
                RuntimeInformation.OSDescription,
                SupportsUnattended: true);

            // The enrollment call is limited to 25 seconds; a cancellation lands in the catch and
            // returns false.
            using var provisioningCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            using Services.ManagementApiClient client =
                Services.ManagementApiClient.CreateDefault(serverUri);
            Services.ManagementDeviceEnrollment enrollment =
                await client.EnrollDeviceAsync(enrollmentCode, identity, provisioningCancellation.Token);

            // The stored operator credential carries over only if the previous server matches the
            // new one. Otherwise the new configuration has no operator credential.
            Services.ManagementCredential? operatorCredential =
                existingConfiguration is not null && EndpointsEqual(existingConfiguration.ServerUri, serverUri)
                    ? existingConfiguration.OperatorCredential
                    : null;
            Services.ManagementClientConfiguration configuration = new(
                serverUri,
                operatorCredential,
                enrollment);
            settingsStore.Save(configuration);
            Services.WindowsLoginStartupService.TryEnableBackgroundTrayStartup();
            return true;
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException
            && exception is not AccessViolationException)
        {
            return false;
        }
    }

    private static bool EndpointsEqual(Uri first, Uri second)
    {
        return Uri.Compare(
            first,
            second,
            UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
            UriFormat.SafeUnescaped,
            StringComparison.OrdinalIgnoreCase) == 0;
    }

    private static string GetAgentVersion()
    {
        Version? version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        // Build is -1 when the version has no build part, so it is clamped to 0: version 2.3 gives
        // "2.3.0". The revision is dropped.
        return version is null
            ? string.Empty
            : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    private void ApplyPendingActivation()
    {
        // The quick read avoids an interlocked write when nothing is pending, and returns while no
        // window exists so the flag stays set. The exchange then makes sure only one of several
        // queued calls acts on a single signal.
        if (Volatile.Read(ref _pendingActivation) == 0 || MainWindow is not { } window)
        {
            return;
        }

        if (Interlocked.Exchange(ref _pendingActivation, 0) == 0)
        {
            return;
        }

        // The app's own window type restores itself from the tray; the generic steps below handle
        // any other window.
        if (window is MainWindow mainWindow)
        {
            mainWindow.RestoreFromTray();
            return;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
        // Switching Topmost on and then off brings the window in front of other windows without
        // keeping it pinned there.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    private void ApplyPendingWindowsLogonIntent()
    {
        if (Volatile.Read(ref _pendingWindowsLogonIntent) == 0 || MainWindow is not MainWindow window)
        {
            return;
        }

        if (Interlocked.Exchange(ref _pendingWindowsLogonIntent, 0) != 0)
        {
            // The returned task is not awaited, so this dispatcher callback finishes without
            // waiting for the logon handling.
            _ = window.HandleWindowsLogonIntentAsync();
        }
    }

    private void ApplyPendingReloadConfiguration()
    {
        if (Volatile.Read(ref _pendingReloadConfiguration) == 0 || MainWindow is not MainWindow window)
        {
            return;
        }

        if (Interlocked.Exchange(ref _pendingReloadConfiguration, 0) != 0)
        {
            _ = window.ReloadConfigurationFromExternalProvisioningAsync();
        }
    }

    /// <summary>
    /// Can be called more than once, since every field is set to null. The waits are unregistered
    /// before the events they watch are disposed.
    /// </summary>
    private void DisposeInstanceHandles(bool releaseMutex)
    {
        _activationRegistration?.Unregister(waitObject: null);
        _activationRegistration = null;
        _windowsLogonIntentRegistration?.Unregister(waitObject: null);
        _windowsLogonIntentRegistration = null;
        _reloadConfigurationRegistration?.Unregister(waitObject: null);
        _reloadConfigurationRegistration = null;

        if (_singleInstanceMutex is not null)
        {
            if (releaseMutex)
            {
                try
                {
                    _singleInstanceMutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                    // Mutex was not owned by this instance.
                }
            }
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }

        _activateWindowEvent?.Dispose();
        _activateWindowEvent = null;
        _windowsLogonIntentEvent?.Dispose();
        _windowsLogonIntentEvent = null;
        _reloadConfigurationEvent?.Dispose();
        _reloadConfigurationEvent = null;
    }

    private void TryQueueOnDispatcher(Action action)
    {
        try
        {
            // BeginInvoke queues the action without waiting, so the thread-pool thread never
            // blocks on the UI thread. Once shutdown has begun, signals are dropped.
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
            {
                _ = Dispatcher.BeginInvoke(action);
            }
        }
        catch (InvalidOperationException)
        {
            // Primary instance is terminating.
        }
    }
}
