/*
 * Captures a machine's hardware and clock snapshot, checks two snapshots for suspicious changes,
 * and writes and reads the snapshot in a binary form. GetCurrentEnvironment loads a platform
 * assembly by name and calls its ReadSystemEnvironment through reflection. It pairs the returned
 * values with a timestamp and a tick count taken together. IsPlausibleChange compares an older
 * snapshot with a newer one and returns warning codes mapped to detail text. Every property setter
 * calls InvalidateSignature, while the constructors, the factory and Deserialize assign fields
 * directly. HashData and Serialize both walk the seven fields in one fixed order, and Deserialize
 * must read them back in that same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V5
{
    [Obsolete]
    public class RegisterEnvironmentV5 : SignedBase
    {
        private string _machineName;
        private int _processorCount;
        private int _startupTime;
        private string _processorId;
        private string _diskId;
        private int _diskPowerOnHours;
        private DateTimeOffset _localSystemTimeStamp;

        public RegisterEnvironmentV5()
        {
        }
        /// <summary>
        /// Copies all seven field values from another instance directly into the fields, so
        /// InvalidateSignature is not called here.
        /// </summary>
        public RegisterEnvironmentV5(RegisterEnvironmentV5 environment)
        {
            this._machineName = environment._machineName;
            this._processorCount = environment._processorCount;
            this._startupTime = environment._startupTime;
            this._processorId = environment._processorId;
            this._diskId = environment._diskId;
            this._diskPowerOnHours = environment._diskPowerOnHours;
            this._localSystemTimeStamp = environment._localSystemTimeStamp;
        }
        /// <summary>
        /// Upgrades a V4 snapshot by copying its seven public values into the matching fields; the
        /// V3 constructor below does the same from the V3 type, also without calling
        /// InvalidateSignature.
        /// </summary>
        public RegisterEnvironmentV5(MELTARO.DALDEVEX.FileLayer.V4.RegisterEnvironmentV4 environment)
        {
            _machineName = environment.MachineName;
            _processorCount = environment.ProcessorCount;
            _startupTime = environment.StartupTime;
            _processorId = environment.ProcessorId;
            _diskId = environment.DiskId;
            _diskPowerOnHours = environment.DiskPowerOnHours;
            _localSystemTimeStamp = environment.LocalSystemTimeStamp;
        }
        public RegisterEnvironmentV5(MELTARO.DALDEVEX.FileLayer.V3.RegisterEnvironmentV3 environment)
        {
            _machineName = environment.MachineName;
            _diskId = environment.DiskId;
            _diskPowerOnHours = environment.DiskPowerOnHours;
            _localSystemTimeStamp = environment.LocalSystemTimeStamp;
            _processorCount = environment.ProcessorCount;
            _processorId = environment.ProcessorId;
            _startupTime = environment.StartupTime;
        }

        public DateTimeOffset LocalSystemTimeStamp
        {
            get { return _localSystemTimeStamp; }
            set { _localSystemTimeStamp = value; InvalidateSignature(); }
        }

        public int DiskPowerOnHours
        {
            get { return _diskPowerOnHours; }
            set { _diskPowerOnHours = value; InvalidateSignature(); }
        }

        public string DiskId
        {
            get { return _diskId; }
            set { _diskId = value; InvalidateSignature(); }
        }

        public string ProcessorId
        {
            get { return _processorId; }
            set { _processorId = value; InvalidateSignature(); }
        }

        public int StartupTime
        {
            get { return _startupTime; }
            set { _startupTime = value; InvalidateSignature(); }
        }

        public int ProcessorCount
        {
            get { return _processorCount; }
            set { _processorCount = value; InvalidateSignature(); }
        }

        public string MachineName
        {
            get { return _machineName; }
            set { _machineName = value; InvalidateSignature(); }
        }

        /// <summary>
        /// MacOSX and Unix select the Linux assembly, and every other platform falls to the Windows
        /// one. GetType is called with throwOnError true, so a missing type throws instead of
        /// returning null. It is also called with ignoreCase true, so the type name matches
        /// regardless of case.
        /// </summary>
        public static RegisterEnvironmentV5 GetCurrentEnvironment()
        {
            Type deviceInfoClass;
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.MacOSX:
                case PlatformID.Unix:
                    Assembly asL = Assembly.Load("Linux");
                    deviceInfoClass = asL.GetType("Universal.Linux.SystemEnvironment", true, true);
                    break;
                default:
                    Assembly asW = Assembly.Load("Windows");
                    deviceInfoClass = asW.GetType("Universal.Windows.SystemEnvironment", true, true);
                    break;
            }
            // GetMethod finds a public method by name, and Invoke with a null target calls it as a
            // static method with no arguments. The result must be a Dictionary<string, object>, or
            // the cast throws InvalidCastException.
            MethodInfo methodInfo = deviceInfoClass.GetMethod("ReadSystemEnvironment");
            object retValue = methodInfo.Invoke(null, new object[] { });
            Dictionary<string, object> environment = (Dictionary<string, object>)retValue;
            DateTimeOffset dateTimeOffset = DateTimeOffset.Now;
            int tickCount = 0;
            // Starting at 999 forces at least one pass. The loop repeats until reading the clock
            // and the tick counter together takes at most 100 ms, so the stored timestamp and
            // StartupTime describe nearly the same instant. IsPlausibleChange predicts one from
            // the other, and a slow pair would show up there as a false time deviation.
            long measureTime = 999;
            while (measureTime > 100)
            {
                System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
                watch.Start();
                dateTimeOffset = DateTimeOffset.Now;
                tickCount = Environment.TickCount;
                watch.Stop();
                measureTime = watch.ElapsedMilliseconds;
                if (measureTime > 100)
                    Console.WriteLine("MeasureTime was: " + measureTime);
            }
            // Hardware values come from the dictionary through the helpers below, so a missing or
            // wrongly typed entry becomes "" or 0 instead of throwing.
            RegisterEnvironmentV5 rv = new RegisterEnvironmentV5
            {
                _processorCount = ExtractInt(environment, "ProcessorCount"),
                _machineName = ExtractString(environment, "MachineName"),
                _processorId = ExtractString(environment, "ProcessorId"),
                _diskId = ExtractString(environment, "DiskId"),
                _diskPowerOnHours = ExtractInt(environment, "DiskPowerOnHours"),
                _localSystemTimeStamp = dateTimeOffset,
                _startupTime = tickCount
            };
            return rv;
        }

        /// <summary>
        /// Returns "" when the tag is absent, but null when the tag is present with a non-string
        /// value, because of the as cast.
        /// </summary>
        private static string ExtractString(Dictionary<string, object> environment, string tag)
        {
            object val;
            if (environment.TryGetValue(tag, out val))
                return val as String;
            return "";
        }
        /// <summary>
        /// Only a boxed int counts: a boxed long, short or string stored under the tag returns 0,
        /// the same as a missing tag.
        /// </summary>
        private static int ExtractInt(Dictionary<string, object> environment, string tag)
        {
            object val;
            if (environment.TryGetValue(tag, out val))
            {
                if (val is int)
                    return (int)val;
                else
                    return 0;
            }
            return 0;
        }

        /// <summary>
        /// Thresholds used by IsPlausibleChange: a gap longer than 7 days between snapshots, and a
        /// clock-versus-ticks mismatch above 60,000 ms.
        /// </summary>
        private static readonly TimeSpan OfflineTimeWarningLevel = TimeSpan.FromDays(7);
        private static readonly TimeSpan TimeDeviationWarningLevel = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Each key is added at most once per call, so Dictionary.Add cannot hit a duplicate. With
        /// isInitial true, only the offline gap is checked, and only when the old timestamp was
        /// ever set (not MinValue). With isInitial false, the time deviation and restart checks run
        /// instead. The disk and CPU checks run in both cases.
        /// </summary>
        public static Dictionary<string, string> IsPlausibleChange(RegisterEnvironmentV5 old, RegisterEnvironmentV5 current, bool isInitial)
        {
            Dictionary<string, string> warnings = new Dictionary<string, string>();
            if (isInitial)
            {
                if (old.LocalSystemTimeStamp != DateTimeOffset.MinValue)
                {
                    TimeSpan deltaTS = current.LocalSystemTimeStamp - old.LocalSystemTimeStamp;
                    if (deltaTS > OfflineTimeWarningLevel)
                        warnings.Add("ENVCHANGE_POWEROFF", deltaTS.ToString());
                }
            }
            else
            {
                TimeSpan deltaTS2 = current.LocalSystemTimeStamp - old.LocalSystemTimeStamp;
                // Example: an old StartupTime of 1,000,000 and 30 s between timestamps give
                // expectedST 1,030,000, and a new StartupTime of 1,100,000 deviates by 70,000 ms
                // and is reported. The sum is formed as a long and cast unchecked: an old value of
                // 2,147,482,647 plus 5,000 ms gives -2,147,478,649.
                int expectedST = unchecked((int)(old.StartupTime + (long)deltaTS2.TotalMilliseconds)); // the tick counter wraps
                int deviation = Math.Abs(current.StartupTime - expectedST);
                if (deviation > TimeDeviationWarningLevel.TotalMilliseconds)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("OldTS=");
                    sb.Append(old.LocalSystemTimeStamp.ToString("o"));
                    sb.Append(";NewTS=");
                    sb.Append(current.LocalSystemTimeStamp.ToString("o"));
                    sb.Append(";OldST=");
                    sb.Append(old.StartupTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(";NewST=");
                    sb.Append(current.StartupTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(";DiffTS=");
                    sb.Append(deltaTS2.ToString());
                    sb.Append(";ExpectedST=");
                    sb.Append(expectedST);
                    sb.Append(";Deviation=");
                    sb.Append(deviation);
                    warnings.Add("ENVCHANGE_SYSTIME", sb.ToString());
                }

                // A smaller tick count than before is treated as a restart: an old value of 5,000
                // and a new one of 2,000 add ENVCHANGE_RESTART. The only exception is an old
                // positive value followed by a new negative one.
                if (old.StartupTime > current.StartupTime)
                {
                    if (old.StartupTime > 0 && current.StartupTime < 0)
                    {
                        // this is legacy behaviour, was used to determine whether the system was started
                        // dont report these cases.
                    }
                    else
                        warnings.Add("ENVCHANGE_RESTART", "");
                }
            }

            // An old id that is null, empty or whitespace suppresses the warning, so a snapshot
            // whose id came back "" never reports a change afterwards. The comparison is ordinal
            // and case-sensitive.
            if (old.DiskId != current.DiskId && !String.IsNullOrWhiteSpace(old.DiskId))
                warnings.Add("ENVCHANGE_HARDDISK", "From " + old.DiskId + " to " + current.DiskId);

            if (old.ProcessorId != current.ProcessorId && !String.IsNullOrWhiteSpace(old.ProcessorId))
                warnings.Add("ENVCHANGE_CPU", "From " + old.ProcessorId + " to " + current.ProcessorId);

            return warnings;
        }
        /// <summary>
        /// Concatenates each field's converted bytes in a fixed order, with the ints widened to
        /// decimal? first. Reordering or adding a field changes the produced bytes, so any hash
        /// taken over the earlier layout would no longer match.
        /// </summary>
        protected override byte[] HashData
        {
            get
            {
                List<byte> data = new List<byte>();
                data.AddRange(Utils.ByteConvert(_machineName));
                data.AddRange(Utils.ByteConvert((decimal?)_processorCount));
                data.AddRange(Utils.ByteConvert((decimal?)_startupTime));
                data.AddRange(Utils.ByteConvert(_processorId));
                data.AddRange(Utils.ByteConvert(_diskId));
                data.AddRange(Utils.ByteConvert((decimal?)_diskPowerOnHours));
                data.AddRange(Utils.ByteConvert((DateTimeOffset?)_localSystemTimeStamp));
                return data.ToArray();
            }
        }

        /// <summary>
        /// Writes the two marker bytes and then the seven fields, strings through WriteClass and
        /// values through WriteStruct; Deserialize depends on this exact order.
        /// </summary>
        public void Serialize(Stream stream)
        {
            stream.WriteByte(MagicBytes.RegisterEnviromentV41);
            stream.WriteByte(MagicBytes.RegisterEnviromentV42);
            Utils.WriteClass(stream, _machineName);
            Utils.WriteStruct(stream, _processorCount);
            Utils.WriteStruct(stream, _startupTime);
            Utils.WriteClass(stream, _processorId);
            Utils.WriteClass(stream, _diskId);
            Utils.WriteStruct(stream, _diskPowerOnHours);
            Utils.WriteStruct(stream, _localSystemTimeStamp);
        }
        public static RegisterEnvironmentV5 Deserialize(Stream stream)
        {
            // ReadByte returns -1 at end of stream, so a truncated stream and a wrong marker throw
            // with different messages (#0 and #2 versus #1 and #3).
            Int32 tmp = stream.ReadByte();
            if (tmp < 0)
                throw new InvalidOperationException("Magic Bytes expected #0");
            if (tmp != MagicBytes.RegisterEnviromentV41)
                throw new InvalidOperationException("Magic Bytes expected #1");
            tmp = stream.ReadByte();
            if (tmp < 0)
                throw new InvalidOperationException("Magic Bytes expected #2");
            if (tmp != MagicBytes.RegisterEnviromentV42)
                throw new InvalidOperationException("Magic Bytes expected #3");
            // Fields are read in the order Serialize writes them; assigning fields directly keeps
            // the setters, and so InvalidateSignature, out of loading.
            return new RegisterEnvironmentV5
            {
                _machineName = Utils.Read<String>(stream),
                _processorCount = Utils.Read<Int32>(stream),
                _startupTime = Utils.Read<Int32>(stream),
                _processorId = Utils.Read<String>(stream),
                _diskId = Utils.Read<String>(stream),
                _diskPowerOnHours = Utils.Read<Int32>(stream),
                _localSystemTimeStamp = Utils.Read<DateTimeOffset>(stream)
            };
        }
    }
}
