using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Universal.Common
{
	public static class ArrayExtensions
	{
		public static Boolean ArrayEquals<T>(this T[] a1, T[] a2)
		{
			// This also returns true when both arrays are null.
			if (Object.ReferenceEquals(a1, a2))
			{
				return true;
			}

			if (a1 == null || a2 == null)
			{
				return false;
			}

			// Differing lengths return early, before any element is compared.
			if (a1.Length != a2.Length)
			{
				return false;
			}

			return a1.SequenceEqual(a2);
		}

		/// <summary>
		/// For debugging purposes if encountering large byte arrays.  In those cases it will print out "byte[size]" and then all bytes in hex.
		/// </summary>
		public static String ToNiceHexString(this byte[] byteArray)
		{
			return ToNiceHexString(byteArray, -1);
		}

		public static String ToPlainHexString(this byte[] byteArray)
		{
			if (byteArray == null)
			{
				return null;
			}
			StringBuilder sb = new StringBuilder();
			foreach (byte b in byteArray)
			{
				// Uppercase pairs with no separator, so {0x0A, 0xFF} gives "0AFF".
				sb.Append(b.ToString("X2"));
			}
			return sb.ToString();
		}

		public static byte[] FromPlainHexString(this String plain)
		{
			if (plain == null)
			{
				return null;
			}
			List<byte> bytes = new List<byte>();

			// A trailing odd character is never read, so "ABC" yields one byte. A non-hex pair
			// makes byte.Parse throw.
			for (int i = 0; i < plain.Length / 2; i++)
			{
				String s = plain.Substring(i * 2, 2);
				bytes.Add(byte.Parse(s, System.Globalization.NumberStyles.HexNumber));
			}

			return bytes.ToArray();
		}

		/// <summary>
		/// For debugging purposes if encountering large byte arrays.  In those cases it will print out "byte[size]" and then up to maxBytes bytes in hex (all bytes if maxBytes is negative).
		/// </summary>
		public static String ToNiceHexString(this byte[] byteArray, Int32 maxBytes)
		{
			if (byteArray == null)
			{
				return null;
			}

			StringBuilder sb = new StringBuilder(String.Format("byte[{0}]", byteArray.Length));
			// Any negative maxBytes prints every byte, and zero prints only the size. For example,
			// five bytes with maxBytes 2 give "byte[5]=01-02...".
			int length = maxBytes > -1 ? Math.Min(maxBytes, byteArray.Length) : byteArray.Length;
			if (length > 0)
			{
				sb.Append('=');
				sb.Append(BitConverter.ToString(byteArray, 0, length));
				if (length < byteArray.Length)
				{
					sb.Append("...");
				}
			}
			return sb.ToString();
		}
	}
}
