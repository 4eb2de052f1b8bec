using System;
using System.Linq;

namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Type of the logging details.
    /// </summary>
    public enum DetailType
    {
        /// <summary>
        /// Nothing.
        /// </summary>
        Nothing = 0,

        /// <summary>
        /// Register transaction.
        /// </summary>
        RegisterTransaction = 1,

        /// <summary>
        /// ReferenceTransaction.
        /// </summary>
        ReferenceTransaction = 2,

        /// <summary>
        /// RegisterAttachment.
        /// </summary>
        RegisterAttachment = 3,

        /// <summary>
        /// Operation log
        /// </summary>
        OperationLog = 4,

        /// <summary>
        /// Init Certificate
        /// </summary>
        [Obsolete("Not used from DALDEVEX V1.50")]
        InitCertificate = 6,

        /// <summary>
        /// Period key.
        /// </summary>
        PeriodKey = 7,
    }
}
