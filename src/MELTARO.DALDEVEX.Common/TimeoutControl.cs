using System;
using System.Threading;


namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Encapsulation of a timeout mechanism with forced abort option.
    /// </summary>
    public class TimeoutControl
    {
        /// <summary>
        /// Constructor for already existing mutex locking an object as a base for the cloning mechanism
        /// </summary>
        /// <param name="externalMutex">object which will be mutually exclusive locked by the Monitor mechanism</param>
        /// <param name="timeout">Timespan in milliseconds after Timeout becomes true</param>
        private TimeoutControl(object externalMutex, TimeSpan timeout)
        {
            // Only the public constructor below uses this one, as the clone source; the
            // "temporary" name never survives because the cloning constructor replaces it.
            _name = "temporary";
            _mutex = externalMutex;
            _timeout = timeout;
        }

        /// <summary>
        /// Constructor for already existing mutex locking an object.
        /// </summary>
        /// <param name="name">the name of this timeout control</param>
        /// <param name="externalMutex">object which will be mutually exclusive locked by the Monitor mechanism</param>
        /// <param name="timeout">Timespan in milliseconds after Timeout becomes true</param>
        public TimeoutControl(string name, object externalMutex, TimeSpan timeout)
            : this(name, new TimeoutControl(externalMutex, timeout))
        {
        }

        /// <summary>
        /// Constructor for cloning an existing TimeoutControl and attaching a new name. If wanted, the user
        /// should not be confused about his own clone object structure and capabilities. He has to provide a cloning
        /// name by hand!
        /// </summary>
        /// <param name="name">the name of the clone</param>
        /// <param name="cloneSource">the object to clone. The internal mutex is taken over. The timeout is taken over.</param>
        public TimeoutControl(string name, TimeoutControl cloneSource)
        {
            if (cloneSource == null)
            {
                throw new ArgumentNullException("cloneSource");
            }

            // Clones share the source's lock object, so an Abort on one instance wakes threads
            // waiting through any instance that shares it. A null source lock is replaced by a
            // fresh object so that lock never gets null.
            _mutex = cloneSource._mutex ?? new object();

            _timeout = cloneSource._timeout;
            _name = name;
        }

        /// <summary>
        /// Starts the timeout. Current time+timeout timespan will return TimedOut==false.
        /// </summary>
        public void Start()
        {
            lock (_mutex)
            {
                // Taken under the lock so WaitMax never reads a start value that is half updated.
                _startMilliSeconds = Environment.TickCount;
            }
        }

        /// <summary>
        /// Aborts the forced waiting mechanism in the Wait() method call.
        /// </summary>
        public void Abort()
        {
            lock (_mutex)
            {
                _forcedAbort = true;
                // PulseAll releases every thread blocked in Wait or WaitMax on this lock,
                // including those waiting through clones.
                Monitor.PulseAll(_mutex);
            }
        }

        /// <summary>
        /// Performs a blocking wait until the wait scope ended, the mutex is pulsed or even triggered by the Abort()
        /// mechanism.
        /// </summary>
        /// <param name="waitSpan">Timespan to wait for pulsing the mutex or aborting the wait in milliseconds</param>
        public void Wait(TimeSpan waitSpan)
        {
            lock (_mutex)
            {
                // The flag is tested under the same lock that Abort sets it under, so an abort
                // that happens before Wait is never missed; the call then returns at once.
                if (!_forcedAbort)
                {
                    // Returns on a pulse from any user of the shared lock, not only on Abort, so
                    // callers must test their own condition again.
                    Monitor.Wait(_mutex, waitSpan);
                }
            }
        }

        /// <summary>
        /// This method starts a blocking wait, but aborts the wait time by returning if the TimeoutControl object
        /// should be TimedOut.
        /// This method avoids returning because of elements of the writer queue have been handled.
        /// </summary>
        /// <param name="waitSpan">maximum time span in milliseconds to wait through if not TimedOut before</param>
        public void WaitMax(TimeSpan waitSpan)
        {
            lock (_mutex)
            {
                // The wait is capped by the rest of the timeout. Example: timeout 5000 ms, started
                // 3000 ms ago, waitSpan 4000 ms gives min(4000, 2000) = 2000 ms.
                int timeoutRestWait = Math.Min((int)waitSpan.TotalMilliseconds, _startMilliSeconds + (int)_timeout.TotalMilliseconds - Environment.TickCount);
                // A rest of zero or less means the timeout has passed. Passing it to Monitor.Wait
                // would mean an endless wait for -1 and an exception for other negative values.
                if (timeoutRestWait > 0 && !_forcedAbort)
                {
                    Monitor.Wait(_mutex, timeoutRestWait);
                }
            }
        }

        /// <summary>
        /// The timeout mechanism. This is true if the queue should be empty. But not always true...
        /// </summary>
        public bool TimedOut
        {
            get
            {
                return _forcedAbort || ((Environment.TickCount - _startMilliSeconds) > _timeout.TotalMilliseconds);
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        private readonly string _name;

        #region Controls

        /// <summary>
        /// Mutex object for locking
        /// </summary>
        private readonly object _mutex;

        /// <summary>
        /// Abortion flag
        /// </summary>
        private bool _forcedAbort;

        /// <summary>
        /// Start of watchdog
        /// </summary>
        private int _startMilliSeconds;

        /// <summary>
        /// The maximum time differnce in millisecond
        /// </summary>
        private TimeSpan _timeout;

        #endregion
    }
}
