/*
 * Turns a byte array into lowercase hex, two digits per byte, so {0x0A, 0xFF} becomes "0aff"; a
 * null array gives an empty string.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using System.Text;

    static class BufferEx
    {
        public static string ToHexString(this byte[] bytes)
        {
            if (bytes == null)
                return string.Empty;

            var builder = new StringBuilder(bytes.Length * 2);

            foreach (var @byte in bytes)
            {
                builder
                    .AppendFormat("{0:x2}", @byte);
            }

            return builder
                .ToString();
        }
    }
}
