// Stand-in for the PCSC package (not served): a PC/SC context.
using System;

namespace PCSC
{
    /// <summary>
    /// Failures throw; a removed or absent card is a RemovedCardException.
    /// </summary>
    public interface ISCardContext : IDisposable
    {
        void Establish(SCardScope scope);

        /// <summary>The reader names; empty when there are none.</summary>
        string[] GetReaders();

        SCardReaderState GetReaderStatus(string readerName);

        SCardReaderState[] GetReaderStatus(string[] readerNames);

        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocols);
    }
}
