/*
 * Tracks the screen frames sent to a receiver until each one is acknowledged and retired, and
 * turns acknowledgement timings into frame and byte limits that throttle further sends. A sender
 * calls Expect before a frame goes out. TryAcknowledge accepts only the oldest unacknowledged
 * frame, updates the latency estimates and posts the sequence to a bounded channel. The consumer
 * reads it with ReadAsync or DrainAcknowledged and retires it with CompleteExpected, and Complete
 * closes that reader. All tracker state is guarded by one lock. Separately, ScreenResyncSignal
 * counts resync requests as monotonic generations, and ProcessedInputTracker checks input sequence
 * numbers and derives settle and retry delays from the most recent drag, wheel and hover
 * timestamps.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using RemoteSupport.App.Models;

namespace RemoteSupport.App.Services;

public sealed partial class HostSessionEngine : IAsyncDisposable
{
    internal sealed partial class SessionUdpMediaState
    {
        /// <summary>
        /// Volatile reads and writes let another thread see the channel most recently assigned
        /// without taking a lock.
        /// </summary>
        public UdpSessionChannel Channel
        {
            get => Volatile.Read(ref _channel);
            set => Volatile.Write(ref _channel, value);
        }
    }

    /// <summary>
    /// Tracks the newest frame presented by a receiver.  Patches are ordered
    /// deltas and therefore require the exact previous barrier; the barrier
    /// window is reset only when its youngest frame is acknowledged.
    /// Mild congestion compacts the spring-loaded patch window while remaining
    /// low enough for LAN links to use four frames for menu/scroll continuity.
    /// Missing acknowledgements and extreme RTT remain firmly bounded.
    /// </summary>
    internal sealed class FrameAcknowledgementTracker
    {
        /// <summary>
        /// One entry per frame passed to Expect. It stays in the queue after acknowledgement until
        /// CompleteExpected dequeues it, so counts and byte totals include frames that are
        /// acknowledged but not yet retired.
        /// </summary>
        private sealed class ExpectedFrame
        {
            public ExpectedFrame(long sequence, int payloadBytes, long sentAtTimestamp, bool isBarrier)
            {
                Sequence = sequence;
                PayloadBytes = payloadBytes;
                SentAtTimestamp = sentAtTimestamp;
                IsBarrier = isBarrier;
            }

            public long Sequence { get; }
            public int PayloadBytes { get; }
            public long SentAtTimestamp { get; }
            public bool IsBarrier { get; }
            public bool Acknowledged { get; set; }
        }

        private readonly TimeProvider _timeProvider;
        private readonly TimeSpan _frameInterval;
        private readonly bool _halfScaleMotionPipeline;
        private readonly bool _h264MotionPipeline;
        private readonly bool _webRtcTransportPipeline;
        private readonly int _maxOutstandingFrames;
        private readonly int _maxPatchOutstandingFrames;
        private readonly Channel<long> _acknowledgements;
        private readonly object _gate = new();
        private readonly Queue<ExpectedFrame> _expected = new();
        /// <summary>
        /// Sum of PayloadBytes over every queued entry. Expect adds to it and CompleteExpected
        /// subtracts from it.
        /// </summary>
        private long _outstandingPayloadBytes;
        /// <summary>
        /// Number of queued entries flagged as barriers, which HasOutstandingBarrierFrames exposes.
        /// </summary>
        private int _outstandingBarrierCount;
        /// <summary>
        /// Exponentially smoothed acknowledgement latency. It is meaningful only once
        /// _hasAcknowledgementSample is true.
        /// </summary>
        private double _smoothedAcknowledgementMilliseconds;
        /// <summary>
        /// Slowly rising floor of observed latency, used as the baseline for the standing-queue
        /// tests.
        /// </summary>
        private double _minAcknowledgementMilliseconds;
        private double _lastAcknowledgementMilliseconds;
        private bool _hasAcknowledgementSample;
        /// <summary>
        /// True while every latency sample so far has come from a frame at or above
        /// LargeFrameDeBiasThresholdBytes.
        /// </summary>
        private bool _onlyLargeFramesSampled;
        public const int DefaultMaxOutstandingFrames = 4;

        // Full-quality JPEG/H.264 frames are 49–85 kB, about 4–7 datagrams.  Their
        // acknowledgements are followed by composite decode/render work, so treating
        // a frame acknowledged immediately behind a full-quality key frame as proof
        // of a short LAN path collapses the congestion controller into a severe-credit
        // state.  The resulting one-frame pipeline visibly stalls menus and scrollbars.
        // Tiny MOTION scans are also sampled, but smaller than this threshold.  They
        // may lower the estimate promptly, while the same tiny scan following a full
        // frame cannot raise it.
        private const int LargeFrameDeBiasThresholdBytes = 49_152;

        /// <summary>
        /// Byte ceilings for outstanding payload. CalculatePatchByteLimitNoLock picks one from the
        /// transport kind, the congestion state, the latency band and whether fast motion applies.
        /// </summary>
        private const long InitialOutstandingPayloadBytes = 64L * 1024L;
        private const long WebRtcInitialOutstandingPayloadBytes = 256L * 1024L;
        private const long LanMaxOutstandingPayloadBytes = 256L * 1024L;
        // Fast LAN transfers need the lower bound to restart after pen-up.  Keeping the
        // four-frame/256 kB transport cushion but enforcing a ~220 ms byte envelope makes
        // the first stroke adapt like WAN/MOTION while idle LAN continues to use the
        // higher-latency 256 kB limit below.  Immediate fast frames are recorded as frames
        // 2-4 are paced by the watchdog rather than all queued in one burst.
        private const long LanFastMotionMaxOutstandingPayloadBytes = 192L * 1024L;
        private const long WebRtcLanOrModerateMaxOutstandingPayloadBytes = 384L * 1024L;
        // High-RTT/jittery WAN diagnosis showed that the 256 kB byte ceiling still left a
        // two-slot encoder burst at ~58–64 ms every ~155 ms.  Capping at 1.5 full JPEG
        // frames smooths release bursts while preserving enough bytes for full frames.
        private const long ModerateWanMaxOutstandingPayloadBytes = 192L * 1024L;
        /// <summary>
        /// Exact limiter for the second JPEG motion frame before acknowledgement.
        /// 144 kiB allows one immediate full-ish JPEG scan while forcing frame #2
        /// to wait behind receipt.
        /// </summary>
        private const long ModerateWanFastMotionMaxOutstandingPayloadBytes = 144L * 1024L;
        private const long HighRttWanMaxOutstandingPayloadBytes = 192L * 1024L;
        private const long HighRttWanFastMotionMaxOutstandingPayloadBytes = 144L * 1024L;
        private const long HalfScaleHighRttWanFastMotionMaxOutstandingPayloadBytes = 160L * 1024L;
        private const long H264HighRttWanFastMotionMaxOutstandingPayloadBytes = 224L * 1024L;
        private const long WebRtcHighRttWanMaxOutstandingPayloadBytes = 512L * 1024L;
        private const long MildCongestionMaxOutstandingPayloadBytes = 96L * 1024L;

        private const long MildCongestionFastMotionMaxOutstandingPayloadBytes = 64L * 1024L;
        private const long HalfScaleMildCongestionFastMotionMaxOutstandingPayloadBytes = 96L * 1024L;
        private const long H264MildCongestionFastMotionMaxOutstandingPayloadBytes = 128L * 1024L;
        private const long WebRtcMildCongestionMaxOutstandingPayloadBytes = 320L * 1024L;
        private const long SevereCongestionMaxOutstandingPayloadBytes = 32L * 1024L;
        private const long SevereCongestionFastMotionMaxOutstandingPayloadBytes = 24L * 1024L;
        private const long WebRtcSevereCongestionMaxOutstandingPayloadBytes = 160L * 1024L;
        // LAN ACK processing is fast and highly concentrated around the stream's
        // native latency.  Let the estimate drain faster than it rises while still
        // smoothing ordinary scheduler jitter.
        private const double AcknowledgementRiseSmoothingFactor = 1d / 4d;
        /// <summary>
        /// Falling samples use 0.35 and rising ones 0.25. For example, with smoothed 40 ms and a 20
        /// ms sample the result is 40×0.65+20×0.35 = 33 ms, while with smoothed 20 ms and a 40 ms
        /// sample it is 20×0.75+40×0.25 = 25 ms.
        /// </summary>
        private const double AcknowledgementDrainSmoothingFactor = 0.35d;
        /// <summary>
        /// A smoothed latency at or above this value moves the limits out of the fast-LAN band.
        /// </summary>
        private const double LanAcknowledgementCeilingMs = 35d;
        /// <summary>
        /// A smoothed latency at or above this value counts as high-latency WAN for the credit and
        /// byte limits and for the IsHighLatencyWan flags.
        /// </summary>
        private const double CompactWanAcknowledgementThresholdMs = 90d;

        public FrameAcknowledgementTracker(
            TimeProvider timeProvider,
            TimeSpan frameInterval,
            int maxOutstandingFrames = DefaultMaxOutstandingFrames,
            bool halfScaleMotionPipeline = false,
            bool h264MotionPipeline = false,
            bool webRtcTransportPipeline = false)
        {
            _timeProvider = timeProvider;
            _frameInterval = frameInterval;
            _halfScaleMotionPipeline = halfScaleMotionPipeline;
            _h264MotionPipeline = h264MotionPipeline;
            _webRtcTransportPipeline = webRtcTransportPipeline;
            // The hard frame limit is never below 2, even if a smaller count is passed in.
            _maxOutstandingFrames = Math.Max(2, maxOutstandingFrames);
            // Patch credit is one frame below the requested limit, or two below at 6 and up, then
            // clamped to between 2 and 16, or 24 for WebRTC. For example, 4 gives 3, 8 gives 6,
            // and 1 gives 2. The raw argument is used here, not the already raised hard limit.
            _maxPatchOutstandingFrames = Math.Clamp(maxOutstandingFrames - (maxOutstandingFrames >= 6 ? 2 : 1), 2, webRtcTransportPipeline ? 24 : 16);
            // Capacity matches the hard frame limit. Every posted sequence belongs to a queued,
            // acknowledged frame that has not yet been retired, so the channel holds no more
            // entries than the queue does.
            _acknowledgements = Channel.CreateBounded<long>(new BoundedChannelOptions(Math.Max(2, maxOutstandingFrames))
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });
        }

        public int OutstandingCount
        {
            get
            {
                lock (_gate)
                {
                    return _expected.Count;
                }
            }
        }

        public bool HasOutstandingBarrierFrames
        {
            get
            {
                lock (_gate)
                {
                    return _outstandingBarrierCount > 0;
                }
            }
        }

        public long OutstandingPayloadBytes
        {
            get
            {
                lock (_gate)
                {
                    return _outstandingPayloadBytes;
                }
            }
        }

        public double SmoothedAcknowledgementMilliseconds
        {
            get
            {
                lock (_gate)
                {
                    return _smoothedAcknowledgementMilliseconds;
                }
            }
        }

        public double MinimumAcknowledgementMilliseconds
        {
            get
            {
                lock (_gate)
                {
                    return _minAcknowledgementMilliseconds;
                }
            }
        }

        /// <summary>
        /// Smoothed latency minus the floor, never negative, and 0 before the first sample. For
        /// example, smoothed 48 ms against a 20 ms floor gives 28 ms.
        /// </summary>
        public double QueueInflationMilliseconds
        {
            get
            {
                lock (_gate)
                {
                    return _hasAcknowledgementSample ? Math.Max(0d, _smoothedAcknowledgementMilliseconds - _minAcknowledgementMilliseconds) : 0d;
                }
            }
        }

        public bool HasStandingQueue
        {
            get
            {
                lock (_gate)
                {
                    return HasStandingQueueNoLock();
                }
            }
        }

        public bool HasSevereStandingQueue
        {
            get
            {
                lock (_gate)
                {
                    return HasSevereStandingQueueNoLock();
                }
            }
        }

        /// <summary>True only for a remote or WAN transport, never loopback/LAN.</summary>
        public bool IsHighLatencyWan
        {
            get
            {
                lock (_gate) { return _hasAcknowledgementSample && _smoothedAcknowledgementMilliseconds >= CompactWanAcknowledgementThresholdMs; }
            }
        }

        /// <summary>High steady latency or a short input-triggered queue on WAN only.</summary>
        public bool IsHighLatencyOrCongestedWan
        {
            get
            {
                lock (_gate) { return _hasAcknowledgementSample && (_smoothedAcknowledgementMilliseconds >= CompactWanAcknowledgementThresholdMs || HasStandingQueueNoLock()); }
            }
        }

        /// <summary>
        /// True while the queue, including acknowledged frames not yet retired, is below the hard
        /// limit that Expect enforces.
        /// </summary>
        public bool HasHardCredit
        {
            get
            {
                lock (_gate)
                {
                    return _expected.Count < _maxOutstandingFrames;
                }
            }
        }

        public bool ShouldThrottlePatches => ShouldThrottlePatchesForMotion(false);

        /// <summary>
        /// Throttles when the outstanding frame count reaches the patch credit, or when the
        /// outstanding bytes reach the byte limit. An empty queue never throttles. For example, on
        /// fast LAN with 200 KiB outstanding, fast motion throttles against the 192 KiB limit,
        /// while a still frame does not against 256 KiB.
        /// </summary>
        public bool ShouldThrottlePatchesForMotion(bool fastMotion)
        {
            lock (_gate)
            {
                return _expected.Count > 0
                    && (_expected.Count >= CalculatePatchCreditNoLock(fastMotion)
                        || _outstandingPayloadBytes >= CalculatePatchByteLimitNoLock(fastMotion));
            }
        }

        /// <summary>
        /// Discretionary visual cadence refreshes use the fast-motion credit and
        /// byte envelope, so they never bypass the congestion controller.
        /// </summary>
        public bool ShouldThrottlePreviews
        {
            get
            {
                lock (_gate)
                {
                    // Same test as ShouldThrottlePatchesForMotion(true), so previews always use
                    // the fast-motion credit and byte envelope.
                    return _expected.Count > 0
                           && (_expected.Count >= CalculatePatchCreditNoLock(true)
                               || _outstandingPayloadBytes >= CalculatePatchByteLimitNoLock(true));
                }
            }
        }

        public void Expect(long sequence, int payloadBytes, bool isBarrier = true)
        {
            _ = _frameInterval;
            // Sequences must be positive, because TryAcknowledge rejects non-positive values and
            // such a frame could never be acknowledged.
            if (sequence <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }
            if (payloadBytes < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(payloadBytes));
            }

            lock (_gate)
            {
                // A full queue or a sequence already queued raises a protocol error instead of
                // growing past the hard limit or creating an ambiguous acknowledgement.
                if (_expected.Count >= _maxOutstandingFrames || _expected.Any(frame => frame.Sequence == sequence))
                {
                    throw new RemoteProtocolException("Too many screen frames are waiting for presentation.");
                }

                // The send timestamp recorded here is what TryAcknowledge later measures latency
                // against.
                _expected.Enqueue(new ExpectedFrame(sequence, payloadBytes, _timeProvider.GetTimestamp(), isBarrier));
                // Checked arithmetic turns an overflowing byte total into an OverflowException
                // rather than a wrapped negative value.
                _outstandingPayloadBytes = checked(_outstandingPayloadBytes + payloadBytes);
                if (isBarrier)
                {
                    _outstandingBarrierCount++;
                }
            }
        }

        public bool TryAcknowledge(long sequence)
        {
            if (sequence <= 0)
            {
                return false;
            }

            lock (_gate)
            {
                // Acknowledgements must arrive in send order. Only the oldest unacknowledged frame
                // can match, so a skipped, repeated or reordered sequence returns false and
                // changes nothing.
                var frame = _expected.FirstOrDefault(frame => !frame.Acknowledged);
                if (frame is null || frame.Sequence != sequence)
                {
                    return false;
                }

                // The frame is marked even when its latency is not sampled below, so it can still
                // be retired by CompleteExpected.
                frame.Acknowledged = true;
                var elapsed = _timeProvider.GetElapsedTime(frame.SentAtTimestamp, _timeProvider.GetTimestamp());
                // Negative elapsed times, and times beyond FrameAcknowledgementTimeout, are left
                // out of the estimates but the frame is still acknowledged.
                if (elapsed >= TimeSpan.Zero && elapsed <= FrameAcknowledgementTimeout)
                {
                    var elapsedMilliseconds = elapsed.TotalMilliseconds;
                    _lastAcknowledgementMilliseconds = elapsedMilliseconds;
                    // Frames at or above 49,152 bytes count as full-quality for the de-bias rule
                    // below.
                    var isFullQualityFrame = frame.PayloadBytes >= LargeFrameDeBiasThresholdBytes;
                    if (_hasAcknowledgementSample)
                    {
                        // Disposable JPEGs acknowledged immediately behind a
                        // full-quality key frame are common in LAN operation.
                        // Their fast ACK is not a valid path-speed sample, so
                        // retain the large-frame base instead of treating a
                        // stream of tiny frames as endless "recovery".
                        if (_onlyLargeFramesSampled && !isFullQualityFrame && elapsedMilliseconds < _smoothedAcknowledgementMilliseconds)
                        {
                            _smoothedAcknowledgementMilliseconds = elapsedMilliseconds;
                            _minAcknowledgementMilliseconds = elapsedMilliseconds;
                            _onlyLargeFramesSampled = false;
                        }
                        else
                        {
                            // Any small frame ends the large-only phase, even when it is slower
                            // and goes through normal smoothing.
                            if (!isFullQualityFrame)
                            {
                                _onlyLargeFramesSampled = false;
                            }
                            var smoothingFactor = elapsedMilliseconds < _smoothedAcknowledgementMilliseconds
                                ? AcknowledgementDrainSmoothingFactor
                                : AcknowledgementRiseSmoothingFactor;
                            _smoothedAcknowledgementMilliseconds = _smoothedAcknowledgementMilliseconds * (1d - smoothingFactor) + elapsedMilliseconds * smoothingFactor;
                            // The floor drops at once to a new low but creeps up only 0.5% toward
                            // higher samples. For example, a floor of 10 ms and a 30 ms sample
                            // give 10×0.995+30×0.005 = 10.1 ms.
                            _minAcknowledgementMilliseconds = elapsedMilliseconds <= _minAcknowledgementMilliseconds
                                ? elapsedMilliseconds
                                : _minAcknowledgementMilliseconds * 0.995d + elapsedMilliseconds * 0.005d;
                        }
                    }
                    else
                    {
                        // The first accepted sample seeds both the smoothed value and the floor,
                        // and records whether it came from a large frame.
                        _smoothedAcknowledgementMilliseconds = elapsedMilliseconds;
                        _minAcknowledgementMilliseconds = elapsedMilliseconds;
                        _hasAcknowledgementSample = true;
                        _onlyLargeFramesSampled = isFullQualityFrame;
                    }
                }
                // Posts the sequence for the consumer. The write can fail once Complete has closed
                // the writer, and that failure is returned to the caller.
                return _acknowledgements.Writer.TryWrite(sequence);
            }
        }

        /// <summary>
        /// Waits for the next posted acknowledgement. After Complete, the reader ends once any
        /// posted items are drained.
        /// </summary>
        public ValueTask<long> ReadAsync(CancellationToken cancellationToken) => _acknowledgements.Reader.ReadAsync(cancellationToken);

        /// <summary>
        /// Retires, without blocking, every acknowledgement already posted, in posted order. A
        /// state mismatch raises a protocol error from CompleteExpected partway through.
        /// </summary>
        public void DrainAcknowledged()
        {
            while (_acknowledgements.Reader.TryRead(out var sequence))
            {
                CompleteExpected(sequence);
            }
        }

        /// <summary>
        /// Retires the queue head. The caller must pass the sequence just read from the channel,
        /// and that head must already be acknowledged.
        /// </summary>
        public void CompleteExpected(long sequence)
        {
            lock (_gate)
            {
                // Anything other than an acknowledged head with the same sequence means the
                // acknowledgement and retirement orders have diverged, and it is reported as a
                // protocol error.
                if (_expected.Count == 0 || _expected.Peek().Sequence != sequence || !_expected.Peek().Acknowledged)
                {
                    throw new RemoteProtocolException("The screen frame acknowledgement state is invalid.");
                }

                var frame = _expected.Dequeue();
                _outstandingPayloadBytes -= frame.PayloadBytes;
                // The barrier count is decremented only while positive, so it cannot go below
                // zero.
                if (frame.IsBarrier && _outstandingBarrierCount > 0)
                {
                    _outstandingBarrierCount--;
                }
            }
        }

        /// <summary>
        /// Requires a sample, a last sample more than 14 ms above the floor, and a smoothed value
        /// above the floor by 20% of the floor, clamped to 28–44 ms. For example, with a 20 ms
        /// floor the margin is 28, so smoothed must exceed 48 ms and the last sample 34 ms. With a
        /// 200 ms floor the margin is 40.
        /// </summary>
        private bool HasStandingQueueNoLock()
        {
            return _hasAcknowledgementSample
                   && _lastAcknowledgementMilliseconds > _minAcknowledgementMilliseconds + 14d
                   && _smoothedAcknowledgementMilliseconds > _minAcknowledgementMilliseconds + Math.Clamp(_minAcknowledgementMilliseconds * 0.20d, 28d, 44d);
        }

        /// <summary>
        /// Adds a stricter margin of 38% of the floor, clamped to 55–85 ms. For example, a 20 ms
        /// floor needs smoothed above 75 ms, and a 200 ms floor needs smoothed above 276 ms.
        /// </summary>
        private bool HasSevereStandingQueueNoLock()
        {
            return HasStandingQueueNoLock()
                   && _smoothedAcknowledgementMilliseconds > _minAcknowledgementMilliseconds + Math.Clamp(_minAcknowledgementMilliseconds * 0.38d, 55d, 85d);
        }

        /// <summary>Publishes terminal shutdown to the acknowledgement reader.</summary>
        public void Complete()
        {
            // TryComplete does not throw if the writer has already been completed.
            _acknowledgements.Writer.TryComplete();
        }

        /// <summary>
        /// Walks a ladder from worst to best: no sample or severe queue, then standing queue, then
        /// high-latency WAN, then LAN at or above 35 ms, then fast LAN. Every result is capped by
        /// _maxPatchOutstandingFrames. With the default limit of 4, that cap of 3 overrides most
        /// rungs.
        /// </summary>
        private int CalculatePatchCreditNoLock(bool fastMotion)
        {
            // WebRTC uses its own fixed ladder of 8, 14, 24 and 16 frames and ignores the pipeline
            // and motion flags.
            if (_webRtcTransportPipeline)
            {
                if (!_hasAcknowledgementSample || HasSevereStandingQueueNoLock())
                {
                    return Math.Min(8, _maxPatchOutstandingFrames);
                }

                if (HasStandingQueueNoLock())
                {
                    return Math.Min(14, _maxPatchOutstandingFrames);
                }

                if (_smoothedAcknowledgementMilliseconds >= CompactWanAcknowledgementThresholdMs)
                {
                    return Math.Min(24, _maxPatchOutstandingFrames);
                }

                return Math.Min(16, _maxPatchOutstandingFrames);
            }

            // With no latency sample yet, or with severe congestion, at most two frames may be in
            // flight.
            if (!_hasAcknowledgementSample || HasSevereStandingQueueNoLock())
            {
                return Math.Min(2, _maxPatchOutstandingFrames);
            }

            if (HasStandingQueueNoLock())
            {
                // The H.264 pipeline is checked first, then half-scale, and only then the
                // fast-motion flag. This ordering is repeated in the rungs below.
                return Math.Min(_h264MotionPipeline ? 7 : _halfScaleMotionPipeline ? 6 : fastMotion ? 3 : 4, _maxPatchOutstandingFrames);
            }

            if (_smoothedAcknowledgementMilliseconds >= CompactWanAcknowledgementThresholdMs)
            {
                return Math.Min(_h264MotionPipeline ? 14 : _halfScaleMotionPipeline ? 12 : fastMotion ? 8 : 9, _maxPatchOutstandingFrames);
            }

            // LAN ACK samples are often inflated by a just-finished full-quality
            // JPEG or by viewer/host GPU/UI work rather than a standing path queue.
            // Keep the image responsive, but do not spend the entire menu/scrollbar
            // input burst on a single frame; severe/mild standing queues are still
            // compacted above.
            if (_smoothedAcknowledgementMilliseconds >= LanAcknowledgementCeilingMs)
            {
                return Math.Min(_h264MotionPipeline ? fastMotion ? 9 : 10 : _halfScaleMotionPipeline ? fastMotion ? 7 : 8 : fastMotion ? 5 : 6, _maxPatchOutstandingFrames);
            }

            return Math.Min(_h264MotionPipeline ? fastMotion ? 8 : 10 : _halfScaleMotionPipeline ? fastMotion ? 6 : 8 : fastMotion ? 4 : 6, _maxPatchOutstandingFrames);
        }

        /// <summary>
        /// Uses the same congestion ladder as the credit calculation, but returns byte ceilings.
        /// Before any sample, the 64 KiB start value applies, or 256 KiB for WebRTC.
        /// </summary>
        private long CalculatePatchByteLimitNoLock(bool fastMotion)
        {
            if (_webRtcTransportPipeline)
            {
                // SCTP/DTLS carries the same encoded bits, but WebRTC already
                // owns pacing and its media-priority buffering.  A 192 kB cap
                // can fall half a JPEG scan behind immediately after a full
                // frame, which pauses the ACK loop and makes LAN look like a
                // static delta rectangle.  Use a few complete LIVE/MOTION
                // frames as an admission window, then let low-recovery
                // throttling preserve responsiveness on genuinely busy links.
                if (!_hasAcknowledgementSample)
                {
                    // WebRTC ceilings ignore the fast-motion and pipeline flags and depend only on
                    // the sample and congestion state.
                    return WebRtcInitialOutstandingPayloadBytes;
                }

                if (HasSevereStandingQueueNoLock())
                {
                    return WebRtcSevereCongestionMaxOutstandingPayloadBytes;
                }

                if (HasStandingQueueNoLock())
                {
                    return WebRtcMildCongestionMaxOutstandingPayloadBytes;
                }

                return _smoothedAcknowledgementMilliseconds >= CompactWanAcknowledgementThresholdMs
                    ? WebRtcHighRttWanMaxOutstandingPayloadBytes
                    : WebRtcLanOrModerateMaxOutstandingPayloadBytes;
            }

            if (!_hasAcknowledgementSample)
            {
                return InitialOutstandingPayloadBytes;
            }

            if (HasSevereStandingQueueNoLock())
            {
                // Severe congestion gives 24 KiB for fast motion and 32 KiB otherwise, whatever
                // the pipeline.
                return fastMotion ? SevereCongestionFastMotionMaxOutstandingPayloadBytes : SevereCongestionMaxOutstandingPayloadBytes;
            }

            if (HasStandingQueueNoLock())
            {
                // Mild congestion gives 96 KiB to still frames. Fast motion gets 128 KiB for
                // H.264, 96 KiB for half-scale, and 64 KiB otherwise.
                return !fastMotion
                    ? MildCongestionMaxOutstandingPayloadBytes
                    : _h264MotionPipeline
                        ? H264MildCongestionFastMotionMaxOutstandingPayloadBytes
                    : _halfScaleMotionPipeline
                        ? HalfScaleMildCongestionFastMotionMaxOutstandingPayloadBytes
                        : MildCongestionFastMotionMaxOutstandingPayloadBytes;
            }

            if (_smoothedAcknowledgementMilliseconds >= CompactWanAcknowledgementThresholdMs)
            {
                // High-latency WAN gives 192 KiB to still frames. Fast motion gets 224 KiB for
                // H.264, 160 KiB for half-scale, and 144 KiB otherwise.
                return !fastMotion
                    ? HighRttWanMaxOutstandingPayloadBytes
                    : _h264MotionPipeline
                        ? H264HighRttWanFastMotionMaxOutstandingPayloadBytes
                    : _halfScaleMotionPipeline
                        ? HalfScaleHighRttWanFastMotionMaxOutstandingPayloadBytes
                        : HighRttWanFastMotionMaxOutstandingPayloadBytes;
            }

            if (_smoothedAcknowledgementMilliseconds >= LanAcknowledgementCeilingMs)
            {
                // Between 35 ms and the WAN threshold, still frames get 192 KiB and fast motion
                // 144 KiB, regardless of pipeline.
                return !fastMotion ? ModerateWanMaxOutstandingPayloadBytes : ModerateWanFastMotionMaxOutstandingPayloadBytes;
            }

            // Fast LAN: still frames may use the full 256 kB cap, while motion
            // uses the 192 kB envelope so the next frame waits for its
            // acknowledgement rather than filling the receiver socket or
            // composite queue.
            return !fastMotion ? LanMaxOutstandingPayloadBytes : LanFastMotionMaxOutstandingPayloadBytes;
        }
    }

    /// <summary>
    /// Tracks resync requests as generation counters. A worker snapshots the requested value, does
    /// the work, then completes that snapshot. For example, if requests raise the counter to 3, a
    /// worker finishes and calls Complete(3); a request arriving meanwhile makes 4, which stays
    /// pending.
    /// </summary>
    private sealed class ScreenResyncSignal
    {
        private long _requestedGeneration;
        private long _completedGeneration;
        private long _requestedH264Generation;
        private long _completedH264Generation;

        public long Snapshot => Volatile.Read(ref _requestedGeneration);
        public long H264Snapshot => Volatile.Read(ref _requestedH264Generation);

        /// <summary>
        /// Requests an idempotent full JPEG re-encode of the current desktop.
        /// This is deliberately separate from the input sequence: bursts collapse
        /// into one eventual complete barrier rather than one expensive capture
        /// per lifted key or a missing, order-dependent repair patch.
        /// </summary>
        public void Request()
        {
            // Repeated requests only raise the counter, so any number before the next snapshot is
            // satisfied by one completion.
            Interlocked.Increment(ref _requestedGeneration);
        }

        /// <summary>Requests a complete H.264 recovery point without rasterizing or JPEG-encoding the full desktop.</summary>
        public void RequestH264KeyFrameOnly()
        {
            Interlocked.Increment(ref _requestedH264Generation);
        }

        public bool IsPending(long generation)
        {
            // A generation is pending until a completion at or above it has been recorded.
            return generation > Volatile.Read(ref _completedGeneration);
        }

        public bool IsH264Pending(long generation)
        {
            return generation > Volatile.Read(ref _completedH264Generation);
        }

        public void Complete(long generation, long h264Generation)
        {
            // The full-resync and H.264 counters are completed separately, each with the
            // generation its caller passes in.
            CompleteGeneration(ref _completedGeneration, generation);
            // A finished full resync also completes every H.264 key-frame request counted when its
            // snapshot was read.
            CompleteH264(h264Generation);
        }

        public void CompleteH264(long generation)
        {
            CompleteGeneration(ref _completedH264Generation, generation);
        }

        /// <summary>
        /// Compare-and-swap loop that only ever raises the target. A stale or repeated completion
        /// returns without change, and a lost race retries against the newer value.
        /// </summary>
        private static void CompleteGeneration(ref long target, long generation)
        {
            while (true)
            {
                long current = Volatile.Read(ref target);
                if (generation <= current)
                {
                    return;
                }

                if (Interlocked.CompareExchange(ref target, generation, current) == current)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Input sequence and capture-hint generation read together under the tracker's lock, so a
    /// capture can be matched against both.
    /// </summary>
    internal readonly record struct ProcessedInputCaptureSnapshot(long ProcessedInputSequence, long CaptureHintGeneration);

    internal sealed partial class ProcessedInputTracker
    {
        private readonly TimeProvider _timeProvider;
        private readonly object _stateGate = new();
        private readonly AsyncGenerationSignal _reliableInputs = new();
        private readonly AsyncGenerationSignal _captureHints = new();
        private readonly RemoteInputVisualSettlePolicy _visualSettlePolicy;
        /// <summary>
        /// Timestamps in TimeProvider ticks, where 0 means no such input has been recorded. Readers
        /// use Volatile to see the latest value without the lock.
        /// </summary>
        private long _lastDragInputTimestamp;
        private long _lastWheelInputTimestamp;
        private long _lastHoverHintTimestamp;
        private long _visualResponseSequence;
        private int _pressedMouseButtonMask;
        /// <summary>
        /// Declared here but not referenced by the members shown in this part of the class.
        /// </summary>
        private bool _wakeOnNextDragMove;

        public ProcessedInputTracker(TimeProvider timeProvider)
        {
            _timeProvider = timeProvider;
            _visualSettlePolicy = new RemoteInputVisualSettlePolicy(_timeProvider);
        }

        public long Current => _reliableInputs.Current;
        public long CurrentCaptureHint => _captureHints.Current;
        public bool IsMouseButtonPressed => Volatile.Read(ref _pressedMouseButtonMask) != 0;
        public Task WaitForChangeAsync(long observedSequence, CancellationToken cancellationToken) => _reliableInputs.WaitForChangeAsync(observedSequence, cancellationToken);
        public Task WaitForCaptureHintAsync(long observedGeneration, CancellationToken cancellationToken) => _captureHints.WaitForChangeAsync(observedGeneration, cancellationToken);
        /// <summary>
        /// Under the state lock, the same reliable sequence value is both screened by the settle
        /// policy and placed in the snapshot. A positive delay returns false with a default
        /// snapshot, and the caller can retry after settleDelay.
        /// </summary>
        public bool TryGetSettledCaptureSnapshot(out ProcessedInputCaptureSnapshot snapshot, out TimeSpan settleDelay, bool skipNonReplacementSettle = false)
        {
            lock (_stateGate)
            {
                var reliableInput = Current;
                settleDelay = _visualSettlePolicy.GetSettleDelay(reliableInput, Volatile.Read(ref _visualResponseSequence), skipNonReplacementSettle);
                if (settleDelay > TimeSpan.Zero)
                {
                    snapshot = default;
                    return false;
                }

                // Consume the reliable value screened by the settle policy.
                // Hover hints remain as observed relative to capture start.
                snapshot = new ProcessedInputCaptureSnapshot(reliableInput, CurrentCaptureHint);
                return true;
            }
        }
        public ProcessedInputCaptureSnapshot GetCaptureSnapshot()
        {
            lock (_stateGate)
            {
                return new ProcessedInputCaptureSnapshot(Current, CurrentCaptureHint);
            }
        }

        /// <summary>
        /// With no mouse button held, no delay applies. Otherwise the result is whatever part of
        /// ReliableInputSettleDelay remains since the last drag input, or zero once it has passed.
        /// </summary>
        public TimeSpan GetDragSettleDelay()
        {
            if (Volatile.Read(ref _pressedMouseButtonMask) == 0)
            {
                return TimeSpan.Zero;
            }

            return GetSettleDelay(Volatile.Read(ref _lastDragInputTimestamp));
        }

        public bool HasRecentDrag(TimeSpan window)
        {
            // A non-positive window throws rather than silently reporting no drag.
            if (window <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(window));
            }

            var timestamp = Volatile.Read(ref _lastDragInputTimestamp);
            return timestamp != 0 && _timeProvider.GetElapsedTime(timestamp) < window;
        }

        public bool HasRecentMotion(TimeSpan window)
        {
            if (HasRecentDrag(window))
            {
                return true;
            }

            var timestamp = Volatile.Read(ref _lastWheelInputTimestamp);
            return timestamp != 0 && _timeProvider.GetElapsedTime(timestamp) < window;
        }

        /// <summary>
        /// Checks the caller's drag window, then ActiveButtonDragMotionWindow but only while a
        /// button is held, then wheel input against the fixed WheelSmoothScrollWindow.
        /// </summary>
        public bool HasRecentScrollOrDragMotion(TimeSpan defaultDragWindow)
        {
            if (HasRecentDrag(defaultDragWindow))
            {
                return true;
            }

            if (Volatile.Read(ref _pressedMouseButtonMask) != 0 && HasRecentDrag(ActiveButtonDragMotionWindow))
            {
                return true;
            }

            var timestamp = Volatile.Read(ref _lastWheelInputTimestamp);
            return timestamp != 0 && _timeProvider.GetElapsedTime(timestamp) < WheelSmoothScrollWindow;
        }

        /// <summary>Recent wheel input, independent of button state.</summary>
        public bool HasRecentWheelInput(TimeSpan window)
        {
            if (window <= TimeSpan.Zero) { throw new ArgumentOutOfRangeException(nameof(window)); }
            var timestamp = Volatile.Read(ref _lastWheelInputTimestamp);
            return timestamp != 0 && _timeProvider.GetElapsedTime(timestamp) < window;
        }

        /// <summary>
        /// Returns the time left in the hold window after the last wheel input. It returns null
        /// when the window is non-positive, when no wheel input has been seen, or when the window
        /// has elapsed. For example, a 100 ms window with 30 ms elapsed gives 70 ms.
        /// </summary>
        public TimeSpan? GetRemainingWheelHoldDelay(TimeSpan holdWindow)
        {
            if (holdWindow <= TimeSpan.Zero) { return null; }
            var timestamp = Volatile.Read(ref _lastWheelInputTimestamp);
            if (timestamp == 0) { return null; }
            var elapsed = _timeProvider.GetElapsedTime(timestamp);
            return elapsed < holdWindow ? holdWindow - elapsed : null;
        }

        public void NotifyIntermediateWheelStep()
        {
            lock (_stateGate)
            {
                // The wheel timestamp and the capture-hint advance happen under the same lock that
                // capture snapshots take, so a snapshot sees both or neither.
                Volatile.Write(ref _lastWheelInputTimestamp, _timeProvider.GetTimestamp());
                AdvanceCaptureHint();
            }
        }

        /// <summary>
        /// Takes the shortest of four candidate delays: the settle policy's own, drag, wheel, and
        /// hover. Sources with nothing pending return null and drop out, and null means no retry is
        /// needed.
        /// </summary>
        public TimeSpan? GetVisualResponseRetryDelay()
        {
            return MinNullableDelay(
                MinNullableDelay(
                    MinNullableDelay(_visualSettlePolicy.GetVisualResponseRetryDelay(), GetVisualResponseRetryDelay(Volatile.Read(ref _lastDragInputTimestamp))),
                    GetBoundedRetryDelay(Volatile.Read(ref _lastWheelInputTimestamp), HostSessionEngine.ScrollH264MotionWindow, RemoteInputVisualSettlePolicy.VisualRetryInterval)),
                GetBoundedRetryDelay(Volatile.Read(ref _lastHoverHintTimestamp), HoverVisualRetryWindow, HoverVisualRetryInterval));
        }

        private static TimeSpan? MinNullableDelay(TimeSpan? first, TimeSpan? second)
        {
            // Returns the smaller delay, ignores a null side, and returns null only when both are
            // null.
            return first is null ? second : second is null ? first : first <= second ? first : second;
        }

        private TimeSpan GetSettleDelay(long inputTimestamp)
        {
            if (inputTimestamp == 0)
            {
                return TimeSpan.Zero;
            }

            var elapsed = _timeProvider.GetElapsedTime(inputTimestamp);
            return elapsed >= RemoteInputVisualSettlePolicy.ReliableInputSettleDelay
                ? TimeSpan.Zero
                : RemoteInputVisualSettlePolicy.ReliableInputSettleDelay - elapsed;
        }

        private TimeSpan? GetVisualResponseRetryDelay(long inputTimestamp)
        {
            return GetBoundedRetryDelay(inputTimestamp, RemoteInputVisualSettlePolicy.ReliableVisualRetryWindow, RemoteInputVisualSettlePolicy.VisualRetryInterval);
        }

        /// <summary>
        /// Caps each wait at the retry interval, while never reaching past the window's end. For
        /// example, with a 500 ms window and a 50 ms interval, 420 ms elapsed gives 50 ms and 470
        /// ms elapsed gives 30 ms.
        /// </summary>
        private TimeSpan? GetBoundedRetryDelay(long inputTimestamp, TimeSpan window, TimeSpan retryInterval)
        {
            if (inputTimestamp == 0)
            {
                return null;
            }

            var elapsed = _timeProvider.GetElapsedTime(inputTimestamp);
            var remaining = window - elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                return null;
            }

            return remaining < retryInterval ? remaining : retryInterval;
        }

        /// <summary>
        /// Keeps the highest sequence that has had a visual response, using a compare-and-swap loop
        /// so concurrent callers can never lower it. Non-positive values are ignored.
        /// </summary>
        public void MarkVisualResponseSent(long processedInputSequence)
        {
            if (processedInputSequence <= 0)
            {
                return;
            }

            while (true)
            {
                var current = Volatile.Read(ref _visualResponseSequence);
                if (processedInputSequence <= current)
                {
                    return;
                }

                if (Interlocked.CompareExchange(ref _visualResponseSequence, processedInputSequence, current) == current)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Mouse moves must carry sequence 0. Every other input kind must be exactly one past
        /// Current, with overflow checked, so gaps or repeats raise a protocol error. The check
        /// does not advance Current itself.
        /// </summary>
        public void ValidateIncoming(RemoteInputEvent input, long sequence)
        {
            lock (_stateGate)
            {
                bool reliable = input.Kind != RemoteInputKind.MouseMove;
                if ((!reliable && sequence != 0) || (reliable && sequence != checked(Current + 1)))
                {
                    throw new RemoteProtocolException("The remote input sequence is invalid.");
                }
            }
        }

    }
}
