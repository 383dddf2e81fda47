/*
 * Keeps one cached zero-length array per element type and returns it on every call.
 */
namespace Jalterex.Tacho.CardReader
{
	internal static class ArrayEx
	{
		public static T[] Empty<T>()
		{
			return Internal<T>.EmptyArray;
		}

		private static class Internal<T>
		{
			public static readonly T[] EmptyArray = new T[0];
		}
	}
}
