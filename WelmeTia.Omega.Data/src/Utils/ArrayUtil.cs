/*
 * Concatenates byte arrays, in order, into one new array whose length is the sum of their lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTia.Omega.Data.Utils
{
    public static class ArrayUtil
    {
        public static byte[] Merge(IEnumerable<byte[]> arrays)
        {
            // arrays is enumerated twice, so it must yield the same arrays both times.
            var merged = new byte[arrays.Sum(a => a.Length)];
            var offset = 0;

            foreach (var array in arrays)
            {
                Buffer.BlockCopy(array, 0, merged, offset, array.Length);
                offset += array.Length;
            }

            return merged;
        }
    }
}
