/*
 * Produces desktop change sets for the caller, preferring a DXGI desktop duplication session and
 * using a GDI full-frame capture into a reused pixel buffer whenever DXGI cannot be created or
 * reports itself unavailable. CaptureAsync drives each call: it may reopen DXGI once a cooldown
 * has passed, captures from whichever source is active, and then renumbers the result. Backend,
 * inner epoch and geometry form an identity, and any change to it raises this session's own
 * capture epoch and forces a key frame. The cooldown timestamp is shared by DXGI failures and GDI
 * secure-desktop transitions, and overlapping CaptureAsync calls are rejected rather than queued.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace RemoteSupport.App.Services;

/// <summary>
/// Captures desktop changes through DXGI desktop duplication and falls back to a
/// copied GDI compatibility capture when DXGI is unavailable, for example while the
/// secure desktop is shown.
/// </summary>
internal sealed class AdaptiveDesktopChangeCaptureSession : IDesktopChangeCaptureSession
{
    /// <summary>
    /// Delay before retrying DXGI creation while DXGI has never produced a frame in this session;
    /// the 2-second value below applies once it has, and during secure-desktop GDI capture.
    /// </summary>
    private static readonly TimeSpan DxgiRetryCooldown = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan FastDxgiRecoveryCooldown = TimeSpan.FromSeconds(2);

    private readonly IBgr24ScreenCaptureService _gdiCapture;
    private readonly ScreenCaptureSettings _settings;
    private readonly bool _enableDxgi;

    private DxgiDesktopDuplicationCaptureSession? _dxgi;
    /// <summary>
    /// GDI pixels are written into this one array and returned as a slice of it, so a change set
    /// from an earlier GDI capture is overwritten by the next one.
    /// </summary>
    private byte[]? _gdiComposite;
    /// <summary>
    /// Null until the first capture, so the first result always counts as an identity change and
    /// moves _captureEpoch from 0 to 1.
    /// </summary>
    private CaptureIdentity? _identity;
    private DesktopCaptureGeometry _geometry;
    private DateTimeOffset _nextDxgiAttempt = DateTimeOffset.MinValue;
    /// <summary>
    /// Inner epoch reported by GDI results; it starts at 1 and rises on each secure-desktop
    /// transition.
    /// </summary>
    private long _gdiEpoch = 1;
    private bool _dxgiEverSucceeded;
    /// <summary>
    /// Null means no GDI baseline yet; a DXGI success resets it so the next fallback records a
    /// baseline without raising _gdiEpoch.
    /// </summary>
    private bool? _lastGdiSecureDesktop;
    private long _sequence;
    private long _captureEpoch;
    /// <summary>
    /// Holds 1 while a CaptureAsync call runs; it is set and cleared with interlocked and volatile
    /// operations.
    /// </summary>
    private int _captureActive;
    private int _disposed;

    public AdaptiveDesktopChangeCaptureSession(
        WindowsScreenCaptureService gdiService,
        ScreenCaptureSettings settings)
        : this(gdiService, settings, enableDxgi: true)
    {
    }

    internal AdaptiveDesktopChangeCaptureSession(
        IBgr24ScreenCaptureService gdiService,
        ScreenCaptureSettings settings,
        bool enableDxgi)
    {
        ArgumentNullException.ThrowIfNull(gdiService);
        ArgumentNullException.ThrowIfNull(settings);
        WindowsScreenCaptureService.ValidateSettings(settings);

        _gdiCapture = gdiService;
        _settings = settings;
        _enableDxgi = enableDxgi;
    }

    public DesktopCaptureBackend Backend => _identity?.Backend
        ?? DesktopCaptureBackend.GdiCompatibility;

    public DesktopCaptureGeometry Geometry => _geometry;
    public async ValueTask<CapturedDesktopChangeSet> CaptureAsync(
        TimeSpan maximumWait,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Negative waits are rejected except Timeout.InfiniteTimeSpan (-1 ms); for example, -5 ms
        // throws.
        if (maximumWait < TimeSpan.Zero && maximumWait != Timeout.InfiniteTimeSpan)
            throw new ArgumentOutOfRangeException(nameof(maximumWait));
        // A losing caller throws before the try block, so its finally never runs and the running
        // call's flag stays set.
        if (Interlocked.Exchange(ref _captureActive, 1) != 0)
            throw new InvalidOperationException(
                "Desktop change capture calls must be serialized.");

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            await TryEnableDxgiAsync(cancellationToken).ConfigureAwait(false);

            CapturedDesktopChangeSet captured;
            if (_dxgi is not null)
            {
                try
                {
                    captured = await _dxgi
                        .CaptureAsync(maximumWait, cancellationToken)
                        .ConfigureAwait(false);
                    _dxgiEverSucceeded = true;
                    _lastGdiSecureDesktop = null;
                }
                catch (DesktopCaptureUnavailableException)
                {
                    // Only DesktopCaptureUnavailableException triggers fallback: DXGI is disposed,
                    // a retry is scheduled, and this same call still returns a GDI frame. Other
                    // exceptions propagate and DXGI is kept.
                    await DisableDxgiAsync().ConfigureAwait(false);
                    captured = await CaptureGdiAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                captured = await CaptureGdiAsync(cancellationToken).ConfigureAwait(false);
            }

            captured.Validate();
            var incomingIdentity = new CaptureIdentity(
                captured.Backend,
                captured.CaptureEpoch,
                captured.Geometry);
            // Record-struct equality compares all three fields. For example, a switch from DXGI to
            // GDI changes the backend and raises the epoch even when the geometry is identical.
            var identityChanged = _identity != incomingIdentity;
            if (identityChanged)
            {
                _captureEpoch = checked(_captureEpoch + 1);
                _identity = incomingIdentity;
            }
            _geometry = captured.Geometry;

            // When a key frame is forced, moved regions are dropped, so a key frame never carries
            // copy operations.
            var requiresKeyFrame = captured.RequiresKeyFrame || identityChanged;
            // Sequence and epoch from the inner source are replaced by this session's counters;
            // checked arithmetic throws instead of wrapping.
            return captured with
            {
                Sequence = checked(++_sequence),
                CaptureEpoch = _captureEpoch,
                RequiresKeyFrame = requiresKeyFrame,
                MovedRegions = requiresKeyFrame
                    ? Array.Empty<DesktopCopyRect>()
                    : captured.MovedRegions
            };
        }
        finally
        {
            Volatile.Write(ref _captureActive, 0);
        }
    }

    /// <summary>
    /// Does its work synchronously; it returns early when DXGI is disabled, already open, or still
    /// cooling down. A failed creation waits 2 s if DXGI ever worked, else 30 s.
    /// </summary>
    private ValueTask TryEnableDxgiAsync(CancellationToken cancellationToken)
    {
        if (!_enableDxgi
            || _dxgi is not null
            || DateTimeOffset.UtcNow < _nextDxgiAttempt)
            return ValueTask.CompletedTask;

        cancellationToken.ThrowIfCancellationRequested();
        if (DxgiDesktopDuplicationCaptureSession.TryCreate(
                _settings.MaxEncodedDimension,
                out var dxgi,
                out _))
        {
            _dxgi = dxgi;
        }
        else
        {
            _nextDxgiAttempt = DateTimeOffset.UtcNow + (
                _dxgiEverSucceeded ? FastDxgiRecoveryCooldown : DxgiRetryCooldown);
        }
        return ValueTask.CompletedTask;
    }

    private async ValueTask DisableDxgiAsync(bool scheduleRetry = true)
    {
        // The field is cleared before disposal, so no later call can reach a disposed DXGI
        // session.
        var dxgi = _dxgi;
        _dxgi = null;
        if (scheduleRetry)
        {
            _nextDxgiAttempt = DateTimeOffset.UtcNow + (
                _dxgiEverSucceeded ? FastDxgiRecoveryCooldown : DxgiRetryCooldown);
        }
        if (dxgi is not null)
            await dxgi.DisposeAsync().ConfigureAwait(false);
    }

    private async ValueTask<CapturedDesktopChangeSet> CaptureGdiAsync(
        CancellationToken cancellationToken)
    {
        // The concrete Windows service fills the reused composite directly on a thread-pool
        // thread; any other implementation returns a surface that is copied below.
        if (_gdiCapture is WindowsScreenCaptureService windowsCapture)
        {
            var captured = await Task.Run(() =>
            {
                var length = windowsCapture.CaptureIntoBgr24Composite(
                    _settings,
                    ref _gdiComposite,
                    out var width,
                    out var height,
                    out var stride,
                    out var capturedAt,
                    out var secureFallback,
                    cancellationToken);
                return (length, capturedAt, width, height, stride, secureFallback);
            }, cancellationToken).ConfigureAwait(false);

            // This sequence is provisional, since CaptureAsync overwrites it.
            return CompleteGdiCapture(
                _sequence + 1,
                captured.capturedAt,
                captured.width,
                captured.height,
                captured.length,
                _gdiComposite!,
                captured.secureFallback);
        }

        // The surface is disposed when this method returns, so its pixels are copied into the
        // session's own buffer first.
        using var surface = await _gdiCapture
            .CaptureVirtualDesktopBgr24Async(_settings, cancellationToken)
            .ConfigureAwait(false);
        var pixels = EnsureGdiComposite(surface.PixelLength);
        surface.Pixels.Span.CopyTo(pixels);
        return CompleteGdiCapture(
            surface.Sequence,
            surface.CapturedAt,
            surface.PixelWidth,
            surface.PixelHeight,
            surface.PixelLength,
            pixels,
            surface.IsSecureDesktopFallback);
    }

    private CapturedDesktopChangeSet CompleteGdiCapture(
        long sequence,
        DateTimeOffset capturedAt,
        int pixelWidth,
        int pixelHeight,
        int pixelLength,
        byte[] pixels,
        bool isSecureDesktopFallback)
    {
        // The origin comes from the virtual desktop bounds queried after capture, while the size
        // comes from the captured pixels.
        var capturedBounds = WindowsScreenCaptureService.GetVirtualDesktopBounds();
        var geometry = new DesktopCaptureGeometry(
            capturedBounds.Left,
            capturedBounds.Top,
            pixelWidth,
            pixelHeight);
        // GDI has no further fallback, so this exception escapes CaptureAsync to the caller.
        if (!geometry.IsValid)
            throw new DesktopCaptureUnavailableException(
                "Windows did not report a valid compatibility-capture geometry.");

        var innerEpochChanged = false;
        // Example: GDI reports false, false, true. The third call raises _gdiEpoch from 1 to 2 and
        // forces a key frame. A later true-to-false change raises it to 3 and clears the cooldown,
        // so the next call retries DXGI at once.
        if (_lastGdiSecureDesktop is null)
        {
            _lastGdiSecureDesktop = isSecureDesktopFallback;
        }
        else if (_lastGdiSecureDesktop.Value != isSecureDesktopFallback)
        {
            var exitedSecureDesktop = _lastGdiSecureDesktop.Value
                && !isSecureDesktopFallback;
            _lastGdiSecureDesktop = isSecureDesktopFallback;
            _gdiEpoch = checked(_gdiEpoch + 1);
            innerEpochChanged = true;
            if (exitedSecureDesktop)
                _nextDxgiAttempt = DateTimeOffset.MinValue;
        }
        // While the secure desktop is shown, DXGI is retried every 2 seconds.
        if (isSecureDesktopFallback)
            _nextDxgiAttempt = DateTimeOffset.UtcNow + FastDxgiRecoveryCooldown;

        return new CapturedDesktopChangeSet(
            sequence,
            capturedAt,
            _gdiEpoch,
            geometry,
            pixels.AsMemory(0, pixelLength),
            new[] { new DesktopCaptureRect(0, 0, pixelWidth, pixelHeight) },
            innerEpochChanged,
            DesktopCaptureBackend.GdiCompatibility);
    }

    /// <summary>
    /// An existing buffer is reused only when its length matches exactly. A replaced buffer is
    /// zeroed first so old screen contents do not linger, and the new array is left uninitialized
    /// because the caller copies a full frame over it.
    /// </summary>
    private byte[] EnsureGdiComposite(int pixelLength)
    {
        if (_gdiComposite?.Length == pixelLength)
            return _gdiComposite;
        if (_gdiComposite is not null)
            CryptographicOperations.ZeroMemory(_gdiComposite);
        _gdiComposite = GC.AllocateUninitializedArray<byte>(pixelLength);
        return _gdiComposite;
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange makes repeated disposal a no-op.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        await DisableDxgiAsync(scheduleRetry: false).ConfigureAwait(false);
        var composite = Interlocked.Exchange(ref _gdiComposite, null);
        if (composite is not null)
            CryptographicOperations.ZeroMemory(composite);
    }

    private readonly record struct CaptureIdentity(
        DesktopCaptureBackend Backend,
        long InnerEpoch,
        DesktopCaptureGeometry Geometry);
}
