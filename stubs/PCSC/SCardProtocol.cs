// Stand-in for the PCSC package (not served): the protocol flags, valued as pcsclite's SCARD_PROTOCOL_*.
using System;

namespace PCSC
{
    [Flags]
    public enum SCardProtocol
    {
        Unset = 0x0000,
        T0 = 0x0001,
        T1 = 0x0002,
        Any = T0 | T1
    }
}
