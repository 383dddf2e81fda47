/*
 * Parses and rebuilds an external-authenticate APDU as header, Lc and Lc data bytes; bytes after
 * the data are ignored when parsing and never written back.
 */
using System;
using System.Collections.Generic;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class ExternalAuthenticateCommand : Command
    {
        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            // A packet shorter than 5 bytes, or with fewer than Lc bytes after byte 4, throws here
            // or in Slice.
            Lc = apdu[4];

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
