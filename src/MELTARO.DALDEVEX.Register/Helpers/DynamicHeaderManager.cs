/*
 * Holds a DynamicFileHeaderV7 and gives the store its binary form: reading Data serializes the
 * header, and writing Data replaces it with a freshly deserialized object. NotifyChanged raises
 * DataChanged. While suspended, it only notes a missed change. A suspend can keep a serialized
 * copy that RollbackDataChange restores. ResumeDataChange ends the suspension and fires once if
 * asked to.
 */
using System;
using System.IO;
using MELTARO.DALDEVEX.FileLayer.BaseContainer;
using MELTARO.DALDEVEX.FileLayer.V7;

namespace MELTARO.DALDEVEX.Register.Helpers
{
    /// <summary>
    /// Dynamic file header of the register store: the binary form of a <see cref="DynamicFileHeaderV7"/>
    /// (totals, statistics, fiscal number history, period keys).
    /// </summary>
    internal class DynamicHeaderManager : IDynamicFileHeader
    {
        private bool _suspended;
        private bool _missed;
        /// <summary>
        /// Serialized header taken at suspend time; null when no copy was requested or after
        /// resume, and then rollback does nothing.
        /// </summary>
        private byte[] _rollbackCopy;

        public DynamicHeaderManager(DynamicFileHeaderV7 header)
        {
            Header = header;
        }

        public DynamicFileHeaderV7 Header { get; private set; }

        public event Action DataChanged;

        public bool IsInitialized
        {
            get { return Header != null; }
        }

        public byte[] Data
        {
            get
            {
                using (var ms = new MemoryStream())
                {
                    Header.Serialize(ms);
                    return ms.ToArray();
                }
            }
            set
            {
                // Assigns a new Header object and raises no DataChanged, so callers holding the
                // old object no longer see the live header.
                Header = DynamicFileHeaderV7.Deserialize(new MemoryStream(value));
            }
        }

        /// <summary>
        /// Tells the store that <see cref="Header"/> was changed, so it writes the headers.
        /// </summary>
        public void NotifyChanged()
        {
            if (_suspended)
            {
                _missed = true;
                return;
            }
            // The handler is copied to a local so a subscriber removed between the null check and
            // the call cannot cause a null invocation.
            var handler = DataChanged;
            if (handler != null)
            {
                handler();
            }
        }

        public void SuspendDataChange(bool autoResetOnDataRead, bool keepCopyOnCurrentState)
        {
            _rollbackCopy = keepCopyOnCurrentState ? Data : null;
            _suspended = true;
            _missed = false;
        }

        public void ResumeDataChange(bool fireIfMissed, bool fireForced)
        {
            // Worked out before _missed is cleared. Example: after a suspend and two NotifyChanged
            // calls, ResumeDataChange(true, false) fires once.
            var fire = fireForced || (fireIfMissed && _missed);
            _suspended = false;
            _missed = false;
            _rollbackCopy = null;
            if (fire)
            {
                // Runs after _suspended is cleared, otherwise NotifyChanged would only set _missed
                // again.
                NotifyChanged();
            }
        }

        public void RollbackDataChange()
        {
            // Rollback leaves the suspension in place. It has to come before ResumeDataChange,
            // which drops the copy.
            if (_rollbackCopy != null)
            {
                Data = _rollbackCopy;
            }
        }
    }
}
