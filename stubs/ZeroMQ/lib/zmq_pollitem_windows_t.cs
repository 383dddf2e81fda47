// Stand-in for the ZeroMQ binding, written from what its callers use: the poll item handed to zmq_poll.
using System;
using System.Runtime.InteropServices;

namespace ZeroMQ.lib
{
    /// <summary>
    /// Kept under the name the callers use, with this platform's (Linux) zmq_pollitem_t layout:
    /// void* socket; int fd; short events; short revents.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct zmq_pollitem_windows_t
    {
        private IntPtr _socket;
        private int _fileDescriptor;
        private short _events;
        private short _readyEvents;

        public zmq_pollitem_windows_t(IntPtr socket, ZPoll events)
        {
            _socket = socket;
            _fileDescriptor = 0;
            _events = (short)events;
            _readyEvents = 0;
        }

        public short Events
        {
            get { return _events; }
            set { _events = value; }
        }

        public short ReadyEvents
        {
            get { return _readyEvents; }
        }
    }
}
