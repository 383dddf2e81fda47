/*
 * Copies part of an array into a new array by slicing a span over it; a start or length outside
 * the array throws ArgumentOutOfRangeException, and the source array is left unchanged.
 */
using System;
using System.Linq;

namespace Tacho.CardReader.Shared.Extensions
{
    public static class ArrayExtensions
    {
        public static T[] Slice<T>(this T[] array, int start)
        {
            var source = array.AsSpan();
            var sliced = source.Slice(start);
            return sliced.ToArray();
        }

        public static T[] Slice<T>(this T[] array, int start, int length)
        {
            var source = array.AsSpan();
            var sliced = source.Slice(start, length);
            return sliced.ToArray();
        }
    }
}
