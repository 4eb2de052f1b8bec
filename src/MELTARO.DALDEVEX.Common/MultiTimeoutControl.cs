using System;
using System.Collections.Generic;

namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Creates started <see cref="TimeoutControl"/> objects on one shared mutex and aborts all outstanding ones at once.
    /// </summary>
    public class MultiTimeoutControl
    {
        /// <summary>
        /// Mutex object shared by all created timeout controls
        /// </summary>
        private readonly object _mutex = new object();

        /// <summary>
        /// The outstanding timeout controls
        /// </summary>
        private readonly List<TimeoutControl> _controls = new List<TimeoutControl>();

        /// <summary>
        /// Creates, registers and starts a new timeout control.
        /// </summary>
        /// <param name="name">the name of the timeout control</param>
        /// <param name="timeout">the timeout</param>
        /// <returns>the started timeout control</returns>
        public TimeoutControl AdhocTimeout(string name, TimeSpan timeout)
        {
            // Every control gets the same _mutex, so all of them lock on one object, which is
            // separate from the lock that guards _controls.
            var control = new TimeoutControl(name, _mutex, timeout);
            // The control is started before it is registered, so an AbortAll running in between
            // does not see it.
            control.Start();
            lock (_controls)
            {
                // Controls that already report TimedOut are pruned on each add, so the list does
                // not keep growing with expired entries.
                _controls.RemoveAll(c => c.TimedOut);
                _controls.Add(control);
            }
            return control;
        }

        /// <summary>
        /// Aborts all outstanding timeout controls.
        /// </summary>
        public void AbortAll()
        {
            lock (_controls)
            {
                // Abort runs while the list lock is held, so a concurrent AdhocTimeout waits until
                // every outstanding control is aborted and the list is cleared.
                foreach (var control in _controls)
                {
                    control.Abort();
                }
                _controls.Clear();
            }
        }
    }
}
