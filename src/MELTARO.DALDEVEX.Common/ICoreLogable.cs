using System;

namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Provides handy interface for event.
    /// </summary>
    public interface ICoreLogable
    {
        /// <summary>
        /// Logging event handler.
        /// </summary>
        event EventHandler<LoggingEventArgs> Logging;
    }
}
