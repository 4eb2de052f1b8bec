/*
 * Reads and writes values in string-keyed object dictionaries so that a missing key and a null
 * value mean the same thing: GetValue returns the default for both and SetValue removes the key
 * for null. GetValue converts loosely typed stored values, such as numbers or strings parsed from
 * text, to the requested type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Universal.Common.Collections
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Gets the value of a key converted to T (numbers, strings, enums, DateTimeOffset), or the default value
        /// when the key is missing or null.
        /// </summary>
        public static T GetValue<T>(this IDictionary<string, object> dictionary, string key, T defaultValue)
        {
            object value;
            if (!dictionary.TryGetValue(key, out value) || value == null)
            {
                return defaultValue;
            }
            // An exact type match is returned as stored; the conversions below run only otherwise.
            if (value is T)
            {
                return (T)value;
            }

            // Unwrapping Nullable lets T = int? convert like int; the boxed int result then casts
            // to int? at the end.
            var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object result;
            if (targetType.IsEnum)
            {
                // Enums accept a member name, case-insensitively, or any integral number;
                // Enum.ToObject also accepts numbers that match no defined member.
                result = value is string
                    ? Enum.Parse(targetType, (string)value, true)
                    : Enum.ToObject(targetType, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else if (targetType == typeof(DateTimeOffset))
            {
                // A DateTime is wrapped with an offset taken from its Kind; anything else is
                // formatted invariantly and parsed, keeping any offset written in the text.
                result = value is DateTime
                    ? new DateTimeOffset((DateTime)value)
                    : DateTimeOffset.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            else if (targetType == typeof(string))
            {
                result = value is IFormattable ? ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture) : value.ToString();
            }
            else
            {
                // Convert.ChangeType throws for values that are not IConvertible or do not fit,
                // e.g. the long 5000000000 to int overflows.
                result = Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
            }
            return (T)result;
        }

        /// <summary>
        /// Sets the value of a key; a null value removes the key.
        /// </summary>
        public static void SetValue(this IDictionary<string, object> dictionary, string key, object value)
        {
            if (value == null)
            {
                dictionary.Remove(key);
            }
            else
            {
                dictionary[key] = value;
            }
        }
    }
}
