// Stand-in for the ZeroMQ binding, written from what its callers use: a libzmq context.
using System;
using ZeroMQ.lib;

namespace ZeroMQ
{
    public sealed class ZContext : IDisposable
    {
        public ZContext()
        {
            ContextPtr = zmq.zmq_ctx_new();
            if (ContextPtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("zmq_ctx_new: " + ZError.GetLastErr());
            }
        }

        internal IntPtr ContextPtr { get; private set; }

        /// <summary>
        /// Waits until every socket of the context is closed, as zmq_ctx_term does.
        /// </summary>
        public void Dispose()
        {
            if (ContextPtr != IntPtr.Zero)
            {
                zmq.zmq_ctx_term(ContextPtr);
                ContextPtr = IntPtr.Zero;
            }
        }
    }
}
