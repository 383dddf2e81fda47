// Stand-in for the ZeroMQ binding, written from what its callers use: the parts of one multipart message.
using System;
using System.Collections.ObjectModel;

namespace ZeroMQ
{
    public sealed class ZMessage : Collection<ZFrame>, IDisposable
    {
        /// <summary>
        /// Removes and returns the first frame (a ROUTER's routing identity) and the empty
        /// delimiter after it, if there is one; null when the message is empty.
        /// </summary>
        public ZFrame Unwrap()
        {
            if (Count == 0)
            {
                return null;
            }

            var frame = this[0];
            RemoveAt(0);
            if (Count > 0 && this[0].Length == 0)
            {
                RemoveAt(0);
            }

            return frame;
        }

        public void Dispose()
        {
            foreach (var frame in this)
            {
                frame.Dispose();
            }

            Clear();
        }
    }
}
