namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Severity classes for messages.
    /// </summary>
    public enum LoggingEventSeverityType
    {
        /// <summary>
        /// Verbose.
        /// </summary>
        Verbose = 0,

        /// <summary>
        /// Information.
        /// </summary>
        Information = 1,

        /// <summary>
        /// Warning.
        /// </summary>
        Warning = 2,

        /// <summary>
        /// Error.
        /// </summary>
        Error = 3,
    }
}
