// Stand-in for the PCSC package (not served): a card connection that throws on failure.
using System;

namespace PCSC
{
    /// <summary>
    /// Failures throw; a removed or absent card is a RemovedCardException.
    /// </summary>
    public interface ICardReader : IDisposable
    {
        string Name { get; }

        /// <summary>The protocol in use.</summary>
        SCardProtocol Protocol { get; }

        bool IsConnected { get; }

        void Reconnect(SCardShareMode mode, SCardProtocol preferredProtocols, SCardReaderDisposition initialization);

        void Disconnect(SCardReaderDisposition disposition);

        byte[] GetAttrib(SCardAttribute attribute);

        ReaderStatus GetStatus();

        /// <summary>Returns the number of bytes received into receiveBuffer.</summary>
        int Transmit(byte[] sendBuffer, byte[] receiveBuffer);
    }
}
