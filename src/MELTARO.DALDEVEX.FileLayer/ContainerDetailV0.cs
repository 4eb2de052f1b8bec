/*
 * Holds one legacy container entry as several key-value groups and moves it between an open,
 * editable state and a sealed, read-only state. Callers fill an open container through
 * SetParameter-based members, then Seal renders the non-public parameters as a command line and
 * stores it, optionally encrypted, under the DATA key next to an optional BINARY payload.
 * Serialize writes the control, public, encrypted-content and local groups as four consecutive
 * JSON objects. Deserialize reads them back in the same order into a container that is already
 * sealed. Signature-relevant changes call InvalidateSignature, which also drops the cached
 * serialized length.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.Common.Protocol;
using Universal.Common;
using Universal.Common.Collections;
using Universal.Common.Serialization;
using Universal.Common.Serialization.Json;
using Universal.Common.Streams;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer
{
    /// <summary>
    /// Parameter writes require an open seal (CheckOpenSeal), while serialization and the cloned
    /// getters require a closed one (CheckSealed). A container built by Deserialize starts sealed,
    /// so SetParameter-based members such as GrandTotal or AddParameter cannot be used on it.
    /// </summary>
    [Obsolete]
    public sealed class ContainerDetailV0 : ContainerDetailBase
    {
        #region Constants
        /// <summary>
        /// Keys used in _encryptedContent: BINARY holds the optional binary payload, and DATA holds
        /// the command line that Seal produces.
        /// </summary>
        private const string EncryptedContentKeyBinary = "BINARY";
        private const string EncryptedContentKeyParameters = "DATA";

        /// <summary>
        /// Codes compared against the ET parameter. They choose the command-line prefix, the extra
        /// hidden keys and the special cases in Seal and CalculateGrandTotal. Code 5 is not listed,
        /// so it takes the "???" prefix.
        /// </summary>
        private const int EntryTypeTransaction = 1;
        private const int EntryTypeReference = 2;
        private const int EntryTypeAttachment = 3;
        private const int EntryTypeLog = 4;
        private const int EntryTypeCertificate = 6;
        private const int EntryTypeKey = 7;
        #endregion

        #region Constructors
        /// <param name="encryptBinary">Specifies wether to encrypt the binary content or not.</param>
        /// <param name="encryptData">Specifies wether to encrypt the transaction data or not.</param>
        public ContainerDetailV0(bool encryptBinary = true, bool encryptData = true)
        {
            // These flags are read only by Seal. A deserialized container leaves both false, which
            // has no effect because it is already sealed.
            _encryptBinary = encryptBinary;
            _encryptData = encryptData;
        }

        /// <summary>
        /// Constructs a sealed container from the specified key-value pairs.
        /// </summary>
        private ContainerDetailV0(IDictionary<string, object> control, IDictionary<string, object> publics, IDictionary<string, byte[]> encrypted, IDictionary<string, object> local)
        {
            // The readonly fields are replaced here with copies of the parsed dictionaries.
            // _encryptedParameters and _parameterOrder keep their empty initializers, because
            // Serialize never writes them.
            _controlParameters = new Dictionary<string, object>(control);
            _publicParameters = new Dictionary<string, object>(publics);
            _encryptedContent = new Dictionary<string, byte[]>(encrypted);
            _localParameters = new Dictionary<string, object>(local);
            // Closing the seal at once makes a parsed container read-only and lets Serialize,
            // HashData and the cloned getters run on it.
            CloseSeal();
        }
        #endregion

        #region Serialization / Desrialization

        /// <summary>
        /// Deserializes a container from the given stream.
        /// </summary>
        public static ContainerDetailV0 Deserialize(Stream stream, int? expectedSequenceNumber)
        {
            ContainerDetailV0 conDetail;
            using (StreamReaderEx reader = new StreamReaderEx(stream))
            {
                // The start position is recorded so that the number of bytes consumed by the four
                // JSON objects can be stored as the serialized length.
                Int64 position = stream.Position;
                // The read order must match the write order in Serialize: control, public,
                // encrypted content (byte arrays), then local.
                Dictionary<string, object> control = JsonSerializer.Deserialize(reader);
                Dictionary<string, object> publics = JsonSerializer.Deserialize(reader);
                Dictionary<string, byte[]> encrypted = JsonSerializer.DeserializeBinary(reader);
                Dictionary<string, object> local = JsonSerializer.Deserialize(reader);
                conDetail = new ContainerDetailV0(control, publics, encrypted, local);
                //Compute the actual length of the serialized data.
                Int64 serializedLength = stream.Position - position;
                conDetail.SetSerializedLength(serializedLength);
            }

            // A mismatch gives null rather than an exception. A container without SQ reports -1,
            // so it fails any expected number that is not -1.
            if (expectedSequenceNumber.HasValue && conDetail.SequenceNumber != expectedSequenceNumber.Value)
            {
                return null;
            }

            return conDetail;
        }

        /// <summary>
        /// Serializes this container into the given stream.
        /// </summary>
        public override void Serialize(Stream stream)
        {
            // Only a sealed container can be written, so the DATA entry produced by Seal is
            // already in _encryptedContent. The raw _encryptedParameters and _parameterOrder are
            // not written.
            CheckSealed();
            Int64 position = stream.Position;

            using (StreamWriterEx writer = new StreamWriterEx(stream))
            {
                writer.CloseOutput = false; //Prevent the writer from closing the stream - we don't own it.

                //Write the control parameters as readable text.
                JsonSerializer.Serialize(writer, _controlParameters);

                //Write the public parameters as readable text.
                JsonSerializer.Serialize(writer, _publicParameters);

                //Write the encrypted parts as Base64.
                JsonSerializer.Serialize(writer, _encryptedContent);

                //Write the local parameters as readable text.
                JsonSerializer.Serialize(writer, _localParameters);
            }

            //Compute the serialized length of the serialized data.
            SetSerializedLength(stream.Position - position);
        }
        #endregion

        #region String Interface

        /// <summary>
        /// Generates a human-readable string in the format of an MELTARO-2005 command line.
        /// </summary>
        public string GenerateCommandLineString(bool includePrefix, bool nonimportantOnly)
        {
            // The bytes come from the same builder that Seal uses, but here the caller chooses the
            // prefix and the hiding of important keys.
            byte[] commandLine = GenerateCommandLine(includePrefix, nonimportantOnly);
            return Encoding.UTF8.GetString(commandLine);
        }
        #endregion

        #region Miscellaneous
        protected override void InvalidateSignature()
        {
            // Any change that invalidates the signature also changes the serialized bytes, so the
            // cached length has to be dropped together with it.
            base.InvalidateSignature();

            //The serialized length is invalid if the signature is.
            ResetSerializedLengthCache();
        }

        /// <summary>
        /// Records the key's order (null when none is given) and then routes the value. A
        /// forced-public value goes only to the public group. Otherwise, ParameterConstants decides
        /// between the control and encrypted groups, and keys it marks as old local-public are also
        /// copied into the local group, which Serialize writes unencrypted. Each call ends by
        /// invalidating the signature.
        /// </summary>
        private void SetParameter(string key, object value, int? originalOrder, bool forcedPublic)
        {
            CheckOpenSeal();
            _parameterOrder[key] = originalOrder;

            if (forcedPublic)
            {
                _publicParameters.SetValue(key, value);
            }
            else
            {
                (ParameterConstants.IsControlParameter(key) ? _controlParameters : _encryptedParameters).SetValue(key, value);

                if (ParameterConstants.IsOldLocalPublicParameter(key))
                {
                    _localParameters.SetValue(key, value);
                }
            }

            InvalidateSignature();
        }

        /// <summary>
        /// Looks in the control or encrypted group, chosen the same way as in SetParameter, then in
        /// the local group, and falls back to the default. The public group is never read here.
        /// After Deserialize the encrypted group is empty, so non-control keys resolve only through
        /// the local group.
        /// </summary>
        private T GetParameter<T>(string key, T defaultValue)
        {
            var parameters = ParameterConstants.IsControlParameter(key) ? _controlParameters : _encryptedParameters;

            if (parameters.TryGetValue(key, out _))
            {
                return parameters.GetValue(key, defaultValue);
            }

            if (_localParameters.TryGetValue(key, out _))
            {
                return _localParameters.GetValue(key, defaultValue);
            }

            return defaultValue;
        }

        /// <summary>
        /// The hashed bytes are the full serialization. Because Serialize requires a sealed
        /// container and also sets the serialized length, reading this property has the same
        /// precondition and side effect.
        /// </summary>
        protected override byte[] HashData
        {
            get
            {
                MemoryStream stream = new MemoryStream();
                Serialize(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Used to create a command line without certain parts that the receiving party must not see.
        /// </summary>
        /// <param name="nonimportantOnly">True to not include data defined by "[D]", "[DT]" and "[T]".</param>
        private byte[] GenerateCommandLine(bool includePrefix, bool nonimportantOnly)
        {
            MemoryStream stream = new MemoryStream();
            // CloseOutput is turned off below so that disposing the writer does not close the
            // MemoryStream before ToArray reads it.
            using (StreamWriterEx writer = new StreamWriterEx(stream))
            {
                writer.CloseOutput = false; //We don't own our stream.

                // Stays empty when includePrefix is false, which is how Seal calls this method.
                List<string> interfaceNames = new List<string>();

                //Add the appropriate prefix.
                //The interface name must match what's defined in the XSD for this
                //container type and language.
                if (includePrefix)
                    switch (EntryType)
                    {
                        case EntryTypeTransaction:
                            {
                                interfaceNames.Add("TRA");
                                break;
                            }
                        case EntryTypeCertificate:
                            {
                                interfaceNames.Add("CERT");
                                break;
                            }
                        case EntryTypeLog:
                            {
                                interfaceNames.Add("LOG");
                                break;
                            }
                        case EntryTypeKey:
                            {
                                interfaceNames.Add("KEY");
                                break;
                            }
                        case EntryTypeReference:
                            {
                                interfaceNames.Add("REF");
                                break;
                            }
                        case EntryTypeAttachment:
                            {
                                interfaceNames.Add("ATT");
                                break;
                            }
                        default:
                            {
                                // An absent ET reads as -1 and also ends up here.
                                interfaceNames.Add("???");
                                break;
                            }
                    }


                //If both a separate date and time are present, combine them into one date value.
                Dictionary<string, object> conversion = new Dictionary<string, object>();
                // D and DT are held back from the conversion map so that they can be merged into
                // one entry when both are present.
                KeyValuePair<string, object>? separateDate = null;
                KeyValuePair<string, object>? separateTime = null;
                foreach (KeyValuePair<string, object> pair in _controlParameters)
                {
                    if (pair.Key == "D")
                    {
                        separateDate = pair;
                    }
                    else if (pair.Key == "DT")
                    {
                        separateTime = pair;
                    }
                    else
                    {
                        conversion[pair.Key] = pair.Value;
                    }
                }

                // When both are present, the control parameter D becomes the value of D, the
                // letter T and the value of DT, and DT is not added to the map. When only one is
                // present, it passes through unchanged under its own key.
                if (separateDate.HasValue && separateTime.HasValue)
                {
                    conversion["D"] = separateDate.Value.Value + "T" + separateTime.Value.Value;
                }
                else
                {
                    if (separateDate.HasValue)
                    {
                        conversion[separateDate.Value.Key] = separateDate.Value.Value;
                    }
                    if (separateTime.HasValue)
                    {
                        conversion[separateTime.Value.Key] = separateTime.Value.Value;
                    }
                }

                //Keys that are not printed in the command line.
                Collection<string> nonPrintableKeys = new Collection<string>
                {
                    "ET",
                    "RT",
                    "CR",
                    "SQ",
                    "PREKEY",
                    "FNGI",
                    "DKX",
                    "INTREFREQUIRED",
                    "INTPROOFTOTALEXT",
                    "RR",
                    "^ET",
                    "^RT",
                    "^PK",
                    "^FNGI",
                    "RN",
                    "^DKX",
                    "^REFREQ",
                    "^TOTEXT",
                    "^RR",
                    "^CR",
                    "^SQ",
                };

                //If doing nonimportant only, also exclude some multiplay keys.
                if (nonimportantOnly)
                {
                    // Hiding D also hides the merged date-time value built above, because that
                    // value is stored under D.
                    nonPrintableKeys.Add("D");
                    nonPrintableKeys.Add("DT");
                    nonPrintableKeys.Add("T");

                    // Only transactions (FN) and logs (LC) hide an additional key. Other entry
                    // types hide just D, DT and T.
                    switch (EntryType)
                    {
                        case EntryTypeTransaction:
                            {
                                nonPrintableKeys.Add("FN");
                                break;
                            }
                        case EntryTypeLog:
                            {
                                nonPrintableKeys.Add("LC");
                                break;
                            }
                    }
                }

                //Write the command line.
                CommandLineSerializer.Serialize(writer, interfaceNames, _parameterOrder, nonPrintableKeys, _encryptedParameters, _publicParameters, _localParameters, conversion);
            }

            stream.Position = 0;
            return stream.ToArray();
        }

        /// <summary>
        /// Seals this container, making its content non-modifiable.
        /// Encrypt the data using the specified provider.
        /// In the control sequence no remark is included about the use of encryption.
        /// The verification data has to be generated from a sealed container.
        /// </summary>
        public void Seal(IInitializationVectorGenerator ivGenerator, IEncrypter cryptoProvider)
        {
            // The seal must be open on entry. It is closed before any payload is built, so later
            // SetParameter-based calls on this container fail.
            CheckOpenSeal();
            CloseSeal();

            //Encrypt the command line and use it as the payload.
            byte[] commandLine = GenerateCommandLine(false, false);

            if (_encryptData)
            {
                _encryptedContent[EncryptedContentKeyParameters] = Encrypt(ivGenerator, cryptoProvider, commandLine, 0);
            }
            else
            {
                // With data encryption off, the command line bytes are stored as they are. The
                // same thing happens when cryptoProvider is null, because Encrypt then returns its
                // input.
                _encryptedContent[EncryptedContentKeyParameters] = commandLine;
            }

            //Encrypt the binary content if needed.
            if (_encryptBinary && _encryptedContent.ContainsKey(EncryptedContentKeyBinary))
            {
                int unencryptedLength = 0;
                if (EntryType == EntryTypeKey)
                {
                    // Key entries leave their first KeyDetailsV4.UnencryptedLength bytes in
                    // plaintext, as described in Encrypt.
                    unencryptedLength = KeyDetailsV4.UnencryptedLength;
                }
                _encryptedContent[EncryptedContentKeyBinary] = Encrypt(ivGenerator, cryptoProvider, _encryptedContent[EncryptedContentKeyBinary], unencryptedLength);
            }

            // DATA and possibly BINARY have changed, so any earlier signature and cached length no
            // longer match the container.
            InvalidateSignature();
        }
        #endregion

        #region Required Container/Book Parameters
        /// <summary>
        /// Container Sequence Number
        /// </summary>
        /// <remarks>[SQ]</remarks>
        public override int SequenceNumber
        {
            get
            {
                // -1 marks an absent SQ. Deserialize compares this value with the expected
                // sequence number.
                return GetParameter("SQ", -1);
            }
            internal set
            {
                // Goes through SetParameter, so it works only while the seal is open.
                SetParameter("SQ", value, null, false);
            }
        }

        /// <summary>
        /// Container Type
        /// </summary>
        /// <remarks>[ET]</remarks>
        public int EntryType
        {
            get
            {
                // -1 marks an absent ET. Verify rejects negative values, and the command-line
                // builder maps them to "???".
                return GetParameter("ET", -1);
            }
        }

        /// <summary>
        /// Recording time
        /// </summary>
        /// <remarks>[RT]</remarks>
        public DateTimeOffset TimeStamp
        {
            // The fallback is tick zero with a zero offset, not the current time.
            get { return GetParameter("RT", new DateTimeOffset(0, TimeSpan.Zero)); }
        }

        /// <summary>
        /// Revenue
        /// </summary>
        /// <remarks>[T]</remarks>
        public decimal? Total
        {
            get
            {
                return GetParameter<decimal?>("T", null);
            }
        }

        /// <summary>
        /// Cumulative turnover since the last cash count or last cash-off with reset.
        /// </summary>
        /// <remarks>[GT]</remarks>
        public decimal? GrandTotal
        {
            get
            {
                return GetParameter<decimal?>("GT", null);
            }
            private set
            {
                // Like every SetParameter-based setter, this throws unless the seal is open.
                // CalculateGrandTotal is its only caller here.
                SetParameter("GT", value, null, false);
            }
        }

        /// <summary>
        /// Type of attachment
        /// </summary>
        /// <remarks>[AT]</remarks>
        public override int? AttachmentType
        {
            get
            {
                return GetParameter<int?>("AT", null);
            }
        }

        /// <summary>
        /// Unique ID
        /// </summary>
        /// <remarks>[FN]</remarks>
        public override string TransactionFiscalNumber
        {
            get
            {
                return GetParameter("FN", (string)null);
            }
        }

        /// <summary>
        /// Code of cash register event
        /// </summary>
        /// <remarks>[LC] form &lt;CashRegisterEntryType&gt; legacy container only</remarks>
        public string LogCode
        {
            get
            {
                return GetParameter("LC", (string)null);
            }
        }

        /// <summary>
        /// Unique ID of the referenced transaction.
        /// </summary>
        /// <remarks>[TFN]</remarks>
        public string TargetFiscalNumber
        {
            get { return GetParameter("TFN", (string)null); }
        }

        /// <summary>
        /// transaction number of the cash register, which triggered the transaction
        /// </summary>
        /// <remarks>[TN]</remarks>
        public override string TransactionNumber
        {
            get
            {
                return GetParameter("TN", (string)null);
            }
        }

        /// <summary>
        /// Individual number of the cash register
        /// </summary>
        /// <remarks>[CI]</remarks>
        public override string CashRegisterIdentification
        {
            get
            {
                return GetParameter("CI", (string)null);
            }
        }

        /// <summary>
        /// day which triggered this transaction. Local date.
        /// </summary>
        /// <remarks>[D]</remarks>
        public override uint TransactionDate
        {
            get
            {
                // The value is read as an unsigned number. Verify turns 10-character text into the
                // packed numeric form, and an absent D reads as 0.
                return GetParameter<uint>("D", 0);
            }
        }

        /// <summary>
        /// time of day which triggered this transaction. Local time.
        /// </summary>
        /// <remarks>[DT]</remarks>
        public override string TransactionTime
        {
            get
            {
                return GetParameter("DT", (string)null);
            }
        }
        #endregion

        #region Extra Parameters

        /// <summary>
        /// A null sequence is ignored. Each key's order is taken from parameterOrder when present
        /// and is null otherwise. Values go through the normal routing in SetParameter, so control
        /// keys still end up in the control group.
        /// </summary>
        internal void AddRawParameters(IEnumerable<KeyValuePair<string, object>> parameters, IDictionary<string, int?> parameterOrder)
        {
            if (parameters == null)
                return;
            foreach (KeyValuePair<string, object> pair in parameters)
            {
                int? pairOrder = null;
                if (parameterOrder != null && parameterOrder.ContainsKey(pair.Key))
                    pairOrder = parameterOrder[pair.Key];

                SetParameter(pair.Key, pair.Value, pairOrder, false);
            }
        }

        /// <summary>
        /// Works like AddRawParameters, but it forces each value into the public group and skips
        /// the control, encrypted and local routing.
        /// </summary>
        internal void AddPublicParameters(IEnumerable<KeyValuePair<string, object>> parameters, IDictionary<string, int?> parameterOrder)
        {
            if (parameters == null)
                return;
            foreach (KeyValuePair<string, object> pair in parameters)
            {
                int? pairOrder = null;
                if (parameterOrder != null && parameterOrder.ContainsKey(pair.Key))
                    pairOrder = parameterOrder[pair.Key];

                SetParameter(pair.Key, pair.Value, pairOrder, true);
            }
        }

        [Obsolete]
        internal int? FiscalNumberInfo
        {
            get
            {
                return GetParameter("FNGI", (int?)null);
            }
            set
            {
                SetParameter("FNGI", value, null, false);
            }
        }

        /// <summary>
        /// Replaces any earlier payload. Seal later decides whether to encrypt it, based on
        /// encryptBinary.
        /// </summary>
        internal void SetBinaryContent(byte[] binaryContent)
        {
            CheckOpenSeal();
            _encryptedContent[EncryptedContentKeyBinary] = binaryContent;
            InvalidateSignature();
        }

        /// <summary>
        /// For a transaction, GT becomes T plus the running total passed in. For example, T 12.50
        /// with grandTotal 100 stores GT 112.50, and a transaction without T stores 100. Other
        /// entry types are left unchanged.
        /// </summary>
        internal void CalculateGrandTotal(decimal grandTotal)
        {
            //Only transactions have grand totals
            switch (EntryType)
            {
                case EntryTypeTransaction:

                    //increment the total and assign to grand total
                    if (Total.HasValue)
                        GrandTotal = Total.Value + grandTotal;
                    else
                        GrandTotal = grandTotal;
                    break;
            }
        }

        /// <summary>
        /// The cloned getters return new dictionaries that share the same value objects. Byte
        /// arrays from GetEncryptedContentCloned are therefore the container's own arrays.
        /// </summary>
        public Dictionary<string, object> GetLocalParametersCloned()
        {
            CheckSealed();
            return new Dictionary<string, object>(_localParameters);
        }

        public Dictionary<string, object> GetPublicParametersCloned()
        {
            CheckSealed();
            return new Dictionary<string, object>(_publicParameters);
        }

        public Dictionary<string, byte[]> GetEncryptedContentCloned()
        {
            CheckSealed();
            return new Dictionary<string, byte[]>(_encryptedContent);
        }

        public Dictionary<string, object> GetEncryptedParametersCloned()
        {
            CheckSealed();
            return new Dictionary<string, object>(_encryptedParameters);
        }

        public Dictionary<string, object> GetControlParametersCloned()
        {
            CheckSealed();
            return new Dictionary<string, object>(_controlParameters);
        }

        /// <summary>
        /// After Seal, or on a deserialized container, this is the command line payload, encrypted
        /// or not depending on the flags used at sealing time. It is null when DATA is absent.
        /// </summary>
        public byte[] GetEncryptedData()
        {
            CheckSealed();
            if (_encryptedContent.ContainsKey(EncryptedContentKeyParameters))
            {
                return _encryptedContent[EncryptedContentKeyParameters];
            }
            return null;
        }

        public byte[] GetEncryptedBinary()
        {
            CheckSealed();
            if (_encryptedContent.ContainsKey(EncryptedContentKeyBinary))
            {
                return _encryptedContent[EncryptedContentKeyBinary];
            }
            return null;
        }
        #endregion

        #region Cryptography

        private byte[] Encrypt(IInitializationVectorGenerator ivGenerator, IEncrypter encrypter, byte[] binaryContent, int skipStartingBytes)
        {
            // A null payload stays null, and a null encrypter returns the input unchanged without
            // asking the IV generator.
            if (binaryContent == null)
                return null;
            if (encrypter == null)
                return binaryContent;

            byte[] iv = ivGenerator.Generate();
            // Keeps a plaintext prefix. For example, 100 bytes with skip 16 encrypts the last 84
            // bytes and returns the 16 original bytes followed by the ciphertext. A skip of 0, or
            // one larger than the content, encrypts everything.
            if (skipStartingBytes > 0 && skipStartingBytes <= binaryContent.Length)
            {
                byte[] toEncrypt = new byte[binaryContent.Length - skipStartingBytes];
                Array.Copy(binaryContent, skipStartingBytes, toEncrypt, 0, toEncrypt.Length);
                byte[] encrypted = encrypter.Encrypt(toEncrypt, iv);

                byte[] combined = new byte[skipStartingBytes + encrypted.Length];
                Array.Copy(binaryContent, 0, combined, 0, skipStartingBytes);
                Array.Copy(encrypted, 0, combined, skipStartingBytes, encrypted.Length);

                return combined;
            }
            else
            {
                return encrypter.Encrypt(binaryContent, iv);
            }
        }
        #endregion

        #region Verification

        /// <summary>
        /// Checks the container for consistency and convert deprecated fields.
        /// </summary>
        public bool Verify()
        {
            // An absent ET reads as -1, so a container without a type fails verification.
            if (EntryType < 0)
                return false;

            if (_controlParameters.ContainsKey("D"))
            {
                object date = _controlParameters["D"];
                if (date is string)
                {
                    string dateText = date as string;
                    // Only text of exactly 10 characters is converted. The digits at positions
                    // 0–3, 5–6 and 8–9 are packed as year × 10000 + month × 100 + day, so a
                    // yyyy-MM-dd string becomes an eight-digit number. Other lengths stay as they
                    // are, and non-digits in those positions make int.Parse throw.
                    if (dateText.Length == 10)
                    {
                        int dateNumber = int.Parse(dateText.Substring(0, 4)) * 10000;
                        dateNumber += int.Parse(dateText.Substring(5, 2)) * 100;
                        dateNumber += int.Parse(dateText.Substring(8, 2));
                        _controlParameters["D"] = dateNumber;
                        // The conversion writes to the control group directly, without the
                        // open-seal check, so it also runs on a sealed container. It therefore
                        // invalidates the signature and the cached length itself.
                        InvalidateSignature();
                    }
                }
            }

            //It's mandatory
            if (!_controlParameters.ContainsKey("RT"))
                return false;

            return true;
        }
        #endregion

        public void AddParameter(string keyName, object value, int? order)
        {
            // This is the public entry point to the same routing as AddRawParameters, for a single
            // key with an optional order.
            SetParameter(keyName, value, order, false);
        }

        #region Fields
        private readonly bool _encryptBinary;
        private readonly bool _encryptData;
        /// <summary>
        /// Control parameters are serialized in plaintext and are also the source of the conversion
        /// map in the command line.
        /// </summary>
        private readonly Dictionary<string, object> _controlParameters = new Dictionary<string, object>();
        /// <summary>
        /// Values here reach storage only through the command line that Seal puts under DATA,
        /// because Serialize does not write this group.
        /// </summary>
        private readonly Dictionary<string, object> _encryptedParameters = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _publicParameters = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _localParameters = new Dictionary<string, object>();
        /// <summary>
        /// Maps a key to its original position, or to null when none is known. It is used only by
        /// the command-line builder and is not serialized.
        /// </summary>
        private readonly Dictionary<string, int?> _parameterOrder = new Dictionary<string, int?>();
        private readonly Dictionary<string, byte[]> _encryptedContent = new Dictionary<string, byte[]>();
        #endregion
    }
}
