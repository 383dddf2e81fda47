/*
 * Renders bytes as lowercase hex text for log messages. The public overload wraps the array in a
 * segment, so a null array becomes "[null]" and an empty one "[empty]"; otherwise each byte in the
 * segment's range becomes two hex digits.
 */
using System;
using System.Text;

namespace Tacho.CardReader.Remoting.Cryptography
{
    static class BufferEx
    {
        public static string ToHexString(this byte[] array)
        {
            return ToHexString(new ArraySegment<byte>(array));
        }

        static string ToHexString(this ArraySegment<byte> array)
        {
            if (array.Array == null)
            {
                return "[null]";
            }

            if (array.Count == 0)
            {
                return "[empty]";
            }

            return ToHexString(array.Array, array.Offset, array.Count);
        }

        static string ToHexString(byte[] bytes, int offset, int count)
        {
            if (bytes == null)
            {
                return string.Empty;
            }

            StringBuilder str = new StringBuilder(bytes.Length * 2);
            for (int index = 0; index < count; index++)
            {
                byte value = bytes[offset + index];
                // "x2" pads every byte to two digits, so 0x0A becomes "0a".
                str.AppendFormat("{0:x2}", value);
            }
            return str.ToString();
        }
    }
}
