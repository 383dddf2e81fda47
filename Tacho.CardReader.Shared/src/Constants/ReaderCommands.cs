/*
 * Builds reader frames laid out as sync byte, address, payload length, instruction code, payload
 * and a closing checksum, and returns their parts as a ReaderPacket; the four static arrays are
 * fixed byte sequences exposed as fields.
 */
using Tacho.CardReader.Shared.ReaderPackets;

namespace Tacho.CardReader.Shared.Constants
{
    public static class ReaderCommands
    {
        public static readonly byte[] SelectIccFile = { 0x00, 0xA4, 0x02, 0x0C, 0x02, 0x00, 0x02 };
        public static readonly byte[] ReadIccFile = { 0x00, 0xB0, 0x00, 0x01, 0x18 };
        public static readonly byte[] SelectIcFile = { 0x00, 0xA4, 0x02, 0x0C, 0x02, 0x00, 0x05 };
        public static readonly byte[] ReadIcFile = { 0x00, 0xB0, 0x00, 0x00, 0x08 };

        public static ReaderPacket CreateCommand(InstructionCode instructionCode, byte address, byte[] payload)
        {
            // The length byte holds payload.Length modulo 256 and the frame size follows it, so
            // the frame carries the payload whole only up to 255 bytes.
            byte length = (byte)payload.Length;
            var bytes = new byte[length + 5];
            bytes[0] = CardReaderConstants.SyncByte;
            bytes[1] = address;
            bytes[2] = length;
            bytes[3] = (byte)instructionCode;
            
            int j = 0;
            int i = 4;
            while (i < bytes.Length - 1)
            {
                bytes[i] = payload[j];
                ++i;
                ++j;
            }

            // The last slot is still zero here, so the checksum covers only the other bytes.
            var checksum = CalculateChecksum(bytes);
            bytes[bytes.Length - 1] = CalculateChecksum(bytes);
            return new ReaderPacket(bytes[0], bytes[1], bytes[2], bytes[3], payload, checksum);
        }

        public static ReaderPacket CreateCommand(InstructionCode instructionCode, byte address)
        {
            byte[] packet = new byte[] { CardReaderConstants.SyncByte, address, 0, (byte)instructionCode, 0 };
            var checksum = CalculateChecksum(packet);
            packet[4] = checksum;
            return new ReaderPacket(packet[0], packet[1], packet[2], packet[3], System.Array.Empty<byte>(), packet[4]);
        }


        /// <summary>
        /// Returns the byte that makes the whole frame sum to a multiple of 256: a sum of 0x1A3
        /// gives 0x100 - 0xA3 = 0x5D, and 0x1A3 + 0x5D = 0x200; a sum already divisible by 256
        /// gives 0x100, which the byte cast turns into 0.
        /// </summary>
        private static byte CalculateChecksum(byte[] bytes)
        {
            int sum = 0;
            foreach (var b in bytes) sum += b;
            return (byte)(0x100 - (sum % 0x100));
        }
    }
}
