/*
 * Renders ZeroMQ messages, frames and byte ranges as text for log lines: one line per frame with
 * its index, bytes as lowercase hex, and "[null]" or "[empty]" markers.
 */
using System;
using System.IO;
using System.Text;
using ZeroMQ;

namespace Jalterex.Remoting.MessageQueue
{
    internal static class ZMessageEx
    {
        public static string Stringify(this ZMessage zMessage)
        {
            if (zMessage == null)
            {
                return "[null]";
            }

            using (var content = new StringWriter())
            {
                var length = zMessage.Count;
                for (var i = 0; i < length; i++)
                {
                    // Each line reads like "2: 0aff" for a frame at index 2 holding {0x0a, 0xff}.
                    content.WriteLine("{0}: {1}", i, Stringify(zMessage[i]));
                }

                return content.ToString();
            }
        }

        public static string Stringify(this ZFrame zFrame)
        {
            // The frame's position is saved and restored, so logging a frame partway through a
            // read leaves it where it was.
            var position = zFrame.Position;
            zFrame.Position = 0;
            var result = Stringify(zFrame.Read());
            zFrame.Position = position;
            return result;
        }

        public static string Stringify(this byte[] array)
        {
            return Stringify(new ArraySegment<byte>(array));
        }

        public static string Stringify(this byte[] array, int offset, int length)
        {
            return Stringify(new ArraySegment<byte>(array, offset, length));
        }

        public static string Stringify(this ArraySegment<byte> array)
        {
            // A default ArraySegment has a null Array and prints as "[null]".
            if (array.Array == null)
            {
                return "[null]";
            }

            // A zero count prints "[empty]", so an empty delimiter frame shows in logs instead of
            // a blank.
            if (array.Count == 0)
            {
                return "[empty]";
            }

            return ToHexString(array.Array, array.Offset, array.Count);
        }

        private static string ToHexString(byte[] bytes, int offset, int count)
        {
            if (bytes == null)
            {
                return string.Empty;
            }

            // Capacity comes from the whole array, though only count bytes from offset are
            // written.
            var builder = new StringBuilder(bytes.Length * 2);
            for (var i = 0; i < count; i++)
            {
                var b = bytes[offset + i];
                builder.AppendFormat("{0:x2}", b);
            }

            return builder.ToString();
        }
    }
}
