// Stand-in for the ZeroMQ binding, written from what its callers use: calls Debian's libzmq5 by P/Invoke.
using System;
using System.Runtime.InteropServices;

namespace ZeroMQ.lib
{
    public static unsafe class zmq
    {
        private const string Library = "libzmq.so.5";

        public static int poll(zmq_pollitem_windows_t* items, int numItems, long timeout)
        {
            // C long is pointer-sized on 64-bit Linux.
            return zmq_poll(items, numItems, (IntPtr)timeout);
        }

        [DllImport(Library)] private static extern int zmq_poll(zmq_pollitem_windows_t* items, int nitems, IntPtr timeout);
        [DllImport(Library)] internal static extern IntPtr zmq_ctx_new();
        [DllImport(Library)] internal static extern int zmq_ctx_term(IntPtr context);
        [DllImport(Library)] internal static extern IntPtr zmq_socket(IntPtr context, int type);
        [DllImport(Library)] internal static extern int zmq_close(IntPtr socket);
        [DllImport(Library)] internal static extern int zmq_setsockopt(IntPtr socket, int option, void* value, UIntPtr length);
        [DllImport(Library)] internal static extern int zmq_bind(IntPtr socket, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [DllImport(Library)] internal static extern int zmq_connect(IntPtr socket, [MarshalAs(UnmanagedType.LPStr)] string endpoint);
        [DllImport(Library)] internal static extern int zmq_send(IntPtr socket, byte* data, UIntPtr length, int flags);
        [DllImport(Library)] internal static extern int zmq_msg_init(void* msg);
        [DllImport(Library)] internal static extern int zmq_msg_recv(void* msg, IntPtr socket, int flags);
        [DllImport(Library)] internal static extern IntPtr zmq_msg_data(void* msg);
        [DllImport(Library)] internal static extern UIntPtr zmq_msg_size(void* msg);
        [DllImport(Library)] internal static extern int zmq_msg_more(void* msg);
        [DllImport(Library)] internal static extern int zmq_msg_close(void* msg);
        [DllImport(Library)] internal static extern int zmq_errno();
        [DllImport(Library)] internal static extern IntPtr zmq_strerror(int errnum);
    }
}
