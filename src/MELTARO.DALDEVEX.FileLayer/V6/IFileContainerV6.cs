using System;
using System.Collections.Generic;
using System.ComponentModel;
using MELTARO.DALDEVEX.Common;

namespace MELTARO.DALDEVEX.FileLayer.V6 {
    /// <summary>
    /// Read view of the dynamic header; FileContainerV6 returns the header object itself.
    /// </summary>
    [Obsolete( "Use V7.IDynamicFileProperties instead." )]
    [CLSCompliant( false )]
    public interface IDynamicFilePropertiesV6 {
        uint TotalEntries { get; }
        uint LocalEntries { get; }
        /// <summary>
        /// Null until a detail has been validated, because a new register does not set it.
        /// </summary>
        uint? LastValidatedSequenceNumber { get; }
        /// <summary>
        /// Null until the first detail has been added.
        /// </summary>
        uint? LastAddedSequenceNumber { get; }
        long FirstPosition { get; }
        string HashSignatureString { get; }
        string FileHashSignature { get; }

        RegisterEnvironmentV6 Environment { get; }
        RegisterStatisticsV6 StatisticsCopy { get; }

        DateTimeOffset RegisterLastWrite { get; }

        /// <summary>
        /// This and CurrentCloudOffset stay null on a new register until UpdateCloudOffset sets
        /// them together.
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

    [Obsolete( "Use V7.IFileContainer instead." )]
    public interface IFileContainerV6 : IFileContainerBase<ContainerDetailV5>, IDisposable, ICoreLogable {
        void Validate(uint sequenceNumber, DateTimeOffset registerTimeStamp);
        /// <summary>
        /// Adds the given detail entry to the file.
        /// </summary>
        /// <param name="parameters">The parameters (all data included in the signature) you want to store.</param>
        /// <param name="publicParameters">The additional parameters, not signed - values may contain <see cref="IDynamicFilePropertiesV6.Environment"/></param>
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

        /// <summary>
        /// Can be used to retrieve a <seealso cref="DecryptionEngine" /> for a signed record.
        /// </summary>
        /// <param name="registerNumber">Register number of the fiscalisation unit whose signature may have been encrypted in this detail.</param>
        /// <param name="periodCode">The period code valid for the detail.</param>
        /// <param name="sequenceNumber"></param>
        /// <returns></returns>
        DecryptionEngine GetDecryption( string registerNumber, uint periodCode, uint sequenceNumber );

        /// <summary>
        /// Both properties return the live header objects of the container, not snapshots.
        /// </summary>
        IStaticFilePropertiesV6 StaticProperties { get; }
        IDynamicFilePropertiesV6 DynamicProperties { get; }

        /// <summary>
        /// The change is checked with RegisterEnvironmentV6.IsPlausibleChange, and a copy of the
        /// given environment is stored.
        /// </summary>
        void UpdateEnvironment( RegisterEnvironmentV6 currentEnvironment );
        /// <summary>
        /// Sets the offset and the last contact time in a single dynamic-header change.
        /// </summary>
        void UpdateCloudOffset( TimeSpan currentReferenceOffset, DateTimeOffset roundedNow );

        /// <summary>
        /// Resets the communication certificate (in the public parameter list).
        /// Should only be used if the fiscalisation unit does not have a copy of
        /// the certificate required at the given time - should be part of an
        /// installation process.
        /// </summary>
        void SetCommunicationCertificateThumbprint( string certThumbprint );
        /// <summary>
        /// This event is fired while reading from the file.
        /// </summary>
        [EditorBrowsable( EditorBrowsableState.Never )]
        event Action<int> ReadFromFileProgress;
    }

    /// <summary>
    /// Values are set when the register is created. Through this interface, only
    /// CommCertificateThumbprint can be changed later.
    /// </summary>
    [Obsolete( "Use V7.IStaticFileProperties instead." )]
    public interface IStaticFilePropertiesV6 {
        #region Properties 
        /// <summary>
        /// Defaults to "^.*$", which accepts any value, when the master file parameters omit it.
        /// </summary>
        string CiPattern { get; }
        string TnPattern { get; }
        string RegisterNumber { get; }
        DateTimeOffset RegisterInit { get; }
        string CommCertificateThumbprint { get; }
        byte[] CompanyPublicCertificate { get; }
        /// <summary>
        /// Defaults to 0 when the master file parameters omit it.
        /// </summary>
        int MaxDaysBack { get; }
        #endregion
    }
}
