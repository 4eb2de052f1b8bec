/*
 * Wraps another log target and collapses runs of identical entries (same message, error code and
 * severity). The first entry of a run goes straight to the base target and repeats are only
 * counted. A summary line with the count is written when a different entry arrives, when the count
 * passes the limit, on disposal, or once the cooldown has passed since the run began. A
 * thread-pool loop checks the cooldown about once a second and shares all counters with Log under
 * _mutex.
 */
using System;
using System.Threading;

namespace Universal.Common.Logging
{
    public class LogCache : LogTarget
    {
        private readonly int _maxEqualEntries;
        private readonly TimeSpan _cooldownTime;
        private readonly LogTarget _baseTarget;
        private readonly object _mutex = new object();

        private string _lastMessage;
        private string _lastErrorCode;
        private LogSeverity _lastSeverity;
        private int _occuredBefore;
        private DateTimeOffset _lastCacheTime;
        private volatile bool _stopped;

        public LogCache(int maxEqualEntries, TimeSpan cooldownTime, LogTarget baseTarget)
            : base(PassThroughNonNull(baseTarget).TargetType)
        {
            _maxEqualEntries = maxEqualEntries;
            _cooldownTime = cooldownTime;
            _baseTarget = baseTarget;

            ThreadPool.QueueUserWorkItem(state => AutoFlush());
        }

        private void AutoFlush()
        {
            while (!_stopped)
            {
                lock (_mutex)
                {
                    TimeSpan t = DateTimeOffset.Now - _lastCacheTime;
                    // The cooldown counts from _lastCacheTime, which is set when a run starts, not
                    // on each repeat.
                    if (_occuredBefore > 1 && t > _cooldownTime)
                    {
                        FlushOldLog();
                    }
                    // Wait releases _mutex while sleeping, so Log can run. The PulseAll in Log
                    // wakes the loop early.
                    Monitor.Wait(_mutex, TimeSpan.FromSeconds(1));
                }
            }
        }

        private static LogTarget PassThroughNonNull(LogTarget t)
        {
            if (t == null)
            {
                throw new ArgumentNullException("t");
            }
            return t;
        }

        public override void Log(string message, string errorCode, LogSeverity severity)
        {
            lock (_mutex)
            {
                // After a summary flush the count is 0, so the next identical entry fails this
                // test and is written in full again.
                if (_lastMessage == message && _lastErrorCode == errorCode && _lastSeverity == severity && _occuredBefore > 0)
                {
                    _occuredBefore++;
                    // Example with max 3: the first entry is written and the count is 1. Repeats
                    // raise it to 2, then 3, then 4. At 4 the summary "(occured 4 times)" is
                    // written and the count restarts at 1.
                    if (_occuredBefore > _maxEqualEntries)
                    {
                        FlushOldLog();
                        _occuredBefore = 1;
                        _lastCacheTime = DateTimeOffset.Now;
                    }
                }
                else
                {
                    FlushOldLog();

                    _baseTarget.Log(message, errorCode, severity);
                    _occuredBefore = 1;
                    _lastCacheTime = DateTimeOffset.Now;
                }
                _lastMessage = message;
                _lastErrorCode = errorCode;
                _lastSeverity = severity;

                Monitor.PulseAll(_mutex);
            }
        }

        private void FlushOldLog()
        {
            lock (_mutex)
            {
                if (_occuredBefore > 1)
                {
                    _baseTarget.Log(_lastMessage + " (occured " + _occuredBefore + " times)", _lastErrorCode, _lastSeverity);
                    _occuredBefore = 0;
                }
            }
        }

        protected override void DisposeManaged()
        {
            FlushOldLog();
            lock (_mutex)
            {
                _stopped = true;
                Monitor.PulseAll(_mutex);
            }
            _baseTarget.Dispose();
        }
    }
}
