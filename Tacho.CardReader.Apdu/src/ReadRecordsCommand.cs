/*
 * Parses and rebuilds a read-record APDU that holds either Lc with data or Le, never both.
 * ToByteArray picks the form by Lc: a non-zero Lc writes Lc and data, and a zero Lc writes Le.
 */
using System;
using System.Collections.Generic;
using Tacho.CardReader.Apdu.Exceptions;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class ReadRecordsCommand : Command
    {
        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            // Example: a 7-byte packet whose byte 4 is 2 yields Data from bytes 5 and 6 and
            // returns with Le still 0.
            if (apdu.Length > 5)
            {
                Lc = apdu[4];

                Data = apdu.Slice(5, Convert.ToInt32(Lc)).ToArray();

                return;
            }

            // A bare 4-byte header has no Le, which then stays 0.
            if (apdu.Length > 4)
            {
                // Only a 5-byte packet reaches this point, so its last byte is byte 4.
                int position = apdu.Length - 1;

                Le = apdu[position];
            }
        }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            List<byte> data = new List<byte>();

            data.Add(CLA);
            data.Add(INS);
            data.Add(P1);
            data.Add(P2);

            // A parsed Lc form with Lc 0, such as a 6-byte packet whose byte 4 is 0, serializes as
            // the header plus a Le of 0.
            if (Lc > 0)
            {
                data.Add(Lc);
                data.AddRange(Data);
            }
            else
            {
                data.Add(Le);
            }

            return data.ToArray();
        }
    }
}
