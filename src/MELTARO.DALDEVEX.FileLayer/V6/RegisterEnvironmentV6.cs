/*
 * Records a fingerprint of the host machine (name, processor count and id, disk id and power-on
 * hours) together with a paired wall-clock timestamp and tick count, and compares two such
 * snapshots to flag suspicious changes. ReadCurrentEnvironment gathers the values from a
 * platform-specific assembly through reflection. IsPlausibleChange diffs an old and a current
 * snapshot into a dictionary of event codes, and HashData exposes the fields as bytes for the
 * signing base class. Serialize and Deserialize write and read the same seven fields in a fixed
 * order behind two marker bytes, and conversion constructors lift earlier-format objects into this
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Universal.Common;
using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V6 {

    [Obsolete]
    public class RegisterEnvironmentV6 : SignedBase {
        /// <summary>
        /// Gap between the old and the new timestamp on an initial check beyond which
        /// ENVCHANGE_POWEROFF is reported.
        /// </summary>
        private static readonly TimeSpan OfflineTimeWarningLevel = TimeSpan.FromDays(7);
        /// <summary>
        /// Largest allowed difference, compared in milliseconds, between the observed tick count
        /// and the one predicted from elapsed wall-clock time before ENVCHANGE_SYSTIME is reported.
        /// </summary>
        private static readonly TimeSpan TimeDeviationWarningLevel = TimeSpan.FromMinutes(1);
 
        // Attention: If you add a field you need to change all constructors and the Serializer
        private string _machineName;
        private int _processorCount;
        /// <summary>
        /// Value of Environment.TickCount sampled together with _localSystemTimeStamp; it is a
        /// signed int that wraps, and IsPlausibleChange relies on the two being taken at nearly the
        /// same instant.
        /// </summary>
        private int _startupTime;
        private string _processorId;
        private string _diskId;
        private int _diskPowerOnHours;
        private DateTimeOffset _localSystemTimeStamp;

        public RegisterEnvironmentV6() { }
        /// <summary>
        /// Field-by-field copy; values go straight into the fields, so InvalidateSignature is not
        /// called on the new instance.
        /// </summary>
        public RegisterEnvironmentV6(RegisterEnvironmentV6 environment) {
            if (environment == null) {
                throw new ArgumentNullException("environment");
            }

            _machineName = environment._machineName;
            _processorCount = environment._processorCount;
            _startupTime = environment._startupTime;
            _processorId = environment._processorId;
            _diskId = environment._diskId;
            _diskPowerOnHours = environment._diskPowerOnHours;
            _localSystemTimeStamp = environment._localSystemTimeStamp;
        }
        
        /// <summary>
        /// Takes over the seven values through the V5 type's public properties; the V4 and V3
        /// constructors below map the same seven values the same way.
        /// </summary>
        public RegisterEnvironmentV6(MELTARO.DALDEVEX.FileLayer.V5.RegisterEnvironmentV5 environment) {
            if (environment == null) {
                throw new ArgumentNullException("environment");
            }

            _machineName = environment.MachineName;
            _processorCount = environment.ProcessorCount;
            _startupTime = environment.StartupTime;
            _processorId = environment.ProcessorId;
            _diskId = environment.DiskId;
            _diskPowerOnHours = environment.DiskPowerOnHours;
            _localSystemTimeStamp = environment.LocalSystemTimeStamp;
        }

        public RegisterEnvironmentV6(V4.RegisterEnvironmentV4 environment) {
            if (environment == null) {
                throw new ArgumentNullException("environment");
            }

            _machineName = environment.MachineName;
            _processorCount = environment.ProcessorCount;
            _startupTime = environment.StartupTime;
            _processorId = environment.ProcessorId;
            _diskId = environment.DiskId;
            _diskPowerOnHours = environment.DiskPowerOnHours;
            _localSystemTimeStamp = environment.LocalSystemTimeStamp;
        }

        public RegisterEnvironmentV6(V3.RegisterEnvironmentV3 environment) {
            if (environment == null) {
                throw new ArgumentNullException("environment");
            }

            _machineName = environment.MachineName;
            _diskId = environment.DiskId;
            _diskPowerOnHours = environment.DiskPowerOnHours;
            _localSystemTimeStamp = environment.LocalSystemTimeStamp;
            _processorCount = environment.ProcessorCount;
            _processorId = environment.ProcessorId;
            _startupTime = environment.StartupTime;
        }

        /// <summary>
        /// Each setter stores the value and then calls InvalidateSignature from SignedBase, so any
        /// change made through a property reaches the signing logic.
        /// </summary>
        public DateTimeOffset LocalSystemTimeStamp {
            get { return _localSystemTimeStamp; }
            set { _localSystemTimeStamp = value; InvalidateSignature(); }
        }

        public int DiskPowerOnHours {
            get { return _diskPowerOnHours; }
            set { _diskPowerOnHours = value; InvalidateSignature(); }
        }

        public string DiskId {
            get { return _diskId; }
            set { _diskId = value; InvalidateSignature(); }
        }

        public string ProcessorId {
            get { return _processorId; }
            set { _processorId = value; InvalidateSignature(); }
        }

        public int StartupTime {
            get { return _startupTime; }
            set { _startupTime = value; InvalidateSignature(); }
        }

        public int ProcessorCount {
            get { return _processorCount; }
            set { _processorCount = value; InvalidateSignature(); }
        }

        public string MachineName {
            get { return _machineName; }
            set { _machineName = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Picks the Linux or Windows helper assembly by OSVersion.Platform, with Unix and MacOSX
        /// both taking the Linux path, and invokes its static parameterless ReadSystemEnvironment
        /// method by reflection. Assembly.Load and GetType with throwOnError true throw if the
        /// assembly or the type is missing; the type name is matched case-insensitively. A result
        /// that is not a Dictionary&lt;string, object&gt; fails the cast with InvalidCastException.
        /// </summary>
        public static RegisterEnvironmentV6 ReadCurrentEnvironment() {
            Type systemEnvironment;
            switch (Environment.OSVersion.Platform) {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    var linux = Assembly.Load("Linux");
                    systemEnvironment = linux.GetType("Universal.Linux.SystemEnvironment", true, true);
                    break;
                default:
                    var windows = Assembly.Load("Windows");
                    systemEnvironment = windows.GetType("Universal.Windows.SystemEnvironment", true, true);
                    break;
            }

            MethodInfo func = systemEnvironment.GetMethod("ReadSystemEnvironment");
            object r = func.Invoke(null, new object[] {});
            var environment = (Dictionary<string, object>) r;

            // retrieve system time

            DateTimeOffset tsStart = DateTimeOffset.Now;
            int startupTime = 0;

            // Starting at 999 forces at least one pass. Each pass samples the clock and the tick
            // counter back to back and repeats while that took more than 100 ms. The stored
            // timestamp and startup time therefore describe nearly the same moment, which
            // IsPlausibleChange needs to predict one from the other.
            long delay = 999;
            while (delay > 100) {
                var sw = new Stopwatch();
                sw.Start();
                tsStart = DateTimeOffset.Now;
                startupTime = Environment.TickCount;
                sw.Stop();
                delay = sw.ElapsedMilliseconds;
                if (delay > 100) {
                    Console.WriteLine("MeasureTime was: " + delay);
                }
            }

            // Keys missing from the helper's dictionary become 0 for ints and an empty string for
            // strings, through the Extract helpers.
            RegisterEnvironmentV6 rvalue = new RegisterEnvironmentV6 {
                _processorCount = ExtractInt(environment, "ProcessorCount"),
                _machineName = ExtractString(environment, "MachineName"),
                _processorId = ExtractString(environment, "ProcessorId"),
                _diskId = ExtractString(environment, "DiskId"),
                _diskPowerOnHours = ExtractInt(environment, "DiskPowerOnHours"),
                _localSystemTimeStamp = tsStart,
                _startupTime = startupTime
            };

            return rvalue;
        }

        /// <summary>
        /// Returns an empty string when the tag is absent, but null when it is present with a
        /// non-string value, because of the as cast.
        /// </summary>
        private static string ExtractString(Dictionary<string, object> environment, string tag) {

            object s;
            if (environment.TryGetValue(tag, out s)) {
                return s as string;
            }
            return "";
        }

        /// <summary>
        /// Returns 0 when the tag is absent or its value is not a boxed int; a boxed long, for
        /// instance, also yields 0.
        /// </summary>
        private static int ExtractInt(Dictionary<string, object> environment, string tag) {

            object s;
            if (environment.TryGetValue(tag, out s)) {
                if (s is int) {
                    return (int)s;
                }
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// Returns an empty dictionary when nothing looks suspicious; otherwise each key is an
        /// event code and its value a readable detail. Exactly one of three timing branches runs:
        /// the power-off gap on an initial check, a restart when the tick count went down, or
        /// tick-versus-clock drift otherwise. The disk and CPU checks then run in every case.
        /// </summary>
        public static Dictionary<string, string> IsPlausibleChange(RegisterEnvironmentV6 old, RegisterEnvironmentV6 current, bool isInitial) {
            if (old == null) {
                throw new ArgumentNullException("old");
            }
            if (current == null) {
                throw new ArgumentNullException("current");
            }

            var rvalue = new Dictionary<string, string>();

            if (isInitial) {
                // DateTimeOffset.MinValue marks an old snapshot whose timestamp was never set, so
                // no offline gap is computed from it. Example: timestamps eight days apart exceed
                // the seven-day level and add ENVCHANGE_POWEROFF with the difference as text.
                if (old.LocalSystemTimeStamp != DateTimeOffset.MinValue) {
                    var diff = current.LocalSystemTimeStamp - old.LocalSystemTimeStamp;
                    if (diff > OfflineTimeWarningLevel) {
                        rvalue.Add("ENVCHANGE_POWEROFF", diff.ToString());
                    }
                }
            }
            else if (old.StartupTime > current.StartupTime && (old.StartupTime <= 0 || current.StartupTime >= 0)) {
                // Reached when the tick count fell, except when old is positive and current
                // negative, which is read as the counter wrapping. Example: old 5000 and current
                // 1200 count as a restart. Old 2,000,000,000 and current -2,000,000,000 fail the
                // second test and fall through to the drift check.
                rvalue.Add("ENVCHANGE_RESTART", "");
            }
            else {
                // Check for manipulation of the system timer

                var diff = current.LocalSystemTimeStamp - old.LocalSystemTimeStamp;
                // Predicts the current tick count by adding the elapsed wall-clock milliseconds to
                // the old count in 64-bit math, then truncates unchecked to int so the prediction
                // wraps the way the counter does. Example: old ST 10,000 and timestamps 60,500 ms
                // apart predict 70,500. An actual 70,000 gives a deviation of 500, under the
                // 60,000 ms limit, so nothing is added.
                var expectedStartupTime = unchecked((int)(old.StartupTime + (long)diff.TotalMilliseconds)); // the tick counter wraps
                var timeDeviation = Math.Abs(current.StartupTime - expectedStartupTime);

                if (timeDeviation > TimeDeviationWarningLevel.TotalMilliseconds) {
                    // The detail collects both timestamps in round-trip format, both tick counts,
                    // the elapsed time, the prediction and the deviation, separated by semicolons.
                    var detail = new StringBuilder();
                    detail.Append("OldTS=" + old.LocalSystemTimeStamp.ToString("o"));
                    detail.Append(";NewTS=" + current.LocalSystemTimeStamp.ToString("o"));
                    detail.Append(";OldST=" + old.StartupTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    detail.Append(";NewST=" + current.StartupTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    detail.Append(";DiffTS=" + diff.ToString());
                    detail.Append(";ExpectedST=" + expectedStartupTime);
                    detail.Append(";Deviation=" + timeDeviation);

                    rvalue.Add("ENVCHANGE_SYSTIME", detail.ToString());
                }
            }

            // Reported only when the old id is non-blank, so an earlier reading without a disk id
            // never triggers ENVCHANGE_HARDDISK. The string comparison is ordinal, so a difference
            // in case alone also counts as a change.
            if (old.DiskId != current.DiskId && !string.IsNullOrWhiteSpace(old.DiskId)) {
                rvalue.Add("ENVCHANGE_HARDDISK", "From " + old.DiskId + " to " + current.DiskId);
            }

            if (old.ProcessorId != current.ProcessorId && !string.IsNullOrWhiteSpace(old.ProcessorId)) {
                rvalue.Add("ENVCHANGE_CPU", "From " + old.ProcessorId + " to " + current.ProcessorId);
            }

            return rvalue;
        }

        /// <summary>
        /// Concatenates the fields in a fixed order for the signing base class; int fields are
        /// widened to decimal before conversion. Reordering the fields or changing a conversion
        /// changes the bytes produced for identical values.
        /// </summary>
        protected override byte[] HashData {
            get {
                List<byte> fields = new List<byte>();
                
                fields.AddRange(_machineName.ByteConvert());
                fields.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)_processorCount));
                fields.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)_startupTime));
                fields.AddRange(_processorId.ByteConvert());
                fields.AddRange(_diskId.ByteConvert());
                fields.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)_diskPowerOnHours));
                fields.AddRange(Universal.Common.Serialization.Utils.ByteConvert(_localSystemTimeStamp));

                return fields.ToArray();
            }
        }

        #region Serializer

        /// <summary>
        /// Writes the two marker bytes and then the seven fields in the same order Deserialize
        /// reads them back.
        /// </summary>
        public void Serialize(Stream stream) {
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }

            stream.WriteByte(MagicBytes.RegisterEnviromentV41);
            stream.WriteByte(MagicBytes.RegisterEnviromentV42);

            stream.WriteClass(_machineName);
            stream.WriteStruct(_processorCount);
            stream.WriteStruct(_startupTime);
            stream.WriteClass(_processorId);
            stream.WriteClass(_diskId);
            stream.WriteStruct(_diskPowerOnHours);
            stream.WriteStruct(_localSystemTimeStamp);
        }

        public static RegisterEnvironmentV6 Deserialize(Stream stream) {
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }

            // Each marker byte is checked twice. A negative ReadByte result means end of stream
            // (messages #0 and #2), and a mismatching value gives #1 or #3. Both cases throw
            // InvalidOperationException before any field is read.
            var magic = stream.ReadByte();
            if (magic < 0) {
                throw new InvalidOperationException("Magic Bytes expected #0");
            }
            if (magic != MagicBytes.RegisterEnviromentV41) {
                throw new InvalidOperationException("Magic Bytes expected #1");
            }

            magic = stream.ReadByte();
            if (magic < 0) {
                throw new InvalidOperationException("Magic Bytes expected #2");
            }
            if (magic != MagicBytes.RegisterEnviromentV42) {
                throw new InvalidOperationException("Magic Bytes expected #3");
            }
            
            // Fields are read in the order Serialize writes them and assigned directly, so
            // building the object this way does not call InvalidateSignature.
            RegisterEnvironmentV6 rvalue = new RegisterEnvironmentV6 {
                _machineName = stream.Read<string>(),
                _processorCount = stream.Read<int>(),
                _startupTime = stream.Read<int>(),
                _processorId = stream.Read<string>(),
                _diskId = stream.Read<string>(),
                _diskPowerOnHours = stream.Read<int>(),
                _localSystemTimeStamp = stream.Read<DateTimeOffset>()
            };
            return rvalue;
        }
        #endregion
    }
}
