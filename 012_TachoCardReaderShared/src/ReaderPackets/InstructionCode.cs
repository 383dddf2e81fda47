namespace Tacho.CardReader.Shared.ReaderPackets
{
    /// <summary>
    /// The instruction byte of a reader frame. It holds only the codes the code sends; the files
    /// do not give their values.
    /// </summary>
    public enum InstructionCode : byte
    {
    }
}
