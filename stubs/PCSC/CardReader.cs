// Stand-in for the PCSC package (not served): ICardReader over an SCardReader, its result codes turned into exceptions.
// The reader is what its caller keeps of the context it was connected from, so disposing it releases that context too.
namespace PCSC
{
    internal sealed class CardReader : ICardReader
    {
        private readonly SCardReader _reader;
        private readonly SCardContext _context;

        internal CardReader(SCardReader reader, SCardContext context)
        {
            this._reader = reader;
            this._context = context;
        }

        public string Name => this._reader.ReaderName;

        public SCardProtocol Protocol => this._reader.ActiveProtocol;

        public bool IsConnected => this._reader.IsConnected;

        public void Reconnect(SCardShareMode mode, SCardProtocol preferredProtocols, SCardReaderDisposition initialization)
        {
            Native.Check(this._reader.Reconnect(mode, preferredProtocols, initialization));
        }

        public void Disconnect(SCardReaderDisposition disposition)
        {
            Native.Check(this._reader.Disconnect(disposition));
        }

        public byte[] GetAttrib(SCardAttribute attribute)
        {
            Native.Check(this._reader.GetAttrib(attribute, out var value));
            return value;
        }

        public ReaderStatus GetStatus()
        {
            Native.Check(this._reader.Status(out var state, out var atr));
            return new ReaderStatus(state, atr);
        }

        public int Transmit(byte[] sendBuffer, byte[] receiveBuffer)
        {
            var size = receiveBuffer.Length;
            Native.Check(this._reader.Transmit(sendBuffer, receiveBuffer, ref size));
            return size;
        }

        public void Dispose()
        {
            this._reader.Dispose();
            this._context.Dispose();
        }
    }
}
