/*
 * Captures a snapshot of the machine a register runs on and derives from SignedBase, supplying its
 * bytes through HashData. The snapshot holds the machine name, processor and disk identifiers,
 * disk power-on hours, an OS string, a wall-clock timestamp and the tick count taken with it.
 * ReadCurrentEnvironment builds a snapshot by loading a platform assembly through reflection.
 * IsPlausibleChange compares a stored snapshot with a new one and returns coded warnings.
 * Constructors take values over from the V3 to V6 environment types, and Serialize and Deserialize
 * move the fields through a stream behind a two-byte marker in one fixed order.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V7
{
  public class RegisterEnvironmentV7 : SignedBase
  {
    /// <summary>
    /// Offline gap above which an initial check reports ENVCHANGE_POWEROFF; the comparison is
    /// strict, so a gap of exactly seven days raises nothing.
    /// </summary>
    private static readonly TimeSpan OfflineTimeWarningLevel = TimeSpan.FromDays(7);
    /// <summary>
    /// Allowed difference between the tick count seen and the one expected from elapsed wall-clock
    /// time; as milliseconds this is 60,000, and only a larger deviation is reported as
    /// ENVCHANGE_SYSTIME.
    /// </summary>
    private static readonly TimeSpan TimeDeviationWarningLevel = TimeSpan.FromMinutes(1);

    private string _machineName;
    private int _processorCount;
    /// <summary>
    /// Value of Environment.TickCount at capture, in milliseconds since the system started; it is
    /// an int, so it wraps to negative after about 24.9 days, which IsPlausibleChange has to allow
    /// for.
    /// </summary>
    private int _startupTime;
    private string _processorId;
    private string _diskId;
    private int _diskPowerOnHours;
    /// <summary>
    /// Wall-clock time read in the same timed sample as _startupTime, so the two can be compared
    /// across snapshots.
    /// </summary>
    private DateTimeOffset _localSystemTimeStamp;
    private string _osVersion;

    public RegisterEnvironmentV7()
    {
    }

    /// <summary>
    /// Copy constructor; it assigns the private fields directly, so InvalidateSignature is not
    /// called for the new instance.
    /// </summary>
    public RegisterEnvironmentV7(RegisterEnvironmentV7 environment)
    {
      if (environment == null) throw new ArgumentNullException("environment");
      this._machineName = environment._machineName;
      this._processorCount = environment._processorCount;
      this._startupTime = environment._startupTime;
      this._processorId = environment._processorId;
      this._diskId = environment._diskId;
      this._diskPowerOnHours = environment._diskPowerOnHours;
      this._localSystemTimeStamp = environment._localSystemTimeStamp;
      this._osVersion = environment._osVersion;
    }

    /// <summary>
    /// The V6, V5 and V4 upgrade constructors copy seven values; no OS version is taken over, so
    /// _osVersion stays null.
    /// </summary>
    public RegisterEnvironmentV7(V6.RegisterEnvironmentV6 environment)
    {
      if (environment == null) throw new ArgumentNullException("environment");
      this._machineName = environment.MachineName;
      this._processorCount = environment.ProcessorCount;
      this._startupTime = environment.StartupTime;
      this._processorId = environment.ProcessorId;
      this._diskId = environment.DiskId;
      this._diskPowerOnHours = environment.DiskPowerOnHours;
      this._localSystemTimeStamp = environment.LocalSystemTimeStamp;
    }

    public RegisterEnvironmentV7(V5.RegisterEnvironmentV5 environment)
    {
      if (environment == null) throw new ArgumentNullException("environment");
      this._machineName = environment.MachineName;
      this._processorCount = environment.ProcessorCount;
      this._startupTime = environment.StartupTime;
      this._processorId = environment.ProcessorId;
      this._diskId = environment.DiskId;
      this._diskPowerOnHours = environment.DiskPowerOnHours;
      this._localSystemTimeStamp = environment.LocalSystemTimeStamp;
    }

    public RegisterEnvironmentV7(V4.RegisterEnvironmentV4 environment)
    {
      if (environment == null) throw new ArgumentNullException("environment");
      this._machineName = environment.MachineName;
      this._processorCount = environment.ProcessorCount;
      this._startupTime = environment.StartupTime;
      this._processorId = environment.ProcessorId;
      this._diskId = environment.DiskId;
      this._diskPowerOnHours = environment.DiskPowerOnHours;
      this._localSystemTimeStamp = environment.LocalSystemTimeStamp;
    }
    /// <summary>
    /// Same copy for V3 in a different assignment order, again leaving _osVersion null.
    /// </summary>
    public RegisterEnvironmentV7(V3.RegisterEnvironmentV3 environment)
    {
      if (environment == null) throw new ArgumentNullException("environment");
      this._machineName = environment.MachineName;
      this._diskId = environment.DiskId;
      this._diskPowerOnHours = environment.DiskPowerOnHours;
      this._localSystemTimeStamp = environment.LocalSystemTimeStamp;
      this._processorCount = environment.ProcessorCount;
      this._processorId = environment.ProcessorId;
      this._startupTime = environment.StartupTime;
    }

    /// <summary>
    /// Each public setter below stores its value and then calls InvalidateSignature, so no field
    /// changes through a property without that call.
    /// </summary>
    public DateTimeOffset LocalSystemTimeStamp
    {
      get { return _localSystemTimeStamp; }
      set
      {
        _localSystemTimeStamp = value;
        InvalidateSignature();
      }
    }

    public int DiskPowerOnHours
    {
      get { return _diskPowerOnHours; }
      set
      {
        _diskPowerOnHours = value;
        InvalidateSignature();
      }
    }

    public string DiskId
    {
      get { return _diskId; }
      set
      {
        _diskId = value;
        InvalidateSignature();
      }
    }

    public string ProcessorId
    {
      get { return _processorId; }
      set
      {
        _processorId = value;
        InvalidateSignature();
      }
    }

    public int StartupTime
    {
      get { return _startupTime; }
      set
      {
        _startupTime = value;
        InvalidateSignature();
      }
    }

    public int ProcessorCount
    {
      get { return _processorCount; }
      set
      {
        _processorCount = value;
        InvalidateSignature();
      }
    }

    public string MachineName
    {
      get { return _machineName; }
      set
      {
        _machineName = value;
        InvalidateSignature();
      }
    }

    public string OsVersion
    {
      get { return _osVersion; }
      set
      {
        _osVersion = value;
        InvalidateSignature();
      }
    }

    /// <summary>
    /// Builds a snapshot of the running machine. The platform decides which assembly is loaded. A
    /// static parameterless ReadSystemEnvironment method on its SystemEnvironment type returns a
    /// dictionary of raw values, which the Extract helpers read with defaults for absent keys.
    /// </summary>
    public static RegisterEnvironmentV7 ReadCurrentEnvironment()
    {
      Type systemType;

      // MacOSX and Unix load the Linux assembly; every other platform value, including all Windows
      // variants, loads the Windows assembly.
      switch (Environment.OSVersion.Platform)
      {
        case PlatformID.MacOSX:
        case PlatformID.Unix:
          {
            var assembly = Assembly.Load("Linux");

            // throwOnError and ignoreCase are both true, so a missing type raises
            // TypeLoadException instead of returning null.
            systemType = assembly.GetType("Universal.Linux.SystemEnvironment", true, true);
            break;
          }

        default:
          {
            var assembly = Assembly.Load("Windows");

            systemType = assembly.GetType("Universal.Windows.SystemEnvironment", true, true);
            break;
          }
      }
      var method = systemType.GetMethod("ReadSystemEnvironment");

      // Invoked with no target and no arguments, so the method must be static and parameterless; a
      // non-null result of any other type than Dictionary<string, object> makes the cast throw
      // InvalidCastException.
      var resultObject = method.Invoke(null, new object[0]);
      var result = (Dictionary<string, object>)resultObject;

      var timeStamp = DateTimeOffset.Now;
      var startupTime = 0;
      // Starts above the 100 ms limit so the loop body runs at least once.
      var time = 999L;
      // Retakes the timestamp and tick count together until both reads finish within 100 ms, so a
      // stall between them cannot skew the pair; each slow attempt is printed to the console.
      // Example: a first sample that takes 140 ms is printed and discarded, and a second that
      // takes 0 ms ends the loop.
      while (time > 100)
      {
        var stopper = new Stopwatch();
        stopper.Start();
        timeStamp = DateTimeOffset.Now;
        startupTime = Environment.TickCount;
        stopper.Stop();
        time = stopper.ElapsedMilliseconds;
        if (time > 100) Console.WriteLine("MeasureTime was: " + time);
      }
      // Fields are set directly, bypassing the setters and their InvalidateSignature calls; the OS
      // string comes from the key "OS", not "OsVersion".
      var registerEnvironment = new RegisterEnvironmentV7
      {
        _processorCount = ExtractInt(result, "ProcessorCount"),
        _machineName = ExtractString(result, "MachineName"),
        _processorId = ExtractString(result, "ProcessorId"),
        _diskId = ExtractString(result, "DiskId"),
        _osVersion = ExtractString(result, "OS"),
        _diskPowerOnHours = ExtractInt(result, "DiskPowerOnHours"),
        _localSystemTimeStamp = timeStamp,
        _startupTime = startupTime,
      };

      return registerEnvironment;
    }

    /// <summary>
    /// Returns "" when the key is absent, but null when the key is present with a null or
    /// non-string value, because of the as cast.
    /// </summary>
    private static string ExtractString(Dictionary<string, object> environment, string tag)
    {
      var obj = new object();
      if (environment.TryGetValue(tag, out obj))
      {
        return obj as string;
      }
      else
      {
        return "";
      }
    }

    /// <summary>
    /// Returns 0 when the key is absent or its value is not a boxed int; a boxed long, for example,
    /// also yields 0.
    /// </summary>
    private static int ExtractInt(Dictionary<string, object> environment, string tag)
    {
      var obj = new object();
      if (environment.TryGetValue(tag, out obj))
      {
        if (obj is int)
          return (int)obj;
        else
          return 0;
      }
      else
      {
        return 0;
      }
    }

    /// <summary>
    /// Compares a stored snapshot with a fresh one and returns a map from warning code to detail
    /// text; an empty map means nothing was flagged. Each code is added at most once per call, so
    /// Dictionary.Add never meets a duplicate key. With isInitial true only the offline gap is
    /// checked; otherwise restart and clock deviation are checked. The identifier checks run in
    /// both cases.
    /// </summary>
    public static Dictionary<string, string> IsPlausibleChange(RegisterEnvironmentV7 old, RegisterEnvironmentV7 current, bool isInitial)
    {
      // Compare the environment, but try to take the time skew out of the calculation.
      if (old == null) throw new ArgumentNullException("old");
      // Both arguments are required; a null one throws ArgumentNullException before any
      // comparison.
      if (current == null) throw new ArgumentNullException("current");
      var result = new Dictionary<string, string>();

      if (isInitial)
      {
        // check powerOffTime
        if (old.LocalSystemTimeStamp != DateTimeOffset.MinValue)
        {
          // check timeskew offline time

          var delta = current.LocalSystemTimeStamp - old.LocalSystemTimeStamp;
          // A MinValue timestamp on the old snapshot counts as none recorded, so the gap check is
          // skipped. Example: a new stamp 8 days and 1 hour after the old one exceeds the
          // seven-day level, so ENVCHANGE_POWEROFF is added with that TimeSpan as text.
          if (delta > OfflineTimeWarningLevel)
          {
            result.Add("ENVCHANGE_POWEROFF", delta.ToString());
          }
        }
      }
      else
      {
        var isRestart = false;
        // A smaller tick count means a restart unless the counter wrapped, and the inner condition
        // excludes the wrap case of an old positive and a new negative count. Example: old
        // 5,000,000 and new 20,000 counts as a restart; old 2,147,000,000 and new -2,147,000,000
        // counts as a wrap and falls through to the skew check.
        if (old.StartupTime > current.StartupTime)
        {
          // a lower startup time without int overflow means the system was restarted
          if ((old.StartupTime <= 0) || (current.StartupTime >= 0))
          {
            result.Add("ENVCHANGE_RESTART", "");
            isRestart = true;
          }
        }

        // After a restart the tick count begins again from zero, so the skew check runs only when
        // no restart was found.
        if (!isRestart)
        {
          // time stamp difference to startup times
          var timeSkew = current.LocalSystemTimeStamp - old.LocalSystemTimeStamp;
          // The expected tick count is the old count plus the wall-clock milliseconds that passed.
          // Example: an old count of 10,000 and stamps five minutes apart give 310,000.
          var expectedStartTime = (int)(old.StartupTime + timeSkew.TotalMilliseconds);

          // Values at the int limits are left unchecked, so a count pinned at int.MinValue or
          // int.MaxValue raises no warning.
          if ((current.StartupTime > int.MinValue) && (current.StartupTime < int.MaxValue)
            && (expectedStartTime > int.MinValue) && (expectedStartTime < int.MaxValue))
          {
            // check time skew/clockskew startuptime
            var skew = Math.Abs(current.StartupTime - expectedStartTime);

            // Continuing the example, an actual count of 400,000 deviates by 90,000 ms, above
            // 60,000, so ENVCHANGE_SYSTIME is added with both stamps, both counts, the gap, the
            // expected count and the deviation as a semicolon-separated list.
            if (skew > TimeDeviationWarningLevel.TotalMilliseconds)
            {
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
              sb.Append(timeSkew.ToString());
              sb.Append(";ExpectedST=");
              sb.Append(expectedStartTime);
              sb.Append(";Deviation=");
              sb.Append(skew);
              result.Add("ENVCHANGE_SYSTIME", sb.ToString());
            }
          }
        }
      }

      // at least a change in the "identifier strings" -> "clone" detection (is the possibility, without really having to clone)
      if ((old.DiskId != current.DiskId) && (!string.IsNullOrWhiteSpace(old.DiskId)))
      {
        // An identifier change is flagged only when the old value is non-blank, so a capture that
        // left DiskId empty or null reports nothing once it is filled in. The ProcessorId and
        // OsVersion checks below follow the same rule, and the OS text shows a null value as "-".
        result.Add("ENVCHANGE_HARDDISK", "From " + old.DiskId + " to " + current.DiskId);
      }
      if ((old.ProcessorId != current.ProcessorId) && (!string.IsNullOrWhiteSpace(old.ProcessorId)))
      {
        result.Add("ENVCHANGE_CPU", "From " + old.ProcessorId + " to " + current.ProcessorId);
      }
      if ((old.OsVersion != current.OsVersion) && (!string.IsNullOrWhiteSpace(old.OsVersion)))
      {
        result.Add("ENVCHANGE_OS", " From " + (old.OsVersion ?? "-") + " to " + (current.OsVersion ?? "-"));
      }

      // Every warning found is in the map; callers decide what to do with them.
      return result;
    }

    /// <summary>
    /// Concatenates the eight fields in declaration order via Utils.ByteConvert; reordering them or
    /// adding a field changes these bytes and so any hash computed over them.
    /// </summary>
    protected override byte[] HashData
    {
      get
      {
        var erg = new List<byte>();
        erg.AddRange(Utils.ByteConvert(_machineName));
        erg.AddRange(Utils.ByteConvert(_processorCount));
        erg.AddRange(Utils.ByteConvert(_startupTime));
        erg.AddRange(Utils.ByteConvert(_processorId));
        erg.AddRange(Utils.ByteConvert(_diskId));
        erg.AddRange(Utils.ByteConvert(_diskPowerOnHours));
        erg.AddRange(Utils.ByteConvert(_localSystemTimeStamp));
        erg.AddRange(Utils.ByteConvert(_osVersion));
        return erg.ToArray();
      }
    }

    /// <summary>
    /// Writes the two environment marker bytes and then the eight fields in the order Deserialize
    /// reads them; strings go through WriteClass, and numbers and the timestamp go through
    /// WriteStruct.
    /// </summary>
    public void Serialize(Stream stream)
    {
      if (stream == null) throw new ArgumentNullException("stream");

      // magic bytes
      stream.WriteByte(MagicBytes.RegisterEnviromentV41);
      stream.WriteByte(MagicBytes.RegisterEnviromentV42);

      stream.WriteClass(_machineName);
      stream.WriteStruct(_processorCount);
      stream.WriteStruct(_startupTime);
      stream.WriteClass(_processorId);
      stream.WriteClass(_diskId);
      stream.WriteStruct(_diskPowerOnHours);
      stream.WriteStruct(_localSystemTimeStamp);
      stream.WriteClass(_osVersion);
    }

    /// <summary>
    /// Reads the two marker bytes first and throws InvalidOperationException tagged #0 or #2 if the
    /// stream ends, or #1 or #3 if a byte differs; it then reads the eight fields in the order
    /// Serialize wrote them.
    /// </summary>
    public static RegisterEnvironmentV7 Deserialize(Stream stream)
    {
      if (stream == null) throw new ArgumentNullException("stream");

      // magic bytes

      int magicByte1 = stream.ReadByte();
      if (magicByte1 < 0)
      {
        throw new InvalidOperationException("Magic Bytes expected #0");
      }
      if (magicByte1 != MagicBytes.RegisterEnviromentV41)
      {
        throw new InvalidOperationException("Magic Bytes expected #1");
      }

      int magicByte2 = stream.ReadByte();
      if (magicByte2 < 0)
      {
        throw new InvalidOperationException("Magic Bytes expected #2");
      }
      if (magicByte2 != MagicBytes.RegisterEnviromentV42)
      {
        throw new InvalidOperationException("Magic Bytes expected #3");
      }

      // Fields are assigned directly, so loading does not call InvalidateSignature.
      var erg = new RegisterEnvironmentV7
      {
        _machineName = stream.Read<string>(),
        _processorCount = stream.Read<int>(),
        _startupTime = stream.Read<int>(),
        _processorId = stream.Read<string>(),
        _diskId = stream.Read<string>(),
        _diskPowerOnHours = stream.Read<int>(),
        _localSystemTimeStamp = stream.Read<DateTimeOffset>(),
        _osVersion = stream.Read<string>(),
      };
      return erg;
    }
  }
}
