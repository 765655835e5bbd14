/*
 * Records each processed remote input and decides when to wake screen capture by advancing a
 * shared capture hint. Mouse moves advance it at most every 6 ms while a button is held and every
 * 10 ms otherwise. Wheel events advance it every time. Button events update a pressed-button
 * bitmask. Inputs other than moves then go to the visual settle policy and must advance the
 * reliable-input sequence, or a protocol exception is thrown. All of this state changes under
 * _stateGate.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace RemoteSupport.App.Services;

public sealed partial class HostSessionEngine : IAsyncDisposable
{
    internal sealed partial class ProcessedInputTracker
    {
        internal static readonly TimeSpan WheelSmoothScrollWindow = TimeSpan.FromMilliseconds(320);
        internal static readonly TimeSpan ActiveButtonDragMotionWindow = TimeSpan.FromMilliseconds(320);
        private static readonly TimeSpan DragCaptureWakeMinInterval = TimeSpan.FromMilliseconds(6);
        private static readonly TimeSpan HoverCaptureWakeMinInterval = TimeSpan.FromMilliseconds(10);
        private static readonly TimeSpan HoverVisualRetryWindow = TimeSpan.FromMilliseconds(40);
        private static readonly TimeSpan HoverVisualRetryInterval = TimeSpan.FromMilliseconds(8);

        public void MarkProcessed(RemoteInputEvent input, long sequence)
        {
            lock (_stateGate)
            {
                if (input.Kind == RemoteInputKind.MouseMove)
                {
                    var timestamp = _timeProvider.GetTimestamp();
                    // A nonzero mask means a button is held, so this move is a drag and uses the
                    // shorter 6 ms throttle. The first drag move after a press skips the throttle
                    // through _wakeOnNextDragMove.
                    if (_pressedMouseButtonMask != 0)
                    {
                        Volatile.Write(ref _lastDragInputTimestamp, timestamp);
                        if (_wakeOnNextDragMove ||
                            _lastHoverHintTimestamp == 0 ||
                            _timeProvider.GetElapsedTime(_lastHoverHintTimestamp, timestamp) >= DragCaptureWakeMinInterval)
                        {
                            _wakeOnNextDragMove = false;
                            _lastHoverHintTimestamp = timestamp;
                            AdvanceCaptureHint();
                        }
                    }
                    else if (_lastHoverHintTimestamp == 0 ||
                             _timeProvider.GetElapsedTime(_lastHoverHintTimestamp, timestamp) >= HoverCaptureWakeMinInterval)
                    {
                        _lastHoverHintTimestamp = timestamp;
                        AdvanceCaptureHint();
                    }

                    // Moves return here, so they never reach the settle policy or the reliable
                    // sequence check.
                    return;
                }

                if (input.Kind == RemoteInputKind.MouseWheel)
                {
                    Volatile.Write(ref _lastWheelInputTimestamp, _timeProvider.GetTimestamp());
                    AdvanceCaptureHint();
                }
                else if (input.Kind == RemoteInputKind.MouseButton)
                {
                    // The bit index is the button's enum value; for example, value 2 gives mask 4.
                    // Releasing one of two held buttons leaves the mask nonzero, so drag handling
                    // continues.
                    var mask = 1 << (int)input.MouseButton;
                    if (input.IsButtonDown)
                    {
                        _pressedMouseButtonMask |= mask;
                        _wakeOnNextDragMove = true;
                    }
                    else
                    {
                        _pressedMouseButtonMask &= ~mask;
                        if (_pressedMouseButtonMask == 0)
                        {
                            _wakeOnNextDragMove = false;
                        }
                    }
                }

                _visualSettlePolicy.MarkProcessed(input, sequence);
                // If the sequence cannot be advanced, the input stream is treated as broken and
                // processing stops with an exception.
                if (!_reliableInputs.TryAdvance(sequence))
                {
                    throw new RemoteProtocolException("The remote input sequence changed unexpectedly.");
                }
            }
        }

        public void RequestCaptureWake()
        {
            // Takes the same lock as MarkProcessed, so a manual wake is serialized with input
            // bookkeeping.
            lock (_stateGate)
            {
                AdvanceCaptureHint();
            }
        }

        private void AdvanceCaptureHint()
        {
            long current;
            // Rereads Current and retries whenever TryAdvance of current+1 fails. It stops at
            // long.MaxValue, so the hint never overflows.
            do
            {
                current = _captureHints.Current;
            } while (current != long.MaxValue && !_captureHints.TryAdvance(current + 1));
        }
    }
}
