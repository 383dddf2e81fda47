/*
 * Parses and rebuilds a put-data APDU as header, Lc and Lc data bytes, with no Le; the protocol
 * argument is not used.
 */
using System;
using System.Collections.Generic;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class PutDataCommand : Command
    {
        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            Lc = apdu[4];

            // Example: Lc 0x03 copies bytes 5 to 7, and a packet with fewer than 8 bytes throws
            // here.
            Data = apdu.Slice(5, Convert.ToInt32(Lc)).ToArray();
        }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            List<byte> data = new List<byte>();

            data.Add(CLA);
            data.Add(INS);
            data.Add(P1);
            data.Add(P2);
            data.Add(Lc);
            data.AddRange(Data);

            return data.ToArray();
        }
    }
}
