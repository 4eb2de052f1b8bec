using System;
using System.Linq;
using System.Globalization;

namespace MELTARO.DALDEVEX.Common.Validation
{
    /// <summary>
    /// Represents an object that validates an input for the rules of the UID.
    /// </summary>
    public class UidValidator
    {
        private readonly bool _includeDatabaseCheck;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public UidValidator()
            : this(false)
        {
        }

        /// <summary>
        /// Constructor with includeDatbaseCheck option.
        /// </summary>
        /// <param name="includeDatabaseCheck">
        /// True if validation should include a database check.
        /// </param>
        public UidValidator(bool includeDatabaseCheck)
        {
            _includeDatabaseCheck = includeDatabaseCheck;
        }

        /// <summary>
        /// The UID is formally invalid (does not yet match the formal rules, may not yet been base checked)
        /// </summary>
        private static UidValidationStates CheckedFormallyInvalid
        {
            get
            {
                return (UidValidationStates.FormallyValidated);
            }
        }

        /// <summary>
        /// The UID is valid (passes all formal rules)
        /// </summary>
        private static UidValidationStates CheckedFormallyValid
        {
            get
            {
                return (UidValidationStates.FormallyValidated | UidValidationStates.FormallyValid);
            }
        }

        /// <summary>
        /// The UID was not yet validated.
        /// </summary>
        private static UidValidationStates NotChecked
        {
            get
            {
                return ((UidValidationStates)0);
            }
        }

        /// <summary>
        /// Validates the uid. Depending on the implementation, database operations may be attempted.
        /// </summary>
        /// <param name="uid">The uid to validate.</param>
        /// <returns>The UidValidationResult returning the outcome of the validation.</returns>
        public UidValidationStates Validate(string uid)
        {
            if (uid == null)
            {
                // Null and too-short input get FormallyValidated without FormallyValid, meaning
                // checked and rejected.
                return CheckedFormallyInvalid;
            }

            if (uid.Length < 3)
            {
                return CheckedFormallyInvalid;
            }

            // separate the UID in its components - the first two characters are the country code
            var countryCode = uid.Substring(0, 2).ToUpperInvariant();
            // The length check above ensures there is at least one character after the
            // two-character country code.
            var remaining = uid.Substring(2);

            // Only "AT" is checked. The code is upper-cased first, so "at" matches as well. Any
            // other country gets NotChecked.
            switch (countryCode)
            {
                // Austria
                // see http://de.wikipedia.org/wiki/Umsatzsteuer-Identifikationsnummer_(%C3%96sterreich)
                case "AT":
                    // after the country code there are 9 more chars eg. U12345678
                    if (remaining.Length != 9)
                    {
                        return CheckedFormallyInvalid;
                    }

                    // the first character in Austria should always be 'U'
                    if (Char.ToUpperInvariant(remaining[0]) != 'U')
                    {
                        // A lower-case 'u' is accepted.
                        return CheckedFormallyInvalid;
                    }

                    // 7 digit number, start at pos=1 and parse each digit as an int value
                    var digits = String.Empty;
                    // Positions 1 to 7 are the weighted digits, and position 8 is the check digit.
                    // Weights alternate 1, 2, 1, 2, 1, 2, 1.
                    for (var pos = 1; pos < 8; pos++)
                    {
                        int i;
                        // Any non-digit in positions 1 to 7 rejects the UID.
                        if (!Int32.TryParse(remaining[pos].ToString(CultureInfo.InvariantCulture), out i))
                        {
                            return CheckedFormallyInvalid;
                        }

                        // calculate the current result according to the algorithm
                        var product = ((2 - (pos % 2)) * i);

                        // append the numbers to retrieve the sum for the check number calculation
                        digits += product.ToString(CultureInfo.InvariantCulture);
                    }

                    // calculate check number
                    var checkSum = digits.Sum(c => int.Parse(c.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                    // Products are summed digit by digit. For digits 1234567 the products are
                    // 1,4,3,8,5,12,7, giving "1438512 7" digits with sum 31. Then 96 - 31 = 65, so
                    // the check digit is '5'. The digit sum is at most 63, so checkSum stays
                    // between 33 and 96 and never goes negative.
                    checkSum = 96 - checkSum;

                    // extract check number and check with last digit
                    var checkDigit = (checkSum % 10).ToString(CultureInfo.InvariantCulture)[0];
                    // The comparison is character to character, so a non-digit last character
                    // always fails.
                    if (remaining.Last() != checkDigit)
                    {
                        return CheckedFormallyInvalid;
                    }

                    if (_includeDatabaseCheck)
                    {
                        return CheckedFormallyValid;
                    }
                    else
                    {
                        return CheckedFormallyValid;
                    }
            }

            // A zero value has no flags set. HasFlag checks for FormallyValid therefore fail for
            // unknown country codes.
            return UidValidator.NotChecked;
        }
    }
}
