/*
 * Grades log messages from Verbose, the most detailed, to Error; ConsoleLogTarget skips Verbose
 * unless it was created to log it.
 */
namespace Universal.Common.Logging
{
    public enum LogSeverity
    {
        Verbose,
        Information,
        Warning,
        Error
    }
}
