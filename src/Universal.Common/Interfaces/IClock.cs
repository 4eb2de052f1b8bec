using System;

namespace Universal.Common.Interfaces
{
    /// <summary>
    /// A source of time (system clock or a replacement)
    /// </summary>
    public interface IClock
    {
        /// <summary>milliseconds since system startup (like Environment.TickCount)</summary>
        int SystemStartupTicks { get; }

        /// <summary>
        /// Current wall-clock time with its UTC offset, unlike the tick count above.
        /// </summary>
        DateTimeOffset Now { get; }

        void Stop();
    }
}
