using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace MELTARO.DALDEVEX.Common.Validation
{
    /// <summary>
    /// Represents an attribute that is used to indicate that the property 
    /// follows the business rules for the UID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class UidAttribute : ValidationAttribute
    {
        private readonly bool _includeDatabaseCheck;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public UidAttribute()
            : this(false)
        {
        }

        /// <summary>
        /// Constructor that lets including a database check.
        /// </summary>
        /// <param name="includeDatabaseCheck">
        /// True if the database check should be included in the validation.
        /// </param>
        public UidAttribute(bool includeDatabaseCheck)
        {
            _includeDatabaseCheck = includeDatabaseCheck;
        }

        /// <summary>
        /// Gets if a database check should be included in the validation.
        /// </summary>
        public bool IncludeDatabaseCheck
        {
            get { return _includeDatabaseCheck; }
        }

        /// <summary>
        /// Determines if the UID is valid.
        /// </summary>
        /// <param name="value">The UID.</param>
        /// <returns>True for a valid UID, otherwise false.</returns>
        public override bool IsValid(object value)
        {
            // build UID string
            var uid = String.Empty;
            // A null value becomes an empty string, which fails the validator's length check, so
            // null is reported as invalid.
            if (value != null)
            {
                // Non-string values are validated by their ToString text.
                uid = value.ToString();
            }

            // validate UID
            var validator = new UidValidator(IncludeDatabaseCheck);
            var states = validator.Validate(uid);

            // return result
            if (IncludeDatabaseCheck)
            {
                // With the database check on, both the formal flag and the database flag must be
                // set.
                return states.HasFlag(UidValidationStates.FormallyValid)
                    && states.HasFlag(UidValidationStates.DatabaseValid);
            }
            else
            {
                // Unknown country codes return no flags at all, so they fail here too.
                return states.HasFlag(UidValidationStates.FormallyValid);
            }
        }

        /// <summary>
        /// Formats the error message.
        /// </summary>
        /// <param name="name">The property name.</param>
        /// <returns>The formatted error message.</returns>
        public override string FormatErrorMessage(string name)
        {
            // The invariant culture keeps formatting fixed; only the property name is inserted
            // into the German message.
            return String.Format(
                CultureInfo.InvariantCulture,
                "{0} ist keine gültige UID",
                name);
        }
    }
}
