// Stand-in for the PCSC package (not served): a card connection, handed on to pcsclite.
using System;

namespace PCSC
{
    public sealed class SCardReader : ISCardReader
    {
        private readonly SCardContext _context;
        private nint _card;

        /// <summary>The context must be established before Connect.</summary>
        public SCardReader(ISCardContext context)
        {
            // pcsc-sharp's SCardReader accepts any ISCardContext and reads its handle through the
            // interface. This stub casts to its own SCardContext to reach the handle, so any other
            // ISCardContext implementation throws InvalidCastException here.
            this._context = (SCardContext)context;
        }

        public SCardProtocol ActiveProtocol { get; private set; }

        internal string ReaderName { get; private set; }

        internal bool IsConnected => this._card != 0;

        public SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol preferredProtocols)
        {
            var error = (SCardError)(long)Native.SCardConnect(this._context.Handle, readerName, (nuint)mode, (nuint)preferredProtocols, out var card, out var protocol);
            if (error == SCardError.Success)
            {
                this._card = card;
                this.ActiveProtocol = (SCardProtocol)protocol;
                this.ReaderName = readerName;
            }

            return error;
        }

        public SCardError Reconnect(SCardShareMode mode, SCardProtocol preferredProtocols, SCardReaderDisposition initialization)
        {
            var error = (SCardError)(long)Native.SCardReconnect(this._card, (nuint)mode, (nuint)preferredProtocols, (nuint)initialization, out var protocol);
            if (error == SCardError.Success)
            {
                this.ActiveProtocol = (SCardProtocol)protocol;
            }

            return error;
        }

        public SCardError Disconnect(SCardReaderDisposition disposition)
        {
            var error = (SCardError)(long)Native.SCardDisconnect(this._card, (nuint)disposition);
            if (error == SCardError.Success)
            {
                this._card = 0;
            }

            return error;
        }

        /// <summary>
        /// Where the reader does not give the ATR as an attribute (vpcd does not), the ATR comes
        /// from the card's status.
        /// </summary>
        public unsafe SCardError GetAttrib(SCardAttribute attribute, out byte[] value)
        {
            value = null;
            nuint length = 0;
            var error = (SCardError)(long)Native.SCardGetAttrib(this._card, (nuint)attribute, null, ref length);
            if (error == SCardError.Success)
            {
                var buffer = new byte[(int)length];
                fixed (byte* native = buffer)
                {
                    error = (SCardError)(long)Native.SCardGetAttrib(this._card, (nuint)attribute, native, ref length);
                }

                value = buffer.AsSpan(0, (int)length).ToArray();
            }

            // pcsc-sharp's GetAttrib returns the reader's failure code as it is. This stub alone
            // retries AtrString through SCardStatus, so after a failed attribute read the caller
            // gets the status call's error code and its ATR instead.
            if (error != SCardError.Success && attribute == SCardAttribute.AtrString)
            {
                error = this.Status(out _, out value);
            }

            return error;
        }

        /// <summary>
        /// The card's state in WinSCard's meaning (a powered card with a protocol in use is
        /// Specific) and its ATR.
        /// </summary>
        internal unsafe SCardError Status(out SCardState state, out byte[] atr)
        {
            var names = new byte[1024];
            var buffer = new byte[33];
            nuint namesLength = (nuint)names.Length;
            nuint atrLength = (nuint)buffer.Length;
            nuint flags, protocol;
            SCardError error;
            fixed (byte* nativeNames = names, nativeAtr = buffer)
            {
                error = (SCardError)(long)Native.SCardStatus(this._card, nativeNames, ref namesLength, out flags, out protocol, nativeAtr, ref atrLength);
            }

            var bits = (long)flags & 0xFFFF;
            state = (bits & Native.Powered) != 0 ? (protocol != 0 ? SCardState.Specific : SCardState.Powered)
                : (bits & Native.Present) != 0 ? SCardState.Present
                : (bits & Native.Absent) != 0 ? SCardState.Absent
                : SCardState.Unknown;
            atr = error == SCardError.Success ? buffer.AsSpan(0, (int)atrLength).ToArray() : null;
            return error;
        }

        public unsafe SCardError Transmit(byte[] sendBuffer, byte[] receiveBuffer, ref int receiveSize)
        {
            var request = new Native.IoRequest { Protocol = (nuint)this.ActiveProtocol, PciLength = (nuint)sizeof(Native.IoRequest) };
            nuint length = (nuint)Math.Min(receiveSize, receiveBuffer.Length);
            SCardError error;
            fixed (byte* send = sendBuffer, receive = receiveBuffer)
            {
                error = (SCardError)(long)Native.SCardTransmit(this._card, &request, send, (nuint)sendBuffer.Length, null, receive, ref length);
            }

            if (error == SCardError.Success)
            {
                receiveSize = (int)length;
            }

            return error;
        }

        /// <summary>Leaves the card as it is and closes the connection.</summary>
        public void Dispose()
        {
            if (this._card != 0)
            {
                Native.SCardDisconnect(this._card, (nuint)SCardReaderDisposition.Leave);
                this._card = 0;
            }
        }
    }
}
