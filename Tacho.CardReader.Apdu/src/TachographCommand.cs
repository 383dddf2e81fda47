/*
 * Parses and rebuilds the command registered for INS 0x22 as header, Lc and Lc data bytes;
 * trailing bytes are dropped and the protocol argument is not used.
 */
using System;
using System.Collections.Generic;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class TachographCommand : Command
    {
        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            Lc = apdu[4];

            // Example: Lc 4 needs at least 9 bytes, and a shorter packet makes Slice throw.
            Data = apdu.Slice(5, Convert.ToInt32(Lc)).ToArray();
        }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            List<byte> packet = new List<byte>();

            packet.Add(CLA);
            packet.Add(INS);
            packet.Add(P1);
            packet.Add(P2);
            packet.Add(Lc);
            packet.AddRange(Data);

            return packet.ToArray();
        }
    }
}
