using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using MELTARO.DALDEVEX.Common;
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
    public class FileContainerV7 : FileContainerBase<ContainerDetailV7>, IFileContainerV7
    {
        private const uint PeriodCode = 0;
        private const int MacBitSize = 128;

        private static readonly FileHeaderSerializer<StaticFileHeaderV7, DynamicFileHeaderV7> HeaderSerializer =
            new FileHeaderSerializer<StaticFileHeaderV7, DynamicFileHeaderV7>(StaticFileHeaderV7.MaxLength, DynamicFileHeaderV7.MaxLength);

        private StaticFileHeaderV7 _staticHeader = new StaticFileHeaderV7();
        private DynamicFileHeaderV7 _dynamicHeader = new DynamicFileHeaderV7();
        private PeriodKeys _keys = new PeriodKeys();
        private bool _environmentUpdated;

        public FileContainerV7()
        {
        }

        #region IFileContainerV7

        public uint[] AddDetailEntry(IDictionary<string, object> parameters, IDictionary<string, object> publicParameters,
            IDictionary<string, int?> parameterOrder, byte[] binaryContent, bool binaryContentIsPreencrypted,
            out TimeSpan throttlingTimeSpan, out byte[] cryptoKey)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                throttlingTimeSpan = TimeSpan.Zero;
                var indices = new List<uint>();
                var sequenceNumber = NextSequenceNumber();

                cryptoKey = _keys.GetKeyDetails(RegisterNumber, PeriodCode, sequenceNumber);
                if (cryptoKey == null)
                {
                    // a new key is valid after the KEY detail that announces it
                    GenerateKey(PeriodCode, EncryptionStandardV4.Ccm1, sequenceNumber);
                    var keyDetail = new ContainerDetailV7(false, false);
                    keyDetail.AddParameter("^ET", ContainerDetailTypeConstants.KeyInfoDetail, null);
                    keyDetail.AddParameter("^RT", DateTimeOffset.Now, null);
                    keyDetail.SequenceNumber = (int)sequenceNumber;
                    keyDetail.Seal((EncryptionEngineV7)null);
                    var keyIndices = FitAndAddDetail(keyDetail);
                    if (keyIndices == null)
                        return null;
                    indices.AddRange(keyIndices);
                    sequenceNumber = NextSequenceNumber();
                    cryptoKey = _keys.GetKeyDetails(RegisterNumber, PeriodCode, sequenceNumber);
                }

                var detail = new ContainerDetailV7(!binaryContentIsPreencrypted, true);
                detail.AddRawParameters(parameters, parameterOrder);
                detail.AddPublicParameters(publicParameters, parameterOrder);
                if (binaryContent != null)
                    detail.SetBinaryContent(binaryContent);
                detail.AddParameter("^RT", DateTimeOffset.Now, null);
                detail.SequenceNumber = (int)sequenceNumber;
                detail.CalculateGrandTotal(_dynamicHeader.GrandTotal);
                detail.Seal(new EncryptionEngineV7
                {
                    IVGenerator = new HashedSequenceNumberIV(new Sha256Hasher(), (int)sequenceNumber),
                    Encrypter = new SymmetricAesCcmCrypter(cryptoKey, MacBitSize)
                });

                var detailIndices = FitAndAddDetail(detail);
                if (detailIndices == null)
                    return null;
                indices.AddRange(detailIndices);
                return indices.ToArray();
            }
        }

        public DecryptionEngineV7 GetDecryption(string registerNumber, uint periodCode, uint sequenceNumber)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                var key = _keys.GetKeyDetails(registerNumber, periodCode, sequenceNumber);
                if (key == null)
                    return null;
                return new DecryptionEngineV7
                {
                    IVGenerator = new HashedSequenceNumberIV(new Sha256Hasher(), (int)sequenceNumber),
                    Decrypter = new SymmetricAesCcmCrypter(key, MacBitSize)
                };
            }
        }

        public IStaticFilePropertiesV7 StaticProperties
        {
            get { return _staticHeader; }
        }

        public IDynamicFilePropertiesV7 DynamicProperties
        {
            get { return _dynamicHeader; }
        }

        public void UpdateEnvironment(RegisterEnvironmentV7 currentEnvironment)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                foreach (var warning in RegisterEnvironmentV7.IsPlausibleChange(_dynamicHeader.Environment, currentEnvironment, !_environmentUpdated))
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, warning.Key, warning.Value));
                _environmentUpdated = true;
                _dynamicHeader.Environment = new RegisterEnvironmentV7(currentEnvironment);
                RecalcSignature();
                WriteFileDynamic(null, 0);
            }
        }

        public void UpdateCloudOffset(TimeSpan currentReferenceOffset, DateTimeOffset roundedNow)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                _dynamicHeader.CurrentCloudOffset = currentReferenceOffset;
                _dynamicHeader.LastCloudContact = roundedNow;
                RecalcSignature();
                WriteFileDynamic(null, 0);
            }
        }

        public void SetCommunicationCertificateThumbprint(string certThumbprint)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                _staticHeader.CommCertificateThumbprint = certThumbprint;
                RecalcSignature();
                Rewrite();
            }
        }

        public string ReadRanFromMaster(string regmainPath)
        {
            if (!File.Exists(regmainPath))
            {
                OnVerificationOfRegmain(new XmlVerificationEventArgs(regmainPath, false, "file not found"));
                return null;
            }
            try
            {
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

        private uint NextSequenceNumber()
        {
            var last = GetLastAddedSequenceNumber();
            return last == null ? 0 : last.Value + 1;
        }

        #region FileContainerBase

        protected override void StreamDynamicHeader(Stream fs)
        {
            _dynamicHeader.Serialize(fs);
        }

        protected override void StreamStaticHeader(Stream fs)
        {
            var ms = new MemoryStream();
            HeaderSerializer.Serialize(ms, _staticHeader);
            var region = new byte[StaticFileHeaderMaxLength];
            Array.Copy(ms.ToArray(), region, ms.Length);
            fs.Write(region, 0, region.Length);
        }

        protected override void StreamKeyContainer(Stream fs)
        {
            _keys.Serialize(fs);
        }

        protected override void ReadKeyContainer(Stream fs)
        {
            _keys.Deserialize(fs);
        }

        protected override string RegisterNumber
        {
            get { return _staticHeader.RegisterNumber; }
        }

        protected override void AddKeyToContainer(uint periodCode, KeyDetailsV4 key)
        {
            _keys.AddKey(periodCode, key);
        }

        protected override HealthCode InitFileContainer(IDictionary<string, object> masterFileParameters)
        {
            var rn = masterFileParameters == null ? null : masterFileParameters.GetValue<string>("RN", null);
            if (string.IsNullOrEmpty(rn))
                return HealthCode.NotInitable;

            _staticHeader = new StaticFileHeaderV7
            {
                RegisterNumber = rn,
                RegisterInit = DateTimeOffset.Now,
                MaxDaysBack = masterFileParameters.GetValue("MaxDaysBack", 0),
                CiPattern = masterFileParameters.GetValue("CiPattern", @"^.*$"),
                TnPattern = masterFileParameters.GetValue("TnPattern", @"^.*$"),
                CommCertificateThumbprint = masterFileParameters.GetValue<string>("CommCertificateThumbprint", null),
                CompanyPublicCertificate = masterFileParameters.GetValue<byte[]>("CompanyPublicCertificate", null)
            };
            _dynamicHeader = new DynamicFileHeaderV7
            {
                RegisterLastWrite = DateTimeOffset.Now,
                FiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>(),
                EncryptionInformation = new Dictionary<uint, byte[]>()
            };
            RecalcSignature();
            Rewrite();
            return HealthCode.Healthy;
        }

        protected override void AddToDupeChecker(ContainerDetailV7 detail)
        {
            switch (detail.EntryType)
            {
                case ContainerDetailTypeConstants.TransactionDetail:
                    AddDupeCheckerTransaction(detail);
                    break;
                case ContainerDetailTypeConstants.AttachmentDetail:
                    AddDupeCheckerAttachment(detail);
                    break;
            }
        }

        protected override void ClearTempData()
        {
            _staticHeader = new StaticFileHeaderV7();
            _dynamicHeader = new DynamicFileHeaderV7();
            _keys = new PeriodKeys();
        }

        protected override HealthCode VerifySignature(string expectedSignature)
        {
            return string.Equals(ToHex(CalculateFileSignature()), expectedSignature, StringComparison.OrdinalIgnoreCase)
                ? HealthCode.Healthy
                : HealthCode.FileSignature;
        }

        protected override uint? GetFirstHashingLeafEnd()
        {
            return _dynamicHeader.FirstHashingLeafEnd;
        }

        protected override void OnReadingDetailsCompleted()
        {
            ReadKeyContainers();
            foreach (var detail in Details())
                AddToDupeChecker(detail);
        }

        protected override int GetFirstPosition()
        {
            return (int)_dynamicHeader.FirstPosition;
        }

        protected override ContainerDetailV7 ReadEntry(Stream stream, int? expectedIndex, int fileVersion)
        {
            var startPosition = stream.Position - DynamicPartStartPosition;
            var detail = ContainerDetailV7.Deserialize(stream, expectedIndex, true);
            if (detail != null)
                detail.StartPosition = startPosition;
            return detail;
        }

        protected override bool HeadersInitialized()
        {
            return _staticHeader != null && _dynamicHeader != null && !string.IsNullOrEmpty(_staticHeader.RegisterNumber);
        }

        protected override void ReadDynamicHeader(Stream stream, int fileVersion)
        {
            _dynamicHeader = DynamicFileHeaderV7.Deserialize(stream);
        }

        protected override void ReadStaticHeader(Stream stream, int fileVersion)
        {
            var region = new byte[StaticFileHeaderMaxLength];
            var read = stream.Read(region, 0, region.Length);
            var length = Array.IndexOf(region, (byte)0, 0, read);
            _staticHeader = HeaderSerializer.DeserializeStatic(new MemoryStream(region, 0, length < 0 ? read : length));
        }

        protected override string FileHashSignature
        {
            get { return _dynamicHeader.FileHashSignature; }
        }

        protected override void SetFileHashSignture(string signature)
        {
            _dynamicHeader.FileHashSignature = signature;
        }

        protected override void SetFirstHashingLeafEnd(uint endIndex)
        {
            _dynamicHeader.FirstHashingLeafEnd = endIndex;
        }

        protected override void UpdateDynamicHeaderAfterValidation(uint sequenceNumber, DateTimeOffset registerTimestamp)
        {
            _dynamicHeader.LastValidatedSequenceNumber = sequenceNumber;
            _dynamicHeader.LastCloudContact = registerTimestamp;
            _dynamicHeader.DecreaseLocalTotals();
            _dynamicHeader.IncreaseCloudTotals();
        }

        protected override void SetFirstPosition(long startPosition)
        {
            _dynamicHeader.FirstPosition = startPosition;
        }

        protected override void RecalcSignature()
        {
            SetFileHashSignature(CalculateFileSignature());
        }

        private byte[] CalculateFileSignature()
        {
            var parts = new List<byte>();
            parts.AddRange(GetStaticHeaderSignatureBytes());
            parts.AddRange(GetDynamicHeaderSignatureBytes());
            foreach (var hasher in Hashers)
                parts.AddRange(hasher.HashSignatureBytes);
            lock (Hasher)
                return Hasher.ComputeHash(parts.ToArray());
        }

        private static string ToHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        protected override uint? UpdateDynamicHeaderAfterInsert(ContainerDetailV7 detail, bool mayUpdateDynamicHeader, bool mayUpdateKeys,
            bool allowGrandTotalValidation, bool mayUpdateDupeChecker)
        {
            if (mayUpdateDynamicHeader)
            {
                _dynamicHeader.LastAddedSequenceNumber = (uint)detail.SequenceNumber;
                _dynamicHeader.RegisterLastWrite = detail.TimeStamp;
                _dynamicHeader.IncreaseLocalTotals();
                if (allowGrandTotalValidation && detail.EntryType == ContainerDetailTypeConstants.TransactionDetail)
                    _dynamicHeader.IncreaseGrandTotals(detail.Total ?? 0m);
            }
            if (mayUpdateDupeChecker)
                AddToDupeChecker(detail);
            return null;
        }

        protected override uint? GetLastAddedSequenceNumber()
        {
            return _dynamicHeader.LastAddedSequenceNumber;
        }

        protected override uint? LastValidatedSequenceNumber
        {
            get { return _dynamicHeader.LastValidatedSequenceNumber; }
        }

        protected override byte[] GetDynamicHeaderSignatureBytes()
        {
            return _dynamicHeader.HashSignatureBytes;
        }

        protected override byte[] GetStaticHeaderSignatureBytes()
        {
            return _staticHeader.HashSignatureBytes;
        }

        protected override int StaticFileHeaderMaxLength
        {
            get { return StaticFileHeaderV7.MaxLength; }
        }

        protected override int DynamicFileHeaderMaxLength
        {
            get { return DynamicFileHeaderV7.MaxLength; }
        }

        protected override IEnumerable<int> SupportedReadVersions
        {
            get { return new[] { 7 }; }
        }

        protected override string CreateSubjectForCommunicationCertificate(IDictionary<string, object> certificateParameter)
        {
            return "CN=" + certificateParameter.GetValue("RN", RegisterNumber);
        }

        #endregion FileContainerBase

        #region Upgrade

        /// <summary>
        /// Takes over the headers and details of an older container, lays the details out from the start of the ring
        /// and signs the result; the caller rewrites the file.
        /// </summary>
        private HealthCode TakeOver<TOld>(IEnumerable<TOld> details, Func<TOld, ContainerDetailV7> convert,
            StaticFileHeaderV7 staticHeader, Func<DynamicFileHeaderV7> dynamicHeader)
        {
            _staticHeader = staticHeader;
            long position = 0;
            foreach (var old in details.ToList())
            {
                var detail = convert(old);
                detail.StartPosition = position;
                position += detail.SerializedLength;
                AddDetail(detail, true, false, false, false, false);
            }
            _dynamicHeader = dynamicHeader();
            _dynamicHeader.FirstPosition = 0;
            if (Hashers.Count > 0)
                _dynamicHeader.FirstHashingLeafEnd = Hashers[0].ToIndex;
            ReadKeyContainers();
            RecalcSignature();
            return HealthCode.HealthyUpgrade;
        }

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

        protected override HealthCode UpgradeFromV6(FileContainerV6 fc)
        {
            return TakeOver(fc.Details(), d => new ContainerDetailV7(d),
                new StaticFileHeaderV7((StaticFileHeaderV6)fc.StaticProperties),
                () => new DynamicFileHeaderV7((DynamicFileHeaderV6)fc.DynamicProperties));
        }

        protected override HealthCode UpgradeFromV7(FileContainerV7 fc)
        {
            return HealthCode.VersionMismatch;
        }

        #endregion Upgrade
    }
}
