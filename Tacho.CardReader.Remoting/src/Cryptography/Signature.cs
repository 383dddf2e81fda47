/*
 * Computes and checks HMAC-SHA256 tags over byte ranges; Verify recomputes the tag with Sign and
 * compares it with the received one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Tacho.CardReader.Remoting.Cryptography
{
    static class Signature
    {
        public static byte[] Sign(byte[] key, ArraySegment<byte> data)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data.Array, data.Offset, data.Count);
            }
        }

        public static bool Verify(byte[] key, ArraySegment<byte> data, ArraySegment<byte> signature)
        {
            return AreEqual(Sign(key, data), signature);
        }

        static bool AreEqual(IReadOnlyList<byte> array1, IReadOnlyList<byte> array2)
        {
            if (ReferenceEquals(array1, array2))
            {
                return true;
            }

            if (array1 == null || array2 == null || array1.Count != array2.Count)
            {
                return false;
            }
            // Each byte pair is XORed and ORed into one value, so the loop runs the full length
            // wherever the bytes differ. For example, 0x5a against 0x5b leaves 0x01 and fails.
            int difference = 0;
            for (int i = 0; i < array1.Count; i++)
            {
                difference |= array1[i] ^ array2[i];
            }
            return difference == 0;

        }
    }
}
