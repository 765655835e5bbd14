/*
 * Times frames and inputs through the host and operator pipeline stages. Each stage gets a stamp
 * from an injectable clock, and the gap between consecutive stages becomes a millisecond sample
 * for one metric. Pending traces are kept in sorted dictionaries keyed by sequence number. A host
 * frame must pass capture start, capture complete, encode, write and acknowledgement in that
 * order; a step that comes out of order or repeats returns false and records nothing. Operator
 * frames go from received, through an optional decode, to presented, and presenting also closes
 * sent operator inputs up to a processed input sequence. One lock guards all state, and each
 * pending map is capped by evicting its lowest sequence and counting the drop.
 */
using System.Diagnostics;

namespace RemoteSupport.App.Services;

/// <summary>
/// Correlates already-delivered host and operator frame events without waiting for or affecting them.
/// </summary>
internal sealed class SessionLatencyTelemetry
{
    /// <summary>
    /// These are defaults for the public constructor; the internal constructor rejects any cap
    /// below 4.
    /// </summary>
    public const int DefaultMaxTrackedFrames = 128;
    public const int DefaultMaxTrackedInputs = 512;
    public const int DefaultRecentSampleCapacity = 128;

    private readonly Func<long> _getTimestamp;
    /// <summary>
    /// Converts raw clock ticks to milliseconds; for example, a frequency of 10,000,000 gives
    /// 0.0001 ms per tick, so a 250,000-tick gap is 25 ms.
    /// </summary>
    private readonly double _millisecondsPerTimestamp;
    private readonly int _maxTrackedFrames;
    private readonly int _maxTrackedInputs;
    private readonly int _recentSampleCapacity;
    private readonly object _gate = new();
    /// <summary>
    /// Sorted keys let TrimOldest evict the smallest sequence and let RecordInputsVisible walk
    /// inputs in ascending order and stop early.
    /// </summary>
    private readonly SortedDictionary<long, HostFrameTrace> _hostFrames = [];
    private readonly SortedDictionary<long, OperatorFrameTrace> _operatorFrames = [];
    /// <summary>
    /// Host inputs map a sequence to its received timestamp; operator inputs map a sequence to its
    /// sent timestamp.
    /// </summary>
    private readonly SortedDictionary<long, long> _hostInputs = [];
    private readonly SortedDictionary<long, long> _operatorInputs = [];
    /// <summary>
    /// Accumulators are created on the first accepted sample, so a metric missing from a snapshot
    /// has never produced one.
    /// </summary>
    private readonly Dictionary<SessionLatencyMetric, MetricAccumulator> _metrics = [];
    /// <summary>
    /// Host and operator evictions share this counter, and likewise the input counter below.
    /// </summary>
    private long _droppedFrameCorrelations;
    private long _droppedInputCorrelations;

    public SessionLatencyTelemetry(
        int maxTrackedFrames = DefaultMaxTrackedFrames,
        int maxTrackedInputs = DefaultMaxTrackedInputs,
        int recentSampleCapacity = DefaultRecentSampleCapacity)
        : this(Stopwatch.GetTimestamp, Stopwatch.Frequency, maxTrackedFrames, maxTrackedInputs, recentSampleCapacity)
    {
    }

    internal SessionLatencyTelemetry(
        Func<long> getTimestamp,
        long timestampFrequency,
        int maxTrackedFrames = DefaultMaxTrackedFrames,
        int maxTrackedInputs = DefaultMaxTrackedInputs,
        int recentSampleCapacity = DefaultRecentSampleCapacity)
    {
        // The positive-frequency check keeps the millisecond factor finite and positive.
        ArgumentNullException.ThrowIfNull(getTimestamp);
        if (timestampFrequency <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
        }

        if (maxTrackedFrames < 4)
        {
            throw new ArgumentOutOfRangeException(nameof(maxTrackedFrames));
        }

        if (maxTrackedInputs < 4)
        {
            throw new ArgumentOutOfRangeException(nameof(maxTrackedInputs));
        }

        if (recentSampleCapacity < 4)
        {
            throw new ArgumentOutOfRangeException(nameof(recentSampleCapacity));
        }

        _getTimestamp = getTimestamp;
        _millisecondsPerTimestamp = 1000.0 / timestampFrequency;
        _maxTrackedFrames = maxTrackedFrames;
        _maxTrackedInputs = maxTrackedInputs;
        _recentSampleCapacity = recentSampleCapacity;
    }

