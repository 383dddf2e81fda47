/*
 * Decodes a hex string two characters at a time, so "0A1F" gives {0x0A, 0x1F}; null or empty input
 * gives an empty array.
 */
using System;

namespace Tacho.CardReader.Shared.Extensions
{
    public static class StringExtensions
    {
        public static byte[] StringToByteArray(this string hex)
        {
            if(string.IsNullOrEmpty(hex))
                return Array.Empty<byte>();
            
            int numChars = hex.Length;
            byte[] bytes = new byte[numChars / 2];
            // An odd-length string throws ArgumentOutOfRangeException at its last character, and a
            // non-hex pair throws FormatException.
            for (int i = 0; i < numChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }
    }
}
