/*
 * Holds one entry of a container as four string-keyed parameter maps (control, public, encrypted,
 * local) plus a map of byte payloads, and moves it between an open, editable state and a sealed
 * state. Entries are filled through SetParameter-based methods while open. Seal then renders the
 * parameters as a command line, stores that text encrypted or plain under the parameters key,
 * encrypts the binary payload, and closes the seal. Serialize and Deserialize write or read the
 * four maps as four consecutive JSON values. A reader rebuilds the parameters by decrypting that
 * command line and parsing it back into the encrypted-parameter map.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.FileLayer.V6;
using Universal.Common.Collections;
using Universal.Common.Serialization;
using Universal.Common.Serialization.Json;
using Universal.Common.Streams;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer
{
    [Obsolete]
    public sealed class ContainerDetailV5 : ContainerDetailBase
    {
        /// <summary>
        /// Keys into _encryptedContent: one holds the binary payload set by SetBinaryContent, the
        /// other holds the parameter command line produced when the entry is sealed.
        /// </summary>
        const string EncryptedContentKeyBinary    = "BINARY";
        const string EncryptedContentKeyParameters = "DATA";

        /// <summary>
        /// Set only by the public flag constructor; the other constructors leave all three flags at
        /// the language default of false.
        /// </summary>
        readonly bool _encryptBinary;
        readonly bool _encryptData;
        readonly bool _allowLocalPublic;

        /// <summary>
        /// Each parameter lives in one of these maps, chosen by SetParameter from the key;
        /// _parameterOrder keeps the caller's requested position per key and is passed to the
        /// command-line serializer.
        /// </summary>
        readonly Dictionary<string, object>      _controlParameters    = new Dictionary<string, object>();
        readonly Dictionary<string, object>      _encryptedParameters  = new Dictionary<string, object>();
        readonly Dictionary<string, object>      _publicParameters     = new Dictionary<string, object>();
        readonly Dictionary<string, object>      _localParameters      = new Dictionary<string, object>();
        readonly Dictionary<string, int?>        _parameterOrder       = new Dictionary<string, int?>();
        readonly Dictionary<string, byte[]>      _encryptedContent     = new Dictionary<string, byte[]>();

        /// <summary>
        /// Used only by Deserialize. _encryptedParameters and _parameterOrder start empty here, so
        /// a read entry exposes no encrypted parameters until GetDecryptedParametersCloned decrypts
        /// the stored command line.
        /// </summary>
        ContainerDetailV5(IDictionary<string, object>      control,
                          IDictionary<string, object>      publics,
                          IDictionary<string, byte[]> encrypted,
                          IDictionary<string, object>      local)
        {
            _controlParameters    = new Dictionary<string, object>(control);
            _publicParameters     = new Dictionary<string, object>(publics);
            _encryptedContent     = new Dictionary<string, byte[]>(encrypted);
            _localParameters      = new Dictionary<string, object>(local);

            CloseSeal();
        }

        /// <summary>
        /// Default: encrypt both the parameter data and the binary payload, and do not copy keys
        /// into the local map.
        /// </summary>
        public ContainerDetailV5() : this(true, true, false) { }

        /// <summary>
        /// The allowEncryptedLocal argument feeds _allowLocalPublic, which SetParameter checks
        /// before also copying a key into the local map.
        /// </summary>
        public ContainerDetailV5(bool encryptBinary, bool encryptData, bool allowEncryptedLocal)
        {
            _encryptBinary = encryptBinary;
            _encryptData = encryptData;

            _allowLocalPublic = allowEncryptedLocal;
        }

        /// <summary>
        /// Converts an older detail: its maps are cloned, then its typed values are stored again
        /// under caret-prefixed keys and the plain keys are removed from the control map.
        /// </summary>
        public ContainerDetailV5(ContainerDetailV0 oldDetail)
        {
            if (oldDetail == null)
            {
                throw new ArgumentNullException("oldDetail");
            }

            _controlParameters = oldDetail.GetControlParametersCloned();
            _publicParameters = oldDetail.GetPublicParametersCloned();
            _encryptedParameters = oldDetail.GetEncryptedParametersCloned();
            _encryptedContent = oldDetail.GetEncryptedContentCloned();
            _localParameters = oldDetail.GetLocalParametersCloned();

            // Each call records a null order for the key and invalidates the signature; with the
            // flags all false, a later Seal stores the parameter text without encryption and
            // leaves the binary untouched.
            SetParameter("^SQ", oldDetail.SequenceNumber, null, false);
            SetParameter("^ET", oldDetail.EntryType, null, false);
            SetParameter("^RT", oldDetail.TimeStamp, null, false);
            SetParameter("^GT", oldDetail.GrandTotal, null, false);

            // The unprefixed copies are dropped so only the caret keys remain in the control map
            // after conversion.
            _controlParameters.Remove("SQ");
            _controlParameters.Remove("ET");
            _controlParameters.Remove("RT");
            _controlParameters.Remove("GT");

            CloseSeal();
        }

        /// <summary>
        /// Reads four JSON values in exactly the order Serialize writes them; a change in one
        /// method's order must be made in the other.
        /// </summary>
        public static ContainerDetailV5 Deserialize(Stream stream, int? expectedSequenceNumber)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            ContainerDetailV5 result;

            using (var reader = new StreamReaderEx(stream))
            {
                var initialPosition     = stream.Position;
                var controlParameters   = JsonSerializer.Deserialize(reader);
                var publicParameters    = JsonSerializer.Deserialize(reader);
                // The third value is read with DeserializeBinary because the encrypted-content map
                // holds byte arrays, not plain objects.
                var encryptedContent    = JsonSerializer.DeserializeBinary(reader);
                var localParameters     = JsonSerializer.Deserialize(reader);
                
                result = new ContainerDetailV5(controlParameters, publicParameters, encryptedContent, localParameters);

                // The stored length is the stream position difference, which includes any bytes
                // the reader consumed past the four values.
                var finalPosition       = stream.Position;

                result.SetSerializedLength(finalPosition - initialPosition);
            }

            // A mismatch yields null rather than an exception; for example, expecting 5 while ^SQ
            // holds 7 returns null, and a missing ^SQ reads as -1.
            if (expectedSequenceNumber != null && result.SequenceNumber != expectedSequenceNumber.Value)
            {
                return null;
            }

            return result;
        }

        public override void Serialize(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // Serialization is only performed on a sealed entry; CheckSealed is called before any
            // byte is written.
            CheckSealed();

            long initialPosition = stream.Position;

            // CloseOutput is false so disposing the writer leaves the caller's stream open for
            // further writes and for reading its Position below.
            using (var sw = new StreamWriterEx(stream) { CloseOutput = false })
            {
                JsonSerializer.Serialize(sw, _controlParameters);
                JsonSerializer.Serialize(sw, _publicParameters);
                JsonSerializer.Serialize(sw, _encryptedContent);
                JsonSerializer.Serialize(sw, _localParameters);
            }

            SetSerializedLength(stream.Position - initialPosition);
        }

        /// <summary>
        /// Returns the same bytes GenerateCommandLine produces, decoded as UTF-8.
        /// </summary>
        public string GenerateCommandLineString(bool                          includePrefix,
                                                bool                          nonimportantOnly,
                                                int?                          optionalBinaryLength,
                                                bool                          includeDateTime,
                                                Dictionary<string, string>    extraControlParameters)
        {
            var data = GenerateCommandLine(includePrefix, nonimportantOnly, optionalBinaryLength, includeDateTime, extraControlParameters);
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Any parameter change also clears the cached serialized length, since the JSON output
        /// changes with it.
        /// </summary>
        protected override void InvalidateSignature()
        {
            base.InvalidateSignature();
            ResetSerializedLengthCache();
        }

        /// <summary>
        /// The key's order is recorded even when originalOrder is null. A forced-public key goes
        /// only to the public map; otherwise it goes to the control or encrypted map, and, when
        /// _allowLocalPublic is set and the key is an old local-public one, is copied into the
        /// local map as well.
        /// </summary>
        void SetParameter(string key, object value, int? originalOrder, bool forcedPublic)
        {
            // Edits require an open seal; CheckOpenSeal runs before any map is touched.
            CheckOpenSeal();

            _parameterOrder[key] = originalOrder;

            if (forcedPublic)
            {
                _publicParameters.SetValue(key, value);
            }
            else
            {
                if (ParameterConstants.IsControlParameter(key))
                {
                    _controlParameters.SetValue(key, value);
                }
                else
                {
                    _encryptedParameters.SetValue(key, value);
                }

                if (_allowLocalPublic && ParameterConstants.IsOldLocalPublicParameter(key))
                {
                    _localParameters.SetValue(key, value);
                }
            }

            InvalidateSignature();
        }

        /// <summary>
        /// Looks in the control or encrypted map depending on the key, then falls back to the local
        /// map; the public map is never consulted. Conversion to T is done by the GetValue helper
        /// from Universal.Common.Collections.
        /// </summary>
        T GetParameter<T>(string key, T defaultValue)
        {
            var dic = ParameterConstants.IsControlParameter(key) ? _controlParameters : _encryptedParameters;
        
            object v;

            if (dic.TryGetValue(key, out v))
	        {
		        return dic.GetValue(key, defaultValue);
	        }

            if (_localParameters.TryGetValue(key, out v))
            {
                return _localParameters.GetValue(key, defaultValue);
            }

            return defaultValue;
        }
        
        /// <summary>
        /// The hash input is the full JSON serialization; because Serialize calls CheckSealed and
        /// updates the serialized length, reading this property has the same requirements and side
        /// effect.
        /// </summary>
        protected override byte[] HashData
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                Serialize(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns the same bytes as HashData, so both hash inputs are identical for this version.
        /// </summary>
        [Obsolete]
        protected override byte[] HashDataOld
        {
            get
            {
                return HashData;
            }
        }

        /// <summary>
        /// Parses only the first line of the decrypted parameter text, the format
        /// GenerateCommandLine writes, and loads each parsed key and value into the
        /// encrypted-parameter map.
        /// </summary>
        void ApplyCommandLine(byte[] cmdLine)
        {
            MemoryStream ms            = new MemoryStream(cmdLine);
            string       commandLine;


            using (var reader = new StreamReaderEx(ms, true))
            {
                commandLine = reader.ReadLine();
            }



            List<CommandParameter> prms = new List<CommandParameter>();

            // ParseLSP is called before every parameter, including the first, so a space is put in
            // front of a non-empty line before parsing starts at position 0.
            if (!string.IsNullOrEmpty(commandLine))
            {
                commandLine = " " + commandLine;
            }

            var n = 0;

            // The loop ends either when no separator is found or when a parameter cannot be
            // parsed; values parsed before that point are kept.
            while (Parser.ParseLSP(commandLine,ref n))
	        {
                var star = Parser.ParseStar(commandLine, ref n);
                var param = Parser.ParseRegisterParameter(commandLine, ref n);

                if (param == null)
                {
                    break;
                }

                // The star marker is recorded on the parameter object, but the loop below writes
                // every parameter into the encrypted map regardless of it.
                param.IsPublic = star;

                prms.Add(param);
	        }

            // The maps are written directly between Unseal and CloseSeal, bypassing SetParameter,
            // so _parameterOrder is not updated and InvalidateSignature is not called here.
            Unseal();

            foreach (var p in prms)
            {
                _encryptedParameters[p.Key] = p.Value;
            }

            CloseSeal();
        }

        /// <summary>
        /// Builds the parameter command line: an optional type prefix, a filter of keys to hold
        /// back, and a merged control map, all handed to CommandLineSerializer with the order and
        /// the other three maps. EncryptData calls it with no prefix, no binary length, date and
        /// time excluded and no extras.
        /// </summary>
        byte[] GenerateCommandLine(bool                       includePrefix,
                                   bool                       nonimportantOnly,
                                   int?                       optionalBinaryLength,
                                   bool                       includeDateTime,
                                   Dictionary<string, string> extraControlParameters)
        {

            MemoryStream ms = new MemoryStream();

            // Keys listed here are passed to the serializer as the privacy filter; the list grows
            // below depending on the entry type and the flags.
            Collection<string> privacyFilter = new Collection<string>() 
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
                                        "GT",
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
                                        "^GT"
                                   };

            using (StreamWriterEx sw = new StreamWriterEx(ms) { CloseOutput = false })
            {
                List<string> controlPrefix = new List<string>();


                if (includePrefix)
                {
                    // The prefix tag depends only on EntryType; any value not listed, including -1
                    // when ^ET is missing, gives "???".
                    switch (EntryType)
                    {
                        case ContainerDetailTypeConstants.TransactionDetail:
                            controlPrefix.Add("TRA");
                            break;

                        case ContainerDetailTypeConstants.CertificatDetail:
                            controlPrefix.Add("CERT");
                            break;

                        case ContainerDetailTypeConstants.LogDetail:
                            controlPrefix.Add("LOG");
                            break;

                        case ContainerDetailTypeConstants.KeyInfoDetail:
                            controlPrefix.Add("KEY");
                            break;

                        case ContainerDetailTypeConstants.ReferenceDetail:
                            controlPrefix.Add("REF");
                            break;

                        case ContainerDetailTypeConstants.AttachmentDetail:
                            controlPrefix.Add("ATT");
                            break;

                        default:
                            controlPrefix.Add("???");
                            break;
                    }
                }

                // Type-specific keys are always added to the filter, independent of the boolean
                // flags.
                switch (EntryType)
                {
                    case ContainerDetailTypeConstants.ReferenceDetail:
                        privacyFilter.Add("^TFNR");
                        privacyFilter.Add("^TFND");
                        break;

                    case ContainerDetailTypeConstants.AttachmentDetail:
                        privacyFilter.Add("^JADK");
                        break;

                    case ContainerDetailTypeConstants.LogDetail:
                        privacyFilter.Add("^LST");
                        break;

                }

                // With includeDateTime false, D and DT are filtered only for reference, attachment
                // and log entries; transaction, certificate and key entries keep them.
                if (!includeDateTime)
                {
                    switch (EntryType)
                    {
                        case ContainerDetailTypeConstants.ReferenceDetail:
                            privacyFilter.Add("D");
                            privacyFilter.Add("DT");
                            break;

                        case ContainerDetailTypeConstants.AttachmentDetail:
                            privacyFilter.Add("D");
                            privacyFilter.Add("DT");
                            break;

                        case ContainerDetailTypeConstants.LogDetail:
                            privacyFilter.Add("D");
                            privacyFilter.Add("DT");
                            break;
                    }
                }

                // A working copy of the control map; D and DT are held aside so they can be merged
                // or reformatted before being placed back.
                Dictionary<string, object>                                 controlParameters = new Dictionary<string, object>();
                KeyValuePair<string, object>?                              D  = null;
                KeyValuePair<string, object>?                              DT = null;

                foreach (var item in _controlParameters)
                {

                    if (item.Key == "D")
                    {
                        D = item;
                        continue;
                    }

                    if (item.Key == "DT")
                    {
                        DT = item;
                        continue;
                    }

                    controlParameters[item.Key] = item.Value;
                }

                // BIN is written as an invariant-culture string, so 1024 becomes "1024" with no
                // grouping separators.
                if (optionalBinaryLength != null)
                {
                    controlParameters["BIN"] = optionalBinaryLength.Value.ToString(CultureInfo.InvariantCulture);
                }

                // When both are present they become one D value. An int D of 12345678 turns into
                // "1234-56-78", and with DT "09:30" the result is "1234-56-78T09:30"; DT itself is
                // not placed back in this branch.
                if (D != null && DT != null)
                {
                    string d = D.Value.Value.ToString();

                    // Only int and decimal values are reformatted; a string D of any form is used
                    // exactly as it is.
                    if (D.Value.Value is int || D.Value.Value is decimal)
                    {
                        if (d.Length >= 8)
                        {
                            d = d.Substring(0, 4) + "-" + d.Substring(4, 2) + "-" + d.Substring(6, 2);
                        }
                    }

                    controlParameters["D"] = d + "T" + DT.Value.Value;
                }
                else
                {
                    // With only D present the same reshaping applies, except that the day part
                    // takes everything after the sixth character, so a longer numeric string keeps
                    // its tail.
                    if (D != null)
                    {
                        string d = D.Value.Value.ToString();

                        if (D.Value.Value is int || D.Value.Value is decimal)
                        {
                            if (d.Length >= 8)
                            {
                                d = d.Substring(0, 4) + "-" + d.Substring(4, 2) + "-" + d.Substring(6);
                            }
                        }

                        controlParameters[D.Value.Key] = d;
                    }

                    if (DT != null)
                    {
                        controlParameters[DT.Value.Key] = DT.Value.Value;
                    }
                }

                // Filtered keys are held back by the serializer; this flag additionally removes D,
                // DT, T and a type-specific key.
                if (nonimportantOnly)
                {
                    privacyFilter.Add("D");
                    privacyFilter.Add("DT");
                    privacyFilter.Add("T");

                    switch (EntryType)
                    {
                        case ContainerDetailTypeConstants.AttachmentDetail:
                            privacyFilter.Add("FN");
                            break;

                        case ContainerDetailTypeConstants.TransactionDetail:
                            privacyFilter.Add("FN");
                            break;

                        case ContainerDetailTypeConstants.ReferenceDetail:
                            privacyFilter.Add("FN");
                            break;

                        case ContainerDetailTypeConstants.LogDetail:
                            privacyFilter.Add("LC");
                            break;
            
                    }

                }

                // Extra entries with a null value are skipped; the rest overwrite any key already
                // in the merged control map, including D and BIN.
                if (extraControlParameters != null)
                {
                    foreach (var item in extraControlParameters)
	                {
                        if (item.Value == null)
                        {
                            continue;
                        }

                        controlParameters[item.Key] = item.Value;
	                }
                }

                CommandLineSerializer.Serialize(sw, controlPrefix, _parameterOrder, privacyFilter, _encryptedParameters,
                                                                                                    _publicParameters,
                                                                                                    _localParameters,
                                                                                                    controlParameters);
            }

            // ToArray returns the whole buffer regardless of Position, so resetting it has no
            // effect on the returned bytes.
            ms.Position = 0;

            return ms.ToArray();
        }

        /// <summary>
        /// A null engine passes null generator and encrypter to the sealing steps, which then call
        /// CryptoHelper with those nulls.
        /// </summary>
        public void Seal(EncryptionEngine ee)
        {
            if (ee == null)
            {
                Seal(null, null);
            }
            else
            {
                Seal(ee.IVGenerator, ee.Encrypter);
            }
        }

        /// <summary>
        /// The seal is checked open and then closed before encryption, so EncryptData and
        /// EncryptBinary run on a closed entry; the parameter text is produced before the binary is
        /// encrypted, and the signature is invalidated last.
        /// </summary>
        void Seal(IInitializationVectorGenerator ivGenerator, IEncrypter cryptoProvider)
        {
            CheckOpenSeal();
            CloseSeal();

            EncryptData(ivGenerator, cryptoProvider);
            EncryptBinary(ivGenerator, cryptoProvider);

            InvalidateSignature();
        }

        /// <summary>
        /// Runs only when binary encryption is on and a payload exists. For key info entries
        /// KeyDetailsV4.UnencryptedLength is passed as the skip count; GetDecryptedBinary passes
        /// the same count, and the two must stay equal.
        /// </summary>
        void EncryptBinary(IInitializationVectorGenerator ivGenerator, IEncrypter cryptoProvider)
        {
            if (_encryptBinary && _encryptedContent.ContainsKey(EncryptedContentKeyBinary))
            {
                int skip = 0;

                if (EntryType == ContainerDetailTypeConstants.KeyInfoDetail)
                {
                    skip = KeyDetailsV4.UnencryptedLength;
                }

                _encryptedContent[EncryptedContentKeyBinary] = CryptoHelper.Encrypt(ivGenerator, cryptoProvider, _encryptedContent[EncryptedContentKeyBinary], skip);
            }
        }

        /// <summary>
        /// The command line is always generated; the flag only decides whether it is stored
        /// encrypted or as raw UTF-8 bytes under the parameters key.
        /// </summary>
        void EncryptData(IInitializationVectorGenerator ivGenerator, IEncrypter cryptoProvider)
        {
            var parameterData = GenerateCommandLine(false, false, null, false, null);

            if (_encryptData)
            {
                _encryptedContent[EncryptedContentKeyParameters] = CryptoHelper.Encrypt(ivGenerator, cryptoProvider, parameterData, 0);
            }
            else
            {
                _encryptedContent[EncryptedContentKeyParameters] = parameterData;
            }
        }

        /// <summary>
        /// Does nothing when no parameter data is stored; otherwise the decrypted text replaces
        /// matching keys in the encrypted map through ApplyCommandLine.
        /// </summary>
        void DecryptData(IInitializationVectorGenerator ivGenerator, IDecrypter cryptoProvider)
        {
            byte[] data;

            if (_encryptedContent.TryGetValue(EncryptedContentKeyParameters, out data))
            {
                var plain = CryptoHelper.Decrypt(ivGenerator, cryptoProvider, data, 0);

                ApplyCommandLine(plain);
            }
        }

        /// <summary>
        /// Decryption runs only for a sealed entry, a non-null engine and a symmetric-encryption
        /// entry type; otherwise the maps are merged as they are.
        /// </summary>
        public Dictionary<string, object> GetDecryptedParametersCloned(DecryptionEngine decryptionEngine)
        {
            if (IsSealed && decryptionEngine != null && IsSymmetricEncryptionDetailType(EntryType))
            {
                DecryptData(decryptionEngine.IVGenerator, decryptionEngine.Decrypter);
            }

            return GetParametersCloned();
        }

        /// <summary>
        /// Reads ^SQ; a missing key yields -1.
        /// </summary>
        public override int SequenceNumber
        {
            get
            {
                return GetParameter("^SQ", -1);
            }

            // The setter goes through SetParameter, so it needs an open seal and invalidates the
            // signature.
            internal set
            {
                SetParameter("^SQ", value, null, false);
            }
        }

        public int EntryType
        {
            get
            {
                return GetParameter("^ET", -1);
            }
        }

        public DateTimeOffset TimeStamp
        {
            get
            {
                // Without ^RT the result is a value of zero ticks with a zero UTC offset.
                return GetParameter("^RT", new DateTimeOffset(0, TimeSpan.Zero));
            }
        }

        public decimal? Total
        {
            get
            {
                return GetParameter<decimal?>("T", null);
            }
        }

        public decimal? GrandTotal
        {
            get
            {
                return GetParameter<decimal?>("^GT", null);
            }

            private set
            {
                SetParameter("^GT", value, null, false);
            }
        }

        public override int? AttachmentType
        {
            get
            {
                return GetParameter<int?>("AT", null);
            }
        }

        public override string TransactionFiscalNumber
        {
            get
            {
                return GetParameter<string>("FN", null);
            }
        }

        public string LogCode
        {
            get
            {

                return GetParameter<string>("LC", null);
            }
        }
        public string TargetFiscalNumber
        {
            get
            {

                return GetParameter<string>("TFN", null);
            }
        }

        public override string TransactionNumber
        {
            get
            {
                return GetParameter<string>("TN", null);
            }
        }

        public override string CashRegisterIdentification
        {
            get
            {
                return GetParameter<string>("CI", null);
            }
        }


        /// <summary>
        /// Reads D straight from the control map and accepts several shapes: a 10-character string
        /// is split at fixed positions, so "1234-05-06" gives 1234 × 10000 + 5 × 100 + 6 =
        /// 12340506; int, long, uint and decimal values are cast; anything else, or a missing D,
        /// gives 0.
        /// </summary>
        public override uint TransactionDate
        {
            get
            {
                object o;

                if (!_controlParameters.TryGetValue("D", out o))
                {
                    return 0;
                }

                if (o is string)
                {
                    var s = o as string;

                    if (s.Length == 10)
                    {
                        var n = (int.Parse(s.Substring(0, 4)) * 10000);
                        n += (int.Parse(s.Substring(5, 2)) * 100);
                        n += (int.Parse(s.Substring(8, 2)));

                        return (uint)n;
                    }
                }

                if (o is int)
                {
                    return (uint)(int)o;
                }

                if (o is long)
                {
                    return (uint)(long)o;
                }

                if (o is uint)
                {
                    return (uint)o;
                }

                if (o is decimal)
                {
                    return (uint)(decimal)o;
                }

                return 0;
            }
        }

        public override string TransactionTime
        {
            get
            {
                return GetParameter<string>("DT", null);
            }
        }

        /// <summary>
        /// Each parameter is routed by SetParameter as for AddParameter; its order comes from
        /// parameterOrder when that map has the key, otherwise null.
        /// </summary>
        internal void AddRawParameters(IEnumerable<KeyValuePair<string, object>> parameters, IDictionary<string, int?> parameterOrder)
        {
            if (parameters == null)
            {
                return;
            }

            foreach (KeyValuePair<string, object> p in parameters)
            {
                int? order = null;

                if (parameterOrder != null && parameterOrder.ContainsKey(p.Key))
                {
                    order = parameterOrder[p.Key];
                }

                SetParameter(p.Key, p.Value, order, false);
            }
        }

        /// <summary>
        /// Same loop as AddRawParameters, but every key is forced into the public map only.
        /// </summary>
        internal void AddPublicParameters(IEnumerable<KeyValuePair<string, object>> parameters, IDictionary<string, int?> parameterOrder)
        {
            if (parameters == null)
            {
                return;
            }

            foreach (KeyValuePair<string, object> p in parameters)
            {
                int? order = null;

                if (parameterOrder != null && parameterOrder.ContainsKey(p.Key))
                {
                    order = parameterOrder[p.Key];
                }

                SetParameter(p.Key, p.Value, order, true);
            }
        }
        
        [Obsolete]
        internal int? FiscalNumberInfo
        {
            get
            {
                return GetParameter<int?>("FNGI", null);
            }
            set
            {
                SetParameter("FNGI", value, null, false);
            }
        }


        /// <summary>
        /// Replaces any earlier payload; encryption of it happens later in Seal when binary
        /// encryption is on.
        /// </summary>
        internal void SetBinaryContent(byte[] binaryContent)
        {
            CheckOpenSeal();
            _encryptedContent[EncryptedContentKeyBinary] = binaryContent;
            InvalidateSignature();
        }

        /// <summary>
        /// Only transaction entries get a grand total: Total plus the running total, for example
        /// Total 10.50 with grandTotal 100 stores 110.50; with no Total the running total is stored
        /// unchanged. Other entry types are left as they are.
        /// </summary>
        internal void CalculateGrandTotal(decimal grandTotal)
        {
            switch (EntryType)
            {
                case ContainerDetailTypeConstants.TransactionDetail:

                    var total = Total;

                    if (total != null)
                    {
                        GrandTotal = total.Value + grandTotal;
                    }
                    else
                    {
                        GrandTotal = grandTotal;
                    }

                    break;
            }
        }

        /// <summary>
        /// Each Get...Cloned method checks the seal and returns a new dictionary; values such as
        /// byte arrays are shared with the entry, not copied.
        /// </summary>
        public Dictionary<string, object> GetLocalParametersCloned()
        {
            CheckSealed();
            return new Dictionary<string, object>(_localParameters);
        }

        public Dictionary<string, int?> GetParameterOrderCloned()
        {
            CheckSealed();
            return new Dictionary<string, int?>(_parameterOrder);
        }

        public Dictionary<string, object> GetPublicParametersCloned()
        {
            CheckSealed();
            return new Dictionary<string, object>(_publicParameters);
        }

        public Dictionary<string, object> GetControlParametersCloned()
        {
            CheckSealed();
            return new Dictionary<string, object>(_controlParameters);
        }
        
        public Dictionary<string, object> GetEncryptedParametersCloned()
        {
            CheckSealed();
            return new Dictionary<string, object>(_encryptedParameters);
        }

        public Dictionary<string, byte[]> GetEncryptedContentCloned()
        {
            CheckSealed();
            return new Dictionary<string, byte[]>(_encryptedContent);
        }

        /// <summary>
        /// Later maps overwrite earlier ones: a key present in both the encrypted and the local map
        /// returns the local value. Public parameters are not included.
        /// </summary>
        public Dictionary<string, object> GetParametersCloned()
        {
            CheckSealed();

            var ret = new Dictionary<string, object>(_encryptedParameters);

            foreach (var kv in _controlParameters)
            {
                ret[kv.Key] = kv.Value;
            }

            foreach (var kv in _localParameters)
            {
                ret[kv.Key] = kv.Value;
            }

            return ret;
        }

        /// <summary>
        /// Returns the stored array itself or null when no parameter data has been stored.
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

        /// <summary>
        /// When sealed, the stored binary is decrypted with the same skip count EncryptBinary used;
        /// when not sealed the raw payload is returned, or null if none was set.
        /// </summary>
        public byte[] GetDecryptedBinary(DecryptionEngine decryptionEngine)
        {
            if (decryptionEngine == null)
            {
                throw new ArgumentNullException("decryptionEngine");
            }

            if (IsSealed)
            {
                return CryptoHelper.Decrypt(decryptionEngine.IVGenerator, decryptionEngine.Decrypter, GetEncryptedBinary(),
                    EntryType == ContainerDetailTypeConstants.KeyInfoDetail ? KeyDetailsV4.UnencryptedLength : 0);
            }

            byte[] data;
            
            if (_encryptedContent.TryGetValue(EncryptedContentKeyBinary, out data))
            {
                return data;
            }

            return null;
        }

        /// <summary>
        /// Fails when ^ET is missing or negative, or when ^RT is absent from the control map; a ^RT
        /// held only in the local map does not count.
        /// </summary>
        public bool Verify()
        {
            if (EntryType < 0)
            {
                return false;
            }

            // A 10-character string D is rewritten to its numeric form, for example "1234-05-06"
            // becomes 12340506, and the signature is invalidated because the serialized output
            // changes.
            if (_controlParameters.ContainsKey("D"))
            {
                var d = _controlParameters["D"];
                if (d is string)
                {
                    var s = d as string;

                    if (s.Length == 10)
                    {
                        var n = (int.Parse(s.Substring(0, 4)) * 10000);
                        n += (int.Parse(s.Substring(5, 2)) * 100);
                        n += (int.Parse(s.Substring(8, 2)));

                        _controlParameters["D"] = n;
                        InvalidateSignature();
                    }
                }
            }

            if (!_controlParameters.ContainsKey("^RT"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Public entry point for adding one parameter; it routes through SetParameter with
        /// forcedPublic false, so the seal must be open.
        /// </summary>
        public void AddParameter(string keyName, object value, int? order)
        {
            SetParameter(keyName, value, order, false);
        }
    }
}