    /// <summary>
    /// Only pending sequences are checked for duplicates, so a sequence that was acknowledged or
    /// evicted can be started again.
    /// </summary>
    public bool RecordHostCaptureStarted(long frameSequence)
    {
        if (frameSequence <= 0)
        {
            return false;
        }

        lock (_gate)
        {
            if (_hostFrames.ContainsKey(frameSequence))
            {
                return false;
            }

            _hostFrames.Add(frameSequence, new HostFrameTrace(_getTimestamp()));
            // Trimming runs after the add, so a new frame with the lowest sequence can be evicted
            // at once while the call still returns true.
            TrimOldest(_hostFrames, _maxTrackedFrames, ref _droppedFrameCorrelations);
            return true;
        }
    }

    public bool RecordHostCaptureCompleted(long frameSequence)
    {
        lock (_gate)
        {
            // An unknown or evicted sequence, or a second completion, returns false.
            if (!_hostFrames.TryGetValue(frameSequence, out HostFrameTrace? trace) ||
                trace.CaptureCompletedTimestamp.HasValue)
            {
                return false;
            }

            long now = _getTimestamp();
            // If the clock reads earlier than the start, the stage is left unstamped, so a later
            // call for the same frame can still succeed.
            if (!TryRecordElapsed(SessionLatencyMetric.HostCapture, trace.CaptureStartedTimestamp, now))
            {
                return false;
            }

            // The stamp is set only after a sample is accepted, so later stages never measure from
            // a stage that was not recorded.
            trace.CaptureCompletedTimestamp = now;
            return true;
        }
    }

    public bool RecordHostEncodeCompleted(long frameSequence)
    {
        lock (_gate)
        {
            // Encode time is measured from capture completion, not capture start, so HostCapture
            // and HostEncode cover adjacent intervals that do not overlap.
            if (!_hostFrames.TryGetValue(frameSequence, out HostFrameTrace? trace) ||
                trace.CaptureCompletedTimestamp is not { } captureCompletedTimestamp ||
                trace.EncodeCompletedTimestamp.HasValue)
            {
                return false;
            }

            long now = _getTimestamp();
            if (!TryRecordElapsed(SessionLatencyMetric.HostEncode, captureCompletedTimestamp, now))
            {
                return false;
            }

            trace.EncodeCompletedTimestamp = now;
            return true;
        }
    }

    public bool RecordHostWriteCompleted(long frameSequence)
    {
        lock (_gate)
        {
            // This needs an encode stamp, so writing before encoding returns false and keeps the
            // trace pending.
            if (!_hostFrames.TryGetValue(frameSequence, out HostFrameTrace? trace) ||
                trace.EncodeCompletedTimestamp is not { } encodeCompletedTimestamp ||
                trace.WriteCompletedTimestamp.HasValue)
            {
                return false;
            }

            long now = _getTimestamp();
            if (!TryRecordElapsed(SessionLatencyMetric.HostWrite, encodeCompletedTimestamp, now))
            {
                return false;
            }

            trace.WriteCompletedTimestamp = now;
            return true;
        }
    }

    /// <summary>
    /// Records the round trip from a completed transport write to its acknowledgement.
    /// </summary>
    public bool RecordHostFrameAcknowledged(long frameSequence)
    {
        lock (_gate)
        {
            // The trace is removed before the write stamp is checked, so acknowledging an
            // unwritten frame discards it and returns false.
            if (!_hostFrames.Remove(frameSequence, out HostFrameTrace? trace) ||
                trace.WriteCompletedTimestamp is not { } writeCompletedTimestamp)
            {
                return false;
            }

            return TryRecordElapsed(
                SessionLatencyMetric.HostAcknowledgementRoundTrip,
                writeCompletedTimestamp,
                _getTimestamp());
        }
    }

    /// <summary>
    /// Operator frame sequences must be positive and not already pending.
    /// </summary>
    public bool RecordOperatorFrameReceived(long frameSequence)
    {
        if (frameSequence <= 0)
        {
            return false;
        }

        lock (_gate)
        {
            if (_operatorFrames.ContainsKey(frameSequence))
            {
                return false;
            }

            _operatorFrames.Add(frameSequence, new OperatorFrameTrace(_getTimestamp()));
            TrimOldest(_operatorFrames, _maxTrackedFrames, ref _droppedFrameCorrelations);
            return true;
        }
    }

