/*
 * Runs the host's listener loop and each admitted session's channel tasks. The listen loop accepts
 * connections until the one-time access code expires and blocks a rate-limit key for a while after
 * repeated handoffs that do not finish a session. A handoff that ends a session stops the loop,
 * which then clears the shared host fields under _gate. Per session, the channel runner starts
 * control, input, capture, clipboard, topology and UDP tasks over one SslStream with one shared
 * cancellation source. When any of the four core tasks ends, it cancels the rest, waits for all of
 * them and then releases session resources.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using RemoteSupport.Server.Engine.Security;

namespace RemoteSupport.App.Services;

public sealed partial class HostSessionEngine : IAsyncDisposable
{
    /// <summary>
    /// Runs every channel of one session concurrently and returns only after all of them have
    /// stopped and cleanup has run; exceptions other than cancellation from the channel tasks
    /// propagate after the finally block.
    /// </summary>
    private async Task RunSessionChannelsAsync(
        SslStream stream,
        EphemeralServerIdentity identity,
        Guid sessionId,
        ScreenTransferMode screenTransferMode,
        bool dedicatedInputChannelV1Enabled,
        bool udpMediaTransportV1Enabled,
        bool udpLargeFrameV2Enabled,
        bool udpWheelInputV1Enabled,
        bool webRtcTransportV1Enabled,
        bool h264HybridStreamV1Enabled,
        bool motionPreviewJpegV1Enabled,
        bool incrementalTileDeltaV2Enabled,
        bool jpegTileDeltaV3Enabled,
        bool jpegTileMotionHalfScaleV1Enabled,
        bool desktopCopyRectV1Enabled,
        bool remoteCursorV1Enabled,
        bool clipboardSyncV1Enabled,
        bool clipboardImageV1Enabled,
        bool fileTransferV1Enabled,
        bool multiMonitorV1Enabled,
        SessionMonitorSelectionState monitorSelection,
        CancellationTokenSource sessionCancellation)
    {
        using HighResolutionTimerScope timerScope = HighResolutionTimerScope.Acquire();
        // These using declarations dispose at the end of the method, so the finally block below
        // calls CancelAll while the receiver is still undisposed.
        using var fileReceiver = new RemoteFileReceiver(_fileReceiveDirectory);
        using var inputCoalescer = new HostInputCoalescer();

        // Shared by the control loop and the dedicated input channel;
        // RunContinuationsAsynchronously keeps awaiting code from running inline on whichever
        // thread completes it.
        var udpReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var udpMediaState = new SessionUdpMediaState();
        // Publishing the receiver under _gate makes it reachable from other members while the
        // session runs; the finally block clears it only if it is still this instance.
        lock (_gate)
        {
            _activeFileReceiver = fileReceiver;
        }

        // The first enabled flag in this chain picks the frame window: WebRTC 28, H.264 hybrid 18,
        // half-scale JPEG motion 16, tile delta v2 or v3 12, otherwise the tracker's default; with
        // both H.264 hybrid and JPEG tile delta v3 enabled the result is 18.
        int maxFramesInFlight = webRtcTransportV1Enabled
            ? 28
            : h264HybridStreamV1Enabled
                ? 18
                : jpegTileMotionHalfScaleV1Enabled
                    ? 16
                    : jpegTileDeltaV3Enabled || incrementalTileDeltaV2Enabled
                        ? 12
                        : FrameAcknowledgementTracker.DefaultMaxOutstandingFrames;
        var acknowledgements = new FrameAcknowledgementTracker(
            _timeProvider,
            _options.FrameInterval,
            maxFramesInFlight,
            jpegTileMotionHalfScaleV1Enabled || h264HybridStreamV1Enabled,
            h264HybridStreamV1Enabled,
            webRtcTransportV1Enabled);
        var processedInputs = new ProcessedInputTracker(_timeProvider);
        var resyncSignal = new ScreenResyncSignal();
        // Seeded with the clipboard service's current sequence number; the same instance is shared
        // by the input drain actions and the host clipboard monitor.
        var clipboardSyncState = new SessionClipboardSyncState(_remoteClipboardService.GetSequenceNumber());

        try
        {
            // Executes actions queued on the coalescer; it shares processedInputs and
            // clipboardSyncState with the other loops.
            Task inputDrainTask = inputCoalescer.DrainLoopAsync(
                (action, token) => ExecuteQueuedHostActionAsync(
                    action,
                    inputCoalescer,
                    processedInputs,
                    clipboardSyncState,
                    multiMonitorV1Enabled,
                    monitorSelection,
                    token),
                sessionCancellation.Token);
            Task controlTask = ReceiveControlLoopAsync(
                stream,
                sessionId,
                acknowledgements,
                processedInputs,
                resyncSignal,
                inputCoalescer,
                dedicatedInputChannelV1Enabled,
                udpMediaTransportV1Enabled,
                udpReady,
                clipboardSyncV1Enabled,
                clipboardImageV1Enabled,
                multiMonitorV1Enabled,
                fileTransferV1Enabled,
                monitorSelection,
                fileReceiver,
                sessionCancellation.Token);
            // Without a dedicated input channel this is a delay that completes only through
            // cancellation, so it can never be the task that ends the session in WhenAny below.
            Task inputChannelTask = dedicatedInputChannelV1Enabled
                ? RunDedicatedInputChannelAsync(
                    stream,
                    identity,
                    sessionId,
                    inputCoalescer,
                    udpReady,
                    clipboardSyncV1Enabled,
                    clipboardImageV1Enabled,
                    sessionCancellation.Token)
                : Task.Delay(Timeout.InfiniteTimeSpan, sessionCancellation.Token);
            // A completed task when UDP is off; it is awaited in WhenAll but not in WhenAny, so
            // UDP completing alone does not end the session.
            Task udpMediaTask = udpMediaTransportV1Enabled
                ? RunUdpMediaChannelAsync(
                    stream,
                    sessionId,
                    processedInputs,
                    inputCoalescer,
                    udpMediaState,
                    udpLargeFrameV2Enabled,
                    udpWheelInputV1Enabled,
                    webRtcTransportV1Enabled,
                    sessionCancellation.Token)
                : Task.CompletedTask;

            Task captureTask;
            // Without the ViewScreen permission no capture loop runs; the task waits only for
            // session cancellation.
            if ((GrantedPermissions & SessionPermissions.ViewScreen) == 0)
            {
                captureTask = Task.Delay(Timeout.InfiniteTimeSpan, sessionCancellation.Token);
            }
            else if (screenTransferMode == ScreenTransferMode.TileDeltaBgr24V1 &&
                     _screenCaptureService is IBgr24ScreenCaptureService bgrCaptureService)
            {
                // A BGR24 service that is also a desktop-change factory uses the change loop, the
                // only one given the copy-rect flag; other BGR24 services use the tile-delta loop.
                captureTask = _screenCaptureService is IDesktopChangeCaptureFactory desktopChangeFactory
                    ? CaptureDesktopChangeLoopAsync(
                        stream,
                        sessionId,
                        desktopChangeFactory,
                        acknowledgements,
                        processedInputs,
                        resyncSignal,
                        motionPreviewJpegV1Enabled,
                        incrementalTileDeltaV2Enabled,
                        jpegTileDeltaV3Enabled,
                        jpegTileMotionHalfScaleV1Enabled,
                        desktopCopyRectV1Enabled,
                        h264HybridStreamV1Enabled,
                        webRtcTransportV1Enabled,
                        udpMediaState,
                        remoteCursorV1Enabled,
                        monitorSelection,
                        sessionCancellation.Token)
                    : CaptureTileDeltaLoopAsync(
                        stream,
                        sessionId,
                        bgrCaptureService,
                        acknowledgements,
                        processedInputs,
                        resyncSignal,
                        motionPreviewJpegV1Enabled,
                        incrementalTileDeltaV2Enabled,
                        jpegTileDeltaV3Enabled,
                        jpegTileMotionHalfScaleV1Enabled,
                        h264HybridStreamV1Enabled,
                        webRtcTransportV1Enabled,
                        udpMediaState,
                        remoteCursorV1Enabled,
                        monitorSelection,
                        sessionCancellation.Token);
            }
            else
            {
                // Used for any other transfer mode, or when the capture service does not implement
                // IBgr24ScreenCaptureService.
                captureTask = CaptureLoopAsync(
                    stream,
                    sessionId,
                    acknowledgements,
                    processedInputs,
                    remoteCursorV1Enabled,
                    sessionCancellation.Token);
            }

            // Host clipboard monitoring runs only when sync is enabled and the service is not the
            // no-op implementation.
            Task clipboardTask = clipboardSyncV1Enabled && _remoteClipboardService is not NoOpRemoteClipboardService
                ? MonitorHostClipboardLoopAsync(
                    stream,
                    sessionId,
                    clipboardImageV1Enabled,
                    clipboardSyncState,
                    processedInputs,
                    sessionCancellation.Token)
                : Task.CompletedTask;
            Task displayTopologyTask = multiMonitorV1Enabled
                ? MonitorDisplayTopologyLoopAsync(
                    stream,
                    sessionId,
                    monitorSelection,
                    resyncSignal,
                    processedInputs,
                    sessionCancellation.Token)
                : Task.CompletedTask;

            // Only control, capture, input channel and input drain can end the session; clipboard,
            // topology and UDP tasks finishing first leave it running.
            await Task.WhenAny(controlTask, captureTask, inputChannelTask, inputDrainTask).ConfigureAwait(false);
            sessionCancellation.Cancel();

            try
            {
                // Waits for every task, including those that were never in WhenAny; the filter
                // swallows only cancellation caused by this session's token, so real failures
                // still surface.
                await Task.WhenAll(
                        controlTask,
                        captureTask,
                        inputChannelTask,
                        udpMediaTask,
                        inputDrainTask,
                        clipboardTask,
                        displayTopologyTask)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (sessionCancellation.IsCancellationRequested)
            {
            }
        }
        finally
        {
            // Compared by reference so a later session's receiver, if already published, is not
            // cleared.
            lock (_gate)
            {
                if (ReferenceEquals(_activeFileReceiver, fileReceiver))
                {
                    _activeFileReceiver = null;
                }
            }

            // Runs even when a channel faulted: pending receives are cancelled, the
            // acknowledgement tracker is completed and injected inputs are released before the
            // method returns.
            fileReceiver.CancelAll();
            acknowledgements.Complete();
            await ReleaseInjectedInputsAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Serves one access code: loops over accepted connections until a session finishes, the code
    /// expires or the token is cancelled, then always tears down the listener and identity.
    /// </summary>
    private async Task ListenLoopAsync(
        EphemeralServerIdentity identity,
        IHostTransportListener listener,
        CancellationToken cancellationToken)
    {
        string? endReason = null;
        Exception? terminalException = null;
        // Keyed ordinally by the connection's rate-limit key; BlockedUntil equal to MinValue means
        // the key is still counting attempts rather than blocked.
        var blockedIpAddresses = new Dictionary<string, (int Attempts, DateTimeOffset BlockedUntil)>(StringComparer.Ordinal);

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Expiry is checked before every accept, so a code that lapsed during a previous
                // handoff ends the loop immediately.
                TimeSpan remaining = identity.AccessCode.ExpiresAt - _timeProvider.GetUtcNow();
                if (remaining <= TimeSpan.Zero)
                {
                    endReason = "The one-time access code expired.";
                    break;
                }

                // The linked source stops the accept at code expiry; the catch filter below tells
                // that apart from cancellation of the outer token.
                using var acceptCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                acceptCancellation.CancelAfter(remaining);

                SessionTransportConnection transportConnection;
                try
                {
                    transportConnection = await listener.AcceptAsync(acceptCancellation.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    endReason = "The one-time access code expired.";
                    break;
                }

                DateTimeOffset now = _timeProvider.GetUtcNow();
                string? rateLimitKey = transportConnection.RateLimitKey;
                if (rateLimitKey is not null &&
                    blockedIpAddresses.TryGetValue(rateLimitKey, out (int Attempts, DateTimeOffset BlockedUntil) block))
                {
                    // A key inside its block window is dropped before any handshake and the loop
                    // waits for the next connection.
                    if (block.BlockedUntil > now)
                    {
                        await transportConnection.DisposeAsync().ConfigureAwait(false);
                        continue;
                    }

                    // An expired block is removed so counting restarts at 1, while entries still
                    // counting attempts keep their count.
                    if (block.BlockedUntil != DateTimeOffset.MinValue)
                    {
                        blockedIpAddresses.Remove(rateLimitKey);
                    }
                }

                // A finished session ends the loop, so each listener serves at most one completed
                // session.
                bool sessionFinished = await HandleClientAsync(transportConnection, identity, cancellationToken)
                    .ConfigureAwait(false);
                if (sessionFinished)
                {
                    if (endReason is null)
                    {
                        endReason = "The remote support session ended.";
                    }
                    break;
                }

                // Each handoff that did not finish a session counts as an attempt: counts 1 to 3
                // are stored unblocked, and the fourth stores (0, now plus
                // PreAuthenticationBlockDuration), read from a fresh clock value because the
                // handoff may have taken time.
                if (rateLimitKey is not null)
                {
                    int attempts = blockedIpAddresses.TryGetValue(rateLimitKey, out block)
                        ? block.Attempts + 1
                        : 1;
                    blockedIpAddresses[rateLimitKey] = attempts >= 4
                        ? (0, _timeProvider.GetUtcNow().Add(PreAuthenticationBlockDuration))
                        : (attempts, DateTimeOffset.MinValue);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The three filtered catches treat errors raised by shutdown as a normal stop, and ??=
            // keeps any reason already set.
            endReason ??= "The host stopped listening.";
        }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
        {
            endReason ??= "The host stopped listening.";
        }
        catch (SocketException) when (cancellationToken.IsCancellationRequested)
        {
            endReason ??= "The host stopped listening.";
        }
        catch (Exception exception)
        {
            // Any other exception is kept and later reported with the Faulted state.
            terminalException = exception;
            endReason = "The host session failed.";
        }
        finally
        {
            // Aborting and disposing the listener and identity happens whether or not this loop
            // still owns the host state.
            listener.Abort();
            await listener.DisposeAsync().ConfigureAwait(false);
            identity.Dispose();

            CancellationTokenSource? finishedLifetimeCancellation;
            CancellationTokenSource? finishedSessionCancellation;
            string? finishedEndReason;
            Task? finishedListenerTask;
            var isCurrentHost = false;
            lock (_gate)
            {
                // If _identity no longer references this loop's identity, the shared fields belong
                // to another start and are left untouched.
                if (!ReferenceEquals(_identity, identity))
                {
                    finishedLifetimeCancellation = null;
                    finishedSessionCancellation = null;
                    finishedEndReason = null;
                    finishedListenerTask = null;
                }
                else
                {
                    isCurrentHost = true;
                    _identity = null;
                    finishedLifetimeCancellation = _lifetimeCancellation;
                    finishedSessionCancellation = _activeSessionCancellation;
                    finishedEndReason = _requestedEndReason;
                    finishedListenerTask = _listenerTask;
                    _lifetimeCancellation = null;
                    _listener = null;
                    _activeStream = null;
                    _activeConnection = null;
                    _pendingApproval = null;
                    _activeSessionCancellation = null;
                    _grantedPermissions = SessionPermissions.None;
                    _activeSessionId = Guid.Empty;
                    _requestedEndReason = null;
                    CurrentInvitation = null;
                }
            }

            // The cancellation sources taken out under the lock are disposed outside it.
            finishedLifetimeCancellation?.Dispose();
            finishedSessionCancellation?.Dispose();
            // Ended is raised only for the current host and only if the transition succeeds; a
            // reason stored in _requestedEndReason takes precedence over the loop's own reason.
            if (isCurrentHost &&
                TryTransitionUnlessEnding(terminalException is null ? RemoteSessionState.Idle : RemoteSessionState.Faulted))
            {
                RaiseEnded(finishedEndReason ?? endReason, terminalException);
            }

            if (isCurrentHost)
            {
                lock (_gate)
                {
                    // Cleared only if _listenerTask still holds the task captured earlier, so a
                    // listener task set by a later start is kept.
                    if (ReferenceEquals(_listenerTask, finishedListenerTask))
                    {
                        _listenerTask = null;
                    }
                }
            }
        }
    }
}
