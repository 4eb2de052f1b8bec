/*
 * Turns one or more key/value dictionaries into a single line of key=value tokens, or into one
 * merged dictionary built by the same key rules. Keys given a position in parameterOrder come
 * first in ascending position, then the remaining keys follow in the merged dictionary's
 * enumeration order. For equal keys, later dictionaries override earlier ones. A leading ^ is
 * dropped unless the bare name was already emitted, and = is trimmed from both ends of each key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Universal.Common.Serialization
{
    public static class CommandLineSerializer
    {
        public static void Serialize(
            TextWriter tw,
            IEnumerable<string> prefixes,
            IDictionary<string, int?> parameterOrder,
            Collection<string> ignoreKeys,
            params IDictionary<string, object>[] dict)
        {
            if (tw == null)
            {
                throw new ArgumentNullException("tw");
            }
            var sorted = new SortedList<int, string>();
            if (parameterOrder != null)
            {
                foreach (var keyValuePair in parameterOrder)
                {
                    // Null positions are ignored. For a duplicate position the first key
                    // enumerated wins, and the others count as unordered.
                    if (keyValuePair.Value != null && !sorted.ContainsKey(keyValuePair.Value.Value))
                    {
                        sorted.Add(keyValuePair.Value.Value, keyValuePair.Key);
                    }
                }
            }
            // Ordered keys that appear in no dictionary are skipped later by TryGetValue.
            var orderList = sorted.Select(keyValuePair => keyValuePair.Value).ToList();

            var sortDict = new Dictionary<string, object>();

            if (dict != null)
            {
                foreach (IDictionary<string, object> d in dict)
                {
                    foreach (KeyValuePair<string, object> keyValuePair in d)
                    {
                        // {a=1} followed by {a=2} yields a=2.
                        sortDict[keyValuePair.Key] = keyValuePair.Value;
                    }
                }
            }
            foreach (KeyValuePair<string, object> keyValuePair in sortDict)
            {
                if (!orderList.Contains(keyValuePair.Key))
                {
                    orderList.Add(keyValuePair.Key);
                }
            }

            var sb = new StringBuilder();
            if (prefixes != null)
            {
                foreach (string c in prefixes)
                {
                    // Every prefix gets a leading space, and the final Trim removes the first one.
                    sb.Append(" ");
                    sb.Append(c);
                }
            }

            var outputedKeys = new HashSet<string>();
            foreach (string c in orderList)
            {
                string c1 = c;
                // ignoreKeys is matched against the raw key, including any ^.
                if (ignoreKeys != null && ignoreKeys.Contains(c1))
                {
                    continue;
                }

                object o;
                if (!sortDict.TryGetValue(c1, out o))
                {
                    continue;
                }

                var command = "";
                // With order "x", "^x", the second key stays "^x" because "x" was already output.
                // If "^x" comes first, it becomes "x".
                if (c1.StartsWith("^"))
                {
                    c1 = c.Substring(1);
                    if (outputedKeys.Contains(c1))
                    {
                        c1 = c;
                    }
                }

                // Trims both ends, so "name=" becomes "name".
                c1 = c1.Trim('=');
                command += " ";
                command += c1;
                command += "=";
                string s = SerializeValue(o);
                // A null or empty value drops the whole token and leaves the key unrecorded. A
                // value made of spaces is quoted first and so is kept.
                if (string.IsNullOrWhiteSpace(s))
                {
                    continue;
                }
                command += s;
                outputedKeys.Add(c1);
                sb.Append(command);
            }

            string commandLine = sb.ToString().Trim();
            tw.Write(commandLine);
        }

        private static string SerializeValue(object value)
        {
            string sv;
            if (value is decimal)
            {
                // The invariant culture makes 1.5m print as "1.5" whatever the current culture.
                sv = ((decimal)value).ToString(CultureInfo.InvariantCulture);
            }
            else if (value is DateTimeOffset)
            {
                sv = TimeHelper.ToExactSecondString((DateTimeOffset)value);
            }
            else
            {
                sv = value == null ? string.Empty : value.ToString();
            }
            // A value is quoted if it contains a quote, a backslash, a space or =. For example, a
            // b becomes "a b".
            if (sv.Contains("\"") || sv.Contains("\\") || sv.Contains(" ") || sv.Contains("="))
            {
                sv = Escape(sv);
            }
            return sv;
        }

        private static string Escape(string text)
        {
            // Backslashes are doubled before quotes are escaped. Otherwise the backslashes added
            // for quotes would be doubled too. For example, a"b becomes "a\"b".
            text = text.Replace("\\", "\\\\");
            text = text.Replace("\"", "\\\"");
            return '"' + text + '"';
        }

        public static Dictionary<string, object> PrepareSerialize(
            string prefixKey,
            IEnumerable<string> prefixes,
            IDictionary<string, int?> parameterOrder,
            Collection<string> ignoreKeys,
            params IDictionary<string, object>[] dict)
        {
            var returnDict = new Dictionary<string, object>();
            var sorted = new SortedList<int, string>();
            if (parameterOrder != null)
            {
                foreach (var keyValuePair in parameterOrder)
                {
                    if (keyValuePair.Value != null && !sorted.ContainsKey(keyValuePair.Value.Value))
                    {
                        sorted.Add(keyValuePair.Value.Value, keyValuePair.Key);
                    }
                }
            }
            var orderList = sorted.Select(keyValuePair => keyValuePair.Value).ToList();

            var sortDict = new Dictionary<string, object>();

            if (dict != null)
            {
                foreach (IDictionary<string, object> d in dict)
                {
                    foreach (KeyValuePair<string, object> keyValuePair in d)
                    {
                        sortDict[keyValuePair.Key] = keyValuePair.Value;
                    }
                }
            }
            foreach (KeyValuePair<string, object> keyValuePair in sortDict)
            {
                if (!orderList.Contains(keyValuePair.Key))
                {
                    orderList.Add(keyValuePair.Key);
                }
            }

            if (prefixes != null && prefixKey != null)
            {
                // The prefix entry's key has ^ trimmed from both ends. Its value is the prefixes
                // joined by single spaces.
                returnDict[prefixKey.Trim('^')] = String.Join(" ", prefixes);
            }

            var outputedKeys = new HashSet<string>();
            foreach (string c in orderList)
            {
                string c1 = c;
                if (ignoreKeys != null && ignoreKeys.Contains(c1))
                {
                    continue;
                }

                object o;
                if (!sortDict.TryGetValue(c1, out o))
                {
                    continue;
                }


                if (c1.StartsWith("^"))
                {
                    c1 = c.Substring(1);
                    if (outputedKeys.Contains(c1))
                    {
                        c1 = c;
                    }
                }

                c1 = c1.Trim('=');

                // The name is recorded before any suffix is added, so later ^ keys are compared
                // against bare names.
                outputedKeys.Add(c1);
                // A colliding name gets "2" appended until it is unique: a, a2, a22. Values stay
                // unformatted here, and null or empty values are kept.
                while (returnDict.ContainsKey(c1))
                    c1 += "2";
                returnDict[c1] = o;
            }

            return returnDict;
        }
    }
}
