// Stand-in for the PCSC package (not served): a connected card's state, in WinSCard's meaning.
namespace PCSC
{
    /// <summary>
    /// Specific is a powered card with a protocol in use (pcscd itself never reports it).
    /// </summary>
    public enum SCardState
    {
        Unknown,
        Absent,
        Present,
        Powered,
        Specific
    }
}
