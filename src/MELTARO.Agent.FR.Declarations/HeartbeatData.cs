/*
 * Converts a heartbeat record into two wire forms and back; the record holds system time, package
 * version, queue length, a command response and a dictionary of public string data.
 * HeartbeatConverter maps the record to and from a Command coded HEARTBEAT, whose parameters use
 * short fixed keys, and carries the remaining dictionary entries as extra parameters.
 * HeartbeatData writes one concatenated string through Normalizer for each layout version from 2
 * to 7, and each of these strings starts with its version tag. DeNormalize reads that tag first
 * and then applies the field order for versions 1 to 7. Writer and reader must append and consume
 * fields in exactly the same order, because one running index walks the whole string.
 */
using MELTARO.DALDEVEX.Common.Protocol;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Universal.Common;
using Universal.Common.Serialization;

namespace MELTARO.Agent.FR.Declarations
{
    /// <summary>
    /// Extension methods that translate between HeartbeatData and Command. The fixed parameter keys
    /// D, SV, QL, CR and SUBID must be spelled the same in both directions.
    /// </summary>
    public static class HeartbeatConverter
    {
        /// <summary>
        /// Builds a HEARTBEAT command from the record plus the given sub-register id, which travels
        /// as the SUBID parameter and is never stored on HeartbeatData. The five fixed parameters
        /// come first in a set order, followed by the public entries in dictionary enumeration
        /// order.
        /// </summary>
        public static Command ToInternalCommand(this HeartbeatData data, string subregisterid)
        {
            // A null record fails here with NullReferenceException rather than
            // ArgumentNullException, so callers that catch by type must expect that type.
            if (data == null) throw new NullReferenceException();

            // This code is what FromInternalCommand checks before reading anything.
            var command = new Command { Code = "HEARTBEAT" };
            // QueueLength is formatted with the invariant culture so that int.TryParse on the
            // reading side sees plain digits; for example, 12 becomes "12" whatever the host
            // locale. Null strings for PackageVersion, CloudCommandResponse or subregisterid are
            // handed to CommandParameter as they are.
            var parameters = new[]
                             {
                                     new CommandParameter("D", data.CurrentSystemTime.ToRoundedSecondString()),
                                     new CommandParameter("SV", data.PackageVersion),
                                     new CommandParameter("QL", data.QueueLength.ToString(CultureInfo.InvariantCulture)),
                                     new CommandParameter("CR", data.CloudCommandResponse),
                                     new CommandParameter("SUBID", subregisterid),
                             }.ToList();

            // When PublicData is null, no extra parameters are added and the command carries only
            // the five fixed ones.
            if (data.PublicData != null)
            {
                foreach (var dataPublicData in data.PublicData)
                {
                    var key = dataPublicData.Key;

                    // Keys that begin with a caret stay out of the command. For example,
                    // PublicData {"os":"x","^local":"y"} appends only an "os" parameter. The
                    // Normalize methods do not apply this filter, so such keys still appear in the
                    // serialized string.
                    if (!key.StartsWith("^"))
                        parameters.Add(new CommandParameter(key, dataPublicData.Value));
                }
            }

            // The full list is attached in one call, with the fixed entries first and the public
            // ones after them.
            command.SetParameter(parameters);

            return command;
        }

