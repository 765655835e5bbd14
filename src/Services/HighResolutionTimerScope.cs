/*
 * Wraps the Windows timer-resolution request in a disposable scope backed by a process-wide holder
 * count under one lock. Acquire increments the count and calls timeBeginPeriod only when the count
 * was zero. Dispose decrements it and calls timeEndPeriod when the count reaches zero and the
 * begin call had succeeded. On other systems, Acquire only returns a new scope and Dispose only
 * marks it disposed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace RemoteSupport.App.Services
{
    /// <summary>
    /// Requests the system high-resolution timer period.
    /// The period is reference-counted globally; Dispose is idempotent.
    /// </summary>
    internal sealed class HighResolutionTimerScope : IDisposable
    {
        private const uint RequestedPeriodMilliseconds = 1;
        private static readonly object Gate = new();
        private static int _activeCount;
        /// <summary>
        /// True only if timeBeginPeriod returned zero, so timeEndPeriod is paired only with a
        /// successful request.
        /// </summary>
        private static bool _periodActive;
        /// <summary>
        /// Per-instance 0/1 flag, swapped atomically so only the first Dispose of an instance
        /// touches the shared count.
        /// </summary>
        private int _disposed;

        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod", ExactSpelling = true)]
        private static extern uint timeBeginPeriod(uint uPeriod);

        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod", ExactSpelling = true)]
        private static extern uint timeEndPeriod(uint uPeriod);

        private HighResolutionTimerScope()
        {
        }

        public static HighResolutionTimerScope Acquire()
        {
            if (OperatingSystem.IsWindows())
            {
                lock (Gate)
                {
                    // For example, three overlapping Acquire calls issue one timeBeginPeriod call.
                    if (_activeCount == 0)
                    {
                        try
                        {
                            _periodActive = timeBeginPeriod(RequestedPeriodMilliseconds) == 0;
                        }
                        catch
                        {
                            _periodActive = false;
                        }
                    }

                    // Counted even when the request failed, so every later Dispose still has a
                    // holder to release.
                    _activeCount = checked(_activeCount + 1);
                }
            }

            return new HighResolutionTimerScope();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            lock (Gate)
            {
                if (_activeCount <= 0)
                {
                    return;
                }

                _activeCount--;
                if (_activeCount == 0 && _periodActive)
                {
                    // Cleared before the native call, so a throwing timeEndPeriod still lets the
                    // next first Acquire request the period again.
                    _periodActive = false;
                    try
                    {
                        timeEndPeriod(RequestedPeriodMilliseconds);
                    }
                    catch
                    {
                        // Never surface timer cleanup failures.
                    }
                }
            }
        }
    }
}
