/*
 * Stores version-6 register entries as ContainerDetailV5 records under a static and a dynamic
 * header, by filling in the hooks of FileContainerVersioned. New entries are numbered, totalled
 * and sealed with AES-CCM, using a key and an IV derived from their sequence number, and
 * GetDecryption rebuilds the same IV generator and crypter to read them back. Most overrides read
 * or write one DynamicHeader field, so the base class keeps its positions, hash signature and
 * counters there. The upgrade methods bring V3 to V5 containers into this layout through TakeOver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.FileLayer.V3;
using MELTARO.DALDEVEX.FileLayer.V4;
using MELTARO.DALDEVEX.FileLayer.V5;
using Universal.Common.Collections;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V6
{
    /// <summary>
    /// Register file of version 6: static header (XML), dynamic header (binary), ring of <see cref="ContainerDetailV5"/>, key files.
    /// </summary>
    [Obsolete("Use V7.IFileContainer instead.")]
    public class FileContainerV6 : FileContainerVersioned<ContainerDetailV5, StaticFileHeaderV6, DynamicFileHeaderV6>, IFileContainerV6
    {
        public FileContainerV6()
            : base(6, StaticFileHeaderV6.MaxLength, DynamicFileHeaderV6.MaxLength)
        {
        }

        #region IFileContainerV6

        public uint[] AddDetailEntry(IDictionary<string, object> parameters, IDictionary<string, object> publicParameters,
            IDictionary<string, int?> parameterOrder, byte[] binaryContent, bool binaryContentIsPreencrypted,
            out TimeSpan throttlingTimeSpan, out byte[] cryptoKey)
        {
            // The base call gets NewKeyDetail for key-information entries and a builder that
            // receives the sequence number and key chosen for the new entry; SequenceNumber is set
            // before the grand total and the seal, and the IV comes from that same number.
            return AddKeyedDetailEntry(out throttlingTimeSpan, out cryptoKey, NewKeyDetail, (sequenceNumber, key) =>
            {
                // The first constructor argument is true only when the caller's binary content is
                // not pre-encrypted.
                var detail = new ContainerDetailV5(!binaryContentIsPreencrypted, true, false);
                detail.AddRawParameters(parameters, parameterOrder);
                detail.AddPublicParameters(publicParameters, parameterOrder);
                if (binaryContent != null)
                    detail.SetBinaryContent(binaryContent);
                detail.AddParameter("^RT", DateTimeOffset.Now, null);
                detail.SequenceNumber = (int)sequenceNumber;
                // The grand total is computed from the header's GrandTotal as it stands before
                // this entry is counted.
                detail.CalculateGrandTotal(DynamicHeader.GrandTotal);
                // GetDecryption builds the same HashedSequenceNumberIV over SHA-256 and the same
                // crypter with MacBitSize; a change here must be made there too, or sealed entries
                // can no longer be opened.
                detail.Seal(new EncryptionEngine
                {
                    IVGenerator = new HashedSequenceNumberIV(new Sha256Hasher(), (int)sequenceNumber),
                    Encrypter = new SymmetricAesCcmCrypter(key, MacBitSize)
                });
                return detail;
            });
        }

        /// <summary>
        /// Builds the key-information entry, marked with KeyInfoDetail under "^ET" and stamped
        /// under "^RT"; the null typed as EncryptionEngine seals it without an encryption engine.
        /// </summary>
        private static ContainerDetailV5 NewKeyDetail(uint sequenceNumber)
        {
            var keyDetail = new ContainerDetailV5(false, false, false);
            keyDetail.AddParameter("^ET", ContainerDetailTypeConstants.KeyInfoDetail, null);
            keyDetail.AddParameter("^RT", DateTimeOffset.Now, null);
            keyDetail.SequenceNumber = (int)sequenceNumber;
            keyDetail.Seal((EncryptionEngine)null);
            return keyDetail;
        }

        /// <summary>
        /// Returns null when Keys has no key for this register number, period code and sequence
        /// number; otherwise it returns an engine matching the one AddDetailEntry sealed with.
        /// </summary>
        public DecryptionEngine GetDecryption(string registerNumber, uint periodCode, uint sequenceNumber)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                var key = Keys.GetKeyDetails(registerNumber, periodCode, sequenceNumber);
                if (key == null)
                    return null;
                return new DecryptionEngine
                {
                    IVGenerator = new HashedSequenceNumberIV(new Sha256Hasher(), (int)sequenceNumber),
                    Decrypter = new SymmetricAesCcmCrypter(key, MacBitSize)
                };
            }
        }

        public IStaticFilePropertiesV6 StaticProperties => StaticHeader;

        public IDynamicFilePropertiesV6 DynamicProperties => DynamicHeader;

        /// <summary>
        /// The base class supplies isInitial to the plausibility check and runs the setter, which
        /// stores a new RegisterEnvironmentV6 built from the argument.
        /// </summary>
        public void UpdateEnvironment(RegisterEnvironmentV6 currentEnvironment)
        {
            ChangeEnvironment(isInitial => RegisterEnvironmentV6.IsPlausibleChange(DynamicHeader.Environment, currentEnvironment, isInitial),
                () => DynamicHeader.Environment = new RegisterEnvironmentV6(currentEnvironment));
        }

        public void UpdateCloudOffset(TimeSpan currentReferenceOffset, DateTimeOffset roundedNow)
        {
            ChangeDynamicHeader(() =>
            {
                DynamicHeader.CurrentCloudOffset = currentReferenceOffset;
                DynamicHeader.LastCloudContact = roundedNow;
            });
        }

        /// <summary>
        /// The signature is recalculated after the thumbprint changes and before Rewrite, so the
        /// rewritten file carries a signature computed with the new thumbprint in place.
        /// </summary>
        public void SetCommunicationCertificateThumbprint(string certThumbprint)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                StaticHeader.CommCertificateThumbprint = certThumbprint;
                RecalcSignature();
                Rewrite();
            }
        }

        #endregion IFileContainerV6

        #region FileContainerVersioned

        /// <summary>
        /// These hooks map one to one onto header fields; GetFirstPosition casts the stored long
        /// FirstPosition to int.
        /// </summary>
        protected override string RegisterNumber => StaticHeader.RegisterNumber;
        protected override void StreamDynamicHeader(Stream fs) => DynamicHeader.Serialize(fs);
        protected override void ReadDynamicHeader(Stream stream, int fileVersion) => DynamicHeader = DynamicFileHeaderV6.Deserialize(stream);
        protected override string FileHashSignature => DynamicHeader.FileHashSignature;
        protected override void SetFileHashSignture(string signature) => DynamicHeader.FileHashSignature = signature;
        protected override uint? GetFirstHashingLeafEnd() => DynamicHeader.FirstHashingLeafEnd;
        protected override void SetFirstHashingLeafEnd(uint endIndex) => DynamicHeader.FirstHashingLeafEnd = endIndex;
        protected override int GetFirstPosition() => (int)DynamicHeader.FirstPosition;
        protected override void SetFirstPosition(long startPosition) => DynamicHeader.FirstPosition = startPosition;
        protected override uint? GetLastAddedSequenceNumber() => DynamicHeader.LastAddedSequenceNumber;
        protected override uint? LastValidatedSequenceNumber => DynamicHeader.LastValidatedSequenceNumber;
        protected override int EntryType(ContainerDetailV5 detail) => detail.EntryType;
        protected override ContainerDetailV5 DeserializeDetail(Stream stream, int? expectedIndex) => ContainerDetailV5.Deserialize(stream, expectedIndex);

        /// <summary>
        /// Values missing from masterFileParameters take defaults: MaxDaysBack 0, both patterns
        /// "^.*$", which matches any text without a line break, and a null thumbprint and
        /// certificate. The history and encryption dictionaries start empty rather than null.
        /// </summary>
        protected override void InitHeaders(string registerNumber, IDictionary<string, object> masterFileParameters)
        {
            StaticHeader = new StaticFileHeaderV6
            {
                RegisterNumber = registerNumber,
                RegisterInit = DateTimeOffset.Now,
                MaxDaysBack = masterFileParameters.GetValue("MaxDaysBack", 0),
                CiPattern = masterFileParameters.GetValue("CiPattern", @"^.*$"),
                TnPattern = masterFileParameters.GetValue("TnPattern", @"^.*$"),
                CommCertificateThumbprint = masterFileParameters.GetValue<string>("CommCertificateThumbprint", null),
                CompanyPublicCertificate = masterFileParameters.GetValue<byte[]>("CompanyPublicCertificate", null)
            };
            DynamicHeader = new DynamicFileHeaderV6
            {
                RegisterLastWrite = DateTimeOffset.Now,
                FiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>(),
                EncryptionInformation = new Dictionary<uint, byte[]>()
            };
        }

        /// <summary>
        /// Each added entry advances LastAddedSequenceNumber and the local totals. Grand totals
        /// change only when addToGrandTotal is set, and a null Total adds 0; for example, Totals of
        /// 12.50 and null raise the grand total by 12.50.
        /// </summary>
        protected override void CountAddedDetail(ContainerDetailV5 detail, bool addToGrandTotal)
        {
            DynamicHeader.LastAddedSequenceNumber = (uint)detail.SequenceNumber;
            DynamicHeader.RegisterLastWrite = detail.TimeStamp;
            DynamicHeader.IncreaseLocalTotals();
            if (addToGrandTotal)
                DynamicHeader.IncreaseGrandTotals(detail.Total ?? 0m);
        }

        /// <summary>
        /// Records the last validated sequence number and its timestamp, and pairs a decrease of
        /// the local totals with an increase of the cloud totals.
        /// </summary>
        protected override void UpdateDynamicHeaderAfterValidation(uint sequenceNumber, DateTimeOffset registerTimestamp)
        {
            DynamicHeader.LastValidatedSequenceNumber = sequenceNumber;
            DynamicHeader.LastCloudContact = registerTimestamp;
            DynamicHeader.DecreaseLocalTotals();
            DynamicHeader.IncreaseCloudTotals();
        }

        #endregion FileContainerVersioned

        #region Upgrade

        /// <summary>
        /// V3 and V4 details are converted with the ContainerDetailV5 constructor. The static
        /// header is built at once, while the dynamic header goes to TakeOver as a factory.
        /// </summary>
        protected override HealthCode UpgradeFromV3(FileContainerV3 fc)
        {
            return TakeOver(fc.Details(), d => new ContainerDetailV5(d),
                new StaticFileHeaderV6((StaticFileHeaderV3)fc.StaticProperties),
                () => new DynamicFileHeaderV6((DynamicFileHeaderV3)fc.DynamicProperties));
        }

        protected override HealthCode UpgradeFromV4(FileContainerV4 fc)
        {
            return TakeOver(fc.Details(), d => new ContainerDetailV5(d),
                new StaticFileHeaderV6((StaticFileHeaderV4)fc.StaticProperties),
                () => new DynamicFileHeaderV6((DynamicFileHeaderV4)fc.DynamicProperties));
        }

        /// <summary>
        /// V5 already stores ContainerDetailV5 entries, so they pass through unchanged and only the
        /// headers are converted.
        /// </summary>
        protected override HealthCode UpgradeFromV5(FileContainerV5 fc)
        {
            return TakeOver(fc.Details(), d => d,
                new StaticFileHeaderV6((StaticFileHeaderV5)fc.StaticProperties),
                () => new DynamicFileHeaderV6((DynamicFileHeaderV5)fc.DynamicProperties));
        }

        #endregion Upgrade
    }
}
