/*
 * Keeps a version 5 register file whose ring holds ContainerDetailV5 entries, using the same keyed
 * flow as version 4. AddDetailEntry hands NewKeyDetail and a data-entry builder to
 * AddKeyedDetailEntry, which supplies the sequence number and key. Version 5 differs from version
 * 4 in three ways: the detail type, the ^ prefix on the RT and ET parameter names, and a Seal that
 * takes one EncryptionEngine holding both the IV generator and the encrypter. The header accessors
 * pass the uint? counters through unchanged. UpgradeFromV3 and UpgradeFromV4 convert each detail
 * to ContainerDetailV5 and build version 5 headers from the older ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.FileLayer.V3;
using MELTARO.DALDEVEX.FileLayer.V4;
using MELTARO.DALDEVEX.FileLayer.V6;
using Universal.Common.Collections;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V5
{
    /// <summary>
    /// Register file of version 5: static header (XML), dynamic header (binary), ring of <see cref="ContainerDetailV5"/>, key files.
    /// </summary>
    [Obsolete("Use V6.IFileContainer instead.")]
    public class FileContainerV5 : FileContainerVersioned<ContainerDetailV5, StaticFileHeaderV5, DynamicFileHeaderV5>, IFileContainerV5
    {
        public FileContainerV5()
            : base(5, StaticFileHeaderV5.MaxLength, DynamicFileHeaderV5.MaxLength)
        {
        }

        #region IFileContainerV5

        /// <summary>
        /// Returns the indices reported by AddKeyedDetailEntry and passes back the key it used
        /// through cryptoKey. The builder below runs with the sequence number and key that the base
        /// method chose.
        /// </summary>
        public uint[] AddDetailEntry(IDictionary<string, object> parameters, IDictionary<string, object> publicParameters,
            IDictionary<string, int?> parameterOrder, byte[] binaryContent, bool binaryContentIsPreencrypted,
            out TimeSpan throttlingTimeSpan, out byte[] cryptoKey)
        {
            return AddKeyedDetailEntry(out throttlingTimeSpan, out cryptoKey, NewKeyDetail, (sequenceNumber, key) =>
            {
                // The first flag is false when the content arrives preencrypted; both builders in
                // this class pass false as the third flag.
                var detail = new ContainerDetailV5(!binaryContentIsPreencrypted, true, false);
                detail.AddRawParameters(parameters, parameterOrder);
                detail.AddPublicParameters(publicParameters, parameterOrder);
                if (binaryContent != null)
                    detail.SetBinaryContent(binaryContent);
                // The ^-prefixed name takes the place of the plain RT used by earlier versions.
                detail.AddParameter("^RT", DateTimeOffset.Now, null);
                detail.SequenceNumber = (int)sequenceNumber;
                // Chained from the header grand total before this detail is counted;
                // CountAddedDetail raises the header total afterwards.
                detail.CalculateGrandTotal(DynamicHeader.GrandTotal);
                // One EncryptionEngine carries both the SHA-256 IV derived from the sequence
                // number and the AES-CCM encrypter with the key and MacBitSize, which version 4
                // passed to Seal as two separate arguments.
                detail.Seal(new EncryptionEngine
                {
                    IVGenerator = new HashedSequenceNumberIV(new Sha256Hasher(), (int)sequenceNumber),
                    Encrypter = new SymmetricAesCcmCrypter(key, MacBitSize)
                });
                return detail;
            });
        }

        /// <summary>
        /// Builds a key-info entry with all three constructor flags false and ^ET set to
        /// KeyInfoDetail.
        /// </summary>
        private static ContainerDetailV5 NewKeyDetail(uint sequenceNumber)
        {
            var keyDetail = new ContainerDetailV5(false, false, false);
            keyDetail.AddParameter("^ET", ContainerDetailTypeConstants.KeyInfoDetail, null);
            keyDetail.AddParameter("^RT", DateTimeOffset.Now, null);
            keyDetail.SequenceNumber = (int)sequenceNumber;
            // The cast types the null as an EncryptionEngine, so the call binds to the engine
            // overload and no IV generator or encrypter is supplied.
            keyDetail.Seal((EncryptionEngine)null);
            return keyDetail;
        }

        public IStaticFilePropertiesV5 StaticProperties => StaticHeader;

        public IDynamicFilePropertiesV5 DynamicProperties => DynamicHeader;

        public void UpdateEnvironment(RegisterEnvironmentV5 currentEnvironment)
        {
            // Plausibility is judged against the stored environment, with isInitial supplied by
            // ChangeEnvironment. The second lambda stores a new RegisterEnvironmentV5 built from
            // the argument.
            ChangeEnvironment(isInitial => RegisterEnvironmentV5.IsPlausibleChange(DynamicHeader.Environment, currentEnvironment, isInitial),
                () => DynamicHeader.Environment = new RegisterEnvironmentV5(currentEnvironment));
        }

        public void UpdateCloudOffset(TimeSpan currentReferenceOffset, DateTimeOffset roundedNow)
        {
            ChangeDynamicHeader(() =>
            {
                DynamicHeader.CurrentCloudOffset = currentReferenceOffset;
                DynamicHeader.LastCloudContact = roundedNow;
            });
        }

        public void ResetCommunicationCertificate(X509Certificate2 cert, DateTimeOffset roundedNow, string ran = null)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                // The thumbprint is updated under the lock before the certificate entry is added,
                // and Rewrite runs last, after both changes are in place.
                StaticHeader.CommCertificateThumbprint = cert.Thumbprint;
                TimeSpan throttling;
                byte[] cryptoKey;
                // The entry type uses the ^ET key. The raw certificate goes in as preencrypted
                // binary content, and RAN is added as a public parameter only when ran is given.
                AddDetailEntry(new Dictionary<string, object> { { "^ET", ContainerDetailTypeConstants.CertificatDetail } },
                    ran == null ? null : new Dictionary<string, object> { { "RAN", ran } },
                    null, cert.RawData, true, out throttling, out cryptoKey);
                Rewrite();
            }
        }

        #endregion IFileContainerV5

        #region FileContainerVersioned

        protected override string RegisterNumber => StaticHeader.RegisterNumber;
        protected override void StreamDynamicHeader(Stream fs) => DynamicHeader.Serialize(fs);
        protected override void ReadDynamicHeader(Stream stream, int fileVersion) => DynamicHeader = DynamicFileHeaderV5.Deserialize(stream);
        protected override string FileHashSignature => DynamicHeader.FileHashSignature;
        protected override void SetFileHashSignture(string signature) => DynamicHeader.FileHashSignature = signature;
        /// <summary>
        /// This header stores uint?, so no -1 translation is needed as it is in version 3.
        /// </summary>
        protected override uint? GetFirstHashingLeafEnd() => DynamicHeader.FirstHashingLeafEnd;
        protected override void SetFirstHashingLeafEnd(uint endIndex) => DynamicHeader.FirstHashingLeafEnd = endIndex;
        /// <summary>
        /// FirstPosition is held as a long but returned as int.
        /// </summary>
        protected override int GetFirstPosition() => (int)DynamicHeader.FirstPosition;
        protected override void SetFirstPosition(long startPosition) => DynamicHeader.FirstPosition = startPosition;
        protected override uint? GetLastAddedSequenceNumber() => DynamicHeader.LastAddedSequenceNumber;
        protected override uint? LastValidatedSequenceNumber => DynamicHeader.LastValidatedSequenceNumber;
        protected override int EntryType(ContainerDetailV5 detail) => detail.EntryType;
        protected override ContainerDetailV5 DeserializeDetail(Stream stream, int? expectedIndex) => ContainerDetailV5.Deserialize(stream, expectedIndex);

        protected override void InitHeaders(string registerNumber, IDictionary<string, object> masterFileParameters)
        {
            StaticHeader = new StaticFileHeaderV5
            {
                RegisterNumber = registerNumber,
                RegisterInit = DateTimeOffset.Now,
                MaxDaysBack = masterFileParameters.GetValue("MaxDaysBack", 0),
                CiPattern = masterFileParameters.GetValue("CiPattern", @"^.*$"),
                TnPattern = masterFileParameters.GetValue("TnPattern", @"^.*$"),
                CommCertificateThumbprint = masterFileParameters.GetValue<string>("CommCertificateThumbprint", null),
                CompanyPublicCertificate = masterFileParameters.GetValue<byte[]>("CompanyPublicCertificate", null)
            };
            // The dynamic header starts with an empty fiscal history and empty encryption
            // information, both keyed by uint.
            DynamicHeader = new DynamicFileHeaderV5
            {
                RegisterLastWrite = DateTimeOffset.Now,
                FiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>(),
                EncryptionInformation = new Dictionary<uint, byte[]>()
            };
        }

        protected override void CountAddedDetail(ContainerDetailV5 detail, bool addToGrandTotal)
        {
            // The detail's int sequence number is cast to the header's uint.
            DynamicHeader.LastAddedSequenceNumber = (uint)detail.SequenceNumber;
            DynamicHeader.RegisterLastWrite = detail.TimeStamp;
            DynamicHeader.IncreaseLocalTotals();
            if (addToGrandTotal)
                DynamicHeader.IncreaseGrandTotals(detail.Total ?? 0m);
        }

        protected override void UpdateDynamicHeaderAfterValidation(uint sequenceNumber, DateTimeOffset registerTimestamp)
        {
            // Marks the newest validated entry, stamps the cloud contact time, and moves the count
            // from the local totals to the cloud totals.
            DynamicHeader.LastValidatedSequenceNumber = sequenceNumber;
            DynamicHeader.LastCloudContact = registerTimestamp;
            DynamicHeader.DecreaseLocalTotals();
            DynamicHeader.IncreaseCloudTotals();
        }

        #endregion FileContainerVersioned

        #region Upgrade

        protected override HealthCode UpgradeFromV3(FileContainerV3 fc)
        {
            // Each ContainerDetailV0 from the version 3 file is converted by the ContainerDetailV5
            // constructor. The static header is converted now, and the dynamic header through a
            // factory passed to TakeOver.
            return TakeOver(fc.Details(), d => new ContainerDetailV5(d),
                new StaticFileHeaderV5((StaticFileHeaderV3)fc.StaticProperties),
                () => new DynamicFileHeaderV5((DynamicFileHeaderV3)fc.DynamicProperties));
        }

        protected override HealthCode UpgradeFromV4(FileContainerV4 fc)
        {
            // The same takeover as from version 3, starting from the version 4 headers; version 4
            // also uses ContainerDetailV0, so each detail is converted the same way.
            return TakeOver(fc.Details(), d => new ContainerDetailV5(d),
                new StaticFileHeaderV5((StaticFileHeaderV4)fc.StaticProperties),
                () => new DynamicFileHeaderV5((DynamicFileHeaderV4)fc.DynamicProperties));
        }

        #endregion Upgrade
    }
}