    public bool RecordOperatorFrameDecoded(long frameSequence)
    {
        lock (_gate)
        {
            // Decoding is optional; a frame can be presented without it.
            if (!_operatorFrames.TryGetValue(frameSequence, out OperatorFrameTrace? trace) ||
                trace.DecodeCompletedTimestamp.HasValue)
            {
                return false;
            }

            long now = _getTimestamp();
            if (!TryRecordElapsed(
                SessionLatencyMetric.OperatorReceiveToDecode,
                trace.ReceivedTimestamp,
                now))
            {
                return false;
            }

            trace.DecodeCompletedTimestamp = now;
            return true;
        }
    }

    /// <summary>
    /// Zero means no input sequence is reported; a negative value is rejected before the lock is
    /// taken.
    /// </summary>
    public bool RecordOperatorFramePresented(long frameSequence, long processedInputSequence = 0)
    {
        if (processedInputSequence < 0)
        {
            return false;
        }

        lock (_gate)
        {
            // One timestamp ends both the frame samples and the input samples, so they share the
            // same instant.
            long now = _getTimestamp();
            bool recorded = false;
            // An unknown frame sequence still lets input processing run; the result is true if any
            // sample or input closure happened.
            if (_operatorFrames.Remove(frameSequence, out OperatorFrameTrace? trace))
            {
                recorded = TryRecordElapsed(
                    SessionLatencyMetric.OperatorReceiveToPresent,
                    trace.ReceivedTimestamp,
                    now);
                if (trace.DecodeCompletedTimestamp.HasValue)
                {
                    recorded |= TryRecordElapsed(
                        SessionLatencyMetric.OperatorDecodeToPresent,
                        trace.DecodeCompletedTimestamp.Value,
                        now);
                }
            }

            if (processedInputSequence > 0)
            {
                recorded |= RecordInputsVisible(processedInputSequence, now);
            }

            return recorded;
        }
    }

    /// <summary>
    /// Host input sequences must be positive and not already pending.
    /// </summary>
    public bool RecordHostInputReceived(long inputSequence)
    {
        if (inputSequence <= 0)
        {
            return false;
        }

        lock (_gate)
        {
            if (_hostInputs.ContainsKey(inputSequence))
            {
                return false;
            }

            _hostInputs.Add(inputSequence, _getTimestamp());
            TrimOldest(_hostInputs, _maxTrackedInputs, ref _droppedInputCorrelations);
            return true;
        }
    }

    public bool RecordHostInputApplied(long inputSequence)
    {
        lock (_gate)
        {
            // The input is removed even if its sample is rejected, so each received input yields
            // at most one sample.
            if (!_hostInputs.Remove(inputSequence, out long receivedTimestamp))
            {
                return false;
            }

            return TryRecordElapsed(SessionLatencyMetric.HostInputApply, receivedTimestamp, _getTimestamp());
        }
    }

    public bool RecordOperatorInputSent(long inputSequence)
    {
        if (inputSequence <= 0)
        {
            return false;
        }

        lock (_gate)
        {
            if (_operatorInputs.ContainsKey(inputSequence))
            {
                return false;
            }

            _operatorInputs.Add(inputSequence, _getTimestamp());
            TrimOldest(_operatorInputs, _maxTrackedInputs, ref _droppedInputCorrelations);
            return true;
        }
    }

