// Stand-in for the PCSC package (not served): a snapshot of one reader's state.
using System;

namespace PCSC
{
    public sealed class SCardReaderState : IDisposable
    {
        public string ReaderName { get; internal set; }

        /// <summary>The event state without pcscd's event counter (upper 16 bits).</summary>
        public SCRState EventState { get; internal set; }

        /// <summary>The card's ATR; empty when no card is there.</summary>
        public byte[] Atr { get; internal set; }

        /// <summary>Holds nothing unmanaged: the native state is freed when the snapshot is taken.</summary>
        public void Dispose()
        {
        }
    }
}
