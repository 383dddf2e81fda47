// Stand-in for the PCSC package (not served): a card connection that answers with result codes.
using System;

namespace PCSC
{
    public interface ISCardReader : IDisposable
    {
        /// <summary>The protocol of the last successful connect or reconnect.</summary>
        SCardProtocol ActiveProtocol { get; }

        SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol preferredProtocols);

        SCardError Reconnect(SCardShareMode mode, SCardProtocol preferredProtocols, SCardReaderDisposition initialization);

        SCardError Disconnect(SCardReaderDisposition disposition);

        SCardError GetAttrib(SCardAttribute attribute, out byte[] value);

        /// <summary>receiveSize goes in as the room in receiveBuffer and comes back as the bytes received.</summary>
        SCardError Transmit(byte[] sendBuffer, byte[] receiveBuffer, ref int receiveSize);
    }
}