        /// <summary>
        /// Fills the given record in place from a HEARTBEAT command and returns the SUBID value. It
        /// returns null when the command is not a heartbeat or carries no SUBID. Fields whose keys
        /// are absent keep their current values rather than being reset.
        /// </summary>
        public static string FromInternalCommand(this HeartbeatData data, Command cmd)
        {
            string sid = null;

            // Any other command code returns null before the record is touched. A null cmd throws
            // here.
            if (cmd.Code != "HEARTBEAT") return null;

            // Each parameter is dispatched on its key. When a key repeats, the later value
            // overwrites the earlier one.
            foreach (var commandParam in cmd.Parameters)
            {
                switch (commandParam.Key)
                {
                    case "D":
                        // TryParse writes its out argument even when parsing fails, so an
                        // unparsable time sets CurrentSystemTime to default(DateTimeOffset)
                        // instead of keeping the old value. The success flag is ignored.
                        DateTimeOffset.TryParse(commandParam.Value, null, DateTimeStyles.RoundtripKind, out data.CurrentSystemTime);
                        break;
                    case "SV":
                        data.PackageVersion = commandParam.Value;
                        break;
                    case "QL":
                        // Same pattern as the time field: a value such as "abc" fails to parse and
                        // sets QueueLength to 0.
                        int.TryParse(commandParam.Value, out data.QueueLength);
                        break;
                    case "CR":
                        data.CloudCommandResponse = commandParam.Value;
                        break;
                    case "SUBID":
                        sid = commandParam.Value;
                        break;
                    default:
                        // Every key that matches no case above ends up here. The dictionary is
                        // created on first need, so a heartbeat with no extra parameters leaves
                        // PublicData null. A public key equal to D, SV, QL, CR or SUBID is taken
                        // by those cases and never reaches the dictionary.
                        if (data.PublicData == null) data.PublicData = new Universal.Common.Collections.SerializableDictionary<string, String>();
                        data.PublicData[commandParam.Key] = commandParam.Value;
                        break;
                }
            }

            return sid;
        }
    }

    /// <summary>
    /// A heartbeat payload with a versioned string form. NormalizeV2 to NormalizeV7 each produce
    /// one layout, Normalize picks a layout by its version text, and DeNormalize rebuilds a record
    /// from any layout tagged 1 to 7.
    /// </summary>
    public class HeartbeatData
    {
        /// <summary>
        /// The version tag that NormalizeV7 writes. DeNormalize matches the literal "7", so
        /// changing this value alone would make NormalizeV7 output be parsed with another layout or
        /// rejected.
        /// </summary>
        public const string DefaultDataVersion = "7";

        public DateTimeOffset CurrentSystemTime;
        public string PackageVersion;
        public int QueueLength;
        /// <summary>
        /// Free-form string pairs, carried as extra command parameters and serialized as one XML
        /// slot in every layout.
        /// </summary>
        public Universal.Common.Collections.SerializableDictionary<string, string> PublicData;

        /// <summary>
        /// Written from layout 3 onward; a layout 2 string always reads back with this field null.
        /// </summary>
        public string CloudCommandResponse;

        /// <summary>
        /// Raw bytes that layouts 4 to 6 write and cases 4 to 6 read. Layout 7 carries
        /// CompressedMasterDat in this place instead.
        /// </summary>
        [Obsolete("kept for old versions, use CompressedMasterData instead!")]
        public byte[] MasterDat;

        /// <summary>
        /// ver. 5
        /// </summary>
        public string EnvironmentInformation;

        /// <summary>
        /// ver. 6
        /// </summary>
        public string SupportedResponseVersion;

        /// <summary>
        /// ver. 7
        /// </summary>
        public byte[] CompressedMasterDat;

        #region Version 2 serialization

        /// <summary>
        /// Layout 2 writes the version tag, time, package version, queue length and then public
        /// data as XML. CloudCommandResponse and all later fields are left out, so they come back
        /// null from DeNormalize.
        /// </summary>
        public string NormalizeV2()
        {
            var sb = new StringBuilder();

            sb.Append(Normalizer.Normalize("2", false));
            sb.Append(Normalizer.Normalize(CurrentSystemTime));
            sb.Append(Normalizer.Normalize(PackageVersion, false));
            sb.Append(Normalizer.Normalize(QueueLength));
            // A null dictionary is written as an empty string field, and the IsNullOrEmpty check
            // in DeNormalize turns that back into a null PublicData.
            if (PublicData == null)
            {
                sb.Append(Normalizer.Normalize(String.Empty, true));
            } else
            {
                // The dictionary writes its XML into an in-memory StringWriter, and the collected
                // text is then normalized as one field. The whole dictionary therefore fills a
                // single slot in the concatenated string.
                var w = new StringWriter();
                var writer = new XmlTextWriter(w);
                PublicData.WriteXml(writer);
                var xml = w.GetStringBuilder().ToString();
                sb.Append(Normalizer.Normalize(xml, true));
            }
            
            return sb.ToString();
        }
        #endregion

