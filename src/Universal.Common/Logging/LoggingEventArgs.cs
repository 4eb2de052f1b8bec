/*
 * Carries the severity, code and message of a logging event to its handlers.
 */
using System;

namespace Universal.Common.Logging
{
    public class LoggingEventArgs : EventArgs
    {
        public LogSeverity Severity { get; set; }
        public string EventCode { get; set; }
        public string EventMessage { get; set; }
    }
}
