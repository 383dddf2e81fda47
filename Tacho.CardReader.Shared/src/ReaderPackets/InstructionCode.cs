namespace Tacho.CardReader.Shared.ReaderPackets
{
    /// <summary>
    /// The instruction byte of a reader frame. It holds only the codes the code sends; the files
    /// do not give their values, so these are chosen here and the Lisle stand-in answers the same.
    /// A reply carries the instruction it answers.
    /// </summary>
    public enum InstructionCode : byte
    {
        /// <summary>Reply payload: the ATR of the card in the slot, empty when the slot has none.</summary>
        GetAtr = 0x01,

        /// <summary>Payload: a command APDU; reply payload: the response APDU (empty without a card).</summary>
        Transmit = 0x02,

        /// <summary>Resets the card in the slot; reply payload: its ATR.</summary>
        Reset = 0x03
    }
}