        #region Version 3 serialization

        /// <summary>
        /// Layout 3 adds CloudCommandResponse between queue length and the public data XML and
        /// otherwise matches layout 2.
        /// </summary>
        public string NormalizeV3()
        {
            var sb = new StringBuilder();

            sb.Append(Normalizer.Normalize("3", false));
            sb.Append(Normalizer.Normalize(CurrentSystemTime));
            sb.Append(Normalizer.Normalize(PackageVersion, false));
            sb.Append(Normalizer.Normalize(QueueLength));
            sb.Append(Normalizer.Normalize(CloudCommandResponse));
            if (PublicData == null)
            {
                sb.Append(Normalizer.Normalize(String.Empty, true));
            } else
            {
                var w = new StringWriter();
                var writer = new XmlTextWriter(w);
                PublicData.WriteXml(writer);
                var xml = w.GetStringBuilder().ToString();
                sb.Append(Normalizer.Normalize(xml, true));
            }

            return sb.ToString();
        }
        #endregion

        #region Version 4 serialization

        /// <summary>
        /// Layout 4 appends MasterDat after the public data slot.
        /// </summary>
        public string NormalizeV4()
        {
            var sb = new StringBuilder();

            sb.Append(Normalizer.Normalize("4", false));
            sb.Append(Normalizer.Normalize(CurrentSystemTime));
            sb.Append(Normalizer.Normalize(PackageVersion, false));
            sb.Append(Normalizer.Normalize(QueueLength));
            sb.Append(Normalizer.Normalize(CloudCommandResponse));
            if (PublicData == null)
            {
                sb.Append(Normalizer.Normalize(String.Empty, true));
            } else
            {
                var w = new StringWriter();
                var writer = new XmlTextWriter(w);
                PublicData.WriteXml(writer);
                var xml = w.GetStringBuilder().ToString();
                sb.Append(Normalizer.Normalize(xml, true));
            }
            // MasterDat is written with Normalize2 as bytes. When it is null, layout 4 writes an
            // empty string field through Normalize, whereas layouts 5 and 6 write an empty byte
            // array through Normalize2.
            sb.Append(MasterDat != null ? Normalizer.Normalize2(MasterDat) : Normalizer.Normalize(String.Empty, true));

            return sb.ToString();
        }
        #endregion

        #region Version 5 serialization

        /// <summary>
        /// Layout 5 appends EnvironmentInformation after MasterDat.
        /// </summary>
        public string NormalizeV5()
        {
            var sb = new StringBuilder();

            sb.Append(Normalizer.Normalize("5", false));
            sb.Append(Normalizer.Normalize(CurrentSystemTime));
            sb.Append(Normalizer.Normalize(PackageVersion, false));
            sb.Append(Normalizer.Normalize(QueueLength));
            sb.Append(Normalizer.Normalize(CloudCommandResponse));
            if (PublicData == null)
            {
                sb.Append(Normalizer.Normalize(String.Empty, true));
            } else
            {
                var w = new StringWriter();
                var writer = new XmlTextWriter(w);
                PublicData.WriteXml(writer);
                var xml = w.GetStringBuilder().ToString();
                sb.Append(Normalizer.Normalize(xml, true));
            }
            // A null MasterDat is encoded as a zero-length byte array, so the slot is always
            // present for the reader to step over before EnvironmentInformation.
            sb.Append(MasterDat != null ? Normalizer.Normalize2(MasterDat) : Normalizer.Normalize2(new byte[0]));
            sb.Append(Normalizer.Normalize(EnvironmentInformation));

            return sb.ToString();
        }
        #endregion

