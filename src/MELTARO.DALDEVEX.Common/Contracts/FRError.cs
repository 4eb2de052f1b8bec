using System.Runtime.Serialization;

namespace MELTARO.DALDEVEX.Common.Contracts
{
    /// <summary>
    /// <para>
    /// Defines the error code of DALDEVEX API responses.
    /// </para>
    /// </summary>
    [DataContract]
    public enum FRError
    {
        /// <summary>
        /// Initial value no error founded.
        /// </summary>
        [EnumMember]
        None = 0,

        /// <summary>
        /// No ArgumentNullOrWhiteSpaceException thrown.
        /// </summary>
        [EnumMember]
        ArgumentNullOrWhiteSpace = 1,

        /// <summary>
        /// No ArgumentNullException thrown.
        /// </summary>
        [EnumMember]
        ArgumentNull = 2,

        /// <summary>
        /// No ArgumentNullOrEmptyException thrown.
        /// </summary>
        [EnumMember]
        ArgumentNullOrEmpty = 3,

        /// <summary>
        /// No ArgumentException thrown.
        /// </summary>
        [EnumMember]
        Argument = 4,

        /// <summary>
        /// No InvalidOperationException thrown.
        /// </summary>
        [EnumMember]
        InvalidOperation = 5,

        /// <summary>
        /// No AuthenticationException thrown.
        /// </summary>
        [EnumMember]
        Authentication = 6,

        /// <summary>
        /// Internal error. This indicates an unhandled exception or a problem in a called external module.
        /// </summary>
        [EnumMember]
        InternalError = 7,

        /// <summary>
        /// <para>RAN locked.</para>
        /// <para>The movement of this protection was registered by the FinanzOnline system and is intentionally unplugged by the user at the moment.</para>
        /// </summary>
        [EnumMember]
        RANLocked = 8,

        /// <summary>
        /// <para>There appears to be a temporary serial problem.</para>
        /// </summary>
        [EnumMember]
        TemporaryInternalError = 23,

        /// <summary>
        /// <para>Temporarily shut down</para>
        /// <para>This EF was shut down during operation after LogInstant has requested such a shutdown.</para>
        /// </summary>
        [EnumMember]
        DALDEVEXTemporarilyHalted = 24,

        /// <summary>
        /// <para>Unknown error.</para>
        /// </summary>
        [EnumMember]
        Other = 99,
    }
}
