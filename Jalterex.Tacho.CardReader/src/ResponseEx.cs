/*
 * Reads a reply's last two bytes as a big-endian status word, so 90 00 gives 0x9000; null or under
 * two bytes gives null.
 */
namespace Jalterex.Tacho.CardReader
{
	internal static class ResponseEx
	{
		public static int? GetResponseStatus(this byte[] array)
		{
			if (array == null) return null;
			int length = array.Length;
			return length < 2 ? (int?)null : (array[length - 2] << 8) + array[length - 1];
		}
	}
}
