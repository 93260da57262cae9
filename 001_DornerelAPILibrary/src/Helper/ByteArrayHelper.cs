/*
 * Extension that finds every offset where one byte sequence occurs inside another by trying a
 * match at each position in turn. Overlapping occurrences are all reported, so searching "aa" in
 * "aaa" gives 0 and 1.
 */
using System.Collections.Generic;

namespace Dornerel.API.Library.Helper
{
    public static class ByteArrayHelper
    {
        /// <summary>
        /// Shared zero-length result for no match or empty input, so Locate never returns null.
        /// </summary>
        static readonly int[] Empty = new int[0];

        public static int[] Locate(this byte[] self, byte[] candidate)
        {
            if (IsEmptyLocate(self, candidate))
                return Empty;

            var list = new List<int>();

            for (int i = 0; i < self.Length; i++)
            {
                if (!IsMatch(self, i, candidate))
                    continue;

                list.Add(i);
            }

            return list.Count == 0 ? Empty : list.ToArray();
        }

        static bool IsMatch(byte[] array, int position, byte[] candidate)
        {
            if (candidate.Length > (array.Length - position))
                return false;

            for (int i = 0; i < candidate.Length; i++)
                if (array[position + i] != candidate[i])
                    return false;

            return true;
        }

        static bool IsEmptyLocate(byte[] array, byte[] candidate)
        {
            return array == null
                || candidate == null
                || array.Length == 0
                || candidate.Length == 0
                || candidate.Length > array.Length;
        }
    }
}