        #region Version 6 serialization

        /// <summary>
        /// Layout 6 appends SupportedResponseVersion as its last field, written with the same false
        /// flag that the reader passes.
        /// </summary>
        public string NormalizeV6()
        {
            var sb = new StringBuilder();

            sb.Append(Normalizer.Normalize("6", false));
            sb.Append(Normalizer.Normalize(CurrentSystemTime));
            sb.Append(Normalizer.Normalize(PackageVersion, false));
            sb.Append(Normalizer.Normalize(QueueLength));
            sb.Append(Normalizer.Normalize(CloudCommandResponse));
            if (PublicData == null)
            {
                sb.Append(Normalizer.Normalize(String.Empty, true));
            } else
            {
                var w = new StringWriter();
                var writer = new XmlTextWriter(w);
                PublicData.WriteXml(writer);
                var xml = w.GetStringBuilder().ToString();
                sb.Append(Normalizer.Normalize(xml, true));
            }
            sb.Append(MasterDat != null ? Normalizer.Normalize2(MasterDat) : Normalizer.Normalize2(new byte[0]));
            sb.Append(Normalizer.Normalize(EnvironmentInformation));
            sb.Append(Normalizer.Normalize(SupportedResponseVersion, false));

            return sb.ToString();
        }
        #endregion

        #region Version 7 serialization

        /// <summary>
        /// Layout 7 drops MasterDat and moves EnvironmentInformation and SupportedResponseVersion
        /// directly after the public data, with CompressedMasterDat as the final field. Because
        /// these fields shift position, a layout 7 string cannot be read in the layout 6 order.
        /// </summary>
        public string NormalizeV7()
        {
            var sb = new StringBuilder();

            sb.Append(Normalizer.Normalize(DefaultDataVersion, false));
            sb.Append(Normalizer.Normalize(CurrentSystemTime));
            sb.Append(Normalizer.Normalize(PackageVersion, false));
            sb.Append(Normalizer.Normalize(QueueLength));
            sb.Append(Normalizer.Normalize(CloudCommandResponse));
            if (PublicData == null)
            {
                sb.Append(Normalizer.Normalize(String.Empty, true));
            }
            else
            {
                var w = new StringWriter();
                var writer = new XmlTextWriter(w);
                PublicData.WriteXml(writer);
                var xml = w.GetStringBuilder().ToString();
                sb.Append(Normalizer.Normalize(xml, true));
            }
            sb.Append(Normalizer.Normalize(EnvironmentInformation));
            sb.Append(Normalizer.Normalize(SupportedResponseVersion, false));
            // A null CompressedMasterDat becomes an empty byte array, so the trailing slot is
            // always written.
            sb.Append(CompressedMasterDat != null ? Normalizer.Normalize2(CompressedMasterDat) : Normalizer.Normalize2(new byte[0]));

            return sb.ToString();
        }
        #endregion

        /// <summary>
        /// Parses a heartbeat that starts at position 0 of the string. The ref overload below
        /// shares one index with every Normalizer call, so a caller can read a heartbeat placed
        /// inside a longer string.
        /// </summary>
        public static HeartbeatData DeNormalize(string concatenatedParameters)
        {
            var index=0;
            return DeNormalize(concatenatedParameters, ref index);
        }

