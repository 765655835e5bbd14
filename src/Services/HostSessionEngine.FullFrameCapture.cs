using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using RemoteSupport.App.Models;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RemoteSupport.App.Services;
public sealed partial class HostSessionEngine : IAsyncDisposable
{
    /// <summary>
    /// Each outer pass sends at most one frame, then waits out the frame cadence before capturing
    /// again.
    /// </summary>
    private async Task CaptureLoopAsync(
        SslStream stream,
        Guid sessionId,
        FrameAcknowledgementTracker frameAcknowledgements,
        ProcessedInputTracker processedInputs,
        bool remoteCursorV1Enabled,
        CancellationToken cancellationToken)
    {
        byte[]? lastSentHash = null;
        var cursorState = new CursorSyncState();

        while (!cancellationToken.IsCancellationRequested)
        {
            var settleAttempts = 0;

            while (!cancellationToken.IsCancellationRequested)
            {
                var snapshot = await PrepareInputCaptureAsync(processedInputs, cancellationToken).ConfigureAwait(false);
                var startTimestamp = _timeProvider.GetTimestamp();
                var inputSequence = snapshot.ProcessedInputSequence;
                var captureHintGeneration = snapshot.CaptureHintGeneration;

                var frame = await _screenCaptureService.CaptureVirtualDesktopAsync(_options.ScreenCapture, cancellationToken).ConfigureAwait(false);
                // Rejects empty captures and any image that would exceed the limit with one extra
                // byte added. With MaxFrameBytes at 1000, the largest accepted image is 999 bytes.
                if (frame.ImageBytes.Length == 0 || frame.ImageBytes.Length + 1 > _options.MaxFrameBytes)
                {
                    throw new RemoteProtocolException("Captured image exceeds the configured frame limit.");
                }

                // Input processed during the capture makes this frame stale, so it is recaptured
                // after a settle delay. This happens only once per frame, so steady input cannot
                // stall sending.
                if (settleAttempts == 0 && processedInputs.Current != inputSequence)
                {
                    settleAttempts++;
                    await DelayForInputSettleAsync(processedInputs, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                var frameHash = SHA256.HashData(frame.ImageBytes);
                if (lastSentHash != null && frameHash.AsSpan().SequenceEqual(lastSentHash))
                {
                    await DelayForFrameCadenceAsync(startTimestamp, processedInputs, inputSequence, captureHintGeneration, cancellationToken).ConfigureAwait(false);
                    break;
                }

                var frameInfo = new ControlMessage
                {
                    Type = ControlMessageType.ScreenFrameInfo,
                    SessionId = sessionId,
                    FrameSequence = frame.Sequence,
                    ProcessedInputSequence = inputSequence,
                    CapturedAtUnixMilliseconds = frame.CapturedAt.ToUnixTimeMilliseconds(),
                    PixelWidth = frame.PixelWidth,
                    PixelHeight = frame.PixelHeight,
                    ImageLength = frame.ImageBytes.Length
                };
                var waitForInputSettle = false;

                await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Checked under the gate so nothing is written once the session leaves
                    // Connected or viewing is revoked. The loop ends instead of waiting.
                    if (State != RemoteSessionState.Connected || (GrantedPermissions & SessionPermissions.ViewScreen) == 0)
                    {
                        return;
                    }

                    // Checked again under the gate because input may have been processed while
                    // waiting for it. The one-retry limit applies here too.
                    if (settleAttempts == 0 && processedInputs.Current != inputSequence)
                    {
                        waitForInputSettle = true;
                    }
                    else
                    {
                        var cursorShape = SampleCursorShapeDelta(remoteCursorV1Enabled, cursorState.LastSentShape, out var pendingShape);
                        var message = cursorShape != null
                            ? frameInfo with { CursorShape = cursorShape }
                            : frameInfo;

                        // Registered before writing, so an acknowledgement that arrives during the
                        // write is matched.
                        frameAcknowledgements.Expect(frame.Sequence, frame.ImageBytes.Length, true);
                        await _protocol.WriteJsonAndImageAsync(stream, message, frame.ImageFormat, frame.ImageBytes, cancellationToken).ConfigureAwait(false);
                        // Updated only after the write succeeds, so a failed write leaves the
                        // shape to be sent again.
                        cursorState.LastSentShape = pendingShape;
                    }
                }
                finally
                {
                    _sendGate.Release();
                }

                if (waitForInputSettle)
                {
                    settleAttempts++;
                    await DelayForInputSettleAsync(processedInputs, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                long acknowledgedSequence;
                try
                {
                    acknowledgedSequence = await frameAcknowledgements.ReadAsync(cancellationToken).AsTask().WaitAsync(FrameAcknowledgementTimeout, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (TimeoutException ex)
                {
                    throw new RemoteProtocolException($"The operator did not accept screen frame {frame.Sequence} in time: {ex.Message}");
                }

                if (acknowledgedSequence != frame.Sequence)
                {
                    throw new RemoteProtocolException("The screen frame acknowledgement sequence did not match.");
                }

                frameAcknowledgements.CompleteExpected(frame.Sequence);
                // The hash is stored only after this exact frame is acknowledged, so unchanged
                // frames are skipped only after a confirmed delivery.
                lastSentHash = frameHash;
                processedInputs.MarkVisualResponseSent(inputSequence);
                await DelayForFrameCadenceAsync(startTimestamp, processedInputs, inputSequence, captureHintGeneration, cancellationToken).ConfigureAwait(false);
                break;
            }
        }
    }
}
