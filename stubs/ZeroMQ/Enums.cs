// Stand-in for the ZeroMQ binding, written from what its callers use: libzmq's constants.
using System;

namespace ZeroMQ
{
    public enum ZSocketType
    {
        ROUTER = 6
    }

    [Flags]
    public enum ZPoll : short
    {
        In = 1,
        Out = 2
    }

    [Flags]
    public enum ZSocketFlags
    {
        DontWait = 1
    }

    /// <summary>
    /// What a ROUTER does with a message for an unknown peer: Drop discards it silently.
    /// </summary>
    public enum RouterMandatory
    {
        Drop = 0
    }
}
