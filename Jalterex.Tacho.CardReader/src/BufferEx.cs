/*
 * Converts byte arrays to lowercase hex text, two digits per byte, and hex text back to bytes.
 */
using System;
using System.Globalization;
using System.Text;

namespace Jalterex.Tacho.CardReader
{
	internal static class BufferEx
	{
		public static String ToHexString(this byte[] bytes)
		{
			if (bytes == null) return String.Empty;
			var stringBuilder = new StringBuilder(bytes.Length * 2);
			foreach (byte oneByte in bytes)
			{
				stringBuilder.AppendFormat("{0:x2}", oneByte);
			}
			return stringBuilder.ToString();

		}
		/// <summary>
		/// Reads two characters per byte in base 16, so "0aFF" becomes { 0x0A, 0xFF }. Null gives
		/// null, an odd length throws, empty gives the shared empty array, and non-hex characters
		/// make Convert.ToByte throw.
		/// </summary>
		public static byte[] ToByteArray(this string hex)
		{
			if (hex == null) return null;
			if (hex.Length % 2 != 0) throw new InvalidOperationException("hex length");
			if (hex.Length == 0) return ArrayEx.Empty<byte>();
			var bytes = new byte[hex.Length / 2];
			var str_i = 0;

			for (var bytes_i = 0; bytes_i < bytes.Length; bytes_i++)
			{
				var hexByte = hex[str_i++].ToString(CultureInfo.InvariantCulture) + hex[str_i++].ToString(CultureInfo.InvariantCulture);
				bytes[bytes_i] = System.Convert.ToByte(hexByte, 16);
			}

			return bytes;
		}
	}
}
