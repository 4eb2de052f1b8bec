/*
 * Declares the version 3 contract for a register file container that appends detail entries,
 * validates them by sequence number and reads them back. The container interface exposes two
 * property views: values that change as entries are written and values fixed for the register.
 */
using System;
using System.Collections.Generic;
using MELTARO.DALDEVEX.Common;

namespace MELTARO.DALDEVEX.FileLayer.V3 {

    [Obsolete( "Use V6.IDynamicFileProperties instead." )]
    public interface IDynamicFilePropertiesV3 {
        /// <summary>
        /// Entry counters and sequence numbers are plain int here, while Validate and GetDetail
        /// take uint sequence numbers.
        /// </summary>
        int TotalEntries { get; }
        int LocalEntries { get; }
        int LastValidatedSequenceNumber { get; }
        int LastAddedSequenceNumber { get; }
        long FirstPosition { get; }
        string HashSignatureString { get; }
        string FileHashSignature { get; }

        RegisterEnvironmentV3 Environment { get; }
        RegisterStatisticsV3 StatisticsCopy { get; }

        DateTimeOffset RegisterLastWrite { get; }
        DateTimeOffset? LastCloudContact { get; }
        TimeSpan? CurrentCloudOffset { get; }
        IDictionary<int, Universal.Common.Collections.BitArrayEx> FiscalNumberGenerationHistory { get; }
    }

    [Obsolete( "Use V6.IFileContainer instead." )]
    public interface IFileContainerV3: IFileContainerBase<ContainerDetailV0>, IDisposable, ICoreLogable {
        void Validate( uint sequenceNumber, DateTimeOffset registerTimeStamp );
        /// <summary>
        /// Returns a single int and reports, through throttlingTimeSpan, how long the call waited.
        /// </summary>
        int AddDetailEntry(
            IDictionary<string, object> parameters,
            IDictionary<string, object> publicParameters,
            byte[] binaryContent,
            bool binaryContentIsPreencrypted,
            out TimeSpan throttlingTimeSpan
            );

        ContainerDetailV0 GetDetail( uint sequenceNumber );

        IStaticFilePropertiesV3 StaticProperties { get; }
        IDynamicFilePropertiesV3 DynamicProperties { get; }

        void UpdateEnvironment(RegisterEnvironmentV3 currentEnvironment);
        /// <summary>
        /// LastCloudContact and CurrentCloudOffset on the dynamic view are nullable, so readers
        /// must handle the null case.
        /// </summary>
        void UpdateCloudOffset(TimeSpan currentReferenceOffset, DateTimeOffset roundedNow);
    }

    public interface IStaticFilePropertiesV3 {
        #region Properties 
        string CiPattern { get; }
        string TnPattern { get; }
        string RegisterNumber { get; }
        DateTimeOffset RegisterInit { get; }
        string CommCertificateThumbprint { get; }
        byte[] CompanyPublicCertificate { get; }
        int MaxDaysBack { get; }
        #endregion
    }
}
