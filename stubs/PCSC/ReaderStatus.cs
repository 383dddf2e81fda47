// Stand-in for the PCSC package (not served): a connected card's state and ATR.
namespace PCSC
{
    public sealed class ReaderStatus
    {
        private readonly byte[] _atr;

        internal ReaderStatus(SCardState state, byte[] atr)
        {
            this.State = state;
            this._atr = atr;
        }

        public SCardState State { get; }

        public byte[] GetAtr()
        {
            return (byte[])this._atr.Clone();
        }
    }
}
