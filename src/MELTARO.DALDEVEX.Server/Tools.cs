/*
 * Static helpers that turn time spans and byte counts into readable text and parse loose yes/no
 * strings into a nullable bool. Each method stands alone and keeps no state.
 */
using System;
using System.Text;

using MELTARO.DALDEVEX.Common;

namespace MELTARO.DALDEVEX.Server
{
	class Tools
	{
		/// <summary>
		/// Prints whole days, hours and minutes only when they are non-zero, and then always prints
		/// seconds. For example, one day, two hours and 30 seconds gives "1 day 2 hours 30 secs".
		/// </summary>
		public static string NiceTimeSpan(TimeSpan ts) {
			var adjTimeSpan = TimeSpan.FromMilliseconds(ts.TotalMilliseconds);
			StringBuilder niceTime = new StringBuilder();
			int d = (int)Math.Floor(adjTimeSpan.TotalDays);
			if (d > 0)
			{
				niceTime.Append(String.Format("{0} day", d));
				if (d > 1) niceTime.Append("s");
				niceTime.Append(" ");
				adjTimeSpan = adjTimeSpan.Subtract(TimeSpan.FromDays(d));
			}
			int h = (int)Math.Floor(adjTimeSpan.TotalHours);
			if (h > 0)
			{
				niceTime.Append(String.Format("{0} hour", h));
				if (h > 1) niceTime.Append("s");
				niceTime.Append(" ");
				adjTimeSpan = adjTimeSpan.Subtract(TimeSpan.FromHours(h));
			}
			int m = (int)Math.Floor(adjTimeSpan.TotalMinutes);
			if (m > 0)
			{
				niceTime.Append(String.Format("{0} min", m));
				if (m > 1) niceTime.Append("s");
				niceTime.Append(" ");
				adjTimeSpan = adjTimeSpan.Subtract(TimeSpan.FromMinutes(m));
			}
			double s = adjTimeSpan.TotalSeconds;
			// Under one second, three decimals are shown, so half a second gives "0.500 secs".
			// Above that, seconds are rounded, so 59.6 s shows as "60 secs".
			if (s < 1) {
				niceTime.Append(String.Format("{0:0.000} secs", adjTimeSpan.TotalSeconds));
			} else {
				niceTime.Append(String.Format("{0:0} secs", adjTimeSpan.TotalSeconds));
			}
			return niceTime.ToString();
		}

		/// <summary>
		/// The thresholds are decimal but the divisors are 1024. So 9999 gives "9999 Bytes", while
		/// 10000 gives "9.77 kB" (10000 / 1024 = 9.765625). The decimal separator follows the
		/// current culture.
		/// </summary>
		public static string NiceByteSize(long bytes) {
			if (bytes < 10000) return bytes + " Bytes";
			if (bytes < 10000000) return String.Format("{0:0.00} kB", bytes / 1024.0);
			if (bytes < 10000000000) return String.Format("{0:0.00} MB", bytes / 1024.0 / 1024);
			return String.Format("{0:0.00} GB", bytes / 1024.0 / 1024 / 1024);
		}

		/// <summary>
		/// Matching ignores case but does not trim the input, so " yes" gives null. Null and
		/// unrecognised words both give null, which keeps them apart from an explicit false.
		/// </summary>
		public static bool? GetBool(String value)
		{
			if (value == null)
				return null;
			var lValue = value.ToLowerInvariant();
			switch (lValue)
			{
				case "true":
				case "on":
				case "enabled":
				case "1":
				case "yes":
					return true;
				case "false":
				case "off":
				case "disabled":
				case "0":
				case "no":
					return false;
				default:
					return null;
			}
		}
	}
}
