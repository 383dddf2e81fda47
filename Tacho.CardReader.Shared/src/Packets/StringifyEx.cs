/*
 * Formats bytes as lowercase hex for packet log text. Each byte becomes two digits, so {0x0A,
 * 0xFF} gives "0aff", while a null array gives "[null]" and an empty range gives "[empty]".
 */
using System;
using System.Text;

namespace Tacho.CardReader.Shared.Packets
{
    static class StringifyEx
    {
        public static string Stringify(this byte[] array)
        {
            if (array == null)
            {
                return ToHexString(default(ArraySegment<byte>));
            }

            return ToHexString(array);
        }

        /// <summary>
        /// Null is checked before the segment is built because the ArraySegment constructor rejects
        /// a null array; an offset or length outside the array throws ArgumentOutOfRangeException.
        /// </summary>
        public static string Stringify(this byte[] array, int offset, int length)
        {
            if (array == null)
            {
                return ToHexString(default(ArraySegment<byte>));
            }

            return ToHexString(new ArraySegment<byte>(array, offset, length));
        }

        public static string Stringify(this ArraySegment<byte> array)
        {
            return ToHexString(array);
        }

        private static string ToHexString(ArraySegment<byte> segment)
        {
            if (segment.Array == null)
            {
                return "[null]";
            }
            if (segment.Count == 0)
            {
                return "[empty]";
            }

            var items = segment.Array;
            int offset = segment.Offset;
            int endOffset = segment.Offset + segment.Count;
            // Two characters per byte, so the builder never needs to grow.
            var builder = new StringBuilder(segment.Count << 1);
            for(var i = offset; i < endOffset; i++)
            {
                builder.Append($"{items[i]:x2}");
            }

            return builder.ToString();
        }
    }
}
