/*
 * Generates random passwords from digits, ASCII letters and a fixed symbol set, and scores
 * password strength from 0 to 6. Generate throws away whole candidates until Strength reaches a
 * target that depends on the requested length, so its running time varies.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Universal.Crypto
{
    public static class RandomPassword
    {
        /// <summary>
        /// Length 0 or below sets a target of 0 or less, so the empty string is returned at once.
        /// Length 1 to 3 needs score 1, which any candidate of that length gets. Length 4 to 7
        /// needs score 4, so the password must hold a digit, both letter cases and a symbol.
        /// </summary>
        public static string Generate(int length)
        {
            var entropyBuffer = new byte[1];
            var generatedOne = "";

            // Draw random characters until we get a pw with sufficient strength (6 needs 12 characters, 5 needs 8).
            var sufficientStrength = length >= 12 ? 6 : length >= 8 ? 5 : length >= 4 ? 4 : Math.Min(length, 1);
            // A candidate that scores too low is discarded entirely and rebuilt from scratch.
            while (Strength(generatedOne) < sufficientStrength)
            {
                generatedOne = "";

                // Create the password until we have the size we want.
                while (generatedOne.Length < length)
                {
                    // Each draw takes one random byte and uses it as a character code from 0 to
                    // 255. Only 74 of those values (10 digits, 52 letters, 12 symbols) are kept;
                    // any other value is skipped and redrawn.
                    CryptoRandomizer.NextBytes(entropyBuffer);
                    var nextChar = (char)entropyBuffer[0];

                    var nextString = "";
                    if (char.IsDigit(nextChar))
                    {
                        nextString = nextChar.ToString();
                    }
                    else if ("abcdefghijklmnopqrstuvwxyz".Contains(char.ToLowerInvariant(nextChar)))
                    {
                        nextString = nextChar.ToString();
                    }
                    else if ("!@#%^*?_~-()".Contains(nextChar))
                    {
                        nextString = nextChar.ToString();
                    }
                    else
                    {
                        continue;
                    }

                    generatedOne += nextString;
                }
            }

            return generatedOne;
        }

        /// <summary>
        ///  returns pw strength from 0 to 6.
        /// </summary>
        public static int Strength(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            // Base score 1 for length 4 or more, plus one each for length >= 8, length >= 12, any
            // digit, both letter cases, and a listed symbol. "abcD1234!xyz" scores 6.
            var score = 1;
            if (password.Length < 1)
            {
                return 0;
            }
            if (password.Length < 4)
            {
                return 1;
            }

            if (password.Length >= 8)
            {
                score++;
            }
            if (password.Length >= 12)
            {
                score++;
            }
            // Any single digit matches; the optional decimal part does not change the result.
            if (Regex.IsMatch(password, @"[0-9]+(\.[0-9][0-9]?)?", RegexOptions.ECMAScript))
            {
                score++;
            }
            // Needs at least one lowercase and one uppercase ASCII letter anywhere in the
            // password.
            if (Regex.IsMatch(password, @"^(?=.*[a-z])(?=.*[A-Z]).+$", RegexOptions.ECMAScript))
            {
                score++;
            }
            // The class contains commas, so a comma also counts as a symbol, as do $, & and £,
            // which Generate never produces.
            if (Regex.IsMatch(password, @"[!,@,#,$,%,^,&,*,?,_,~,\-,£,(,)]", RegexOptions.ECMAScript))
            {
                score++;
            }

            return score;
        }
    }
}
