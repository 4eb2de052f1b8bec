using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.FileLayer.V4;
using MELTARO.DALDEVEX.FileLayer.V5;
using MELTARO.DALDEVEX.FileLayer.V6;
using MELTARO.DALDEVEX.FileLayer.V7;
using Universal.Common.Collections;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V3
{
    /// <summary>
    /// Register file of version 3: static header (XML), dynamic header (binary), ring of <see cref="ContainerDetailV0"/> (not encrypted).
    /// </summary>
    [Obsolete("Use V6.IFileContainer instead.")]
    public class FileContainerV3 : FileContainerBase<ContainerDetailV0>, IFileContainerV3
    {
        private static readonly FileHeaderSerializer<StaticFileHeaderV3, DynamicFileHeaderV3> HeaderSerializer =
            new FileHeaderSerializer<StaticFileHeaderV3, DynamicFileHeaderV3>(StaticFileHeaderV3.MaxLength, DynamicFileHeaderV3.MaxLength);

        private StaticFileHeaderV3 _staticHeader = new StaticFileHeaderV3();
        private DynamicFileHeaderV3 _dynamicHeader = new DynamicFileHeaderV3();
        private PeriodKeys _keys = new PeriodKeys();

        public FileContainerV3()
        {
        }

        #region IFileContainerV3

        public int AddDetailEntry(IDictionary<string, object> parameters, IDictionary<string, object> publicParameters,
            byte[] binaryContent, bool binaryContentIsPreencrypted, out TimeSpan throttlingTimeSpan)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                throttlingTimeSpan = TimeSpan.Zero;
                var detail = new ContainerDetailV0(!binaryContentIsPreencrypted, true);
                detail.AddRawParameters(parameters, null);
                detail.AddPublicParameters(publicParameters, null);
                if (binaryContent != null)
                    detail.SetBinaryContent(binaryContent);
                detail.AddParameter("RT", DateTimeOffset.Now, null);
                detail.SequenceNumber = _dynamicHeader.LastAddedSequenceNumber + 1;
                detail.CalculateGrandTotal(_dynamicHeader.GrandTotal);
                detail.Seal(null, null);

                var indices = FitAndAddDetail(detail);
                return indices == null ? -1 : (int)indices[0];
            }
        }

        public IStaticFilePropertiesV3 StaticProperties
        {
            get { return _staticHeader; }
        }

        public IDynamicFilePropertiesV3 DynamicProperties
        {
            get { return _dynamicHeader; }
        }

        public void UpdateEnvironment(RegisterEnvironmentV3 currentEnvironment)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                _dynamicHeader.Environment = currentEnvironment;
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

        #endregion IFileContainerV3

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

            _staticHeader = new StaticFileHeaderV3
            {
                RegisterNumber = rn,
                RegisterInit = DateTimeOffset.Now,
                MaxDaysBack = masterFileParameters.GetValue("MaxDaysBack", 0),
                CiPattern = masterFileParameters.GetValue("CiPattern", @"^.*$"),
                TnPattern = masterFileParameters.GetValue("TnPattern", @"^.*$"),
                CommCertificateThumbprint = masterFileParameters.GetValue<string>("CommCertificateThumbprint", null),
                CompanyPublicCertificate = masterFileParameters.GetValue<byte[]>("CompanyPublicCertificate", null)
            };
            _dynamicHeader = new DynamicFileHeaderV3
            {
                RegisterLastWrite = DateTimeOffset.Now,
                FiscalNumberGenerationHistory = new Dictionary<int, BitArrayEx>()
            };
            RecalcSignature();
            Rewrite();
            return HealthCode.Healthy;
        }

        protected override void AddToDupeChecker(ContainerDetailV0 detail)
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
            _staticHeader = new StaticFileHeaderV3();
            _dynamicHeader = new DynamicFileHeaderV3();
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
            return _dynamicHeader.FirstHashingLeafEnd >= 0 ? (uint?)_dynamicHeader.FirstHashingLeafEnd : null;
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

        protected override ContainerDetailV0 ReadEntry(Stream stream, int? expectedIndex, int fileVersion)
        {
            var startPosition = stream.Position - DynamicPartStartPosition;
            var detail = ContainerDetailV0.Deserialize(stream, expectedIndex);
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
            _dynamicHeader = DynamicFileHeaderV3.Deserialize(stream);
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
            _dynamicHeader.FirstHashingLeafEnd = (int)endIndex;
        }

        protected override void UpdateDynamicHeaderAfterValidation(uint sequenceNumber, DateTimeOffset registerTimestamp)
        {
            _dynamicHeader.LastValidatedSequenceNumber = (int)sequenceNumber;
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

        protected override uint? UpdateDynamicHeaderAfterInsert(ContainerDetailV0 detail, bool mayUpdateDynamicHeader, bool mayUpdateKeys,
            bool allowGrandTotalValidation, bool mayUpdateDupeChecker)
        {
            if (mayUpdateDynamicHeader)
            {
                _dynamicHeader.LastAddedSequenceNumber = detail.SequenceNumber;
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
            return _dynamicHeader.LastAddedSequenceNumber >= 0 ? (uint?)_dynamicHeader.LastAddedSequenceNumber : null;
        }

        protected override uint? LastValidatedSequenceNumber
        {
            get { return _dynamicHeader.LastValidatedSequenceNumber >= 0 ? (uint?)_dynamicHeader.LastValidatedSequenceNumber : null; }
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
            get { return StaticFileHeaderV3.MaxLength; }
        }

        protected override int DynamicFileHeaderMaxLength
        {
            get { return DynamicFileHeaderV3.MaxLength; }
        }

        protected override IEnumerable<int> SupportedReadVersions
        {
            get { return new[] { 3 }; }
        }

        protected override string CreateSubjectForCommunicationCertificate(IDictionary<string, object> certificateParameter)
        {
            return "CN=" + certificateParameter.GetValue("RN", RegisterNumber);
        }

        #endregion FileContainerBase

        #region Upgrade

        protected override HealthCode UpgradeFromV3(FileContainerV3 fc)
        {
            return HealthCode.VersionMismatch;
        }

        protected override HealthCode UpgradeFromV4(FileContainerV4 fc)
        {
            return HealthCode.VersionMismatch;
        }

        protected override HealthCode UpgradeFromV5(FileContainerV5 fc)
        {
            return HealthCode.VersionMismatch;
        }

        protected override HealthCode UpgradeFromV6(FileContainerV6 fc)
        {
            return HealthCode.VersionMismatch;
        }

        protected override HealthCode UpgradeFromV7(FileContainerV7 fc)
        {
            return HealthCode.VersionMismatch;
        }

        #endregion Upgrade
    }
}
