using MELTARO.DALDEVEX.Common;

namespace MELTARO.DALDEVEX.FileLayer
{
    /// <summary>
    /// Entry types of the container details; the values equal <see cref="DetailType"/>.
    /// </summary>
    public static class ContainerDetailTypeConstants
    {
        /// <summary>
        /// Each constant is cast from its DetailType member, so a change to the enum changes the
        /// constant with it.
        /// </summary>
        public const int TransactionDetail = (int)DetailType.RegisterTransaction;
        public const int ReferenceDetail = (int)DetailType.ReferenceTransaction;
        public const int AttachmentDetail = (int)DetailType.RegisterAttachment;
        public const int LogDetail = (int)DetailType.OperationLog;
#pragma warning disable 618
        public const int CertificatDetail = (int)DetailType.InitCertificate;
#pragma warning restore 618
        public const int KeyInfoDetail = (int)DetailType.PeriodKey;
    }

    /// <summary>
    /// Entry types of a V7 detail; the values equal <see cref="DetailType"/>.
    /// </summary>
    public enum EntryTypes
    {
        AreceiptOfSales = DetailType.RegisterTransaction,
    }
}
