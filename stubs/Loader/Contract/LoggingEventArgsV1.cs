// Stand-in for the maker's loader (MELTARO.DALDEVEX.Loader): a log line a service hands to the loader.
using System;

namespace MELTARO.DALDEVEX.Loader
{
    public class LoggingEventArgsV1 : EventArgs
    {
        public enum LoggingEventType
        {
            Trace,
            Info,
            Warning,
            Error
        }

        public string LogCode { get; set; }

        public string LogMessage { get; set; }

        public LoggingEventType LogType { get; set; }
    }
}
