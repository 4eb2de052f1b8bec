using System;
using System.Collections.Generic;


namespace Universal.Common.Logging
{
    /// <summary>
    /// Sends each message to every target. The logger owns its targets and disposes them with
    /// itself.
    /// </summary>
    public class Logger : DisposableBase
    {
        readonly System.Collections.Generic.List<LogTarget> _targets = new System.Collections.Generic.List<LogTarget>();
        readonly object _mutex = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="Logger"/> class.
        /// </summary>
        public Logger()
        {
            // Add LogCache in front of the console log target
            _targets.Add(new LogCache(10, TimeSpan.FromSeconds(10), new ConsoleLogTarget(false)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Logger"/> class.
        /// </summary>
        /// <param name="noAutoTargets">if set to <c>true</c> no automatic log targets will be added by default.</param>
        public Logger( bool noAutoTargets ) : this()
        {
            // The default LogCache already exists, so disposing it also stops its background loop
            // and disposes its console target.
            if( noAutoTargets )
            {
                foreach( var lt in _targets )
                    lt.Dispose();
                _targets.Clear();
            }
        }

        /// <summary>
        /// Adds a log target to the logger
        /// </summary>
        /// <param name="target">The target.</param>
        public void AddLogTarget( LogTarget target )
        {
            lock( _mutex )
            {
                // The logger takes ownership: the target is disposed when the logger is.
                _targets.Add( target );
            }
        }

        /// <summary>
        /// Logs the specified message.
        /// </summary>
        /// <param name="severity">The severity.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="message">The message.</param>
        public void Log( LogSeverity severity, string errorCode, string message )
        {
            // The list is copied under the lock and logged to outside it, so a slow target does
            // not block AddLogTarget.
            System.Collections.Generic.List<LogTarget> targets = new System.Collections.Generic.List<LogTarget>();

            lock( _mutex )
            {
                targets.AddRange( _targets );
            }

            foreach( var lt in targets )
            {
                lt.Log( message, errorCode, severity );
            }
        }

        /// <summary>
        /// Logs the information.
        /// </summary>
        /// <param name="message">The message.</param>
        public void LogInformation( string message )
        {
            this.Log( LogSeverity.Information, null, message );
        }

        /// <summary>
        /// Logs the warning.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="message">The message.</param>
        public void LogWarning( string errorCode, string message )
        {
            this.Log( LogSeverity.Warning, errorCode, message );
        }

        /// <summary>
        /// Logs the error.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="message">The message.</param>
        public void LogError( string errorCode, string message )
        {
            this.Log( LogSeverity.Error, errorCode, message );
        }

        /// <summary>
        /// Logs the information.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="message">The message.</param>
        public void LogInformation( string errorCode, string message )
        {
            this.Log( LogSeverity.Information, errorCode, message );
        }

        /// <summary>
        /// Logs the verbose.
        /// </summary>
        /// <param name="message">The message.</param>
        public void LogVerbose( string message )
        {
            // An empty error code here and null from LogInformation(message) both print as an
            // empty field on the console.
            this.Log( LogSeverity.Verbose, "", message );
        }

        /// <summary>
        /// Dispose any managed resources
        /// </summary>
        protected override void DisposeManaged()
        {
            // Targets are disposed in the order they were added, and each LogCache flushes its
            // pending repeats first.
            foreach( var lt in _targets )
            {
                lt.Dispose();
            }
            _targets.Clear();
        }
    }
}
