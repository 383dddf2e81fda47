/*
 * Parses a select-file APDU with optional Lc, data and Le, and rebuilds it from the header plus Lc
 * and data only; Le is parsed, but ToByteArray does not write it.
 */
using System;
using System.Collections.Generic;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class SelectFileCommand : Command
    {
        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            if (apdu.Length > 4)
            {
                if (apdu.Length > 5)
                {
                    Lc = apdu[4];
                    Data = apdu.Slice(5, Convert.ToInt32(Lc)).ToArray();
                }

                // A 5-byte packet is the header plus Le; a longer one has Le only when bytes
                // remain after the data. Example: Lc 2 in an 8-byte packet sets Le from byte 7,
                // while a 7-byte packet leaves Le at 0.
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

            // Lc 0 leaves the 4-byte header alone.
            if (Lc > 0)
            {
                data.Add(Lc);
                data.AddRange(Data);
            }

            return data.ToArray();
        }
    }
}
