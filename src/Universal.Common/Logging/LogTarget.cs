/*
 * Defines log destinations: each target records its kind once at construction and inherits
 * exactly-once disposal from DisposableBase, while subclasses decide how a message, code and
 * severity are written.
 */
namespace Universal.Common.Logging
{
    public enum LogTargetType
    {
        Console,
        Custom
    }

    /// <summary>
    /// A destination of log messages.
    /// </summary>
    public abstract class LogTarget : DisposableBase
    {
        protected LogTarget(LogTargetType targetType)
        {
            TargetType = targetType;
        }

        public LogTargetType TargetType { get; private set; }

        public abstract void Log(string message, string errorCode, LogSeverity severity);
    }
}
