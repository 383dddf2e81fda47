/*
 * Converts between byte arrays and lowercase hex strings, two characters per byte, and turns a
 * null array into an empty string.
 */
using System;
using System.Globalization;
using System.Text;

namespace Jalterex.Remoting.MessageQueue
{
    internal static class BufferEx
    {
        public static string ToHexString(this byte[] bytes)
        {
            if (bytes == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                // x2 pads each byte to two digits: {0x0a, 0xff} gives "0aff".
                builder.AppendFormat("{0:x2}", b);
            }

            return builder.ToString();
        }

        public static string ToHexString(this byte[] bytes, int offset, int count)
        {
            if (bytes == null)
            {
                return string.Empty;
            }

            // Capacity is sized from the whole array, but only count bytes from offset are
            // written; offset plus count must stay inside the array.
            var builder = new StringBuilder(bytes.Length * 2);
            for (var i = 0; i < count; i++)
            {
                var b = bytes[offset + i];
                builder.AppendFormat("{0:x2}", b);
            }

            return builder.ToString();
        }

        public static byte[] ToByteArray(this string hex)
        {
            if (hex == null)
            {
                throw new ArgumentNullException("hex");
            }

            // Odd length throws before any parsing, since every byte needs two characters.
            if (hex.Length % 2 != 0)
            {
                throw new InvalidOperationException("hex length");
            }

            if (hex.Length == 0)
            {
                return new byte[0];
            }

            var buffer = new byte[hex.Length / 2];
            var i = 0;
            for (var j = 0; j < buffer.Length; j++)
            {
                // Each pair is parsed in base 16, so "0aff" yields {0x0a, 0xff}; a non-hex
                // character makes Convert.ToByte throw.
                var s = hex[i++].ToString(CultureInfo.InvariantCulture) + hex[i++].ToString(CultureInfo.InvariantCulture);
                buffer[j] = Convert.ToByte(s, 16);
            }

            return buffer;
        }
    }
}
