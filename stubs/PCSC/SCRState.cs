// Stand-in for the PCSC package (not served): a reader's event state, valued as pcsclite's SCARD_STATE_*.
using System;

namespace PCSC
{
    [Flags]
    public enum SCRState
    {
        Present = 0x0020
    }
}
