// Stand-in for the PCSC package (not served): the share mode, valued as pcsclite's SCARD_SHARE_*.
namespace PCSC
{
    public enum SCardShareMode
    {
        Shared = 0x0002
    }
}
