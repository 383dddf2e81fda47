/*
 * Parses a select-file APDU the same way as SelectFileCommand, and rebuilds it from the header,
 * optional Lc and data, and a Le byte added only under T1. Deserialize routes packets starting
 * with 0C A4 to this class.
 */
using System;
using System.Collections.Generic;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class SelectFileWithResponseCommand : Command
    {
        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            if (apdu.Length > 4)
            {
                // Lc and data are read only when the packet is longer than 5 bytes, so in a 5-byte
                // packet the fifth byte is Le and Lc stays 0.
                if (apdu.Length > 5)
                {
                    Lc = apdu[4];
                    Data = apdu.Slice(5, Convert.ToInt32(Lc)).ToArray();
                }

                // A 5-byte packet is the header and Le.
                if (apdu.Length == 5 || apdu.Length > 5 + Convert.ToInt32(Lc))
                {
                    int position = apdu.Length - 1;

                    Le = apdu[position];
                }
            }
        }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            List<byte> data = new List<byte>();

            data.Add(CLA);
            data.Add(INS);
            data.Add(P1);
            data.Add(P2);

            if (Lc > 0)
            {
                data.Add(Lc);
                data.AddRange(Data);
            }

            // Example: Lc 2 with Le 0 gives 4 + 1 + 2 + 1 = 8 bytes under T1 and 7 under T0; Lc 0
            // under T1 gives the header plus Le.
            if (protocol == SCardProtocol.T1)
            {
                data.Add(Le);
            }

            return data.ToArray();
        }
    }
}
