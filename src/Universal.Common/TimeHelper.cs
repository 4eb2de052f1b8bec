using System;
using System.Globalization;

namespace Universal.Common
{
    /// <summary>
    /// Invariant (RFC 3339) time formatting to whole seconds
    /// </summary>
    public static class TimeHelper
    {
        /// <summary>
        /// zzz writes the offset as +hh:mm, so the text keeps its offset and never has a fraction
        /// of a second.
        /// </summary>
        private const string SecondFormat = "yyyy-MM-dd'T'HH:mm:sszzz";

        /// <summary>
        /// the time to the second, fractions cut off
        /// </summary>
        public static string ToExactSecondString(this DateTimeOffset dto)
        {
            return dto.ToString(SecondFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// the time rounded to the nearest second
        /// </summary>
        public static string ToRoundedSecondString(this DateTimeOffset dto)
        {
            // For example, 12:00:00.5 is 5,000,000 ticks past the second, which is half of
            // TicksPerSecond, so it rounds up to 12:00:01. 12:00:00.4999999 rounds down.
            long ticks = dto.Ticks % TimeSpan.TicksPerSecond;
            var rounded = dto.AddTicks(ticks >= TimeSpan.TicksPerSecond / 2 ? TimeSpan.TicksPerSecond - ticks : -ticks);
            return rounded.ToString(SecondFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// the time rounded to the nearest second, null when there is no time
        /// </summary>
        public static string ToRoundedSecondString(this DateTimeOffset? dto)
        {
            return dto.HasValue ? dto.Value.ToRoundedSecondString() : null;
        }
    }
}
