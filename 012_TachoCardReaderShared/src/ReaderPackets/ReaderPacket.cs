namespace Tacho.CardReader.Shared.ReaderPackets
{
    /// <summary>
    /// A reader frame as ReaderCommands.CreateCommand builds it: sync byte, address, length,
    /// instruction, payload, checksum.
    /// </summary>
    public class ReaderPacket
    {
        public ReaderPacket(byte syncByte, byte address, byte length, byte instruction, byte[] payload, byte checksum)
        {
            SyncByte = syncByte;
            Address = address;
            Length = length;
            Instruction = instruction;
            Payload = payload;
            Checksum = checksum;
        }

        public byte SyncByte { get; }
        public byte Address { get; }
        public byte Length { get; }
        public byte Instruction { get; }
        public byte[] Payload { get; }
        public byte Checksum { get; }
    }
}