        /// <summary>
        /// Reads the version tag and then consumes fields in exactly the order the matching
        /// NormalizeVn wrote them. Fields that a layout does not carry keep their defaults: null
        /// strings and arrays, a queue length of 0 and a null PublicData.
        /// </summary>
        public static HeartbeatData DeNormalize(string concatenatedParameters, ref int index)
        {
            var dat = new HeartbeatData();

            // The boolean passed to Normalizer mirrors the flag used when each field was written.
            // The tag, PackageVersion and SupportedResponseVersion are written with false and read
            // with false.
            var version = Normalizer.DeNormalize(concatenatedParameters, ref index,false);
            switch (version)
            {
                // Layout 7 reads the fixed fields and the public data XML, then
                // EnvironmentInformation, SupportedResponseVersion and CompressedMasterDat in that
                // order.
                case "7":
                    dat.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    dat.PackageVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    dat.QueueLength = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    dat.CloudCommandResponse = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    var xml5 = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    // An empty XML slot, which is what a null PublicData is written as, leaves
                    // PublicData null.
                    if (!string.IsNullOrEmpty(xml5))
                    {
                        // ConformanceLevel.Auto lets the reader accept the dictionary XML whether
                        // it forms a full document or a fragment.
                        var settings = new XmlReaderSettings()
                        {
                            ConformanceLevel = ConformanceLevel.Auto,
                        };
                        using (var sr = new StringReader(xml5))
                        {
                            using (var inputStream = XmlReader.Create(sr, settings))
                            {
                                dat.PublicData = new Universal.Common.Collections.SerializableDictionary<string, string>();
                                dat.PublicData.ReadXml(inputStream);
                                inputStream.Close();
                            }
                            sr.Close();
                        }
                    }
                    // The last three fields are read inside a try that discards any exception. A
                    // string that ends early, or has a failing trailing field, still returns a
                    // record with whatever was read so far, and fields not reached stay null.
                    try
                    {
                        dat.EnvironmentInformation = Normalizer.DeNormalize(concatenatedParameters, ref index); // ver. 5
                        dat.SupportedResponseVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false); // ver. 6
                        dat.CompressedMasterDat = Normalizer.DeNormalizeByteArray(concatenatedParameters, ref index); // ver. 7
                    }
                    catch (Exception)
                    {
                    }
                    break;

                // Layout 6 reads the same leading fields as layout 7, then MasterDat,
                // EnvironmentInformation and SupportedResponseVersion after the XML.
                case "6":
                    dat.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    dat.PackageVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    dat.QueueLength = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    dat.CloudCommandResponse = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    var xml4 = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    if (!String.IsNullOrEmpty(xml4))
                    {
                        var settings = new XmlReaderSettings()
                        {
                            ConformanceLevel = ConformanceLevel.Auto,
                        };
                        var r = new StringReader(xml4);
                        var inputStream = XmlReader.Create(r, settings);

                        dat.PublicData = new Universal.Common.Collections.SerializableDictionary<string, string>();
                        dat.PublicData.ReadXml(inputStream);
                    }
                    // As in layout 7, the optional tail is parsed best-effort and any exception is
                    // discarded.
                    try
                    {
                        dat.MasterDat = Normalizer.DeNormalizeByteArray(concatenatedParameters, ref index);
                        dat.EnvironmentInformation = Normalizer.DeNormalize(concatenatedParameters, ref index); // ver. 5
                        dat.SupportedResponseVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false); // ver. 6
                    }
                    catch (Exception)
                    {
                    }
                    break;

                // Layout 5 matches layout 6 except that it has no SupportedResponseVersion slot.
                case "5":
                    dat.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    dat.PackageVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    dat.QueueLength = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    dat.CloudCommandResponse = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    var xml3 = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    if (!String.IsNullOrEmpty(xml3))
                    {
                        var settings = new XmlReaderSettings()
                        {
                            ConformanceLevel = ConformanceLevel.Auto,
                        };
                        var r = new StringReader(xml3);
                        var inputStream = XmlReader.Create(r, settings);

                        dat.PublicData = new Universal.Common.Collections.SerializableDictionary<string, string>();
                        dat.PublicData.ReadXml(inputStream);
                    }
                    try
                    {
                        dat.MasterDat = Normalizer.DeNormalizeByteArray(concatenatedParameters, ref index);
                        dat.EnvironmentInformation = Normalizer.DeNormalize(concatenatedParameters, ref index); // ver. 5
                    }
                    catch (Exception)
                    {
                    }
                    break;

