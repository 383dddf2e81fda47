/*
 * Contract for card operations addressed by reader name: ATR, APDU exchange, reset and reading the
 * card id.
 */
using CardReader.Shared;
using PCSC.Iso7816;

namespace Jalterex.Tacho.CardReader
{
    public interface IReaderService
    {
        byte[] GetAtr(string name);
        byte[] Transmit(string name, byte[] apdu);
        bool Reset(string name);
        byte[] ReadCardId(string name);
    }
}
