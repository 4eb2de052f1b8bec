/*
 * Stores version-7 register entries as ContainerDetailV7 records under a static and a dynamic
 * header, by filling in the hooks of FileContainerVersioned. AddDetailEntry numbers, totals and
 * seals each entry with AES-CCM under a key and an IV derived from its sequence number.
 * GetDecryption rebuilds that same IV generator and crypter from the key stored for the register,
 * period and sequence number. Most overrides forward to a single DynamicHeader field, which is
 * where the base class keeps positions, the file hash signature and counters. ReadRanFromMaster
 * reads one element from a master XML file and reports each outcome as an
 * XmlVerificationEventArgs, and the upgrade methods take over V3 to V6 containers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.FileLayer.V3;
using MELTARO.DALDEVEX.FileLayer.V4;
using MELTARO.DALDEVEX.FileLayer.V5;
using MELTARO.DALDEVEX.FileLayer.V6;
using Universal.Common.Collections;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V7
{
    /// <summary>
    /// Register file of version 7: static header (XML), dynamic header (binary), ring of <see cref="ContainerDetailV7"/>, key files.
    /// </summary>
    [Obsolete("Use V8.IFileContainerV8 instead.")]
    public class FileContainerV7 : FileContainerVersioned<ContainerDetailV7, StaticFileHeaderV7, DynamicFileHeaderV7>, IFileContainerV7
    {
        public FileContainerV7()
            : base(7, StaticFileHeaderV7.MaxLength, DynamicFileHeaderV7.MaxLength)
        {
        }

        #region IFileContainerV7

        public uint[] AddDetailEntry(IDictionary<string, object> parameters, IDictionary<string, object> publicParameters,
            IDictionary<string, int?> parameterOrder, byte[] binaryContent, bool binaryContentIsPreencrypted,
            out TimeSpan throttlingTimeSpan, out byte[] cryptoKey)
        {
            // The base call gets NewKeyDetail for key-information entries and a builder that
            // receives the sequence number and key for the new entry; the builder sets
            // SequenceNumber before computing the grand total and sealing, because the IV is
            // derived from that number.
            return AddKeyedDetailEntry(out throttlingTimeSpan, out cryptoKey, NewKeyDetail, (sequenceNumber, key) =>
            {
                // The first argument is true only when the binary content is not pre-encrypted; a
                // null binaryContent simply leaves the entry without content.
                var detail = new ContainerDetailV7(!binaryContentIsPreencrypted, true);
                detail.AddRawParameters(parameters, parameterOrder);
                detail.AddPublicParameters(publicParameters, parameterOrder);
                if (binaryContent != null)
                    detail.SetBinaryContent(binaryContent);
                detail.AddParameter("^RT", DateTimeOffset.Now, null);
                detail.SequenceNumber = (int)sequenceNumber;
                // Uses the header's GrandTotal as it stands before this entry is counted.
                detail.CalculateGrandTotal(DynamicHeader.GrandTotal);
                // GetDecryption mirrors this engine with the same SHA-256 sequence-number IV and
                // MacBitSize; both must change together, or sealed entries can no longer be
                // decrypted.
                detail.Seal(new EncryptionEngineV7
                {
                    IVGenerator = new HashedSequenceNumberIV(new Sha256Hasher(), (int)sequenceNumber),
                    Encrypter = new SymmetricAesCcmCrypter(key, MacBitSize)
                });
                return detail;
            });
        }

        /// <summary>
        /// The key-information entry carries KeyInfoDetail under "^ET" and a timestamp under "^RT",
        /// and is sealed with a null engine typed as EncryptionEngineV7.
        /// </summary>
        private static ContainerDetailV7 NewKeyDetail(uint sequenceNumber)
        {
            var keyDetail = new ContainerDetailV7(false, false);
            keyDetail.AddParameter("^ET", ContainerDetailTypeConstants.KeyInfoDetail, null);
            keyDetail.AddParameter("^RT", DateTimeOffset.Now, null);
            keyDetail.SequenceNumber = (int)sequenceNumber;
            keyDetail.Seal((EncryptionEngineV7)null);
            return keyDetail;
        }

        /// <summary>
        /// Returns null when no key exists for the register number, period code and sequence
        /// number, so callers must handle a missing engine.
        /// </summary>
        public DecryptionEngineV7 GetDecryption(string registerNumber, uint periodCode, uint sequenceNumber)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                var key = Keys.GetKeyDetails(registerNumber, periodCode, sequenceNumber);
                if (key == null)
                    return null;
                return new DecryptionEngineV7
                {
                    IVGenerator = new HashedSequenceNumberIV(new Sha256Hasher(), (int)sequenceNumber),
                    Decrypter = new SymmetricAesCcmCrypter(key, MacBitSize)
                };
            }
        }

        public IStaticFilePropertiesV7 StaticProperties => StaticHeader;

        public IDynamicFilePropertiesV7 DynamicProperties => DynamicHeader;

        /// <summary>
        /// The base class decides isInitial for the plausibility check and applies the setter,
        /// which stores a new RegisterEnvironmentV7 built from the argument.
        /// </summary>
        public void UpdateEnvironment(RegisterEnvironmentV7 currentEnvironment)
        {
            ChangeEnvironment(isInitial => RegisterEnvironmentV7.IsPlausibleChange(DynamicHeader.Environment, currentEnvironment, isInitial),
                () => DynamicHeader.Environment = new RegisterEnvironmentV7(currentEnvironment));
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
        /// file is written with a signature computed after the change.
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

        /// <summary>
        /// Returns the text of the first element named RAN anywhere in the document, matched by
        /// local name so any namespace prefix is accepted; for example, a document containing
        /// &lt;x:RAN&gt;123&lt;/x:RAN&gt; yields "123". A missing file, a missing element and any
        /// load or parse exception each return null and are reported to OnVerificationOfRegmain
        /// with a reason.
        /// </summary>
        public string ReadRanFromMaster(string regmainPath)
        {
            if (!File.Exists(regmainPath))
            {
                OnVerificationOfRegmain(new XmlVerificationEventArgs(regmainPath, false, "file not found"));
                return null;
            }
            try
            {
                // XElement.Value joins all text inside the element, including the text of nested
                // child elements.
                var ran = XDocument.Load(regmainPath).Descendants().FirstOrDefault(e => e.Name.LocalName == "RAN");
                OnVerificationOfRegmain(new XmlVerificationEventArgs(regmainPath, ran != null, ran != null ? null : "RAN missing"));
                return ran == null ? null : ran.Value;
            }
            catch (Exception ex)
            {
                OnVerificationOfRegmain(new XmlVerificationEventArgs(regmainPath, false, ex.Message));
                return null;
            }
        }

        #endregion IFileContainerV7

        #region FileContainerVersioned

        /// <summary>
        /// These hooks map directly onto header fields; GetFirstPosition narrows the stored long
        /// FirstPosition to int.
        /// </summary>
        protected override string RegisterNumber => StaticHeader.RegisterNumber;
        protected override void StreamDynamicHeader(Stream fs) => DynamicHeader.Serialize(fs);
        protected override void ReadDynamicHeader(Stream stream, int fileVersion) => DynamicHeader = DynamicFileHeaderV7.Deserialize(stream);
        protected override string FileHashSignature => DynamicHeader.FileHashSignature;
        protected override void SetFileHashSignture(string signature) => DynamicHeader.FileHashSignature = signature;
        protected override uint? GetFirstHashingLeafEnd() => DynamicHeader.FirstHashingLeafEnd;
        protected override void SetFirstHashingLeafEnd(uint endIndex) => DynamicHeader.FirstHashingLeafEnd = endIndex;
        protected override int GetFirstPosition() => (int)DynamicHeader.FirstPosition;
        protected override void SetFirstPosition(long startPosition) => DynamicHeader.FirstPosition = startPosition;
        protected override uint? GetLastAddedSequenceNumber() => DynamicHeader.LastAddedSequenceNumber;
        protected override uint? LastValidatedSequenceNumber => DynamicHeader.LastValidatedSequenceNumber;
        protected override int EntryType(ContainerDetailV7 detail) => detail.EntryType;
        /// <summary>
        /// Unlike V6, deserialization passes true as an extra argument to
        /// ContainerDetailV7.Deserialize.
        /// </summary>
        protected override ContainerDetailV7 DeserializeDetail(Stream stream, int? expectedIndex) => ContainerDetailV7.Deserialize(stream, expectedIndex, true);

        /// <summary>
        /// Parameters absent from masterFileParameters fall back to MaxDaysBack 0 and the pattern
        /// "^.*$" for both patterns, which accepts any text without a line break. The thumbprint
        /// and certificate default to null, and both dictionaries start empty.
        /// </summary>
        protected override void InitHeaders(string registerNumber, IDictionary<string, object> masterFileParameters)
        {
            StaticHeader = new StaticFileHeaderV7
            {
                RegisterNumber = registerNumber,
                RegisterInit = DateTimeOffset.Now,
                MaxDaysBack = masterFileParameters.GetValue("MaxDaysBack", 0),
                CiPattern = masterFileParameters.GetValue("CiPattern", @"^.*$"),
                TnPattern = masterFileParameters.GetValue("TnPattern", @"^.*$"),
                CommCertificateThumbprint = masterFileParameters.GetValue<string>("CommCertificateThumbprint", null),
                CompanyPublicCertificate = masterFileParameters.GetValue<byte[]>("CompanyPublicCertificate", null)
            };
            DynamicHeader = new DynamicFileHeaderV7
            {
                RegisterLastWrite = DateTimeOffset.Now,
                FiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>(),
                EncryptionInformation = new Dictionary<uint, byte[]>()
            };
        }

        /// <summary>
        /// The local totals rise for every entry, but the grand totals only when addToGrandTotal is
        /// set; a null Total counts as 0m.
        /// </summary>
        protected override void CountAddedDetail(ContainerDetailV7 detail, bool addToGrandTotal)
        {
            DynamicHeader.LastAddedSequenceNumber = (uint)detail.SequenceNumber;
            DynamicHeader.RegisterLastWrite = detail.TimeStamp;
            DynamicHeader.IncreaseLocalTotals();
            if (addToGrandTotal)
                DynamicHeader.IncreaseGrandTotals(detail.Total ?? 0m);
        }

        /// <summary>
        /// After validation the last validated number and the cloud contact time are set, and local
        /// totals are decreased as cloud totals are increased.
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
        /// Every older version, including V5 and V6, has its details converted by the
        /// ContainerDetailV7 constructor. The dynamic header reaches TakeOver as a factory, while
        /// the static header is built at once.
        /// </summary>
        protected override HealthCode UpgradeFromV3(FileContainerV3 fc)
        {
            return TakeOver(fc.Details(), d => new ContainerDetailV7(d),
                new StaticFileHeaderV7((StaticFileHeaderV3)fc.StaticProperties),
                () => new DynamicFileHeaderV7((DynamicFileHeaderV3)fc.DynamicProperties));
        }

        protected override HealthCode UpgradeFromV4(FileContainerV4 fc)
        {
            return TakeOver(fc.Details(), d => new ContainerDetailV7(d),
                new StaticFileHeaderV7((StaticFileHeaderV4)fc.StaticProperties),
                () => new DynamicFileHeaderV7((DynamicFileHeaderV4)fc.DynamicProperties));
        }

        protected override HealthCode UpgradeFromV5(FileContainerV5 fc)
        {
            return TakeOver(fc.Details(), d => new ContainerDetailV7(d),
                new StaticFileHeaderV7((StaticFileHeaderV5)fc.StaticProperties),
                () => new DynamicFileHeaderV7((DynamicFileHeaderV5)fc.DynamicProperties));
        }

        /// <summary>
        /// V6 containers hold ContainerDetailV5 entries, so they too are converted rather than
        /// passed through.
        /// </summary>
        protected override HealthCode UpgradeFromV6(FileContainerV6 fc)
        {
            return TakeOver(fc.Details(), d => new ContainerDetailV7(d),
                new StaticFileHeaderV7((StaticFileHeaderV6)fc.StaticProperties),
                () => new DynamicFileHeaderV7((DynamicFileHeaderV6)fc.DynamicProperties));
        }

        #endregion Upgrade
    }
}