    /// <summary>
    /// Pending counts add both sides. Metrics are copied into a new dictionary, so the snapshot
    /// stays fixed as recording goes on.
    /// </summary>
    public SessionLatencySnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return new SessionLatencySnapshot(
                _metrics.ToDictionary(pair => pair.Key, pair => pair.Value.GetSnapshot()),
                _hostFrames.Count + _operatorFrames.Count,
                _hostInputs.Count + _operatorInputs.Count,
                _droppedFrameCorrelations,
                _droppedInputCorrelations);
        }
    }

    /// <summary>
    /// Clears pending traces, all metric history and both drop counters.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _hostFrames.Clear();
            _operatorFrames.Clear();
            _hostInputs.Clear();
            _operatorInputs.Clear();
            _metrics.Clear();
            _droppedFrameCorrelations = 0;
            _droppedInputCorrelations = 0;
        }
    }

    /// <summary>
    /// Treats the presented frame as reflecting every sent input at or below
    /// processedInputSequence. For example, with 3, 5 and 9 pending and a processed sequence of 5,
    /// two samples are taken and 9 stays pending. Removal runs in a second loop because the
    /// SortedDictionary cannot be changed while it is being enumerated.
    /// </summary>
    private bool RecordInputsVisible(long processedInputSequence, long now)
    {
        if (_operatorInputs.Count == 0)
        {
            return false;
        }

        List<long>? completed = null;
        foreach ((long inputSequence, long sentTimestamp) in _operatorInputs)
        {
            if (inputSequence > processedInputSequence)
            {
                break;
            }

            completed ??= [];
            completed.Add(inputSequence);
            // A rejected sample is ignored here; the input is still closed and the method still
            // returns true.
            TryRecordElapsed(
                SessionLatencyMetric.OperatorInputToVisible,
                sentTimestamp,
                now);
        }

        if (completed is null)
        {
            return false;
        }

        foreach (long inputSequence in completed)
        {
            _operatorInputs.Remove(inputSequence);
        }

        return true;
    }

    private bool TryRecordElapsed(
        SessionLatencyMetric metric,
        long startTimestamp,
        long endTimestamp)
    {
        // Rejects clock readings that go backwards, for example from an injected clock.
        if (endTimestamp < startTimestamp)
        {
            return false;
        }

        // The product is checked again so that a non-finite or negative value never reaches an
        // accumulator.
        double milliseconds = (endTimestamp - startTimestamp) * _millisecondsPerTimestamp;
        if (!double.IsFinite(milliseconds) || milliseconds < 0)
        {
            return false;
        }

        if (!_metrics.TryGetValue(metric, out MetricAccumulator? accumulator))
        {
            accumulator = new MetricAccumulator(_recentSampleCapacity);
            _metrics.Add(metric, accumulator);
        }

        accumulator.Add(milliseconds);
        return true;
    }

    /// <summary>
    /// Evicts the lowest sequence until the map is within its maximum, adding one to the given drop
    /// counter per eviction.
    /// </summary>
    private static void TrimOldest<TValue>(
        SortedDictionary<long, TValue> values,
        int maximumCount,
        ref long droppedCount)
    {
        while (values.Count > maximumCount)
        {
            values.Remove(values.First().Key);
            droppedCount++;
        }
    }

    /// <summary>
    /// The stage stamps stay null until set in order, and each is set only after the one before it.
    /// </summary>
    private sealed class HostFrameTrace(long captureStartedTimestamp)
    {
        public long CaptureStartedTimestamp { get; } = captureStartedTimestamp;
        public long? CaptureCompletedTimestamp { get; set; }
        public long? EncodeCompletedTimestamp { get; set; }
        public long? WriteCompletedTimestamp { get; set; }
    }

    private sealed class OperatorFrameTrace(long receivedTimestamp)
    {
        public long ReceivedTimestamp { get; } = receivedTimestamp;
        public long? DecodeCompletedTimestamp { get; set; }
    }

    /// <summary>
    /// Count, sum, latest and maximum cover every sample since the accumulator was created, while a
    /// ring buffer of recent samples feeds the percentile.
    /// </summary>
    private sealed class MetricAccumulator(int recentSampleCapacity)
    {
        private readonly double[] _recentSamples = new double[recentSampleCapacity];
        private long _sampleCount;
        private double _sampleSum;
        private double _latest;
        private double _maximum;
        private int _recentCount;
        private int _nextRecentIndex;

        public void Add(double milliseconds)
        {
            _sampleCount++;
            _sampleSum += milliseconds;
            _latest = milliseconds;
            // Starting the maximum at zero is enough because TryRecordElapsed passes only
            // non-negative values.
            _maximum = Math.Max(_maximum, milliseconds);
            _recentSamples[_nextRecentIndex] = milliseconds;
            // The index wraps around; for example, with capacity 4, after five adds the index is 1
            // and slot 0 holds the fifth sample.
            _nextRecentIndex = (_nextRecentIndex + 1) % _recentSamples.Length;
            _recentCount = Math.Min(_recentCount + 1, _recentSamples.Length);
        }

        public SessionLatencyMetricSnapshot GetSnapshot()
        {
            // Until the ring is full, the filled slots are 0 to count minus one, because the index
            // starts at zero. The sort makes ring order irrelevant once it wraps.
            double[] recent = new double[_recentCount];
            Array.Copy(_recentSamples, recent, _recentCount);
            Array.Sort(recent);
            // This is a nearest-rank percentile. With 128 samples, Ceiling(121.6) is 122 and the
            // index is 121; with 4 samples the index is 3, which is the window maximum.
            int p95Index = Math.Max(0, (int)Math.Ceiling(recent.Length * 0.95d) - 1);
            return new SessionLatencyMetricSnapshot(
                _sampleCount,
                _latest,
                _sampleSum / _sampleCount,
                _maximum,
                recent[p95Index]);
        }
    }
}
