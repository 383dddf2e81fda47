// Stand-in for the PCSC package (not served): what happens to the card on disconnect or reconnect, valued as pcsclite's SCARD_*_CARD.
namespace PCSC
{
    public enum SCardReaderDisposition
    {
        Leave = 0x0000,
        Reset = 0x0001,
        Eject = 0x0003
    }
}
