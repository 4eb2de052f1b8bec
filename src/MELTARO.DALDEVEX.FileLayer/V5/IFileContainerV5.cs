using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using MELTARO.DALDEVEX.Common;

namespace MELTARO.DALDEVEX.FileLayer.V5 {

    [Obsolete( "Use V6.IDynamicFileProperties instead." )]
    public interface IDynamicFilePropertiesV5 {
        /// <summary>
        /// Unsigned counters. TotalEntries minus LocalEntries wraps around in an unchecked context
        /// instead of going negative if LocalEntries is larger.
        /// </summary>
        uint TotalEntries { get; }
        uint LocalEntries { get; }
        /// <summary>
        /// Nullable, so null must be handled before the value is used as a sequence number.
        /// </summary>
        uint? LastValidatedSequenceNumber { get; }
        uint? LastAddedSequenceNumber { get; }
        long FirstPosition { get; }
        string HashSignatureString { get; }
        string FileHashSignature { get; }

        RegisterEnvironmentV5 Environment { get; }
        RegisterStatisticsV5 StatisticsCopy { get; }

        DateTimeOffset RegisterLastWrite { get; }
        /// <summary>
        /// Both cloud values are nullable. Callers must check for null before reading the instant
        /// or the offset.
        /// </summary>
        DateTimeOffset? LastCloudContact { get; }
        TimeSpan? CurrentCloudOffset { get; }

        /// <summary>
        /// Contains the fiscal number generation history for each terminal. The order of bits is "inversed" for all
        /// </summary>
        IDictionary<uint, Universal.Common.Collections.BitArrayEx> FiscalNumberGenerationHistory { get; }
        /// <summary>
        /// Contains the data layer encryption information for all encrypted records.
        /// The <see cref="System.Security.Cryptography.AesManaged.Key"/> is keyed by sequence number and 
        /// the <see cref="System.Security.Cryptography.AesManaged.IV"/> was converted to a simple byte array.
        /// </summary>
        IDictionary<uint, byte[]> EncryptionInformation { get; }
    }

    /// <summary>
    /// Unlike V4, the base interface is parameterised with ContainerDetailV5, and GetDetail returns
    /// that type. Code that reads details from both V4 and V5 containers cannot share one detail
    /// type.
    /// </summary>
    [Obsolete( "Use V6.IFileContainer instead." )]
    public interface IFileContainerV5 : IFileContainerBase<ContainerDetailV5>, IDisposable, ICoreLogable {
        void Validate(uint sequenceNumber, DateTimeOffset registerTimeStamp);
        /// <summary>
        /// Adds the given detail entry to the file.
        /// </summary>
        /// <param name="parameters">The parameters (all data included in the signature) you want to store.</param>
        /// <param name="publicParameters">The additional parameters, not signed - values may contain <see cref="IDynamicFilePropertiesV5.Environment"/></param>
        /// <param name="parameterOrder">All additional signed parameters that determine the order in the signature</param>
        /// <param name="binaryContent">The reference to the binary content (will be signed and stored with <paramref name="publicParameters"/>)</param>
        /// <param name="binaryContentIsPreencrypted">Indicates whether the binary content has been preencrypted using V5's <seealso cref="DataLayerOperations"/> methods</param>
        /// <param name="throttlingTimeSpan">reports the number of milliseconds the system had to wait, to get a valid timestamp for the next signature</param>
        /// <param name="cryptoKey">returns the encryption key for all <see cref="DataLayerFields"/> stored through the <paramref name="parameters"/> property (other parameters are not encrypted)</param>
        /// <returns>An array of sequence numbers under which the entry has been stored (for each terminal one)</returns>
        uint[] AddDetailEntry(
            IDictionary<string, object> parameters,
            IDictionary<string, object> publicParameters,
            IDictionary<string, int?> parameterOrder,
            byte[] binaryContent,
            bool binaryContentIsPreencrypted,
            out TimeSpan throttlingTimeSpan,
            out byte[] cryptoKey
            );

        /// <summary>
        /// Gets the not-validated version of the detail entry stored at the given location.
        /// </summary>
        /// <param name="sequenceNumber"></param>
        /// <returns></returns>
        ContainerDetailV5 GetDetail( uint sequenceNumber );

        IStaticFilePropertiesV5 StaticProperties { get; }
        IDynamicFilePropertiesV5 DynamicProperties { get; }

        void UpdateEnvironment( RegisterEnvironmentV5 currentEnvironment );
        void UpdateCloudOffset( TimeSpan currentReferenceOffset, DateTimeOffset roundedNow );
        /// <summary>
        /// Resets the communication certificate (in the public parameter list). Should only be used if the fiscalisation
        /// unit does not have a copy of the certificate required at the given time - should be part of an installation
        /// process.
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="roundedNow"></param>
        /// <param name="ran">will be concatenated to <see cref="DataLayerFields.TerminalLocation"/> as a comma-separated value.</param>
        void ResetCommunicationCertificate(
            X509Certificate2 cert, DateTimeOffset roundedNow, string ran = null );
    }

    /// <summary>
    /// IStaticFilePropertiesV5 has the same members as the V4 type but is a separate type. The two
    /// cannot be assigned to each other directly.
    /// </summary>
    [Obsolete( "Use V6.IStaticFileProperties instead." )]
    public interface IStaticFilePropertiesV5 {
        #region Properties 
        string CiPattern { get; }
        string TnPattern { get; }
        string RegisterNumber { get; }
        /// <summary>
        /// RegisterInit is a DateTimeOffset. Comparisons with RegisterLastWrite compare instants
        /// regardless of the offset each carries.
        /// </summary>
        DateTimeOffset RegisterInit { get; }
        string CommCertificateThumbprint { get; }
        byte[] CompanyPublicCertificate { get; }
        int MaxDaysBack { get; }
        #endregion
    }
}
