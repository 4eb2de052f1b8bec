using System;
using System.Globalization;

namespace Universal.Common.Logging
{
    /// <summary>
    /// Writes log messages to the console.
    /// </summary>
    public class ConsoleLogTarget : LogTarget
    {
        private readonly bool _logVerbose;

        /// <param name="logVerbose">if set to <c>true</c> verbose messages are written too.</param>
        public ConsoleLogTarget(bool logVerbose)
            : base(LogTargetType.Console)
        {
            _logVerbose = logVerbose;
        }

        public override void Log(string message, string errorCode, LogSeverity severity)
        {
            // Verbose messages are dropped unless enabled. All other severities are always
            // written.
            if (severity == LogSeverity.Verbose && !_logVerbose)
            {
                return;
            }
            // Uses local time with invariant formatting. A null error code prints as an empty
            // field.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3}",
                DateTimeOffset.Now, severity, errorCode, message));
        }
    }
}
