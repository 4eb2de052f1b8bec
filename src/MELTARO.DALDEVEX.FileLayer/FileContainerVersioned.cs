/*
 * Carries the version independent work of register files that have a static header, a dynamic
 * header, key containers and a ring of details. The version subclasses supply detail reading,
 * entry types, header setup and the counting of added details. ChangeDynamicHeader edits the
 * dynamic header under PublicLockMutex, signs again and writes. AddKeyedDetailEntry holds the same
 * lock while a KEY detail and the detail that needs its key are added. The file signature hashes
 * the static header, the dynamic header and the signature bytes of each hasher, and TakeOver lays
 * out the details of an older container in this form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.FileLayer.V3;
using MELTARO.DALDEVEX.FileLayer.V4;
using MELTARO.DALDEVEX.FileLayer.V5;
using MELTARO.DALDEVEX.FileLayer.V6;
using MELTARO.DALDEVEX.FileLayer.V7;
using Universal.Common.Collections;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer
{
    /// <summary>
    /// What the register files of versions 3 to 7 share: static header (XML) and dynamic header (binary) of the version,
    /// key files, file signature, duplicate checker, the keyed adding of details and the take-over of an older container.
    /// The versions give access to the members of their own headers and details.
    /// </summary>
    public abstract class FileContainerVersioned<TContainerDetail, TStaticHeader, TDynamicHeader> : FileContainerBase<TContainerDetail>
        where TContainerDetail : ContainerDetailBase
        where TStaticHeader : SignedBase, new()
        where TDynamicHeader : SignedBase, new()
    {
        /// <summary>
        /// Every key lookup and key generation in this class uses period code 0.
        /// </summary>
        protected const uint PeriodCode = 0;
        protected const int MacBitSize = 128;

        /// <summary>
        /// A static field of a generic class exists once per set of type arguments, so all
        /// containers of one version share this serializer. It is built by the first constructor
        /// call, with that call's maximum lengths.
        /// </summary>
        private static FileHeaderSerializer<TStaticHeader, TDynamicHeader> _headerSerializer;

        private readonly int _version;
        private readonly int _staticHeaderMaxLength;
        private readonly int _dynamicHeaderMaxLength;
        /// <summary>
        /// False until the first ChangeEnvironment; plausibilityWarnings gets true only on that
        /// first call.
        /// </summary>
        private bool _environmentUpdated;

        /// <summary>
        /// ClearTempData replaces all three with fresh objects, and TakeOver replaces both headers.
        /// </summary>
        protected TStaticHeader StaticHeader = new TStaticHeader();
        protected TDynamicHeader DynamicHeader = new TDynamicHeader();
        protected PeriodKeys Keys = new PeriodKeys();

        protected FileContainerVersioned(int version, int staticHeaderMaxLength, int dynamicHeaderMaxLength)
        {
            _version = version;
            _staticHeaderMaxLength = staticHeaderMaxLength;
            _dynamicHeaderMaxLength = dynamicHeaderMaxLength;
            if (_headerSerializer == null)
                _headerSerializer = new FileHeaderSerializer<TStaticHeader, TDynamicHeader>(staticHeaderMaxLength, dynamicHeaderMaxLength);
        }

        #region version hooks

        /// <summary>
        /// Gets the entry type of a detail (<see cref="ContainerDetailTypeConstants"/>).
        /// </summary>
        protected abstract int EntryType(TContainerDetail detail);

        /// <summary>
        /// Reads one detail of the version from the stream.
        /// </summary>
        protected abstract TContainerDetail DeserializeDetail(Stream stream, int? expectedIndex);

        /// <summary>
        /// Sets up the headers of a new file from the master file parameters.
        /// </summary>
        protected abstract void InitHeaders(string registerNumber, IDictionary<string, object> masterFileParameters);

        /// <summary>
        /// Counts a detail just added in the dynamic header (last sequence number, last write, totals).
        /// </summary>
        protected abstract void CountAddedDetail(TContainerDetail detail, bool addToGrandTotal);

        #endregion version hooks

        #region shared by the interfaces

        /// <summary>
        /// Adds a detail sealed with the key of its sequence number; when there is no key yet, a new one is made
        /// and announced by a KEY detail first. Returns the indices of the added details, or null when they do not fit.
        /// </summary>
        protected uint[] AddKeyedDetailEntry(out TimeSpan throttlingTimeSpan, out byte[] cryptoKey,
            Func<uint, TContainerDetail> newKeyDetail, Func<uint, byte[], TContainerDetail> newDetail)
        {
            // The sequence number and key are chosen and the details added under one lock, so two
            // callers cannot take the same number. Example: with last number 41 and no key for 42,
            // a KEY detail is added as 42, then the number and key are taken again, giving 43 for
            // the detail once the KEY detail counts as last added. With a key for 42, only the
            // detail is added, as 42.
            lock (PublicLockMutex)
            {
                CheckDisposed();
                // Always zero here.
                throttlingTimeSpan = TimeSpan.Zero;
                var indices = new List<uint>();
                var sequenceNumber = NextSequenceNumber();

                cryptoKey = Keys.GetKeyDetails(RegisterNumber, PeriodCode, sequenceNumber);
                if (cryptoKey == null)
                {
                    // a new key is valid after the KEY detail that announces it
                    GenerateKey(PeriodCode, EncryptionStandardV4.Ccm1, sequenceNumber);
                    var keyIndices = FitAndAddDetail(newKeyDetail(sequenceNumber));
                    // A null from either add returns null at once; a KEY detail already added in
                    // this call is not removed.
                    if (keyIndices == null)
                        return null;
                    indices.AddRange(keyIndices);
                    sequenceNumber = NextSequenceNumber();
                    cryptoKey = Keys.GetKeyDetails(RegisterNumber, PeriodCode, sequenceNumber);
                }

                var detailIndices = FitAndAddDetail(newDetail(sequenceNumber, cryptoKey));
                if (detailIndices == null)
                    return null;
                indices.AddRange(detailIndices);
                return indices.ToArray();
            }
        }

        private uint NextSequenceNumber()
        {
            var last = GetLastAddedSequenceNumber();
            // An empty file starts at 0; otherwise the number is the last added one plus one.
            return last == null ? 0 : last.Value + 1;
        }

        /// <summary>
        /// Changes the dynamic header, signs it again and writes it.
        /// </summary>
        protected void ChangeDynamicHeader(Action change)
        {
            lock (PublicLockMutex)
            {
                CheckDisposed();
                // The change comes first so the signature covers it, and the write comes last so
                // the file holds both.
                change();
                RecalcSignature();
                WriteFileDynamic(null, 0);
            }
        }

        /// <summary>
        /// Logs the warnings of an implausible environment change (all of them at the first update), then sets the environment.
        /// </summary>
        protected void ChangeEnvironment(Func<bool, Dictionary<string, string>> plausibilityWarnings, Action setEnvironment)
        {
            ChangeDynamicHeader(() =>
            {
                // Warnings are logged before the new environment is set. The flag is set even when
                // there are no warnings, so the full list is asked for only once per container
                // instance.
                foreach (var warning in plausibilityWarnings(!_environmentUpdated))
                    OnLogging(new LoggingEventArgs(LoggingEventSeverityType.Warning, warning.Key, warning.Value));
                _environmentUpdated = true;
                setEnvironment();
            });
        }

        #endregion shared by the interfaces

        #region FileContainerBase

        protected override void StreamStaticHeader(Stream fs)
        {
            // The header is padded with zero bytes to the fixed region length, so later data
            // starts at the same offset whatever the header size. A serialized header longer than
            // the region makes Array.Copy throw.
            var ms = new MemoryStream();
            _headerSerializer.Serialize(ms, StaticHeader);
            var region = new byte[StaticFileHeaderMaxLength];
            Array.Copy(ms.ToArray(), region, ms.Length);
            fs.Write(region, 0, region.Length);
        }

        protected override void ReadStaticHeader(Stream stream, int fileVersion)
        {
            var region = new byte[StaticFileHeaderMaxLength];
            var read = stream.Read(region, 0, region.Length);
            // The first zero byte ends the header: 300 header bytes followed by zeros give length
            // 300, and with no zero every byte read is used.
            var length = Array.IndexOf(region, (byte)0, 0, read);
            StaticHeader = _headerSerializer.DeserializeStatic(new MemoryStream(region, 0, length < 0 ? read : length));
        }

        protected override void StreamKeyContainer(Stream fs)
        {
            Keys.Serialize(fs);
        }

        protected override void ReadKeyContainer(Stream fs)
        {
            Keys.Deserialize(fs);
        }

        protected override void AddKeyToContainer(uint periodCode, KeyDetailsV4 key)
        {
            Keys.AddKey(periodCode, key);
        }

        protected override HealthCode InitFileContainer(IDictionary<string, object> masterFileParameters)
        {
            // Without a register number, or without any master file parameters, nothing is written
            // and the file is reported as not initable.
            var rn = masterFileParameters == null ? null : masterFileParameters.GetValue<string>("RN", null);
            if (string.IsNullOrEmpty(rn))
                return HealthCode.NotInitable;

            // The headers are set up and signed before the file is written, so the file carries
            // the matching signature.
            InitHeaders(rn, masterFileParameters);
            RecalcSignature();
            Rewrite();
            return HealthCode.Healthy;
        }

        protected override void AddToDupeChecker(TContainerDetail detail)
        {
            // Only transactions and attachments are duplicate checked; other entry types are
            // ignored.
            switch (EntryType(detail))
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
            StaticHeader = new TStaticHeader();
            DynamicHeader = new TDynamicHeader();
            Keys = new PeriodKeys();
        }

        protected override HealthCode VerifySignature(string expectedSignature)
        {
            // ToHex gives uppercase digits, so the stored signature is compared ignoring case.
            return string.Equals(ToHex(CalculateFileSignature()), expectedSignature, StringComparison.OrdinalIgnoreCase)
                ? HealthCode.Healthy
                : HealthCode.FileSignature;
        }

        protected override void OnReadingDetailsCompleted()
        {
            // Key containers are read before the details are fed to the duplicate checker.
            ReadKeyContainers();
            foreach (var detail in Details())
                AddToDupeChecker(detail);
        }

        protected override TContainerDetail ReadEntry(Stream stream, int? expectedIndex, int fileVersion)
        {
            // The position is taken before deserializing, since reading moves the stream, and is
            // stored relative to the start of the dynamic part.
            var startPosition = stream.Position - DynamicPartStartPosition;
            var detail = DeserializeDetail(stream, expectedIndex);
            if (detail != null)
                detail.StartPosition = startPosition;
            return detail;
        }

        protected override bool HeadersInitialized()
        {
            return StaticHeader != null && DynamicHeader != null && !string.IsNullOrEmpty(RegisterNumber);
        }

        protected override void RecalcSignature()
        {
            SetFileHashSignature(CalculateFileSignature());
        }

        private byte[] CalculateFileSignature()
        {
            // Static header bytes, then dynamic header bytes, then the bytes of each hasher in
            // list order are joined and hashed once; changing this order changes every signature.
            var parts = new List<byte>();
            parts.AddRange(GetStaticHeaderSignatureBytes());
            parts.AddRange(GetDynamicHeaderSignatureBytes());
            foreach (var hasher in Hashers)
                parts.AddRange(hasher.HashSignatureBytes);
            // The Hasher object is shared, so its use is serialized by locking on it.
            lock (Hasher)
                return Hasher.ComputeHash(parts.ToArray());
        }

        private static string ToHex(byte[] data)
        {
            // BitConverter renders the bytes 0x0A and 0xFF as 0A-FF, and dropping the dashes gives
            // 0AFF.
            return BitConverter.ToString(data).Replace("-", "");
        }

        protected override uint? UpdateDynamicHeaderAfterInsert(TContainerDetail detail, bool mayUpdateDynamicHeader, bool mayUpdateKeys,
            bool allowGrandTotalValidation, bool mayUpdateDupeChecker)
        {
            // A detail counts toward the grand total only when it is a transaction and the caller
            // allows grand total validation.
            if (mayUpdateDynamicHeader)
                CountAddedDetail(detail, allowGrandTotalValidation && EntryType(detail) == ContainerDetailTypeConstants.TransactionDetail);
            if (mayUpdateDupeChecker)
                AddToDupeChecker(detail);
            // Always returns null here.
            return null;
        }

        protected override byte[] GetDynamicHeaderSignatureBytes()
        {
            return DynamicHeader.HashSignatureBytes;
        }

        protected override byte[] GetStaticHeaderSignatureBytes()
        {
            return StaticHeader.HashSignatureBytes;
        }

        protected override int StaticFileHeaderMaxLength
        {
            get { return _staticHeaderMaxLength; }
        }

        protected override int DynamicFileHeaderMaxLength
        {
            get { return _dynamicHeaderMaxLength; }
        }

        protected override IEnumerable<int> SupportedReadVersions
        {
            // Only the version passed to the constructor is read.
            get { return new[] { _version }; }
        }

        protected override string CreateSubjectForCommunicationCertificate(IDictionary<string, object> certificateParameter)
        {
            // The RN of the certificate parameters wins, and RegisterNumber is the fallback.
            return "CN=" + certificateParameter.GetValue("RN", RegisterNumber);
        }

        #endregion FileContainerBase

        #region Upgrade

        /// <summary>
        /// Takes over the headers and details of an older container, lays the details out from the start of the ring
        /// and signs the result; the caller rewrites the file.
        /// </summary>
        protected HealthCode TakeOver<TOld>(IEnumerable<TOld> details, Func<TOld, TContainerDetail> convert,
            TStaticHeader staticHeader, Func<TDynamicHeader> dynamicHeader)
        {
            StaticHeader = staticHeader;
            long position = 0;
            // Details get consecutive positions from 0: with lengths 120 and 80 they start at 0
            // and 120, and a next one would start at 200.
            foreach (var old in details.ToList())
            {
                var detail = convert(old);
                detail.StartPosition = position;
                position += detail.SerializedLength;
                AddDetail(detail, true, false, false, false, false);
            }
            // The dynamic header is obtained through the delegate only after all details are
            // added, and it replaces the DynamicHeader object.
            DynamicHeader = dynamicHeader();
            // The ring restarts at position 0. When there are hashers, the first leaf ends at the
            // ToIndex of the first one; then the keys are read and the file is signed.
            SetFirstPosition(0);
            if (Hashers.Count > 0)
                SetFirstHashingLeafEnd(Hashers[0].ToIndex);
            ReadKeyContainers();
            RecalcSignature();
            return HealthCode.HealthyUpgrade;
        }

        // a version takes over only the older ones it knows; these are the defaults for all others

        protected override HealthCode UpgradeFromV3(FileContainerV3 fc)
        {
            // Each of these defaults reports a version mismatch; a version that can take over an
            // older container overrides the matching method.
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
