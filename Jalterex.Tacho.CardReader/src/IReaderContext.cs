/*
 * Abstracts one PC/SC reader connection, with a factory that creates a context per reader name.
 * The context covers establishing the PC/SC context, card connect, reconnect and disconnect, ATR
 * retrieval, presence checks and APDU exchange, and it is disposable.
 */
using System;
using PCSC;

namespace Jalterex.Tacho.CardReader
{
    internal interface IReaderContextFactory
    {
        IReaderContext Create(string name);
    }

    internal interface IReaderContext : IDisposable
    {
        SCardProtocol ActiveProtocol { get; }
        bool Establish(SCardScope scope = SCardScope.System);
        bool Connect();
        bool Reconnect(SCardReaderDisposition disposition);
        bool Disconnect(SCardReaderDisposition disposition = SCardReaderDisposition.Leave);
        byte[] GetAtr();
        bool IsCardInserted();
        byte[] Transmit(byte[] apdu);
    }
}
