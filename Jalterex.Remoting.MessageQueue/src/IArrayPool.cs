/*
 * Rents arrays of at least a given length and takes them back, whole or as segments.
 */
using System;

namespace Jalterex.Remoting.MessageQueue
{
    public interface IArrayPool<T>
    {
        T[] Take(int minimumLength);
        void Return(T[] buffer);
        void Return(ArraySegment<T> segment);
    }
}
