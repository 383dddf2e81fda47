/*
 * These Stringify extensions render byte arrays or segments as lowercase hex for the packets'
 * ToString output, with fixed markers for null and empty input.
 */
using System;
using System.Text;

namespace Tacho.CardReader.Remoting.Protocol
{
	internal static class StringifyEx
	{
	    public static string Stringify(this byte[] array)
		{
			return array == null ? ToHexString(new ArraySegment<byte>()) : ToHexString(new ArraySegment<byte>(array));
		} 

		public static string Stringify(this byte[] array, int offset, int length)
		{
			return array == null ? ToHexString(new ArraySegment<byte>()) : ToHexString(new ArraySegment<byte>(array, offset, length));
		}

		public static string Stringify(this ArraySegment<byte> array)
		{
			return ToHexString(array);
		}
	    
	    #region Utility Methods
	    
	    private static string ToHexString(ArraySegment<byte> segment)
		{
			// A null array, including a default ArraySegment, prints as [null].
			if (segment.Array == null)
			{
				return "[null]";
			}
			
			if (segment.Count == 0)
			{
				return "[empty]";
			}
			
			var array = segment.Array;
			var index = segment.Offset;
			var endIndex = segment.Offset + segment.Count;
			// Each byte yields two hex digits, so the capacity is Count times two; for example,
			// the bytes 0x0A and 0xFF give 0aff.
			var builder = new StringBuilder((segment.Count << 1));
			
			while (index < endIndex)
			{
				builder.AppendFormat("{0:x2}", array[index++]);
			}
			
			return builder.ToString();
		}
	    
	    #endregion
	}
}
