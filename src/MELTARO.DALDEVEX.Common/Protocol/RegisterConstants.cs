using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MELTARO.DALDEVEX.Common.Protocol
{
    /// <summary>
    /// Constants forming the cash register protocol.
    /// </summary>
    public static class RegisterConstants
    {
        /// <summary>
        /// Register ID
        /// </summary>
        public const string ParameterInstanceId = "^IID";

        /// <summary>
        /// Unlike ParameterInstanceId, these keys and the ones below carry no '^' prefix.
        /// </summary>
        public const string ParameterFriendRegisterListReference = "FRR";

        public const string ParameterFriendRegisterListAttachment = "FRA";

        /// <summary>
        /// tax pattern code
        /// </summary>
        public const string ParameterPattern = "CIP";

        /// <summary>
        /// free text message from cloud server when provisioning fails
        /// </summary>
        public const string ParameterHumanMessage = "ALERT";

        public const string ParameterWarnings = "WARNINGS";

        /// <summary>
        /// List of mandatory parameters
        /// </summary>
        public static readonly ICollection<string> MandatoryTransactionParameter = new Collection<string> { "CI", "TN" };

        /// <summary>
        /// readonly fixes only the reference. Each collection is shared by all callers and can
        /// still be changed through ICollection Add, Remove or Clear, which affects every later
        /// check.
        /// </summary>
        public static readonly ICollection<string> MandatoryReferenceFnParameter = new Collection<string> { "TFN" };

        public static readonly ICollection<string> MandatoryAttachmentParameter = new Collection<string> { "AT", "BIN", "FN" };
    }
}
