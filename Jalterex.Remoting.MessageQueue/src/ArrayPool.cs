/*
 * Recycles arrays through a per-thread list that holds at most sixteen buffers, so a buffer is
 * reused only on the thread that returned it. Take hands out the most recently returned buffer
 * that is long enough, or a new array of exactly the requested length. Return appends until the
 * list is full, then swaps the buffer in for a shorter one or drops it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Jalterex.Logging;

namespace Jalterex.Remoting.MessageQueue
{
    public sealed class ArrayPool<T> : IArrayPool<T>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (ArrayPool<>));
        /// <summary>
        /// One shared pool per element type; the encryptor and decryptor fall back to it when they
        /// are given no pool.
        /// </summary>
        public static readonly IArrayPool<T> Default = new ArrayPool<T>();

        private const int MaxBuffersPerThread = 16;
        /// <summary>
        /// ThreadLocal gives each thread its own list, so no locking is needed; a buffer returned
        /// on another thread lands in that thread's list.
        /// </summary>
        private readonly ThreadLocal<List<T[]>> _list =
            new ThreadLocal<List<T[]>>(() => new List<T[]>(MaxBuffersPerThread));

        /// <summary>
        /// A pooled result can be longer than minimumLength, so callers must track how much of it
        /// they use.
        /// </summary>
        public T[] Take(int minimumLength)
        {
            var storage = _list.Value;
            if (storage.Count == 0)
            {
                // Pool empty, create new
                return new T[minimumLength];
            }

            return TakeBuffer(storage, minimumLength);
        }

        /// <summary>
        /// Nothing checks whether the array is already in the list, so returning it twice stores it
        /// twice.
        /// </summary>
        public void Return(T[] buffer)
        {
            if (buffer == null)
            {
                return;
            }

            var storage = _list.Value;
            if (storage.Count < MaxBuffersPerThread)
            {
                storage.Add(buffer);
                return;
            }

            ReturnBuffer(storage, buffer);
        }

        /// <summary>
        /// A default segment has a null Array and is ignored, which lets callers return segments
        /// they never filled.
        /// </summary>
        public void Return(System.ArraySegment<T> segment)
        {
            Return(segment.Array);
        }

        private static T[] TakeBuffer(IList<T[]> list, int minimumLength)
        {
            // Searching from the end picks the most recently returned fit first: with lengths [64,
            // 256, 32] and a request for 50, 32 is skipped and 256 is taken before 64 is reached.
            for (var i = list.Count - 1; 0 <= i; i--)
            {
                var buffer = list[i];
                if (buffer.Length >= minimumLength)
                {
                    // Buffer found
                    list.RemoveAt(i);
                    return buffer;
                }
            }

            if (Log.IsWarnEnabled)
            {
                Log.WarnFormat("No buffer of requested size found in pool. Creating new buffer [Size: {0}]", minimumLength);
            }

            return new T[minimumLength];
        }

        private static void ReturnBuffer(IList<T[]> list, T[] buffer)
        {
            var index = -1;

            var length = buffer.Length;
            // The loop does not stop early, so index ends on the last shorter buffer, not the
            // shortest: with lengths [16, 8, 32] and a returned 24, index 1 (8) is replaced; if no
            // entry is shorter, the new buffer is dropped.
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Length < length)
                {
                    // Found spot, to replace
                    index = i;
                }
            }

            if (0 <= index)
            {
                // Replace
                list[index] = buffer;
                return;
            }

            if (Log.IsWarnEnabled)
            {
                Log.WarnFormat("Discarding buffer [Size: {0}]", buffer.Length);
            }
        }

        [Conditional("DEBUG")]
        private static void ClearBuffer(T[] buffer)
        {
            System.Array.Clear(buffer, 0, buffer.Length);
        }
    }
}
