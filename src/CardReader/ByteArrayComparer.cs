/*
 * Compares byte arrays by their bytes rather than by reference, and hashes from the same bytes so
 * that equal arrays hash alike.
 */
using System.Collections.Generic;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// Compares byte arrays by content, so equal card keys are one dictionary key.
    /// </summary>
    public class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] x, byte[] y)
        {
            // Two nulls are equal; a null and an array never are.
            if (x == null || y == null)
            {
                return x == y;
            }
            if (x.Length != y.Length)
            {
                return false;
            }
            for (int index = 0; index < x.Length; index++)
            {
                if (x[index] != y[index])
                {
                    return false;
                }
            }
            return true;
        }

        public int GetHashCode(byte[] obj)
        {
            // Each byte is folded in as hash*31+byte: {1, 2} gives 17*31+1 = 528, then 528*31+2 =
            // 16370. Null and an empty array both hash to 17.
            int hash = 17;
            if (obj != null)
            {
                foreach (byte value in obj)
                {
                    hash = hash * 31 + value;
                }
            }
            return hash;
        }
    }
}
