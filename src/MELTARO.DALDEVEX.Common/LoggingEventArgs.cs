using System;
using System.Globalization;
using System.Threading;

namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Implementation of the Logging Event Args for the protocol model classes
    /// </summary>
    public class LoggingEventArgs : EventArgs 
    {
        #region Parameter constants for writer queue handling
        /// <summary>
        /// The thread Id
        /// </summary>
        private readonly int _threadId;

        /// <summary>
        /// Severity object
        /// </summary>
        private readonly LoggingEventSeverityType _severity;

        /// <summary>
        /// Location of file:region:line number
        /// </summary>
        private readonly string _eventCode;

        /// <summary>
        /// The message
        /// </summary>
        private readonly string _eventMessage;

        /// <summary>
        /// The local computer time of the event (for performance reasons)
        /// </summary>
        private readonly DateTimeOffset _localSystemTime = DateTimeOffset.Now;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor with all required parameters
        /// </summary>
        /// <param name="threadId"></param>
        /// <param name="severityType"></param>
        /// <param name="eventCode"></param>
        /// <param name="eventMessage"></param>
        private LoggingEventArgs(int threadId, LoggingEventSeverityType severityType, string eventCode, string eventMessage)
        {
            // The field initializer has already set _localSystemTime by the time this body runs.
            // The timestamp therefore marks when the event was created, not when CompleteLine is
            // later read.
            _threadId = threadId;
            _severity = severityType;
            _eventCode = eventCode;
            _eventMessage = eventMessage;
        }
        
        /// <summary>
        /// Constructor with all required parameters
        /// </summary>
        /// <param name="severityType">Severity of the event</param>
        /// <param name="eventCode">code to reveal the position of the event in the code</param>
        /// <param name="eventMessage">A description of the error or info message for developers and support only</param>
        public LoggingEventArgs(LoggingEventSeverityType severityType, string eventCode, string eventMessage)
            : this(Thread.CurrentThread.ManagedThreadId, severityType, eventCode, eventMessage)
        {}
        #endregion

        #region Properties

        /// <summary>
        /// Creates and returns a full log line containing all information
        /// </summary>
        /// <returns>a new created string independent of this class properties</returns>
        public string CompleteLine
        {
            // The line is rebuilt on every read and nothing is cached. Its layout is timestamp,
            // thread id and colon, then severity, code and message, e.g. "<time> 7: Error X Y".
            get
            {
                // The timestamp is converted with ToString() before formatting, so it follows the
                // current culture. InvariantCulture only governs the remaining items. The thread
                // id is the one captured by the public constructor, which is the thread that
                // raised the event, not the one writing the line.
                return string.Format(CultureInfo.InvariantCulture, "{4} {0}: {1} {2} {3}",
                                     _threadId,
                                     Severity,
                                     EventCode,
                                     EventMessage,
                                     _localSystemTime.ToString());
            }
        }

        /// <summary>
        /// Unit test method to enable comparison.
        /// </summary>
        public string EventCode
        {
            get
            {
                return _eventCode;
            }
        }

        /// <summary>
        /// Unit test method to enable comparison.
        /// </summary>
        public string EventMessage
        {
            get
            {
                return _eventMessage;
            }
        }

        /// <summary>
        /// Severity as object
        /// </summary>
        public LoggingEventSeverityType Severity
        {
            get
            {
                return _severity;
            }
        }

        #endregion
    }
}
