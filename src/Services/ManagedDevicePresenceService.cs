using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;

namespace RemoteSupport.App.Services;

/// <summary>
/// Keeps this enrolled PC present on the management server. It sends heartbeats with the device
/// credential at the enrollment's interval; each heartbeat long-polls, so a session request from
/// an operator reaches the PC at once and is handed to <see cref="SessionRequested"/>, whose
/// handler starts the host and reports it ready.
/// </summary>
public sealed class ManagedDevicePresenceService : IAsyncDisposable
{
    /// <summary>
    /// The long-poll wait stays under the management client's 25-second request timeout.
    /// </summary>
    private const int MaximumLongPollSeconds = 20;

    private readonly ManagementApiClient _client;
    private readonly ManagementDeviceEnrollment _enrollment;
    private readonly ManagementHeartbeatMetadata _metadata;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Task> _sessionTasks = [];
    private ManagedDevicePresenceStatus _status = new(ManagedDevicePresenceState.Connecting, null, 0);
    private string? _reportedLatestVersion;
    private Task _loop = Task.CompletedTask;
    private int _started;
    private int _disposed;

    public ManagedDevicePresenceService(
        ManagementApiClient client,
        ManagementDeviceEnrollment enrollment,
        ManagementHeartbeatMetadata metadata)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _enrollment = enrollment ?? throw new ArgumentNullException(nameof(enrollment));
        _metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
    }

    public event EventHandler<ManagedDevicePresenceChangedEventArgs>? StateChanged;

    /// <summary>
    /// Raised on a background thread for each session request a heartbeat brings. Heartbeats go on
    /// while the handlers run; a handler that fails is logged.
    /// </summary>
    public event Func<PendingManagedSessionGrant, CancellationToken, Task>? SessionRequested;

    /// <summary>
    /// Raised when the server reports a latest agent version other than the last one reported.
    /// </summary>
    public event EventHandler<string>? ServerLatestVersionReported;

    public ManagedDevicePresenceStatus Status => Volatile.Read(ref _status);

    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _stop.Cancel();
        await _loop.ConfigureAwait(false);
        Task[] sessionTasks;
        lock (_sessionTasks)
        {
            sessionTasks = [.. _sessionTasks];
        }

        await Task.WhenAll(sessionTasks).ConfigureAwait(false);
        _stop.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var interval = _enrollment.HeartbeatInterval;
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            var started = Stopwatch.GetTimestamp();
            TimeSpan delay;
            var waitSeconds = 0;
            try
            {
                // Until a heartbeat has gone through, it is sent plainly so the state turns Online
                // at once; from then on each one long-polls.
                waitSeconds = Status.State == ManagedDevicePresenceState.Online
                    ? (int)Math.Clamp(interval.TotalSeconds, 1, MaximumLongPollSeconds)
                    : 0;
                var receipt = await _client.SendHeartbeatAsync(_enrollment, _metadata, waitSeconds, cancellationToken)
                    .ConfigureAwait(false);
                failures = 0;
                interval = receipt.HeartbeatInterval;
                SetStatus(new ManagedDevicePresenceStatus(ManagedDevicePresenceState.Online, DateTimeOffset.UtcNow, 0));
                if (receipt.LatestAgentVersion is { } latestVersion && latestVersion != _reportedLatestVersion)
                {
                    _reportedLatestVersion = latestVersion;
                    ServerLatestVersionReported?.Invoke(this, latestVersion);
                }

                if (receipt.PendingSession is { } pendingSession)
                {
                    StartSessionRequest(pendingSession, cancellationToken);
                    continue;
                }

                // The next heartbeat follows at once, so the PC stays reachable. A server that
                // answers a long poll early with no request is paced to the wait.
                delay = TimeSpan.FromSeconds(waitSeconds) - Stopwatch.GetElapsedTime(started);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (ManagementApiException exception) when (
                exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // The credential was refused (the device was deleted or re-enrolled elsewhere):
                // retrying cannot help, so the loop ends.
                SetStatus(new ManagedDevicePresenceStatus(
                    ManagedDevicePresenceState.Unauthorized,
                    Status.LastSuccessfulHeartbeatUtc,
                    failures + 1,
                    exception.ErrorCode));
                return;
            }
            catch (Exception exception) when (
                exception is HttpRequestException or IOException or OperationCanceledException)
            {
                // Transport failures, protocol errors and request timeouts are retried with the
                // reconnect backoff, never later than one interval.
                failures++;
                SetStatus(new ManagedDevicePresenceStatus(
                    ManagedDevicePresenceState.Degraded,
                    Status.LastSuccessfulHeartbeatUtc,
                    failures,
                    (exception as ManagementApiException)?.ErrorCode));
                var backoff = AutoReconnectPolicy.GetRetryDelay(failures);
                delay = backoff < interval ? backoff : interval;
            }

            if (delay > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    private void StartSessionRequest(PendingManagedSessionGrant request, CancellationToken cancellationToken)
    {
        var handlers = SessionRequested;
        if (handlers is null)
        {
            return;
        }

        foreach (var handler in handlers.GetInvocationList().Cast<Func<PendingManagedSessionGrant, CancellationToken, Task>>())
        {
            var task = RunSessionHandlerAsync(handler, request, cancellationToken);
            lock (_sessionTasks)
            {
                _sessionTasks.RemoveAll(item => item.IsCompleted);
                _sessionTasks.Add(task);
            }
        }
    }

    private static async Task RunSessionHandlerAsync(
        Func<PendingManagedSessionGrant, CancellationToken, Task> handler,
        PendingManagedSessionGrant request,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(() => handler(request, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            AgentDiagnosticsLog.WriteException("management", exception, $"Managed session request {request.RequestId} failed.");
        }
    }

    /// <summary>
    /// StateChanged is raised only when the status differs from the last one.
    /// </summary>
    private void SetStatus(ManagedDevicePresenceStatus status)
    {
        var previous = Interlocked.Exchange(ref _status, status);
        if (previous != status)
        {
            StateChanged?.Invoke(this, new ManagedDevicePresenceChangedEventArgs(status));
        }
    }
}
