/*
 * Holds a signed snapshot of the host machine that can be read live, compared with an earlier
 * snapshot, and written to or read from a stream. GetCurrentEnvironment loads a platform helper
 * assembly by reflection, reads its dictionary of values, and pairs a wall-clock timestamp with
 * Environment.TickCount taken in one short window. IsPlausibleChange uses that pair to spot clock
 * changes and restarts, and also checks for disk or processor swaps. HashData and Serialize both
 * walk the seven fields in one fixed order, and Deserialize must read them back in that same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Universal.Common.Serialization;

namespace MELTARO.DALDEVEX.FileLayer.V4
{
    [Obsolete]
    public class RegisterEnvironmentV4 : Universal.Crypto.SignedBase
    {
        #region privat members

        /// <summary>
        /// Property setters change these fields and invalidate the signature, while the
        /// constructors, GetCurrentEnvironment and Deserialize assign them directly without that
        /// call.
        /// </summary>
        private string _machineName;
        private int _processorCount;
        /// <summary>
        /// Holds the value of Environment.TickCount when the snapshot was taken, not a date; that
        /// counter wraps to negative values after roughly 24.9 days of uptime.
        /// </summary>
        private int _startupTime;
        private string _processorId;
        private string _diskId;
        private int _diskPowerOnHours;
        /// <summary>
        /// Wall-clock time read in the same measured window as the tick count.
        /// </summary>
        private DateTimeOffset _localSystemTimeStamp;

        #endregion

        #region constructors

        /// <summary>
        /// Leaves every field at its default: null strings, zero counts and
        /// DateTimeOffset.MinValue, which IsPlausibleChange treats as having no earlier timestamp.
        /// </summary>
        public RegisterEnvironmentV4()
        {
            //empty
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="environment">Environment to copy</param>
        public RegisterEnvironmentV4(RegisterEnvironmentV4 environment)
        {
            // Copies only the seven fields of this class; whatever the SignedBase part holds is
            // not copied here.
            _machineName = environment._machineName;
            _processorCount = environment._processorCount;
            _startupTime = environment._startupTime;
            _processorId = environment._processorId;
            _diskId = environment._diskId;
            _diskPowerOnHours =environment._diskPowerOnHours;
            _localSystemTimeStamp = environment._localSystemTimeStamp;
        }

        public RegisterEnvironmentV4(MELTARO.DALDEVEX.FileLayer.V3.RegisterEnvironmentV3 environment)
        {
            // Builds a V4 snapshot from a V3 one by reading its seven properties, with no value
            // changed on the way.
            _machineName = environment.MachineName;
            _diskId = environment.DiskId;
            _diskPowerOnHours = environment.DiskPowerOnHours;
            _localSystemTimeStamp = environment.LocalSystemTimeStamp;
            _processorCount = environment.ProcessorCount;
            _processorId = environment.ProcessorId;
            _startupTime = environment.StartupTime;
        }

        #endregion

        #region R/W-Properties

        /// <summary>
        /// System time
        /// </summary>
        public DateTimeOffset LocalSystemTimeStamp
        {
            get { return _localSystemTimeStamp; }
            // Each setter stores the value and then calls InvalidateSignature, so any change made
            // through a property passes through the base class's invalidation.
            set { _localSystemTimeStamp = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Operating hours of the hard disk
        /// </summary>
        public int DiskPowerOnHours
        {
            get { return _diskPowerOnHours; }
            set { _diskPowerOnHours = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Internal device id of the disk
        /// </summary>
        public string DiskId
        {
            get { return _diskId; }
            set { _diskId = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Processor id
        /// </summary>
        public string ProcessorId
        {
            get { return _processorId; }
            set { _processorId = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Startup time
        /// </summary>
        public int StartupTime
        {
            get { return _startupTime; }
            set { _startupTime = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Processor count
        /// </summary>
        public int ProcessorCount
        {
            get { return _processorCount; }
            set { _processorCount = value; InvalidateSignature(); }
        }

        /// <summary>
        /// Machine name
        /// </summary>
        public string MachineName
        {
            get { return _machineName ; }
            set { _machineName  = value; InvalidateSignature(); }
        }
        #endregion

        #region Environment-Reading

        /// <summary>
        /// Reads the current information into a RegisterEnvironment
        /// </summary>
        /// <returns></returns>
        public static RegisterEnvironmentV4 GetCurrentEnvironment()
        {
            Type t;
            var osVersion = Environment.OSVersion;
            var platform = osVersion.Platform;
            // Unix and MacOSX load the assembly named Linux, and every other platform ID,
            // including unknown ones through default, loads Windows. GetType is called with
            // throwOnError and ignoreCase both true, so a missing type throws instead of returning
            // null.
            switch (platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    var linux = System.Reflection.Assembly.Load("Linux");
                    t = linux.GetType("Universal.Linux.SystemEnvironment", true, true);
                    break;
                case PlatformID.Xbox:
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.WinCE:
                default:
                    var windows = System.Reflection.Assembly.Load("Windows");
                    t = windows.GetType("Universal.Windows.SystemEnvironment", true, true);
                    break;
            }

            // ReadSystemEnvironment is looked up by name and invoked as a static method with no
            // arguments. Its result must be a Dictionary<string, object>, or the cast below throws
            // InvalidCastException.
            System.Reflection.MethodInfo method = t.GetMethod("ReadSystemEnvironment");
            object result = method.Invoke(null, new object[0]);


            var matrix = (Dictionary<string, object>)result;

            // measure time and start time
            DateTimeOffset LocalSystemTimeStamp = DateTimeOffset.Now;
            int StartupTime = 0;
            // Starting above 100 forces the loop body to run at least once.
            long measureTime = 999;
            // Repeats until reading DateTimeOffset.Now and Environment.TickCount together took at
            // most 100 ms, so the two values describe nearly the same instant, which
            // IsPlausibleChange relies on. There is no retry limit, and each slow attempt is
            // reported on the console.
            while (measureTime > 100 )
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                LocalSystemTimeStamp = DateTimeOffset.Now;
                StartupTime = Environment.TickCount;
                sw.Stop();
                measureTime = sw.ElapsedMilliseconds;
                if (measureTime > 100)
                {
                    Console.WriteLine("MeasureTime was: " + measureTime);
                }
            }

            // get environment-values
            RegisterEnvironmentV4 envirinment = new RegisterEnvironmentV4()
            {
                _processorCount = ExtractInt(matrix, "ProcessorCount"),
                _machineName = ExtractString(matrix, "MachineName"),
                _processorId = ExtractString(matrix, "ProcessorId"),
                _diskId = ExtractString(matrix, "DiskId"),
                _diskPowerOnHours = ExtractInt(matrix, "DiskPowerOnHours"),
                _localSystemTimeStamp = LocalSystemTimeStamp,
                _startupTime = StartupTime
            };
            return envirinment;
        }

        /// <summary>
        /// Returns "" when the key is missing, but null when the value exists and is not a string.
        /// </summary>
        private static string ExtractString(Dictionary<string, object> environment, string tag)
        {
            object val;
            return environment.TryGetValue(tag, out val) ? val as string : "";
        }

        /// <summary>
        /// Only a boxed int is accepted; a missing key or any other type, such as a boxed long,
        /// yields 0.
        /// </summary>
        private static int ExtractInt(Dictionary<string, object> environment, string tag)
        {
            object val;
            if (environment.TryGetValue(tag, out val))
                return val is int ? (int)val : 0;
            return 0;
        }

        #endregion

        #region Environment-Checking
        /// <summary>
        /// Thresholds for IsPlausibleChange: more than 7 days between snapshots on the initial
        /// check, or more than 60,000 ms of drift between the tick counter and wall-clock time
        /// otherwise.
        /// </summary>
        private static readonly TimeSpan OfflineTimeWarningLevel=TimeSpan.FromDays(7);
        private static readonly TimeSpan TimeDeviationWarningLevel = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Returns finding codes mapped to detail text, and an empty dictionary means nothing was
        /// found. With isInitial true only the offline gap is checked; otherwise clock drift and
        /// restarts are checked. Disk and processor changes are checked in both cases. Each key is
        /// added at most once, so Add never meets a duplicate.
        /// </summary>
        public static Dictionary<string, string> IsPlausibleChange(RegisterEnvironmentV4 old, RegisterEnvironmentV4 current, bool isInitial)
        {
            var results = new Dictionary<string, string>();

            if (isInitial)
            {
                // DateTimeOffset.MinValue marks an old snapshot without a timestamp, so no gap is
                // measured. Example: old at day 1 noon and current at day 9 noon give 8 days,
                // which is above 7, so ENVCHANGE_POWEROFF carries "8.00:00:00". A negative gap is
                // never flagged here.
                if (old.LocalSystemTimeStamp != DateTimeOffset.MinValue)
                {
                    var offline = current.LocalSystemTimeStamp - old.LocalSystemTimeStamp;
                    if (offline > OfflineTimeWarningLevel)
                        results.Add("ENVCHANGE_POWEROFF", offline.ToString());
                }
            }
            else
            {
                // The expected tick count is the old count plus the elapsed wall-clock
                // milliseconds, cast back to int without overflow checks. Example: old 1,000,000
                // and 10 minutes later expects 1,600,000; a current count of 1,700,000 deviates by
                // 100,000 ms, which is above 60,000, so ENVCHANGE_SYSTIME is added.
                var difftime = current.LocalSystemTimeStamp - old.LocalSystemTimeStamp;
                var expectStartUp = unchecked((int)(old.StartupTime + (long)difftime.TotalMilliseconds)); // the tick counter wraps
                var deviation = Math.Abs(current.StartupTime - expectStartUp);
                if (deviation > TimeDeviationWarningLevel.TotalMilliseconds)
                {
                    // The detail text lists the inputs as key=value pairs separated by semicolons,
                    // with round-trip "o" timestamps and invariant-culture tick counts.
                    var sb = new StringBuilder();
                    sb.Append("OldTS=");
                    sb.Append(old.LocalSystemTimeStamp.ToString("o"));
                    sb.Append(";NewTS=");
                    sb.Append(current.LocalSystemTimeStamp.ToString("o"));
                    sb.Append(";OldST=");
                    sb.Append(old.StartupTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(";NewST=");
                    sb.Append(current.StartupTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(";DiffTS=");
                    sb.Append(difftime.ToString());
                    sb.Append(";ExpectedST=");
                    sb.Append(expectStartUp);
                    sb.Append(";Deviation=");
                    sb.Append(deviation);
                    results.Add("ENVCHANGE_SYSTIME", sb.ToString());
                }

                //the old StartUpTime is greater than the new StartUpTime, that means there was a system restart in between
                if (old.StartupTime > current.StartupTime)
                {
                    // A count that went from positive to negative is taken as the tick counter
                    // wrapping, not as a restart. Example: old 2,000,000,000 and new
                    // -2,000,000,000 adds nothing, while old 500,000 and new 20,000 adds
                    // ENVCHANGE_RESTART with empty detail.
                    if (!(old.StartupTime > 0 && current.StartupTime < 0))
                    {
                        results.Add("ENVCHANGE_RESTART", "");
                    }
                }

            }

            // The comparison is ordinal, and a blank old value never counts as a change. So the
            // first snapshot that fills the disk ID is not reported, while a filled old value
            // against a blank or null new one is.
            if (old.DiskId != current.DiskId && !string.IsNullOrWhiteSpace(old.DiskId))
                results.Add("ENVCHANGE_HARDDISK", "From " + old.DiskId + " to " + current.DiskId);

            // Same rule as the disk check, applied to the processor ID.
            if (old.ProcessorId != current.ProcessorId && !string.IsNullOrWhiteSpace(old.ProcessorId))
                results.Add("ENVCHANGE_CPU", "From " + old.ProcessorId + " to " + current.ProcessorId);

            return results;
        }

        #endregion

        #region signature overhead

        /// <summary>
        /// Builds the bytes fed to the signature: machine name, processor count, tick count,
        /// processor ID, disk ID, power-on hours and timestamp, in that order, with each int
        /// widened to decimal before ByteConvert. Changing the order or a conversion changes the
        /// hashed bytes, so signatures computed over the former layout would not match.
        /// </summary>
        protected override byte[] HashData
        {
            get
            {

                List<byte> b = new List<byte>();

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert(this._machineName));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)_processorCount));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)_startupTime));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert(_processorId));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert(_diskId));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert((decimal)_diskPowerOnHours));

                b.AddRange(Universal.Common.Serialization.Utils.ByteConvert(_localSystemTimeStamp));

                return b.ToArray();
            }
        }
        #endregion

        #region  Serialization-Deserialization
        /// <summary>
        /// Writes two magic bytes, then the fields in the same order as HashData, but the ints go
        /// out as structs rather than decimals. Deserialize must read exactly this sequence, and no
        /// signature data is written here.
        /// </summary>
        public void Serialize(System.IO.Stream stream)
        {
            stream.WriteByte(MagicBytes.RegisterEnviromentV41);
            stream.WriteByte(MagicBytes.RegisterEnviromentV42);
            Universal.Common.Serialization.Utils.WriteClass(stream, _machineName);
            Universal.Common.Serialization.Utils.WriteStruct(stream, _processorCount);
            Universal.Common.Serialization.Utils.WriteStruct(stream, _startupTime);
            Universal.Common.Serialization.Utils.WriteClass(stream, _processorId);
            Universal.Common.Serialization.Utils.WriteClass(stream, _diskId);
            Universal.Common.Serialization.Utils.WriteStruct(stream, _diskPowerOnHours);
            Universal.Common.Serialization.Utils.WriteStruct(stream, _localSystemTimeStamp);
        }

        public static RegisterEnvironmentV4 Deserialize(System.IO.Stream stream)
        {
            // ReadByte returns -1 at end of stream, so the messages separate a short stream (#0,
            // #2) from a wrong first or second byte (#1, #3).
            int b = stream.ReadByte();
            if (b < 0)
                throw new System.InvalidOperationException("Magic Bytes expected #0");
            if (b != MagicBytes.RegisterEnviromentV41)
                throw new System.InvalidOperationException("Magic Bytes expected #1");

            b = stream.ReadByte();
            if (b < 0)
                throw new System.InvalidOperationException("Magic Bytes expected #2");
            if (b != MagicBytes.RegisterEnviromentV42)
                throw new System.InvalidOperationException("Magic Bytes expected #3");

            // Initializer members run in textual order, which keeps the reads aligned with
            // Serialize. Fields are set directly, so InvalidateSignature is not called.
            return new RegisterEnvironmentV4()
                {
                    _machineName = Universal.Common.Serialization.Utils.Read<string>(stream), //machineName
                    _processorCount = Universal.Common.Serialization.Utils.Read<int>(stream), //processorCount
                    _startupTime = Universal.Common.Serialization.Utils.Read<int>(stream),//startupTime
                    _processorId = Universal.Common.Serialization.Utils.Read<string>(stream),//processorId
                    _diskId = Universal.Common.Serialization.Utils.Read<string>(stream), //diskId
                    _diskPowerOnHours = Universal.Common.Serialization.Utils.Read<int>(stream),//diskPowerOnHours
                    _localSystemTimeStamp = Universal.Common.Serialization.Utils.Read<DateTimeOffset>(stream), //localsystemtimeStamp
                };
        }
        #endregion
    }
}
