/*
 * Buffers items from a pull function up to a fixed capacity, so a consumer can peek and dequeue
 * locally between refills.
 */
using System;
using System.Collections.Generic;

namespace Jalterex.Remoting.MessageQueue
{
    public sealed class AutoFillQueue<T> where T : class
    {
        private readonly int _capacity;
        private readonly Queue<T> _queue;
        private readonly Func<T> _pull;

        public AutoFillQueue(int capacity, Func<T> pull)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException("capacity");
            }

            _capacity = capacity;
            _pull = pull;
            _queue = new Queue<T>(capacity);
        }

        public void Fill()
        {
            // Stops at capacity or at the first null from pull, so a null means nothing is
            // available now and ends this fill.
            while (_queue.Count < _capacity)
            {
                var message = _pull();
                if (message == null)
                {
                    break;
                }

                _queue.Enqueue(message);
            }
        }

        public bool IsEmpty
        {
            get { return _queue.Count == 0; }
        }

        /// <summary>
        /// As with Queue, Peek and Dequeue throw InvalidOperationException when empty; check
        /// IsEmpty first.
        /// </summary>
        public T Peek()
        {
            return _queue.Peek();
        }

        public T Dequeue()
        {
            return _queue.Dequeue();
        }

        /// <summary>
        /// Enqueue ignores capacity; once Count reaches it, Fill adds nothing until items are
        /// dequeued.
        /// </summary>
        public void Enqueue(T message)
        {
            _queue.Enqueue(message);
        }
    }
}
