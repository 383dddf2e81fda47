/*
 * Parses and rebuilds an envelope APDU made of header, Lc, Lc data bytes and an optional trailing
 * Le. Parsing reads Le only when bytes follow the data. Building writes Le only when it is
 * non-zero, so a zero Le and an absent Le serialize the same way.
 */
using System;
using System.Collections.Generic;
using Tacho.CardReader.Apdu.Exceptions;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class EnvelopeCommand : Command
    {
        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            Lc = apdu[4];

            Data = apdu.Slice(5, Convert.ToInt32(Lc)).ToArray();

            // Example: with Lc 3 the header and data fill 8 bytes, so in a 9-byte packet the last
            // byte becomes Le.
            if (apdu.Length > Convert.ToInt32(Lc) + 5)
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
            packet.Add(Lc);
            packet.AddRange(Data);

            if (Le > 0)
            {
                packet.Add(Le);
            }

            return packet.ToArray();
        }
    }
}
