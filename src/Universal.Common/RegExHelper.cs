using System;

using System.Text.RegularExpressions;


namespace Universal.Common
{
    /// <summary>
    /// Helper class for the System.Text.RegularExpressions namespace
    /// </summary>
    public static class RegExHelper
    {
        /// <summary>
        /// Validates a user input regex pattern (returns the default value if not valid)
        /// </summary>
        /// <param name="pattern">The pattern.</param>
        /// <param name="defaultPattern">The default pattern.</param>
        /// <returns></returns>
        public static string ValidatePattern( string pattern, string defaultPattern )
        {
            if( pattern == null )
                return defaultPattern;

            try
            {
                // Matching against an empty input only forces the pattern to be parsed; the result
                // is ignored. A pattern that fails to parse throws ArgumentException, which yields
                // the default.
                Regex.IsMatch( "", pattern );
                return pattern;
            }
            catch( ArgumentException )
            {
                // The default is returned unchecked, so callers must pass a valid pattern.
                return defaultPattern;
            }
        }
    }
}
