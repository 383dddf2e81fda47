using System.IO;
using System.Linq;
using Tacho.CardReader.Shared.Constants;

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

        /// <summary>
        /// The frame's bytes, as they go on the line.
        /// </summary>
        public byte[] ToArray()
        {
            return new[] { SyncByte, Address, Length, Instruction }.Concat(Payload).Append(Checksum).ToArray();
        }

        /// <summary>
        /// Reads one frame. A first byte other than the sync byte, or bytes that with the checksum do
        /// not sum to 0 mod 256, throw InvalidDataException; the stream's own timeout applies.
        /// </summary>
        public static ReaderPacket Read(Stream stream)
        {
            var header = new byte[4];
            stream.ReadExactly(header);
            if (header[0] != CardReaderConstants.SyncByte)
                throw new InvalidDataException($"Bad sync byte 0x{header[0]:X2}");

            var rest = new byte[header[2] + 1];
            stream.ReadExactly(rest);
            if ((header.Sum(b => b) + rest.Sum(b => b)) % 0x100 != 0)
                throw new InvalidDataException($"Bad checksum 0x{rest[rest.Length - 1]:X2}");

            return new ReaderPacket(header[0], header[1], header[2], header[3], rest.Take(header[2]).ToArray(), rest[rest.Length - 1]);
        }
    }
}
