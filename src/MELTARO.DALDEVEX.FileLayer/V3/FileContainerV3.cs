/*
 * Keeps a version 3 register file whose ring holds unencrypted ContainerDetailV0 entries, and
 * fills in the version hooks of FileContainerVersioned. AddDetailEntry builds each detail under
 * PublicLockMutex. It numbers the detail one past the last added sequence number, chains its grand
 * total from the dynamic header and hands it to FitAndAddDetail. CountAddedDetail and
 * UpdateDynamicHeaderAfterValidation then move the header counters. The dynamic header keeps its
 * counters as int, so the getters turn negative values into null and the setters cast uint back to
 * int. Environment and cloud-offset updates both go through ChangeDynamicHeader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Universal.Common.Collections;

namespace MELTARO.DALDEVEX.FileLayer.V3
{
    /// <summary>
    /// Register file of version 3: static header (XML), dynamic header (binary), ring of <see cref="ContainerDetailV0"/> (not encrypted).
    /// </summary>
    [Obsolete("Use V6.IFileContainer instead.")]
    public class FileContainerV3 : FileContainerVersioned<ContainerDetailV0, StaticFileHeaderV3, DynamicFileHeaderV3>, IFileContainerV3
    {
        public FileContainerV3()
            : base(3, StaticFileHeaderV3.MaxLength, DynamicFileHeaderV3.MaxLength)
        {
        }

        #region IFileContainerV3

        public int AddDetailEntry(IDictionary<string, object> parameters, IDictionary<string, object> publicParameters,
            byte[] binaryContent, bool binaryContentIsPreencrypted, out TimeSpan throttlingTimeSpan)
        {
            lock (PublicLockMutex)
            {
                // The disposed check runs inside the lock, before any header value is read.
                CheckDisposed();
                // This version does no throttling, so the out value is always zero.
                throttlingTimeSpan = TimeSpan.Zero;
                // The first flag is the inverse of binaryContentIsPreencrypted, so content that
                // arrives already encrypted gets false.
                var detail = new ContainerDetailV0(!binaryContentIsPreencrypted, true);
                detail.AddRawParameters(parameters, null);
                detail.AddPublicParameters(publicParameters, null);
                if (binaryContent != null)
                    detail.SetBinaryContent(binaryContent);
                detail.AddParameter("RT", DateTimeOffset.Now, null);
                // If the header holds -1, the first entry gets 0; after entry 41 the next entry
                // gets 42.
                detail.SequenceNumber = DynamicHeader.LastAddedSequenceNumber + 1;
                // Uses the header grand total as it stands before this detail is counted;
                // CountAddedDetail raises the header total afterwards.
                detail.CalculateGrandTotal(DynamicHeader.GrandTotal);
                // The detail is sealed with no IV generator or crypter, unlike the keyed Seal used
                // by version 4.
                detail.Seal(null, null);

                var indices = FitAndAddDetail(detail);
                // A null result from FitAndAddDetail becomes -1; otherwise only the first returned
                // index is reported, cast from uint to int.
                return indices == null ? -1 : (int)indices[0];
            }
        }

        public IStaticFilePropertiesV3 StaticProperties => StaticHeader;

        public IDynamicFilePropertiesV3 DynamicProperties => DynamicHeader;

        public void UpdateEnvironment(RegisterEnvironmentV3 currentEnvironment)
        {
            // The environment is stored as given, without the plausibility check that versions 4
            // and 5 run through ChangeEnvironment.
            ChangeDynamicHeader(() => DynamicHeader.Environment = currentEnvironment);
        }

        public void UpdateCloudOffset(TimeSpan currentReferenceOffset, DateTimeOffset roundedNow)
        {
            ChangeDynamicHeader(() =>
            {
                DynamicHeader.CurrentCloudOffset = currentReferenceOffset;
                DynamicHeader.LastCloudContact = roundedNow;
            });
        }

        #endregion IFileContainerV3

        #region FileContainerVersioned

        // the version 3 header counts with int, -1 standing for "none yet"
        protected override string RegisterNumber => StaticHeader.RegisterNumber;
        protected override void StreamDynamicHeader(Stream fs) => DynamicHeader.Serialize(fs);
        protected override void ReadDynamicHeader(Stream stream, int fileVersion) => DynamicHeader = DynamicFileHeaderV3.Deserialize(stream);
        protected override string FileHashSignature => DynamicHeader.FileHashSignature;
        protected override void SetFileHashSignture(string signature) => DynamicHeader.FileHashSignature = signature;
        /// <summary>
        /// A stored 17 yields 17, and a stored -1 yields null.
        /// </summary>
        protected override uint? GetFirstHashingLeafEnd() => DynamicHeader.FirstHashingLeafEnd >= 0 ? (uint?)DynamicHeader.FirstHashingLeafEnd : null;
        /// <summary>
        /// The uint from the base class is cast to int to fit the version 3 field.
        /// </summary>
        protected override void SetFirstHashingLeafEnd(uint endIndex) => DynamicHeader.FirstHashingLeafEnd = (int)endIndex;
        protected override int GetFirstPosition() => (int)DynamicHeader.FirstPosition;
        protected override void SetFirstPosition(long startPosition) => DynamicHeader.FirstPosition = startPosition;
        protected override uint? GetLastAddedSequenceNumber() => DynamicHeader.LastAddedSequenceNumber >= 0 ? (uint?)DynamicHeader.LastAddedSequenceNumber : null;
        protected override uint? LastValidatedSequenceNumber => DynamicHeader.LastValidatedSequenceNumber >= 0 ? (uint?)DynamicHeader.LastValidatedSequenceNumber : null;
        protected override int EntryType(ContainerDetailV0 detail) => detail.EntryType;
        protected override ContainerDetailV0 DeserializeDetail(Stream stream, int? expectedIndex) => ContainerDetailV0.Deserialize(stream, expectedIndex);

        /// <summary>
        /// Missing master file parameters fall back to defaults: MaxDaysBack 0, the pattern ^.*$
        /// (which matches any text) for both patterns, and null for the thumbprint and the public
        /// certificate.
        /// </summary>
        protected override void InitHeaders(string registerNumber, IDictionary<string, object> masterFileParameters)
        {
            StaticHeader = new StaticFileHeaderV3
            {
                RegisterNumber = registerNumber,
                RegisterInit = DateTimeOffset.Now,
                MaxDaysBack = masterFileParameters.GetValue("MaxDaysBack", 0),
                CiPattern = masterFileParameters.GetValue("CiPattern", @"^.*$"),
                TnPattern = masterFileParameters.GetValue("TnPattern", @"^.*$"),
                CommCertificateThumbprint = masterFileParameters.GetValue<string>("CommCertificateThumbprint", null),
                CompanyPublicCertificate = masterFileParameters.GetValue<byte[]>("CompanyPublicCertificate", null)
            };
            // The fiscal number history starts empty and is keyed by int, where the later versions
            // use uint keys.
            DynamicHeader = new DynamicFileHeaderV3
            {
                RegisterLastWrite = DateTimeOffset.Now,
                FiscalNumberGenerationHistory = new Dictionary<int, BitArrayEx>()
            };
        }

        /// <summary>
        /// Records the newest sequence number and the detail's own timestamp, and counts the detail
        /// locally. Its Total is added to the grand total only when addToGrandTotal is set, and a
        /// null Total adds 0.
        /// </summary>
        protected override void CountAddedDetail(ContainerDetailV0 detail, bool addToGrandTotal)
        {
            DynamicHeader.LastAddedSequenceNumber = detail.SequenceNumber;
            DynamicHeader.RegisterLastWrite = detail.TimeStamp;
            DynamicHeader.IncreaseLocalTotals();
            if (addToGrandTotal)
                DynamicHeader.IncreaseGrandTotals(detail.Total ?? 0m);
        }

        protected override void UpdateDynamicHeaderAfterValidation(uint sequenceNumber, DateTimeOffset registerTimestamp)
        {
            // Cast from uint to match the int counters of this header.
            DynamicHeader.LastValidatedSequenceNumber = (int)sequenceNumber;
            DynamicHeader.LastCloudContact = registerTimestamp;
            // The count moves from the local totals to the cloud totals once an entry is
            // validated.
            DynamicHeader.DecreaseLocalTotals();
            DynamicHeader.IncreaseCloudTotals();
        }

        #endregion FileContainerVersioned
    }
}
