/*
 * Maps error codes to fixed English messages for display and logging. Any code without its own
 * case falls back to the enum's own name.
 */
namespace MELTARO.DALDEVEX.Common.Contracts
{
    /// <summary>
    /// Verbose texts of the <see cref="FRError"/> codes.
    /// </summary>
    public static class FRErrorExtensions
    {
        /// <summary>
        /// Returns the verbose text of an error code.
        /// </summary>
        /// <param name="errorVal">the error code</param>
        /// <returns>the verbose error text</returns>
        public static string ToFRErrorString(this FRError errorVal)
        {
            // Each listed code returns its literal text at once. A member newly added to FRError
            // gets no message of its own until it has a case here.
            switch (errorVal)
            {
                case FRError.None:
                    return "Initial value no error founded.";
                case FRError.ArgumentNullOrWhiteSpace:
                    return "ArgumentNullOrWhiteSpaceException thrown.";
                case FRError.ArgumentNull:
                    return "ArgumentNullException thrown.";
                case FRError.ArgumentNullOrEmpty:
                    return "ArgumentNullOrEmptyException thrown.";
                case FRError.Argument:
                    return "ArgumentException thrown.";
                case FRError.InvalidOperation:
                    return "InvalidOperationException thrown.";
                case FRError.Authentication:
                    return "AuthenticationException thrown.";
                case FRError.InternalError:
                    return "Internal error. This indicates an unhandled exception or a problem in a called external module.";
                case FRError.RANLocked:
                    return "RAN locked.";
                case FRError.TemporaryInternalError:
                    return "There appears to be a temporary serial problem.";
                case FRError.DALDEVEXTemporarilyHalted:
                    return "Temporarily shut down";
                case FRError.Other:
                    return "Unknown error.";
            }
            // Reached for codes without a case. Enum.ToString gives the member name, or the bare
            // number for a value that matches no defined member, so the result is never null or
            // empty.
            return errorVal.ToString();
        }
    }
}
