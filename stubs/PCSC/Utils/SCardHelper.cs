// Stand-in for the PCSC package (not served): result codes as text, from pcsclite's pcsc_stringify_error.
namespace PCSC.Utils
{
    public static class SCardHelper
    {
        public static string StringifyError(SCardError error)
        {
            return Native.StringifyError((long)error);
        }
    }
}
