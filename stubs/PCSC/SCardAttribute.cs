// Stand-in for the PCSC package (not served): reader attributes, valued as pcsclite's SCARD_ATTR_*.
namespace PCSC
{
    public enum SCardAttribute
    {
        AtrString = 0x00090303
    }
}
