namespace Universal.Common.Collections
{
    using System;
    using System.Collections.Generic;

    public static class ListExtensions
    {
        /// <summary>
        /// Shuffles items within a List (IList(Of T)). It is useful to shuffle items around when ordering does not matter.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            if (list == null)
            {
                return;
            }
            var rnd = new Random();

            var n = list.Count;
            // This is Fisher-Yates: position n swaps with a random index in 0..n, so every order
            // is equally likely. Lists of 0 or 1 items stay unchanged.
            while (n > 1)
            {
                n--;
                var k = rnd.Next(n + 1);
                var value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        /// <summary>
        /// The second element, or the default when there are fewer.
        /// </summary>
        public static T SecondOrDefault<T>(this IEnumerable<T> source)
        {
            // Skip and FirstOrDefault throw ArgumentNullException for a null source.
            return System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Skip(source, 1));
        }

        /// <summary>
        /// The third element, or the default when there are fewer.
        /// </summary>
        public static T ThirdOrDefault<T>(this IEnumerable<T> source)
        {
            return System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Skip(source, 2));
        }

        /// <summary>
        /// Returns true when the last elements of arr equal end, in order. For example, [1,2,3]
        /// ends with [2,3]. An empty end gives true; a null end or list gives false.
        /// </summary>
        public static bool EndsWith<T>(this IList<T> arr, T[] end)
        {
            if (end == null)
            {
                return false;
            }

            if (arr == null)
            {
                return false;
            }

            var j = arr.Count - 1;
            // Both are walked from the back. If end is longer than arr, the check fails when j
            // drops below zero.
            for (var i = end.GetUpperBound(0); i >= end.GetLowerBound(0); i--)
            {
                if (j < 0)
                {
                    return false;
                }

                // Object.Equals handles null elements on either side.
                if (!Equals(arr[j], end[i]))
                {
                    return false;
                }

                j--;
            }

            return true;
        }
    }
}
