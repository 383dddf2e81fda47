// Stand-in for the ZeroMQ binding, written from what its callers use: an errno with libzmq's text.
using System;
using System.Runtime.InteropServices;
using ZeroMQ.lib;

namespace ZeroMQ
{
    public sealed class ZError
    {
        // Linux errno value.
        public static readonly ZError EAGAIN = new ZError(11, "EAGAIN");

        private ZError(int number, string name)
        {
            Number = number;
            Name = name;
        }

        public int Number { get; }

        public string Name { get; }

        public string Text => Marshal.PtrToStringAnsi(zmq.zmq_strerror(Number));

        public static ZError GetLastErr()
        {
            var number = zmq.zmq_errno();
            return number == EAGAIN.Number ? EAGAIN : new ZError(number, "errno " + number);
        }

        public override bool Equals(object obj)
        {
            return obj is ZError error && error.Number == Number;
        }

        public override int GetHashCode()
        {
            return Number;
        }

        public override string ToString()
        {
            return Name + ": " + Text;
        }
    }
}
