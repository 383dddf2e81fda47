// Stand-in for the PCSC package (not served): a pcsclite result code; SCardHelper.StringifyError names the others.
namespace PCSC
{
    public enum SCardError : long
    {
        Success = 0x00000000
    }
}
