/*
 * Holds one transaction detail in a ContainerDetailDataRepresentation and writes it to a stream as
 * a 4-byte length prefix followed by the serialized body. Instances come from the static
 * Deserialize, from the constructors that take encryption flags, or from converting a V0 or V5
 * detail through that detail's cloned parameter sets. Mutators call CheckOpenSeal, write into
 * _data, then call InvalidateSignature, which here also drops the cached serialized length.
 * Readers of parameter sets call CheckSealed first. Seal encrypts the data and then the binary
 * with an engine's IV generator and encrypter, and HashData hashes the complete framed record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MELTARO.DALDEVEX.FileLayer.V7;
using Universal.Crypto;
using System.IO;

namespace MELTARO.DALDEVEX.FileLayer
{
    #region ContainerDetailV7
    /// <summary>
    /// Class that represents an DALDEVEX transaction Detail at the container's level.
    /// </summary>
    [Obsolete]
    public sealed class ContainerDetailV7 : ContainerDetailBase
    {
        /// <summary>
        /// Holds every serialized value of the record, and nearly all properties delegate to it.
        /// Serialize writes only this object, so state kept outside it, such as SharedData, is
        /// never written.
        /// </summary>
        private readonly ContainerDetailDataRepresentation _data = new ContainerDetailDataRepresentation();

        /// <summary>
        /// Deserializing constructor.
        /// </summary>
        /// <param name="rawData"></param>
        private ContainerDetailV7(byte[] rawData)
        {
            // CloseSeal runs right after parsing, the same step the conversion constructors end
            // with.
            _data.Deserialize(rawData);
            CloseSeal();

            // The stored length counts the Int32 prefix that Deserialize has already consumed. For
            // example, a 120-byte body gives 124, which matches what Serialize measures for the
            // same record.
            SetSerializedLength(rawData.Length + sizeof(int)); // with the length prefix
        }

        /// <summary>
        /// Encrypts everything.
        /// </summary>
        public ContainerDetailV7()
            : this(true, true)
        {
        }

        /// <summary>
        /// The caller must decide what to encrypt.
        /// </summary>
        /// <param name="encryptBinary"></param>
        /// <param name="encryptData"></param>
        public ContainerDetailV7(bool encryptBinary, bool encryptData)
        {
            // The flags are only stored here. Unlike the other constructors, no CloseSeal is
            // called.
            _data._encryptBinary = encryptBinary;
            _data._encryptData = encryptData;
        }

        /// <summary>
        /// Conversion from ContainerDetailV0
        /// </summary>
        /// <param name="oldDetail"></param>
        public ContainerDetailV7(ContainerDetailV0 oldDetail)
        {
            if (oldDetail == null)
                throw new ArgumentNullException("oldDetail");

            // All five sets are taken through the old detail's Cloned getters before being set on
            // _data.
            var cp = oldDetail.GetControlParametersCloned();
            var pp = oldDetail.GetPublicParametersCloned();
            var ep = oldDetail.GetEncryptedParametersCloned();
            var ec = oldDetail.GetEncryptedContentCloned();
            var ip = oldDetail.GetLocalParametersCloned();

            _data.SetControlParameters(cp);
            _data.SetPublicParameters(pp);
            _data.SetEncryptedParameters(ep);
            _data.SetEncryptedContent(ec);
            _data.SetLocalParameters(ip);

            //Adjust some parameters
            _data.SetParameter("^SQ", oldDetail.SequenceNumber);
            // The V0 sequence number, entry type, time stamp and grand total are written under
            // caret-prefixed keys. This overrides whatever the copied sets held for those keys.
            _data.SetParameter("^ET", oldDetail.EntryType);
            _data.SetParameter("^RT", oldDetail.TimeStamp);
            _data.SetParameter("^GT", oldDetail.GrandTotal);

            //Remove the old keys ... should not be there anyway :- )
            _data.SetParameter("SQ", null);
            _data.SetParameter("ET", null);
            _data.SetParameter("RT", null);
            _data.SetParameter("GT", null);

            // CloseSeal comes last, so the key rewrites above happen first.
            this.CloseSeal();
        }

        /// <summary>
        /// Conversion from ContainerDetailV5
        /// </summary>
        /// <param name="oldDetail"></param>
        public ContainerDetailV7(ContainerDetailV5 oldDetail)
        {
            if (oldDetail == null)
                throw new ArgumentNullException("oldDetail");

            var cp = oldDetail.GetControlParametersCloned();
            var pp = oldDetail.GetPublicParametersCloned();
            var ep = oldDetail.GetEncryptedParametersCloned();
            var ec = oldDetail.GetEncryptedContentCloned();
            var ip = oldDetail.GetLocalParametersCloned();
            // Unlike the V0 path, the parameter order is carried over too, and no key is
            // rewritten.
            var order = oldDetail.GetParameterOrderCloned();

            _data.SetControlParameters(cp);
            _data.SetPublicParameters(pp);
            _data.SetEncryptedParameters(ep);
            _data.SetEncryptedContent(ec);
            _data.SetLocalParameters(ip);
            _data.SetParameterOrder(order);

            this.CloseSeal();
        }

        /// <summary>
        /// Tries to read the DALDEVEX record from the stream.
        /// </summary>
        /// <param name="stream">The stream to read from.</param>
        /// <param name="expectedSequenceNumber">If set, a record with a different sequence number is rejected.</param>
        /// <param name="autoRewindOnFail">If true, the stream is rewound to its initial position when no record could be read.</param>
        /// <returns>The record read, or null.</returns>
        public static ContainerDetailV7 Deserialize(Stream stream, int? expectedSequenceNumber, bool autoRewindOnFail)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            // The start position is kept so the finally block can rewind to it.
            var initPosition = stream.Position;

            ContainerDetailV7 cdV7 = null;
            try
            { 
                // ReadRecordLength returns -1 when fewer than 4 bytes could be read, and the
                // length > 0 test rejects that.
                long length = ReadRecordLength(stream);

                // The prefix is compared with the whole stream length, not with the bytes left
                // after the current position. For example, at position 80 in a 100-byte stream, a
                // prefix of 50 passes this test, but the read below returns only 16 bytes and data
                // becomes null.
                if (length > 0 && length < stream.Length)
                {
                    var data = new byte[length];

                    if (stream.Read(data, 0, data.Length) != data.Length)
                        data = null; //something went wrong
                    if (data != null) //find nothing or something went wrong
                    {
                        cdV7 = new ContainerDetailV7(data);
                        // A record with the wrong sequence number is dropped even though its bytes
                        // have already been read. Without a rewind, the stream stays after it.
                        if (expectedSequenceNumber != null && cdV7.SequenceNumber != (int)expectedSequenceNumber)
                        {
                            cdV7 = null;
                        }
                    }
                 }
            }
            finally
            {
                // The finally block also runs when parsing throws, so the rewind happens before
                // the exception leaves. With autoRewindOnFail false, the position stays wherever
                // reading stopped.
                if (cdV7 == null)
                {
                    if (autoRewindOnFail)
                        stream.Position = initPosition;
                }
            }

            return cdV7;            
        }


        /// <summary>
        /// Appends the record to the passed in stream.
        /// </summary>
        public override void Serialize(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            // Only a detail that passes CheckSealed can be written.
            CheckSealed();

            var initPosition = stream.Position;

            // The body is built in memory first because its length has to be written before it.
            using (MemoryStream readstream = new MemoryStream())
            {
                _data.Serialize(readstream);
                readstream.Position = 0;
                WriteRecordLength((int)readstream.Length, stream);
                readstream.CopyTo(stream);
            }

            // The length is measured from stream positions, so it includes the 4-byte prefix,
            // matching the deserializing constructor's rule.
            SetSerializedLength(stream.Position - initPosition);
        }


        /// <summary>
        /// BitConverter uses the machine's byte order, and ReadRecordLength decodes the prefix the
        /// same way.
        /// </summary>
        private static void WriteRecordLength(int length, Stream stream)
        {
            byte[] bytes = BitConverter.GetBytes(length);
            stream.Write(bytes, 0, bytes.Length);
        }


        private static int ReadRecordLength(Stream stream)
        {
            // GetBytes(0) serves only to get a buffer of sizeof(int) bytes.
            byte[] bytes = BitConverter.GetBytes(0);

            if (stream.Read(bytes, 0, bytes.Length) != bytes.Length)
                return -1;

            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Seal here doesn't require or imply the Seal of the 
        /// base class.
        /// </summary>
        /// <param name="ee"></param>
        public void Seal(EncryptionEngineV7 ee)
        {
            // A null engine passes null for both the IV generator and the encrypter.
            if (ee == null)
                this.Seal(null, null);
            else
                this.Seal(ee.IVGenerator, ee.Encrypter);
        }

        /// <summary>
        /// Every mutator ends here, so any change also clears the cached serialized length, whose
        /// byte count may no longer hold.
        /// </summary>
        protected override void InvalidateSignature()
        {
            base.InvalidateSignature();

            ResetSerializedLengthCache();
        }

        /// <summary>
        /// Steps in the Seal process.
        /// </summary>
        /// <param name="ivGenerator"></param>
        /// <param name="cryptoProvider"></param>
        private void Seal(IInitializationVectorGenerator ivGenerator, IEncrypter cryptoProvider)
        {
            // CheckOpenSeal has to pass before CloseSeal. The data part is encrypted before the
            // binary, and InvalidateSignature runs afterwards because encryption changes the
            // serialized bytes.
            CheckOpenSeal();
            CloseSeal();

            _data.EncryptData(ivGenerator, cryptoProvider);
            _data.EncryptBinary(ivGenerator, cryptoProvider);

            InvalidateSignature();
        }

        /// <summary>
        /// Gets the serialized data used for hashing.
        /// </summary>
        protected override byte[] HashData
        {
            // This goes through Serialize, so the hashed bytes include the length prefix,
            // CheckSealed applies, and the serialized length is set as a side effect.
            get
            {
                var s = new MemoryStream();
                Serialize(s);
                return s.ToArray();
            }
        }

        #region Public Methods

        /// <summary>
        /// Decryption happens only when the detail is sealed, an engine is given and EntryType is a
        /// symmetric-encryption type. Otherwise the stored parameters are returned as they are. The
        /// decrypted command line is applied to _data itself, between Unseal and CloseSeal, before
        /// the clone is taken.
        /// </summary>
        public Dictionary<string, object> GetDecryptedParametersCloned(DecryptionEngineV7 decryptionEngine)
        {
            //If it's encrypted detail
            if (IsSealed && decryptionEngine != null && IsSymmetricEncryptionDetailType(EntryType))
            {
                var encrypteddata = _data.GetEncryptedData();
                if (encrypteddata != null)
                {
                    var decrypted = CryptoHelper.Decrypt(
                        decryptionEngine.IVGenerator,
                        decryptionEngine.Decrypter,
                        encrypteddata, 0);

                    //decrypt binary stuff
                    this.Unseal();
                    _data.ApplyCommandLine(decrypted);
                    this.CloseSeal();
                }
            }

            CheckSealed();
            return _data.GetParametersCloned();
        }

        #endregion Public Methods

        #region Properties

        /// <summary>
        /// Includes the values of the "LocalParameters"
        /// </summary>
        public override int SequenceNumber
        {
            get
            {
                return _data.SequenceNumber;
            }
            /*
             * Yes, this is supposed to be immutable but ...
             * in the Transaction.AddDetail(...) the value can't 
             * known beforehand, and assumes the container comes with
             * the right Sequence Number
             */
            internal set
            {
                CheckOpenSeal();
                _data.SequenceNumber = value;
                InvalidateSignature();
            }
        }

        /// <summary>
        /// This is mutable but we need to care about
        /// not breaking the signature.
        /// </summary>
        public decimal? GrandTotal
        {
            get { return _data.GrandTotal; }
            // The only caller in this class is CalculateGrandTotal, and it needs an open seal like
            // the other mutators.
            private set
            {
                CheckOpenSeal();
                _data.GrandTotal = value;
                InvalidateSignature();
            }
        }
        /// <summary>
        /// Gets the Detail type.
        /// </summary>
        public int EntryType
        {
            get { return _data.EntryType; }
        }
        /// <summary>
        /// Gets the time when the event occurred.
        /// </summary>
        public DateTimeOffset TimeStamp
        {
            get { return _data.TimeStamp; }
        }
        /// <summary>
        /// Gets the total amount, if present and valid.
        /// </summary>
        public decimal? Total
        {
            get { return _data.Total; }
        }

        public override int? AttachmentType
        {
            get { return _data.AttachmentType; }
        }

        public override string TransactionFiscalNumber
        {
            get { return _data.TransactionFiscalNumber; }
        }

        public string LogCode
        {
            get { return _data.LogCode; }
        }

        public string TargetFiscalNumber
        {
            get { return _data.TargetFiscalNumber; }
        }

        public override string TransactionNumber
        {
            get { return _data.TransactionNumber; }
        }

        public override string CashRegisterIdentification
        {
            get { return _data.CashRegisterIdentification; }
        }

        public override uint TransactionDate
        {
            get { return _data.TransactionDate; }
        }

        public override string TransactionTime
        {
            get { return _data.TransactionTime; }
        }

        public string ShareXid
        {
            get { return _data.ShareXid; }
        }

        /// <summary>
        /// As a plain auto-property outside _data, it is neither written by Serialize nor restored
        /// by Deserialize.
        /// </summary>
        public string SharedData
        {
            get;
            set;
        }

        public string LocalSharedDataKey
        {
            get { return _data.LocalSharedDataKeyBase64; }
            set { _data.LocalSharedDataKeyBase64 = value; }
        }

        public string LocalSharedHead
        {
            get { return _data.LocalSharedHead; }
            set { _data.LocalSharedHead = value; }
        }

        #endregion Properties

        #region Automation Methods

        /// <summary>
        /// Gets the binary content already encrypted.
        /// </summary>
        public byte[] GetEncryptedBinary()
        {
            // This returns the binary slot as held. Content set through SetBinaryContent is read
            // back here whether or not Seal has run.
            return _data.GetEncryptedBinary();
        }

        /// <summary>
        /// Gets the command line encrypted that belongs to this detail.
        /// </summary>
        /// <returns></returns>
        public byte[] GetEncryptedData()
        {
            return _data.GetEncryptedData();
        }

        /// <summary>
        /// Gets the binary content, decrypted if the detail is sealed.
        /// </summary>
        public byte[] GetDecryptedBinary(DecryptionEngineV7 decryptionEngine)
        {
            // A null engine throws even when the detail is not sealed and no decryption would take
            // place.
            if (decryptionEngine == null)
                throw new ArgumentNullException("decryptionEngine");

            // For KeyInfoDetail entries, KeyDetailsV4.UnencryptedLength is passed to Decrypt as
            // the start offset. Every other type uses 0, and an unsealed detail returns the slot
            // unchanged.
            if (IsSealed)
                return CryptoHelper.Decrypt(decryptionEngine.IVGenerator, decryptionEngine.Decrypter, _data.GetEncryptedBinary(),
                    EntryType == ContainerDetailTypeConstants.KeyInfoDetail ? MELTARO.DALDEVEX.Common.Crypto.KeyDetailsV4.UnencryptedLength : 0);
            else
            {
                return _data.GetEncryptedBinary();
            }
        }

        #endregion Automation Methods

        #region Internal Methods

        /// <summary>
        /// Adds "raw" parameters.
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="parameterOrder"></param>
        internal void AddRawParameters(IEnumerable<KeyValuePair<string, object>> parameters, IDictionary<string, int?> parameterOrder)
        {
            // Null input returns before the seal check, so it never throws and never invalidates
            // the signature.
            if (parameters == null)
                return;

            CheckOpenSeal();
            int? order;

            foreach (var kvp in parameters)
            {
                order = null;
                if (parameterOrder != null && parameterOrder.ContainsKey(kvp.Key))
                {
                    order = parameterOrder[kvp.Key];
                }
                // Keys missing from parameterOrder get a null order. The final false is the only
                // difference from AddPublicParameters, which passes true.
                _data.SetParameter(kvp.Key, kvp.Value, order, false);
            }

            // The signature is invalidated once after the whole batch, not once per parameter.
            InvalidateSignature();
        }

        /// <summary>
        /// Adds public parameters.
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="parameterOrder"></param>
        internal void AddPublicParameters(IEnumerable<KeyValuePair<string, object>> parameters, IDictionary<string, int?> parameterOrder)
        {
            if (parameters == null)
                return;

            CheckOpenSeal();

            int? order;
            foreach (var kvp in parameters)
            {
                order = null;
                if (parameterOrder != null && parameterOrder.ContainsKey(kvp.Key))
                {
                    order = parameterOrder[kvp.Key];
                }

                _data.SetParameter(kvp.Key, kvp.Value, order, true);
            }

            InvalidateSignature();
        }

        /// <summary>
        /// The content goes into the same slot that GetEncryptedBinary and Seal's EncryptBinary
        /// step work on.
        /// </summary>
        internal void SetBinaryContent(byte[] binaryContent)
        {
            CheckOpenSeal();
            _data.SetEncryptedBinary(binaryContent);
            InvalidateSignature();
        }

        #endregion Internal Methods

        #region Methods

        /// <summary>
        /// Only AreceiptOfSales entries are changed, and every other entry type leaves GrandTotal
        /// untouched. With a Total of 12.50 and a running grandTotal of 100, GrandTotal becomes
        /// 112.50. With no Total, it becomes 100.
        /// </summary>
        internal void CalculateGrandTotal(decimal grandTotal)
        {
            switch (_data.EntryType)
            {
                case (int)EntryTypes.AreceiptOfSales:
                    decimal? total = _data.Total;
                    if (total != null)
                        this.GrandTotal = total.Value + grandTotal;
                    else
                        this.GrandTotal = grandTotal;
                    break;
            }
        }

        /// <summary>
        /// The parameter-set getters all require CheckSealed to pass first.
        /// </summary>
        public Dictionary<string, object> GetPublicParametersCloned()
        {
            CheckSealed();
            return _data.GetPublicParametersCloned();
        }

        public Dictionary<string, object> GetControlParametersCloned()
        {
            CheckSealed();
            return _data.GetControlParametersCloned();
        }

        public Dictionary<string, object> GetEncryptedParametersCloned()
        {
            CheckSealed();
            return _data.GetEncryptedParametersCloned();
        }

        /// <summary>
        /// Verification is left entirely to _data, with no seal check here.
        /// </summary>
        public bool Verify()
        {
            return _data.Verify();
        }

        /// <summary>
        /// This uses the three-argument SetParameter, so unlike the Add…Parameters methods it
        /// passes no raw or public flag.
        /// </summary>
        public void AddParameter(string keyName, object value, int? order)
        {
            CheckOpenSeal();
            _data.SetParameter(keyName, value, order);
            this.InvalidateSignature();
        }

        public Dictionary<string, object> GetParametersCloned()
        {
            CheckSealed();
            return _data.GetParametersCloned();
        }

        #region Deprecated Methods

        [Obsolete]
        public string GenerateCommandLineString()
        {
            // The header is generated without any seal check, from whatever _data holds at the
            // time.
            return _data.GenerateRecordHeader(InternalCommandLineFormat.CommandLine);
        }

        #endregion Deprecated Methods

        #endregion Methods
    }
    #endregion ContainerDetailV7
}
