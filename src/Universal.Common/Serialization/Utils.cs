/*
 * Reads and writes a binary encoding of strings, byte arrays, bit arrays, integers, decimals,
 * timestamps, time spans, their nullable forms and dictionaries on a Stream, and turns such values
 * into UTF-8 text bytes through ByteConvert. The generic Read<T>, WriteStruct<T> and WriteClass<T>
 * dispatch on the type and hand off to per-type private readers and writers. Nullable structs and
 * class values carry a one-byte prefix before the payload, while plain structs are written bare.
 * Nothing in the stream names the type, so a reader must ask for the same types in the same order
 * the writer used.
 */
namespace Universal.Common.Serialization
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Text;

    using Universal.Common.Collections;

    public static class Utils
    {
        /// <summary>
        /// One prefix byte precedes every nullable value or class instance: 0 for null, 255 when a
        /// payload follows; any other byte is rejected on read.
        /// </summary>
        private const byte NullableNullPrefix = 0;
        private const byte NullableValuePrefix = 255;
        /// <summary>
        /// Each dictionary entry starts with 17 and the entry list ends with 0.
        /// </summary>
        private const byte DictionaryMarkerOne = 17;
        private const byte DictionaryMarkerEnd = 0;
        private const int BitsPerByte = 8;
        /// <summary>
        /// Method names looked up by reflection in Read&lt;T&gt;; renaming those methods means
        /// changing these strings too.
        /// </summary>
        private const string NullableReadWrapperMethodName = "NullableReadWrapper";
        private const string NullableReadWrapperClassMethodName = "NullableReadWrapperClass";

        public static IEnumerable<byte> ByteConvert(this string info)
        {
            return Encoding.UTF8.GetBytes(info ?? string.Empty);
        }

        public static IEnumerable<byte> ByteConvert(this DateTimeOffset? dto)
        {
            return ByteConvert(dto == null ? "" : dto.Value.ToString("o"));
        }

        public static IEnumerable<byte> ByteConvert(this TimeSpan? timeSpan)
        {
            return ByteConvert(timeSpan == null ? "" : timeSpan.ToString());
        }

        public static IEnumerable<byte> ByteConvert(this decimal? value)
        {
            return ByteConvert(value == null ? "" : value.Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// the bytes of the typed overloads above (null values give no bytes)
        /// </summary>
        public static IEnumerable<byte> ByteConvert<T>(T value)
        {
            // Boxing lets one set of type tests cover reference and value types; a null reference
            // or an empty nullable gives no bytes.
            object o = value;
            if (o == null || o is string)
            {
                return ByteConvert((string)o);
            }
            if (o is DateTimeOffset)
            {
                return ByteConvert((DateTimeOffset?)o);
            }
            if (o is TimeSpan)
            {
                return ByteConvert((TimeSpan?)o);
            }
            // Each integer type listed is widened to decimal and written as invariant text, so int
            // 42 and long 42 both give the bytes of "42"; types not listed, such as double, throw.
            if (o is decimal || o is int || o is long || o is uint || o is short || o is ushort || o is byte)
            {
                return ByteConvert((decimal?)Convert.ToDecimal(o, CultureInfo.InvariantCulture));
            }
            throw new NotImplementedException(typeof(T).Name);
        }

        /// <summary>
        /// Counterpart of NullableWriteWrapper for structs: reads the prefix, then the bare payload
        /// through Read&lt;T&gt;. Read&lt;T&gt; reaches it by reflection for Nullable&lt;T&gt;
        /// targets.
        /// </summary>
        public static T? NullableReadWrapper<T>(Stream stream) where T : struct
        {
            if (NullableReadPrefix(stream))
            {
                return null;
            }
            else
            {
                return Read<T>(stream);
            }
        }

        /// <summary>
        /// Returns true for null and false for a following payload; end of stream and any other
        /// byte throw.
        /// </summary>
        private static bool NullableReadPrefix(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            var b = stream.ReadByte();
            if (b < 0)
            {
                throw new InvalidOperationException("expected sign byte");
            }

            switch (b)
            {
                case NullableNullPrefix:
                    return true;
                case NullableValuePrefix:
                    return false;
                default:
                    throw new InvalidOperationException("expected valid sign byte");
            }
        }

        /// <summary>
        /// The same prefix check for reference types; after 255 the payload is read by
        /// ReadClassNotNullable.
        /// </summary>
        public static T NullableReadWrapperClass<T>(Stream stream) where T : class
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            var b = stream.ReadByte();
            if (b < 0)
            {
                throw new InvalidOperationException("expected sign byte");
            }

            switch (b)
            {
                case NullableNullPrefix:
                    return null;
                case NullableValuePrefix:
                    return ReadClassNotNullable<T>(stream);
                default:
                    throw new InvalidOperationException("expected valid sign byte");
            }
        }

        public static T ReadClass<T>(this Stream stream) where T : class
        {
            return NullableReadWrapperClass<T>(stream);
        }

        /// <summary>
        /// Reads a bare payload with no prefix; only string, BitArray, BitArrayEx and byte[] are
        /// supported, anything else throws NotImplementedException.
        /// </summary>
        public static T ReadClassNotNullable<T>(Stream stream) where T : class
        {
            var targetType = typeof(T);

            object result;
            if (targetType == typeof(string))
            {
                result = ReadString(stream);
            }
            else if (targetType == typeof(BitArray))
            {
                result = ReadBitArray(stream);
            }
            else if (targetType == typeof(BitArrayEx))
            {
                result = ReadBitArrayEx(stream);
            }
            else if (targetType == typeof(byte[]))
            {
                result = ReadByteArray(stream);
            }
            else
            {
                throw new NotImplementedException(targetType.Name);
            }

            return (T)Convert.ChangeType(result, typeof(T));
        }

        /// <summary>
        /// Reads a value written for the same T. Nullable&lt;U&gt; is tested first because it is
        /// not a class yet carries a prefix, then classes (also prefixed), then plain structs with
        /// no prefix. Example: Read&lt;int?&gt; reads 255 and four bytes, or a single 0.
        /// </summary>
        public static T Read<T>(this Stream stream)
        {
            var targetType = typeof(T);

            var nullableUnderlyingType = Nullable.GetUnderlyingType(targetType);
            if (nullableUnderlyingType != null)
            {
                // Reflection is used because the wrapper needs U under a struct constraint that
                // the unconstrained T cannot supply statically.
                var nullableReadWrapperMethodInfo =
                    typeof(Utils).GetMethod(NullableReadWrapperMethodName).MakeGenericMethod(nullableUnderlyingType);
                var obj = nullableReadWrapperMethodInfo.Invoke(null, BindingFlags.Static, null, new object[] { stream }, CultureInfo.InvariantCulture);
                return (T)obj;
            }

            if (targetType.IsClass)
            {
                var nullableReadWrapperClassMethodInfo =
                    typeof(Utils).GetMethod(NullableReadWrapperClassMethodName).MakeGenericMethod(targetType);
                var obj = nullableReadWrapperClassMethodInfo.Invoke(null, BindingFlags.Static, null, new object[] { stream }, CultureInfo.InvariantCulture);
                return (T)obj;
            }

            object result;
            if (targetType == typeof(DateTimeOffset))
            {
                result = ReadDateTimeOffset(stream);
            }
            else if (targetType == typeof(TimeSpan))
            {
                result = ReadTimeSpan(stream);
            }
            else if (targetType == typeof(int))
            {
                result = ReadInteger(stream);
            }
            else if (targetType == typeof(uint))
            {
                result = ReadUInteger(stream);
            }
            else if (targetType == typeof(long))
            {
                result = ReadLong(stream);
            }
            else if (targetType == typeof(decimal))
            {
                result = ReadDecimal(stream);
            }
            else
            {
                throw new NotImplementedException(targetType.Name);
            }

            return (T)Convert.ChangeType(result, typeof(T));
        }

        public static void WriteDateTimeOffset(this Stream stream, DateTimeOffset dto)
        {
            var text = dto.ToString("o");
            WriteStringNotNullable(stream, text);
        }

        private static DateTimeOffset ReadDateTimeOffset(Stream stream)
        {
            var text = ReadString(stream);
            // RoundtripKind with the "o" text from WriteDateTimeOffset restores the same instant
            // and offset.
            return DateTimeOffset.Parse(text, null, DateTimeStyles.RoundtripKind);
        }

        private static TimeSpan ReadTimeSpan(Stream stream)
        {
            // A TimeSpan is stored as its tick count in eight bytes, so it round-trips exactly.
            var ticks = ReadLong(stream);
            return TimeSpan.FromTicks(ticks);
        }

        private static void WriteTimeSpan(Stream stream, TimeSpan ts)
        {
            var ticks = ts.Ticks;
            WriteLong(stream, ticks);
        }

        /// <summary>
        /// Strings are a four-byte length followed by UTF-8 bytes; "ab" is 02 00 00 00 61 62 on a
        /// little-endian machine.
        /// </summary>
        private static string ReadString(Stream stream)
        {
            var array = ReadByteArray(stream);
            return Encoding.UTF8.GetString(array);
        }

        /// <summary>
        /// Goes through the class overload of NullableWriteWrapper, so a prefix byte comes first
        /// and null writes only that byte.
        /// </summary>
        private static void WriteStringNullable(Stream stream, string s)
        {
            NullableWriteWrapper(stream, s);
        }

        private static void WriteStringNotNullable(Stream stream, string s)
        {
            var array = Encoding.UTF8.GetBytes(s);
            WriteByteArray(stream, array);
        }

        private static byte[] ReadByteArray(Stream stream)
        {
            var length = ReadInteger(stream);
            // A negative length means the stream is not positioned at a length-prefixed block.
            if (length < 0)
            {
                throw new InvalidOperationException("Positive Length expected");
            }
            var array = new byte[length];
            ReadFully(stream, array);
            return array;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so the loop repeats until the buffer is
        /// full; a return of 0 means the stream ended early.
        /// </summary>
        private static void ReadFully(Stream stream, byte[] array)
        {
            var offset = 0;
            while (offset < array.Length)
            {
                var n = stream.Read(array, offset, array.Length - offset);
                if (n <= 0)
                {
                    throw new InvalidOperationException("unexpected end of stream");
                }
                offset += n;
            }
        }

        private static void WriteByteArray(Stream stream, byte[] array)
        {
            WriteInteger(stream, array.Length);
            stream.Write(array, 0, array.Length);
        }

        /// <summary>
        /// BitConverter uses the machine's byte order, so data must be read on a machine of the
        /// same endianness it was written on.
        /// </summary>
        private static int ReadInteger(Stream stream)
        {
            var arr = new byte[sizeof(int)];
            ReadFully(stream, arr);
            return BitConverter.ToInt32(arr, 0);
        }

        private static uint ReadUInteger(Stream stream)
        {
            var arr = new byte[sizeof(uint)];
            ReadFully(stream, arr);
            return BitConverter.ToUInt32(arr, 0);
        }

        public static void WriteInteger(this Stream stream, int value)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            var arr = BitConverter.GetBytes(value);
            stream.Write(arr, 0, arr.Length);
        }

        [CLSCompliant(false)]
        public static void WriteUInteger(Stream stream, uint value)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            var arr = BitConverter.GetBytes(value);
            stream.Write(arr, 0, arr.Length);
        }

        public static void WriteDecimal(this Stream stream, decimal value)
        {
            var s = value.ToString(CultureInfo.InvariantCulture);
            WriteStringNotNullable(stream, s);
        }

        private static decimal ReadDecimal(Stream stream)
        {
            var s = ReadString(stream);
            return decimal.Parse(s, CultureInfo.InvariantCulture);
        }

        private static long ReadLong(Stream stream)
        {
            var arr = new byte[sizeof(long)];
            ReadFully(stream, arr);
            return BitConverter.ToInt64(arr, 0);
        }

        private static ulong ReadULong(Stream stream)
        {
            var arr = new byte[sizeof(ulong)];
            ReadFully(stream, arr);
            return BitConverter.ToUInt64(arr, 0);
        }

        private static void WriteLong(Stream stream, long value)
        {
            var arr = BitConverter.GetBytes(value);
            stream.Write(arr, 0, arr.Length);
        }

        private static void WriteULong(Stream stream, ulong value)
        {
            var arr = BitConverter.GetBytes(value);
            stream.Write(arr, 0, arr.Length);
        }

        /// <summary>
        /// Writes T without a prefix unless T is itself Nullable&lt;U&gt;; class types are refused
        /// so the caller must use WriteClass. Supported types are DateTimeOffset, TimeSpan, int,
        /// uint, decimal and long, and their nullable forms.
        /// </summary>
        public static void WriteStruct<T>(this Stream stream, T value)
        {
            var type = typeof(T);

            if (type.IsClass)
            {
                throw new InvalidOperationException("not a struct");
            }

            var nullableUnderlyingType = Nullable.GetUnderlyingType(type);
            if (nullableUnderlyingType != null)
            {
                // the counterpart of Read<T> for nullable structs (NullableReadWrapper)
                object boxed = value;
                // Boxing an empty Nullable<U> gives null and a filled one boxes the U value, which
                // is the argument the reflective call below needs.
                NullableWritePrefix(stream, boxed == null);
                if (boxed != null)
                {
                    typeof(Utils).GetMethod("WriteStruct").MakeGenericMethod(nullableUnderlyingType).Invoke(null, new[] { stream, boxed });
                }
                return;
            }

            if (type == typeof(DateTimeOffset))
            {
                // ChangeType only turns the generic T into the concrete type each writer takes.
                var tc = (DateTimeOffset)Convert.ChangeType(value, typeof(DateTimeOffset));
                WriteDateTimeOffset(stream, tc);
            }
            else if (type == typeof(TimeSpan))
            {
                var tc = (TimeSpan)Convert.ChangeType(value, typeof(TimeSpan));
                WriteTimeSpan(stream, tc);
            }
            else if (type == typeof(int))
            {
                var tc = (int)Convert.ChangeType(value, typeof(int));
                WriteInteger(stream, tc);
            }
            else if (type == typeof(uint))
            {
                var tc = (uint)Convert.ChangeType(value, typeof(uint));
                WriteUInteger(stream, tc);
            }
            else if (type == typeof(decimal))
            {
                var tc = (decimal)Convert.ChangeType(value, typeof(decimal));
                WriteDecimal(stream, tc);
            }
            else if (type == typeof(long))
            {
                var tc = (long)Convert.ChangeType(value, typeof(long));
                WriteLong(stream, tc);
            }
            else
            {
                throw new NotImplementedException(type.Name);
            }
        }

        /// <summary>
        /// Every class value gets the prefix byte, so null is written as a single 0; Read&lt;T&gt;
        /// or ReadClass&lt;T&gt; is the matching read.
        /// </summary>
        public static void WriteClass<T>(this Stream stream, T value)
        {
            var type = typeof(T);

            if (!type.IsClass)
            {
                throw new InvalidOperationException("not a class");
            }

            if (type == typeof(string))
            {
                //// "works" also for null values
                WriteStringNullable(stream, (string)Convert.ChangeType(value, typeof(string)));
            }
            else if (type == typeof(byte[]))
            {
                var obj = value as byte[];
                NullableWritePrefix(stream, obj == null);
                if (obj != null)
                {
                    WriteByteArray(stream, (byte[])Convert.ChangeType(value, typeof(byte[])));
                }
            }
            else if (type == typeof(BitArray))
            {
                var obj = value as BitArray;
                NullableWritePrefix(stream, obj == null);
                if (obj != null)
                {
                    WriteBitArray(stream, (BitArray)Convert.ChangeType(value, typeof(BitArray)));
                }
            }
            else if (type == typeof(BitArrayEx))
            {
                var obj = value as BitArrayEx;
                NullableWritePrefix(stream, obj == null);
                if (obj != null)
                {
                    WriteBitArrayEx(stream, (BitArrayEx)Convert.ChangeType(value, typeof(BitArrayEx)));
                }
            }
            else
            {
                throw new NotImplementedException(type.Name);
            }
        }

        /// <summary>
        /// Writes a four-byte bit count, then the bits packed eight per byte, lowest bit first,
        /// with the last partial byte zero-padded. Example: ten bits with bits 0 and 2 set give
        /// length 10, then bytes 0x05 and 0x00.
        /// </summary>
        private static void WriteBitArray(Stream stream, BitArray bitArray)
        {
            WriteInteger(stream, bitArray.Length);
            byte curByte = 0;
            var curPos = 0;
            for (var i = 0; i < bitArray.Length; i++)
            {
                curByte |= (byte)((bitArray[i] ? 1 : 0) << curPos);
                curPos++;
                if (curPos == BitsPerByte)
                {
                    stream.WriteByte(curByte);
                    curByte = 0;
                    curPos = 0;
                }
            }

            if (curPos > 0)
            {
                stream.WriteByte(curByte);
            }
        }

        /// <summary>
        /// Stores the word count followed by each 64-bit word of CompactRepresentation;
        /// ReadBitArrayEx rebuilds from those words.
        /// </summary>
        private static void WriteBitArrayEx(Stream stream, BitArrayEx bitArrayEx)
        {
            var ull = bitArrayEx.CompactRepresentation;
            WriteInteger(stream, ull.Length);
            foreach (var ui in ull)
            {
                WriteULong(stream, ui);
            }
        }

        private static BitArray ReadBitArray(Stream stream)
        {
            var length = ReadInteger(stream);
            var bitArray = new BitArray(length);
            var i = 0;

            // Reads ceil(length/8) bytes; bits past length in the last byte are ignored.
            while (i < length)
            {
                var ibyte = stream.ReadByte();
                if (ibyte < 0)
                {
                    throw new InvalidOperationException("expected byte");
                }
                var b = (byte)ibyte;
                for (var pos = 0; pos < BitsPerByte; pos++)
                {
                    if ((i + pos < bitArray.Length)
                        && ((b & (1 << pos)) > 0))
                    {
                        bitArray.Set(i + pos, true);
                    }
                }

                i += BitsPerByte;
            }

            return bitArray;
        }

        private static BitArrayEx ReadBitArrayEx(Stream stream)
        {
            var ulength = ReadInteger(stream);
            var arr = new ulong[ulength];
            for (var i = 0; i < arr.Length; i++)
            {
                arr[i] = ReadULong(stream);
            }

            return new BitArrayEx(arr);
        }

        /// <summary>
        /// Writes the bare payload with no prefix; only string and byte[] are supported.
        /// </summary>
        public static void WriteClassNotNullable<T>(Stream stream, T value) where T : class
        {
            var type = typeof(T);

            if (type == typeof(string))
            {
                WriteStringNotNullable(stream, (string)Convert.ChangeType(value, typeof(string)));
            }
            else if (type == typeof(byte[]))
            {
                WriteByteArray(stream, (byte[])Convert.ChangeType(value, typeof(byte[])));
            }
            else
            {
                throw new NotImplementedException(type.Name);
            }
        }

        /// <summary>
        /// Writes the prefix byte and, when present, the bare value, matching Read&lt;T?&gt;.
        /// </summary>
        public static void Write<T>(this Stream stream, T? value) where T : struct
        {
            NullableWriteWrapper(stream, value);
        }

        public static void NullableWriteWrapper<T>(Stream stream, T? value) where T : struct
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            if (value.HasValue)
            {
                stream.WriteByte(NullableValuePrefix);
                WriteStruct(stream, value.Value);
            }
            else
            {
                stream.WriteByte(NullableNullPrefix);
            }
        }

        /// <summary>
        /// Goes through WriteClassNotNullable, so it supports only string and byte[].
        /// </summary>
        public static void NullableWriteWrapper<T>(this Stream stream, T value) where T : class
        {
            NullableWritePrefix(stream, value == null);
            if (value != null)
            {
                WriteClassNotNullable(stream, value);
            }
        }

        /// <summary>
        /// writes the type-tag (null or non-null) for a nullable value
        /// </summary>
        /// <param name="stream"> the stream used for writing </param>
        /// <param name="isNull">
        /// indicates whether the value following next is a null-value
        /// </param>
        private static void NullableWritePrefix(Stream stream, bool isNull)
        {
            stream.WriteByte(isNull ? NullableNullPrefix : NullableValuePrefix);
        }

        /// <summary>
        /// Reads the prefix, then entries until the end marker. Keys and values are read with
        /// Read&lt;T&gt;, so class and nullable types expect their own prefix and plain structs do
        /// not, matching WriteDictionary. A repeated key keeps the last value read.
        /// </summary>
        public static IDictionary<TKey, TValue> ReadDictionary<TKey, TValue>(this Stream stream)
        {
            if (NullableReadPrefix(stream))
            {
                return null;
            }
            else
            {
                var result = new Dictionary<TKey, TValue>();

                while (true)
                {
                    var markerOnStream = stream.ReadByte();
                    if (markerOnStream < 0)
                    {
                        throw new InvalidOperationException(
                            "expected marker byte of dictionary");
                    }

                    // The end marker shares the value 0 with the null prefix, but it is only
                    // looked for where a marker is expected.
                    if (markerOnStream == DictionaryMarkerEnd)
                    {
                        break;
                    }

                    if (markerOnStream == DictionaryMarkerOne)
                    {
                        var key = Read<TKey>(stream);
                        var value = Read<TValue>(stream);
                        result[key] = value;
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            "expected valid marker byte of dictionary");
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Layout example for a Dictionary&lt;int, string&gt; holding {1: "a"} on a little-endian
        /// machine: 255, then 17, 01 00 00 00, 255, 01 00 00 00, 61, and finally 0.
        /// </summary>
        public static void WriteDictionary<TKey, TValue>(this Stream stream, IDictionary<TKey, TValue> dictionary)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // Class types go through WriteClass and everything else through WriteStruct, which
            // refuses classes.
            var tcIsClass = typeof(TKey).IsClass;
            var tvIsClass = typeof(TValue).IsClass;

            NullableWritePrefix(stream, dictionary == null);
            if (dictionary != null)
            {
                foreach (var kvp in dictionary)
                {
                    stream.WriteByte(DictionaryMarkerOne);
                    if (tcIsClass)
                    {
                        WriteClass(stream, kvp.Key);
                    }
                    else
                    {
                        WriteStruct(stream, kvp.Key);
                    }

                    if (tvIsClass)
                    {
                        WriteClass(stream, kvp.Value);
                    }
                    else
                    {
                        WriteStruct(stream, kvp.Value);
                    }
                }

                stream.WriteByte(DictionaryMarkerEnd);
            }
        }
    }
}
