// Stand-in for the PCSC package (not served): the context scope, valued as pcsclite's SCARD_SCOPE_*.
namespace PCSC
{
    public enum SCardScope
    {
        System = 0x0002
    }
}
