/*
 * Holds the parameters of one detail in four sets (control, public, encrypted and local) and turns
 * them into the stored form and back. SetParameter routes each key into the control or encrypted
 * set, with forced public and forced local keys stored elsewhere as well. EncryptData renders the
 * parameters as a command line and puts its bytes, encrypted or not, under DATA in the encrypted
 * content, next to an optional BINARY entry. Serialize writes control, public, encrypted content
 * and local as four JSON objects. After Deserialize, the encrypted parameters come back only
 * through ApplyCommandLine on the decrypted DATA bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using MELTARO.DALDEVEX.Common.Crypto;
using MELTARO.DALDEVEX.Common.Protocol;
using Universal.Common.Collections;
using Universal.Common.Serialization;
using Universal.Common.Serialization.Json;
using Universal.Common.Streams;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer
{
    /// <summary>
    /// The data of a V7 detail: control, public, encrypted and local parameters and the encrypted content,
    /// stored like <see cref="ContainerDetailV5"/> (four JSON objects).
    /// </summary>
    public sealed class ContainerDetailDataRepresentation
    {
        /// <summary>
        /// Keys of the encrypted content: BINARY holds the binary payload of the detail, and DATA
        /// holds the command line of its parameters as written by EncryptData.
        /// </summary>
        const string EncryptedContentKeyBinary = "BINARY";
        const string EncryptedContentKeyParameters = "DATA";

        /// <summary>
        /// When false, EncryptData stores the command line bytes as they are, and EncryptBinary
        /// leaves BINARY unchanged.
        /// </summary>
        internal bool _encryptBinary = true;
        internal bool _encryptData = true;

        Dictionary<string, object> _controlParameters = new Dictionary<string, object>();
        Dictionary<string, object> _encryptedParameters = new Dictionary<string, object>();
        Dictionary<string, object> _publicParameters = new Dictionary<string, object>();
        Dictionary<string, object> _localParameters = new Dictionary<string, object>();
        /// <summary>
        /// Order per key, handed to the command line serializer; a key set without an order gets
        /// null here.
        /// </summary>
        Dictionary<string, int?> _parameterOrder = new Dictionary<string, int?>();
        Dictionary<string, byte[]> _encryptedContent = new Dictionary<string, byte[]>();

        #region Serialization

        /// <summary>
        /// Reads the four objects in the order Serialize writes them. The encrypted parameters and
        /// the parameter order are not read here and stay as they were until ApplyCommandLine or
        /// the setters fill them.
        /// </summary>
        public void Deserialize(byte[] rawData)
        {
            using (var reader = new StreamReaderEx(new MemoryStream(rawData)))
            {
                _controlParameters = JsonSerializer.Deserialize(reader);
                _publicParameters = JsonSerializer.Deserialize(reader);
                _encryptedContent = JsonSerializer.DeserializeBinary(reader);
                _localParameters = JsonSerializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// The order control, public, encrypted content, local must match Deserialize. CloseOutput
        /// is false, so the disposal of the writer at the end of the block is meant to leave the
        /// caller's stream open.
        /// </summary>
        public void Serialize(Stream stream)
        {
            using (var sw = new StreamWriterEx(stream) { CloseOutput = false })
            {
                JsonSerializer.Serialize(sw, _controlParameters);
                JsonSerializer.Serialize(sw, _publicParameters);
                JsonSerializer.Serialize(sw, _encryptedContent);
                JsonSerializer.Serialize(sw, _localParameters);
            }
        }

        #endregion Serialization

        #region Parameters

        /// <summary>
        /// Each of these setters keeps a shallow copy of the given dictionary. Later changes to the
        /// caller's dictionary do not reach this detail, while the values themselves are shared. A
        /// null argument throws ArgumentNullException from the Dictionary constructor.
        /// </summary>
        public void SetControlParameters(Dictionary<string, object> parameters)
        {
            _controlParameters = new Dictionary<string, object>(parameters);
        }

        public void SetPublicParameters(Dictionary<string, object> parameters)
        {
            _publicParameters = new Dictionary<string, object>(parameters);
        }

        public void SetEncryptedParameters(Dictionary<string, object> parameters)
        {
            _encryptedParameters = new Dictionary<string, object>(parameters);
        }

        public void SetLocalParameters(Dictionary<string, object> parameters)
        {
            _localParameters = new Dictionary<string, object>(parameters);
        }

        public void SetEncryptedContent(Dictionary<string, byte[]> content)
        {
            _encryptedContent = new Dictionary<string, byte[]>(content);
        }

        public void SetParameterOrder(Dictionary<string, int?> order)
        {
            _parameterOrder = new Dictionary<string, int?>(order);
        }

        public void SetParameter(string key, object value)
        {
            SetParameter(key, value, null, false);
        }

        public void SetParameter(string key, object value, int? order)
        {
            SetParameter(key, value, order, false);
        }

        /// <summary>
        /// Sets a parameter; a null value removes it.
        /// </summary>
        public void SetParameter(string key, object value, int? order, bool forcedPublic)
        {
            // The order is recorded before routing, even for a forced public key or a null value,
            // and a later call without an order resets it to null.
            _parameterOrder[key] = order;

            // A forced public key goes only into the public set, not into the control or encrypted
            // set, so GetParameter will not find it.
            if (forcedPublic)
            {
                _publicParameters.SetValue(key, value);
                return;
            }

            (ParameterConstants.IsControlParameter(key) ? _controlParameters : _encryptedParameters).SetValue(key, value);

            // A forced local public key is also kept in the local set, next to its control or
            // encrypted copy.
            if (ParameterConstants.IsForcedLocalPublicParameter(key))
            {
                _localParameters.SetValue(key, value);
            }
        }

        /// <summary>
        /// Reads from the control or encrypted set as chosen by the key, then falls back to the
        /// local set, then to the default; the public set is never read.
        /// </summary>
        T GetParameter<T>(string key, T defaultValue)
        {
            var parameters = ParameterConstants.IsControlParameter(key) ? _controlParameters : _encryptedParameters;

            if (parameters.ContainsKey(key))
                return parameters.GetValue(key, defaultValue);

            if (_localParameters.ContainsKey(key))
                return _localParameters.GetValue(key, defaultValue);

            return defaultValue;
        }

        /// <summary>
        /// Merges the sets so that later ones win on equal keys: encrypted first, then control,
        /// then local, so a local value hides an encrypted one with the same key. Public parameters
        /// are left out.
        /// </summary>
        public Dictionary<string, object> GetParametersCloned()
        {
            var ret = new Dictionary<string, object>(_encryptedParameters);

            foreach (var kv in _controlParameters)
                ret[kv.Key] = kv.Value;

            foreach (var kv in _localParameters)
                ret[kv.Key] = kv.Value;

            return ret;
        }

        public Dictionary<string, object> GetPublicParametersCloned()
        {
            return new Dictionary<string, object>(_publicParameters);
        }

        public Dictionary<string, object> GetControlParametersCloned()
        {
            return new Dictionary<string, object>(_controlParameters);
        }

        public Dictionary<string, object> GetEncryptedParametersCloned()
        {
            return new Dictionary<string, object>(_encryptedParameters);
        }

        #endregion Parameters

        #region Encryption

        public void EncryptData(IInitializationVectorGenerator ivGenerator, IEncrypter cryptoProvider)
        {
            // The line has no command prefix, no BIN length and no extra control parameters. With
            // includeDateTime false, the D and DT keys are filtered out for REF, ATT and LOG
            // details.
            var parameterData = Encoding.UTF8.GetBytes(GenerateCommandLineString(false, false, null, false, null));

            // Each call overwrites DATA with a fresh rendering of the current parameters, so it
            // has to run after the last parameter change.
            _encryptedContent[EncryptedContentKeyParameters] = _encryptData
                ? CryptoHelper.Encrypt(ivGenerator, cryptoProvider, parameterData, 0)
                : parameterData;
        }

        public void EncryptBinary(IInitializationVectorGenerator ivGenerator, IEncrypter cryptoProvider)
        {
            byte[] binary;
            // Nothing happens when there is no BINARY entry or when binary encryption is switched
            // off.
            if (_encryptBinary && _encryptedContent.TryGetValue(EncryptedContentKeyBinary, out binary))
            {
                // A KEY detail passes KeyDetailsV4.UnencryptedLength as the skip count to
                // CryptoHelper.Encrypt; all other types pass 0.
                var skip = EntryType == ContainerDetailTypeConstants.KeyInfoDetail ? KeyDetailsV4.UnencryptedLength : 0;

                _encryptedContent[EncryptedContentKeyBinary] = CryptoHelper.Encrypt(ivGenerator, cryptoProvider, binary, skip);
            }
        }

        /// <summary>
        /// Takes the parameters of the decrypted command line into the encrypted parameters.
        /// </summary>
        public void ApplyCommandLine(byte[] plain)
        {
            string commandLine;
            // Only the first line of the plain bytes is taken; any following lines are ignored.
            using (var reader = new StreamReaderEx(new MemoryStream(plain), true))
            {
                commandLine = reader.ReadLine();
            }

            // The loop calls Parser.ParseLSP before every parameter, so a space is put in front of
            // the first one as well.
            if (!string.IsNullOrEmpty(commandLine))
                commandLine = " " + commandLine;

            var n = 0;
            while (Parser.ParseLSP(commandLine, ref n))
            {
                // ParseStar consumes a public marker, but the marker is not kept: every parsed
                // parameter lands in the encrypted set.
                Parser.ParseStar(commandLine, ref n);
                var param = Parser.ParseRegisterParameter(commandLine, ref n);
                // Parsing ends at the first token that is not a register parameter, and a repeated
                // key keeps its last value.
                if (param == null)
                    break;

                _encryptedParameters[param.Key] = param.Value;
            }
        }

        public byte[] GetEncryptedData()
        {
            byte[] data;
            // Null when EncryptData has not stored DATA.
            return _encryptedContent.TryGetValue(EncryptedContentKeyParameters, out data) ? data : null;
        }

        public byte[] GetEncryptedBinary()
        {
            byte[] data;
            return _encryptedContent.TryGetValue(EncryptedContentKeyBinary, out data) ? data : null;
        }

        public void SetEncryptedBinary(byte[] binary)
        {
            // A null binary removes BINARY, so GetEncryptedBinary then returns null.
            if (binary == null)
                _encryptedContent.Remove(EncryptedContentKeyBinary);
            else
                _encryptedContent[EncryptedContentKeyBinary] = binary;
        }

        #endregion Encryption

        #region Command line

        /// <summary>
        /// Renders the detail with its type prefix (TRA, REF, ATT, LOG, CERT, KEY).
        /// </summary>
        public string GenerateRecordHeader(InternalCommandLineFormat format)
        {
            // Only the command line format is accepted. The record header carries the type prefix
            // and the date and time, but no BIN length or extras.
            if (format != InternalCommandLineFormat.CommandLine)
                throw new NotSupportedException(format.ToString());

            return GenerateCommandLineString(true, false, null, true, null);
        }

        /// <summary>
        /// The command (TRA, REF, ATT, LOG, CERT, KEY) of an entry type.
        /// </summary>
        public static string CommandOf(int entryType)
        {
            // Unknown entry types render as ???, including the -1 that EntryType gives for a
            // missing ^ET.
            switch (entryType)
            {
                case ContainerDetailTypeConstants.TransactionDetail: return "TRA";
                case ContainerDetailTypeConstants.CertificatDetail: return "CERT";
                case ContainerDetailTypeConstants.LogDetail: return "LOG";
                case ContainerDetailTypeConstants.KeyInfoDetail: return "KEY";
                case ContainerDetailTypeConstants.ReferenceDetail: return "REF";
                case ContainerDetailTypeConstants.AttachmentDetail: return "ATT";
                default: return "???";
            }
        }

        /// <summary>
        /// Renders the detail as command line, as <see cref="ContainerDetailV5"/>.GenerateCommandLineString does.
        /// </summary>
        public string GenerateCommandLineString(bool includePrefix, bool nonimportantOnly, int? optionalBinaryLength,
            bool includeDateTime, Dictionary<string, string> extraControlParameters)
        {
            // The keys in this list are handed to the command line serializer as its filter; the
            // type switch and the flags below add further keys.
            var privacyFilter = new Collection<string>
            {
                "ET", "RT", "CR", "SQ", "PREKEY", "FNGI", "DKX", "INTREFREQUIRED", "INTPROOFTOTALEXT", "RR", "GT",
                "^ET", "^RT", "^PK", "^FNGI", "RN", "^DKX", "^REFREQ", "^TOTEXT", "^RR", "^CR", "^SQ", "^GT", "^DK", "^HEAD"
            };

            var prefix = new List<string>();
            var entryType = EntryType;
            if (includePrefix)
                prefix.Add(CommandOf(entryType));

            switch (entryType)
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

            // Without date and time, REF, ATT and LOG details also filter D and DT; transaction,
            // key and certificate details keep them.
            if (!includeDateTime && (entryType == ContainerDetailTypeConstants.ReferenceDetail
                || entryType == ContainerDetailTypeConstants.AttachmentDetail || entryType == ContainerDetailTypeConstants.LogDetail))
            {
                privacyFilter.Add("D");
                privacyFilter.Add("DT");
            }

            // date and time are rendered as one "D=yyyy-MM-ddTHH:mm:ss" parameter
            var controlParameters = new Dictionary<string, object>(_controlParameters);
            // The merge works on a copy, so _controlParameters keep D and DT as stored. A numeric
            // D of eight or more digits, such as 12345678, becomes 1234-56-78, while a string D is
            // used as it is. When DT is present, D becomes that value plus T plus DT, and DT is
            // dropped; a DT without a D stays a separate key.
            object d, dt;
            controlParameters.TryGetValue("D", out d);
            controlParameters.TryGetValue("DT", out dt);
            if (d != null)
            {
                var ds = d.ToString();
                if ((d is int || d is long || d is decimal) && ds.Length >= 8)
                    ds = ds.Substring(0, 4) + "-" + ds.Substring(4, 2) + "-" + ds.Substring(6, 2);

                if (dt != null)
                {
                    controlParameters.Remove("DT");
                    ds += "T" + dt;
                }
                controlParameters["D"] = ds;
            }

            // BIN is set before the extras, so an extra BIN would replace it.
            if (optionalBinaryLength != null)
                controlParameters["BIN"] = optionalBinaryLength.Value.ToString(CultureInfo.InvariantCulture);

            // Summary mode drops date, time, total and the identifying key, which is LC for logs
            // and FN for the other types.
            if (nonimportantOnly)
            {
                privacyFilter.Add("D");
                privacyFilter.Add("DT");
                privacyFilter.Add("T");
                privacyFilter.Add(entryType == ContainerDetailTypeConstants.LogDetail ? "LC" : "FN");
            }

            // Extras override control parameters with the same key; extras with a null value are
            // skipped and remove nothing.
            if (extraControlParameters != null)
                foreach (var item in extraControlParameters)
                    if (item.Value != null)
                        controlParameters[item.Key] = item.Value;

            using (var ms = new MemoryStream())
            {
                using (var sw = new StreamWriterEx(ms) { CloseOutput = false })
                {
                    CommandLineSerializer.Serialize(sw, prefix, _parameterOrder, privacyFilter, _encryptedParameters,
                        _publicParameters,
                        _localParameters,
                        controlParameters);
                }
                // ToArray runs after the writer's block has closed, and CloseOutput false keeps
                // the MemoryStream readable.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        #endregion Command line

        /// <summary>
        /// Checks that the detail has an entry type and a register timestamp.
        /// </summary>
        public bool Verify()
        {
            // EntryType is -1 when ^ET is absent. ^RT must be in the control set itself; a local
            // copy does not count.
            return EntryType >= 0 && _controlParameters.ContainsKey("^RT");
        }

        #region Properties

        public int SequenceNumber
        {
            // A missing sequence number reads as -1. The setter goes through SetParameter, so it
            // also resets the order of ^SQ to null.
            get { return GetParameter("^SQ", -1); }
            set { SetParameter("^SQ", value); }
        }

        public decimal? GrandTotal
        {
            get { return GetParameter<decimal?>("^GT", null); }
            set { SetParameter("^GT", value); }
        }

        public int EntryType
        {
            get { return GetParameter("^ET", -1); }
        }

        public DateTimeOffset TimeStamp
        {
            // Without ^RT, the timestamp is tick zero at offset zero.
            get { return GetParameter("^RT", new DateTimeOffset(0, TimeSpan.Zero)); }
        }

        public decimal? Total
        {
            get { return GetParameter<decimal?>("T", null); }
        }

        public int? AttachmentType
        {
            get { return GetParameter<int?>("AT", null); }
        }

        public string TransactionFiscalNumber
        {
            get { return GetParameter<string>("FN", null); }
        }

        public string LogCode
        {
            get { return GetParameter<string>("LC", null); }
        }

        public string TargetFiscalNumber
        {
            get { return GetParameter<string>("TFN", null); }
        }

        public string TransactionNumber
        {
            get { return GetParameter<string>("TN", null); }
        }

        public string CashRegisterIdentification
        {
            get { return GetParameter<string>("CI", null); }
        }

        public string TransactionTime
        {
            get { return GetParameter<string>("DT", null); }
        }

        public string ShareXid
        {
            get { return GetParameter<string>(ParameterConstants.ShareXid, null); }
        }

        /// <summary>
        /// Gets the transaction date as yyyyMMdd.
        /// </summary>
        public uint TransactionDate
        {
            get
            {
                // Reads D straight from the control set, without the local fallback of
                // GetParameter. A string of ten or more characters is read by position: 1234-56-78
                // gives 1234*10000 + 56*100 + 78 = 12345678, and non-digits at those places make
                // int.Parse throw. A shorter string must be plain digits or gives 0; other values
                // go through Convert.ToUInt32.
                object o;
                if (!_controlParameters.TryGetValue("D", out o) || o == null)
                    return 0;

                var s = o as string;
                if (s != null)
                {
                    if (s.Length >= 10)
                        return (uint)(int.Parse(s.Substring(0, 4)) * 10000 + int.Parse(s.Substring(5, 2)) * 100 + int.Parse(s.Substring(8, 2)));
                    uint u;
                    return uint.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out u) ? u : 0;
                }

                return Convert.ToUInt32(o, CultureInfo.InvariantCulture);
            }
        }

        public string LocalSharedDataKeyBase64
        {
            // These two values live only in the local set, not in the control or encrypted set.
            get { return _localParameters.GetValue<string>(ParameterConstants.LocalSharedDataKey, null); }
            set { _localParameters.SetValue(ParameterConstants.LocalSharedDataKey, value); }
        }

        public string LocalSharedHead
        {
            get { return _localParameters.GetValue<string>(ParameterConstants.LocalSharedHead, null); }
            set { _localParameters.SetValue(ParameterConstants.LocalSharedHead, value); }
        }

        #endregion Properties
    }
}
