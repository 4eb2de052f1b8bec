using System;

namespace MELTARO.DALDEVEX.Common.Validation
{
    /// <summary>
    /// Provides bit states for the uid validation steps.
    /// </summary>
    /// <remarks>Flagged enumeration is like a valued bit set if present.</remarks>
    [Flags]
    public enum UidValidationStates
    {
        /// <summary>
        /// The UID has been tested against the rules.
        /// </summary>
        FormallyValidated = 1,

        /// <summary>
        /// The UID has been checked and validated successfully.
        /// </summary>
        FormallyValid = 2,

        /// <summary>
        /// An attempt has been made to check for UID in the database.
        /// </summary>
        DatabaseValidated = 4,

        /// <summary>
        /// The UID existed in the database.
        /// </summary>
        DatabaseValid = 8,
    }
}
