// Stand-in for the ZeroMQ binding, written from what its callers use: a libzmq socket and its options.
using System;
using ZeroMQ.lib;

namespace ZeroMQ
{
    public sealed unsafe class ZSocket : IDisposable
    {
        // libzmq option and flag numbers.
        private const int ZMQ_ROUTING_ID = 5;
        private const int ZMQ_LINGER = 17;
        private const int ZMQ_RECONNECT_IVL = 18;
        private const int ZMQ_RECONNECT_IVL_MAX = 21;
        private const int ZMQ_ROUTER_MANDATORY = 33;
        private const int ZMQ_IMMEDIATE = 39;
        private const int ZMQ_PROBE_ROUTER = 51;
        private const int ZMQ_CONFLATE = 54;
        private const int ZMQ_ROUTER_HANDOVER = 56;
        private const int ZMQ_SNDMORE = 2;
        // sizeof(zmq_msg_t) is 64 bytes.
        private const int MessageSize = 64;

        public ZSocket(ZContext context, ZSocketType socketType)
        {
            Context = context;
            SocketPtr = zmq.zmq_socket(context.ContextPtr, (int)socketType);
            if (SocketPtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("zmq_socket: " + ZError.GetLastErr());
            }
        }

        public ZContext Context { get; }

        public IntPtr SocketPtr { get; private set; }

        public byte[] Identity { set { SetOption(ZMQ_ROUTING_ID, value); } }
        public TimeSpan Linger { set { SetOption(ZMQ_LINGER, (int)value.TotalMilliseconds); } }
        public TimeSpan ReconnectInterval { set { SetOption(ZMQ_RECONNECT_IVL, (int)value.TotalMilliseconds); } }
        public TimeSpan ReconnectIntervalMax { set { SetOption(ZMQ_RECONNECT_IVL_MAX, (int)value.TotalMilliseconds); } }
        public RouterMandatory RouterMandatory { set { SetOption(ZMQ_ROUTER_MANDATORY, (int)value); } }
        public bool Immediate { set { SetOption(ZMQ_IMMEDIATE, value ? 1 : 0); } }
        public bool ProbeRouter { set { SetOption(ZMQ_PROBE_ROUTER, value ? 1 : 0); } }
        public bool Conflate { set { SetOption(ZMQ_CONFLATE, value ? 1 : 0); } }
        public bool RouterHandover { set { SetOption(ZMQ_ROUTER_HANDOVER, value ? 1 : 0); } }

        public void Bind(string endpoint)
        {
            // Failures throw InvalidOperationException in this stub, where the library's ZSocket
            // throws ZException.
            Check(zmq.zmq_bind(SocketPtr, endpoint), "zmq_bind " + endpoint);
        }

        public void Connect(string endpoint)
        {
            Check(zmq.zmq_connect(SocketPtr, endpoint), "zmq_connect " + endpoint);
        }

        /// <summary>
        /// Receives every part of the next message; false with the error (EAGAIN when nothing
        /// waits under DontWait) otherwise.
        /// </summary>
        public bool ReceiveMessage(ref ZMessage message, ZSocketFlags flags, out ZError error)
        {
            // This stub always replaces message with a new ZMessage; the library's ZSocket adds
            // the parts to a message passed in and creates one only for null.
            var msg = stackalloc long[MessageSize / sizeof(long)];
            var parts = new ZMessage();
            int more;
            do
            {
                zmq.zmq_msg_init(msg);
                if (zmq.zmq_msg_recv(msg, SocketPtr, (int)flags) == -1)
                {
                    error = ZError.GetLastErr();
                    zmq.zmq_msg_close(msg);
                    return false;
                }

                var size = (int)zmq.zmq_msg_size(msg);
                var data = new byte[size];
                if (size > 0)
                {
                    fixed (byte* target = data)
                    {
                        Buffer.MemoryCopy((void*)zmq.zmq_msg_data(msg), target, size, size);
                    }
                }

                parts.Add(new ZFrame(data));
                more = zmq.zmq_msg_more(msg);
                zmq.zmq_msg_close(msg);
            } while (more != 0);

            message = parts;
            error = null;
            return true;
        }

        /// <summary>
        /// Sends the frames as one multipart message.
        /// </summary>
        public bool Send(ZMessage message, ZSocketFlags flags, out ZError error)
        {
            for (var i = 0; i < message.Count; i++)
            {
                var data = message[i].Data;
                var partFlags = (int)flags | (i < message.Count - 1 ? ZMQ_SNDMORE : 0);
                fixed (byte* source = data)
                {
                    if (zmq.zmq_send(SocketPtr, source, (UIntPtr)data.Length, partFlags) == -1)
                    {
                        error = ZError.GetLastErr();
                        return false;
                    }
                }
            }

            error = null;
            return true;
        }

        public void Dispose()
        {
            if (SocketPtr != IntPtr.Zero)
            {
                zmq.zmq_close(SocketPtr);
                SocketPtr = IntPtr.Zero;
            }
        }

        private void SetOption(int option, int value)
        {
            Check(zmq.zmq_setsockopt(SocketPtr, option, &value, (UIntPtr)sizeof(int)), "zmq_setsockopt " + option);
        }

        private void SetOption(int option, byte[] value)
        {
            fixed (byte* data = value)
            {
                Check(zmq.zmq_setsockopt(SocketPtr, option, data, (UIntPtr)value.Length), "zmq_setsockopt " + option);
            }
        }

        private static void Check(int rc, string call)
        {
            if (rc == -1)
            {
                throw new InvalidOperationException(call + ": " + ZError.GetLastErr());
            }
        }
    }
}
