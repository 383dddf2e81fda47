/*
 * Parses and rebuilds a read-binary APDU made of the header plus one Le byte, which ToByteArray
 * always writes for any protocol.
 */
using PCSC;
using System;
using System.Collections.Generic;

namespace Tacho.CardReader.Apdu.Commands
{
    public class ReadBinaryCommand : Command
    {
        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            // Bytes past the header are skipped except the last one, which becomes Le; a 4-byte
            // packet leaves Le at 0.
            if (apdu.Length > 4)
            {
                int position = apdu.Length - 1;

                Le = apdu[position];
            }
        }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            List<byte> packet = new List<byte>();

            packet.Add(CLA);
            packet.Add(INS);
            packet.Add(P1);
            packet.Add(P2);
            packet.Add(Le);

            return packet.ToArray();
        }
    }
}