                // Layout 4 reads MasterDat outside any try, so a failure there propagates to the
                // caller, unlike layouts 5 to 7.
                case "4":
                    dat.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    dat.PackageVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    dat.QueueLength = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    dat.CloudCommandResponse = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    var xml2 = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    if (!String.IsNullOrEmpty(xml2))
                    {
                        var settings = new XmlReaderSettings()
                        {
                            ConformanceLevel = ConformanceLevel.Auto,
                        };
                        var r = new StringReader(xml2);
                        var inputStream = XmlReader.Create(r, settings);

                        dat.PublicData = new Universal.Common.Collections.SerializableDictionary<string, string>();
                        dat.PublicData.ReadXml(inputStream);
                    }
                    dat.MasterDat = Normalizer.DeNormalizeByteArray(concatenatedParameters, ref index);
                    break;

                // Layout 3 ends after the public data XML, so MasterDat and later fields stay
                // null.
                case "3":
                    dat.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    dat.PackageVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    dat.QueueLength = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    dat.CloudCommandResponse = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    var xml = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    if (!String.IsNullOrEmpty(xml))
                    {
                        var settings = new XmlReaderSettings()
                        {
                            ConformanceLevel = ConformanceLevel.Auto,
                        };
                        var r = new StringReader(xml);
                        var inputStream = XmlReader.Create(r, settings);

                        dat.PublicData = new Universal.Common.Collections.SerializableDictionary<string, string>();
                        dat.PublicData.ReadXml(inputStream);
                    }
                    break;

                // Layout 2 has no CloudCommandResponse slot, so the XML follows queue length
                // directly.
                case "2":
                    dat.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    dat.PackageVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    dat.QueueLength = Normalizer.DeNormalizeInt32(concatenatedParameters, ref index);
                    var s = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    if (!String.IsNullOrEmpty(s))
                    {
                        var settings = new XmlReaderSettings()
                        {
                            ConformanceLevel = ConformanceLevel.Auto,
                        };
                        var reader = XmlReader.Create(new StringReader(s), settings);

                        dat.PublicData = new Universal.Common.Collections.SerializableDictionary<string, string>();
                        dat.PublicData.ReadXml(reader);
                    }
                    break;

                // Layout 1 has no queue length or command response slot, so QueueLength stays 0.
                // No method in this class writes this layout.
                case "1":
                    dat.CurrentSystemTime = Normalizer.DeNormalizeDateTimeOffset(concatenatedParameters, ref index);
                    dat.PackageVersion = Normalizer.DeNormalize(concatenatedParameters, ref index, false);
                    var ss = Normalizer.DeNormalize(concatenatedParameters, ref index);
                    if (!String.IsNullOrEmpty(ss))
                    {
                        var settings = new XmlReaderSettings()
                        {
                            ConformanceLevel = ConformanceLevel.Auto,
                        };
                        var reader = XmlReader.Create(new StringReader(ss), settings);

                        dat.PublicData = new Universal.Common.Collections.SerializableDictionary<string, string>();
                        dat.PublicData.ReadXml(reader);
                    }
                    break;

                // Any tag that matches no case is rejected with a plain Exception before any
                // further field is read.
                default:
                    throw new Exception("Illegal data version");
            }

            return dat;
        }

        /// <summary>
        /// Selects a layout by its version text. Anything other than "2" to "7", including "1" and
        /// null, falls back to layout 2. For example, Normalize("1") returns a string tagged "2",
        /// which DeNormalize then reads as version 2, not 1.
        /// </summary>
        public string Normalize(string dataVersion)
        {
            switch (dataVersion)
            {
                case "7":
                    return NormalizeV7();
                case "6":
                    return NormalizeV6();
                case "5":
                    return NormalizeV5();
                case "4":
                    return NormalizeV4();
                case "3":
                    return NormalizeV3();
                case "2":
                    return NormalizeV2();
            }

            // Default version
            return NormalizeV2(); 
        }
    }
}
