using System.Collections.Generic;
using System.Security.Cryptography;

namespace Jalterex.Remoting.MessageQueue
{
    internal static class Signature
    {
        /// <summary>
        /// Computes an HMAC-SHA256 over only the segment's range, giving a 32-byte tag.
        /// </summary>
        public static byte[] Sign(byte[] key, System.ArraySegment<byte> data)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data.Array, data.Offset, data.Count);
            }
        }

        public static bool Verify(byte[] key, System.ArraySegment<byte> data, System.ArraySegment<byte> signature)
        {
            return AreEqual(Sign(key, data), signature);
        }

        /// <summary>
        /// Compares every element whatever it finds, so the time taken does not tell where the first
        /// difference lies; differing lengths are never equal.
        /// </summary>
        private static bool AreEqual(IReadOnlyList<byte> array1, IReadOnlyList<byte> array2)
        {
            if (array1 == array2)
            {
                return true;
            }

            if (array1 == null || array2 == null)
            {
                return false;
            }

            if (array1.Count != array2.Count)
            {
                return false;
            }

            // i counts down the remaining elements while j walks forward, so both stop after Count
            // steps; the differences are gathered rather than returned at the first one.
            var difference = 0;
            for (int i = array1.Count, j = 0; 0 < i--; j++)
            {
                difference |= array1[j] ^ array2[j];
            }

            return difference == 0;
        }
    }
}
