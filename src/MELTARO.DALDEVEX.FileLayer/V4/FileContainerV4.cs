/*
 * Keeps a version 4 register file whose ring of ContainerDetailV0 entries is encrypted entry by
 * entry, and fills in the version hooks of FileContainerVersioned. AddDetailEntry hands two
 * builders to AddKeyedDetailEntry. NewKeyDetail builds key-info entries. A lambda builds, numbers,
 * totals and seals a data entry with the sequence number and key that the base supplies.
 * Environment changes go through ChangeEnvironment with a plausibility check.
 * ResetCommunicationCertificate records a new certificate in the static header and as a detail
 * entry, then rewrites the file. The header counters are uint? here, so they pass through
 * untranslated, and UpgradeFromV3 carries a version 3 file over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.FileLayer.V3;
using Universal.Common.Collections;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V4
{
    /// <summary>
    /// Register file of version 4: static header (XML), dynamic header (binary), ring of <see cref="ContainerDetailV0"/>, key files.
    /// </summary>
    [Obsolete("Use V6.IFileContainer instead.")]
    public class FileContainerV4 : FileContainerVersioned<ContainerDetailV0, StaticFileHeaderV4, DynamicFileHeaderV4>, IFileContainerV4
    {
        public FileContainerV4()
            : base(4, StaticFileHeaderV4.MaxLength, DynamicFileHeaderV4.MaxLength)
        {
        }

        #region IFileContainerV4

        /// <summary>
        /// Returns the indices that AddKeyedDetailEntry reports, and passes back the key it used
        /// through cryptoKey.
        /// </summary>
        public uint[] AddDetailEntry(IDictionary<string, object> parameters, IDictionary<string, object> publicParameters,
            IDictionary<string, int?> parameterOrder, byte[] binaryContent, bool binaryContentIsPreencrypted,
            out TimeSpan throttlingTimeSpan, out byte[] cryptoKey)
        {
            // The lambda receives the sequence number and key chosen by AddKeyedDetailEntry, so,
            // unlike version 3, the numbering is not computed here.
            return AddKeyedDetailEntry(out throttlingTimeSpan, out cryptoKey, NewKeyDetail, (sequenceNumber, key) =>
            {
                var detail = new ContainerDetailV0(!binaryContentIsPreencrypted, true);
                detail.AddRawParameters(parameters, parameterOrder);
                detail.AddPublicParameters(publicParameters, parameterOrder);
                if (binaryContent != null)
                    detail.SetBinaryContent(binaryContent);
                detail.AddParameter("RT", DateTimeOffset.Now, null);
                // Cast from uint to int, the type the detail stores.
                detail.SequenceNumber = (int)sequenceNumber;
                detail.CalculateGrandTotal(DynamicHeader.GrandTotal);
                // The IV is derived with SHA-256 from the sequence number, which ties each entry's
                // IV to its number. The content is encrypted with AES-CCM under the supplied key,
                // with a MAC of MacBitSize bits.
                detail.Seal(new HashedSequenceNumberIV(new Sha256Hasher(), (int)sequenceNumber),
                    new SymmetricAesCcmCrypter(key, MacBitSize));
                return detail;
            });
        }

        /// <summary>
        /// Builds a key-info entry with both constructor flags false and ET set to KeyInfoDetail,
        /// sealed without an IV generator or crypter.
        /// </summary>
        private static ContainerDetailV0 NewKeyDetail(uint sequenceNumber)
        {
            var keyDetail = new ContainerDetailV0(false, false);
            keyDetail.AddParameter("ET", ContainerDetailTypeConstants.KeyInfoDetail, null);
            keyDetail.AddParameter("RT", DateTimeOffset.Now, null);
            keyDetail.SequenceNumber = (int)sequenceNumber;
            keyDetail.Seal(null, null);
            return keyDetail;
        }

        public IStaticFilePropertiesV4 StaticProperties => StaticHeader;

        public IDynamicFilePropertiesV4 DynamicProperties => DynamicHeader;

        public void UpdateEnvironment(RegisterEnvironmentV4 currentEnvironment)
        {
            // The first lambda decides, given whether this is the initial environment, if the
            // change is plausible. The second lambda stores a new RegisterEnvironmentV4 built from
            // the argument, not the caller's instance.
            ChangeEnvironment(isInitial => RegisterEnvironmentV4.IsPlausibleChange(DynamicHeader.Environment, currentEnvironment, isInitial),
                () => DynamicHeader.Environment = new RegisterEnvironmentV4(currentEnvironment));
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
                // The thumbprint changes before the certificate entry is added, and Rewrite runs
                // last, after both changes are in place.
                StaticHeader.CommCertificateThumbprint = cert.Thumbprint;
                TimeSpan throttling;
                byte[] cryptoKey;
                // The raw certificate is stored as binary content flagged as preencrypted, so the
                // detail's first flag is false. RAN is added as a public parameter only when ran
                // is given, and the throttling and key outputs are discarded.
                AddDetailEntry(new Dictionary<string, object> { { "ET", ContainerDetailTypeConstants.CertificatDetail } },
                    ran == null ? null : new Dictionary<string, object> { { "RAN", ran } },
                    null, cert.RawData, true, out throttling, out cryptoKey);
                Rewrite();
            }
        }

        #endregion IFileContainerV4

        #region FileContainerVersioned

        protected override string RegisterNumber => StaticHeader.RegisterNumber;
        protected override void StreamDynamicHeader(Stream fs) => DynamicHeader.Serialize(fs);
        protected override void ReadDynamicHeader(Stream stream, int fileVersion) => DynamicHeader = DynamicFileHeaderV4.Deserialize(stream);
        protected override string FileHashSignature => DynamicHeader.FileHashSignature;
        protected override void SetFileHashSignture(string signature) => DynamicHeader.FileHashSignature = signature;
        /// <summary>
        /// Unlike version 3, this header already stores uint?, so null passes straight through.
        /// </summary>
        protected override uint? GetFirstHashingLeafEnd() => DynamicHeader.FirstHashingLeafEnd;
        protected override void SetFirstHashingLeafEnd(uint endIndex) => DynamicHeader.FirstHashingLeafEnd = endIndex;
        /// <summary>
        /// FirstPosition is a long in the header but is returned as int.
        /// </summary>
        protected override int GetFirstPosition() => (int)DynamicHeader.FirstPosition;
        protected override void SetFirstPosition(long startPosition) => DynamicHeader.FirstPosition = startPosition;
        protected override uint? GetLastAddedSequenceNumber() => DynamicHeader.LastAddedSequenceNumber;
        protected override uint? LastValidatedSequenceNumber => DynamicHeader.LastValidatedSequenceNumber;
        protected override int EntryType(ContainerDetailV0 detail) => detail.EntryType;
        protected override ContainerDetailV0 DeserializeDetail(Stream stream, int? expectedIndex) => ContainerDetailV0.Deserialize(stream, expectedIndex);

        protected override void InitHeaders(string registerNumber, IDictionary<string, object> masterFileParameters)
        {
            StaticHeader = new StaticFileHeaderV4
            {
                RegisterNumber = registerNumber,
                RegisterInit = DateTimeOffset.Now,
                MaxDaysBack = masterFileParameters.GetValue("MaxDaysBack", 0),
                CiPattern = masterFileParameters.GetValue("CiPattern", @"^.*$"),
                TnPattern = masterFileParameters.GetValue("TnPattern", @"^.*$"),
                CommCertificateThumbprint = masterFileParameters.GetValue<string>("CommCertificateThumbprint", null),
                CompanyPublicCertificate = masterFileParameters.GetValue<byte[]>("CompanyPublicCertificate", null)
            };
            // Besides the fiscal history, which is now keyed by uint, the dynamic header starts
            // with an empty EncryptionInformation dictionary.
            DynamicHeader = new DynamicFileHeaderV4
            {
                RegisterLastWrite = DateTimeOffset.Now,
                FiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>(),
                EncryptionInformation = new Dictionary<uint, byte[]>()
            };
        }

        protected override void CountAddedDetail(ContainerDetailV0 detail, bool addToGrandTotal)
        {
            // The detail stores its sequence number as int, so it is cast back to the header's
            // uint.
            DynamicHeader.LastAddedSequenceNumber = (uint)detail.SequenceNumber;
            DynamicHeader.RegisterLastWrite = detail.TimeStamp;
            DynamicHeader.IncreaseLocalTotals();
            if (addToGrandTotal)
                DynamicHeader.IncreaseGrandTotals(detail.Total ?? 0m);
        }

        protected override void UpdateDynamicHeaderAfterValidation(uint sequenceNumber, DateTimeOffset registerTimestamp)
        {
            DynamicHeader.LastValidatedSequenceNumber = sequenceNumber;
            DynamicHeader.LastCloudContact = registerTimestamp;
            DynamicHeader.DecreaseLocalTotals();
            DynamicHeader.IncreaseCloudTotals();
        }

        #endregion FileContainerVersioned

        #region Upgrade

        protected override HealthCode UpgradeFromV3(FileContainerV3 fc)
        {
            // Both versions use ContainerDetailV0, so details are taken over unchanged. The static
            // header is converted at once, while the dynamic header is converted through a factory
            // passed to TakeOver.
            return TakeOver(fc.Details(), d => d,
                new StaticFileHeaderV4((StaticFileHeaderV3)fc.StaticProperties),
                () => new DynamicFileHeaderV4((DynamicFileHeaderV3)fc.DynamicProperties));
        }

        #endregion Upgrade
    }
}
