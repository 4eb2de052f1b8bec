/*
 * Captures one record's sequence number, encrypted payloads, public and control parameters and
 * sharing identifiers, copied either from a container detail or from a register record with its
 * file record. GenerateTransmitData turns them into a GenericTransmitData. The public parameters
 * are written with the command-line serializer. The control parameters, plus a short instance tag
 * and any per-recipient shared keys, are written as JSON. The two encrypted byte arrays are passed
 * through unchanged. CloudQueue orders these entries by SequenceNumber.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.FileLayer;
using MELTARO.DALDEVEX.Register.Helpers;
using Universal.Common.Serialization;
using Universal.Common.Serialization.Json;
using Universal.Common.Streams;
using MELTARO.DALDEVEX.CloudClient;

// ReSharper disable once CheckNamespace
namespace MELTARO.DALDEVEX.Register.Cloud
{
    internal class CloudQueueEntry
    {
        /// <summary>
        /// Assigned only in the constructors; it is CloudQueue's sort key, so two entries with the
        /// same value cannot be queued at once.
        /// </summary>
        private readonly uint _sequenceNumber;
        public uint SequenceNumber { get { return _sequenceNumber; } }
        public byte[] EncryptedBinaryContent;
        public byte[] EncryptedDataContent;
        /// <summary>
        /// When not null, GenerateTransmitData joins each set's head, data key and id into three
        /// comma-separated parameters, so position n in each list refers to the same set.
        /// </summary>
        public List<EncryptedDataSet> PublicEncrypted { get; set; }
        public Dictionary<string, object> PublicData;

        public Dictionary<string, object> SpecialParameterData;

        public String CmdShareXId;
        public String CmdShareYId;
        public String LocalSharedHead;
        public String LocalSharedDataKeyBase64;
        public DetailType EntryType;

        [Obsolete]
        public CloudQueueEntry(ContainerDetailV7 detail)
        {
            // The cast narrows the detail's number to the uint key used by CloudQueue.
            _sequenceNumber = (uint)detail.SequenceNumber;
            this.EncryptedBinaryContent = detail.GetEncryptedBinary();
            this.EncryptedDataContent = detail.GetEncryptedData();
            this.PublicData = detail.GetPublicParametersCloned();
            this.SpecialParameterData = detail.GetControlParametersCloned();
            this.CmdShareXId = detail.ShareXid;
            this.LocalSharedDataKeyBase64 = detail.LocalSharedDataKey;
            this.LocalSharedHead = detail.LocalSharedHead;
            this.EntryType = (DetailType)detail.EntryType;
        }

        public CloudQueueEntry(RegisterRecord record, FileLayer.BaseContainer.FileRecord plainRecord)
        {
            _sequenceNumber = (uint)record.SequenceNumber;
            // Binary content comes from GetFileData3 and data content from GetFileData2. Unlike
            // the obsolete constructor, this one also copies ShareYid.
            this.EncryptedBinaryContent = plainRecord.GetFileData3();
            this.EncryptedDataContent = plainRecord.GetFileData2();
            this.PublicData = record.GetPublicParametersCloned();
            this.SpecialParameterData = record.GetControlParametersCloned();
            this.CmdShareXId = record.ShareXid;
            this.CmdShareYId = record.ShareYid;
            this.LocalSharedDataKeyBase64 = record.LocalSharedDataKeyBase64;
            this.LocalSharedHead = record.LocalSharedHead;
            this.EntryType = (DetailType)record.EntryType;
        }




        public GenericTransmitData GenerateTransmitData(Guid instanceId)
        {
            //-------PublicContent setup--------
            var tranSmitData = new GenericTransmitData();
            using (var outputStream = new MemoryStream())
            {
                // CloseOutput = false keeps the memory stream open when the writer is disposed;
                // disposing first flushes the writer, so ToArray below sees the full output.
                using (var writer = new StreamWriterEx(outputStream) { CloseOutput = false })
                {
                    CommandLineSerializer.Serialize(writer, new List<string>(), null, null, new[] { this.PublicData });
                }
                tranSmitData.EncodedPublicData = System.Text.Encoding.UTF8.GetString(outputStream.ToArray());
            }
            //-------PublicContent END--------
            //-------SpecialContent setup--------
            {
                using (var outputStream = new MemoryStream())
                {
                    // Working on a copy keeps the additions below from altering
                    // SpecialParameterData, so repeated calls start from the same parameters.
                    var specialParameterPack = new Dictionary<string, object>(this.SpecialParameterData);
                    {
                        var iidStr = instanceId.ToString().ToUpperInvariant();
                        // Keeps a four-character tag: the first two characters of the upper-case
                        // GUID string and the two before its last one. For example,
                        // D3B07384-D9A4-4D2B-8C1E-9F0A1B2C3D4E gives D3 plus D4, so D3D4.
                        specialParameterPack["^IID"] = iidStr.Substring(0, 2) + iidStr.Substring(iidStr.Length - 3, 2);
                    }
                    if (PublicEncrypted != null)
                    {
                        // The three joined values overwrite any same-named keys already present in
                        // the control parameters.
                        specialParameterPack[ParameterConstants.SharedXHead] = string.Join(",",
                            PublicEncrypted.Select(p => p.PublicEncryptedHead));
                        specialParameterPack[ParameterConstants.SharedXDataKey] = string.Join(",",
                            PublicEncrypted.Select(p => p.PublicEncryptedDataKey));
                        specialParameterPack["XID"] = string.Join(",",
                            PublicEncrypted.Select(p => p.PublicXid));
                    }
                    using (var writer = new StreamWriterEx(outputStream) { CloseOutput = false })
                    {
                        JsonSerializer.Serialize(writer, specialParameterPack);
                    }
                    outputStream.Position = 0;
                    tranSmitData.EncodedSpecialParameterData = System.Text.Encoding.UTF8.GetString(outputStream.ToArray());
                    // The arrays are assigned by reference, so the transmit data shares them with
                    // this entry.
                    tranSmitData.EncryptedBinaryContent = this.EncryptedBinaryContent;
                    tranSmitData.EncryptedDataContent = this.EncryptedDataContent;
                    // PeriodKey entries with null or zero-length data content get a fixed UTF-8
                    // marker instead. Other entry types pass null or empty content through as is.
                    if (this.EntryType == DetailType.PeriodKey)
                    {
                        if (tranSmitData.EncryptedDataContent == null || tranSmitData.EncryptedDataContent.Length == 0)
                        {
                            tranSmitData.EncryptedDataContent =
                                System.Text.Encoding.UTF8.GetBytes("PERIODKEY_DUMMY");
                        }
                    }
                    //-------SpecialContent END--------
                    return tranSmitData;
                }
            }
        }

    }
}
