using System.Globalization;

namespace Universal.Common
{
    public static class DecimalExtensions
    {
        /// <summary>
        /// The invariant string of the value without trailing zeros of the fraction (12.50 gives "12.5", 3.00 gives "3").
        /// </summary>
        public static string ToStrippedString(this decimal value)
        {
            // The 28 optional digits cover decimal's largest scale, so no fraction digit is
            // rounded away.
            return value.ToString("0.############################", CultureInfo.InvariantCulture);
        }
    }
}
