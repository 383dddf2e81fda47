/*
 * Parses and rebuilds an append-record APDU as header, Lc and Lc data bytes, with no Le; the
 * protocol argument is not used.
 */
using System;
using System.Collections.Generic;
using Tacho.CardReader.Apdu.Exceptions;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class AppendRecordsCommand : Command
    {
        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            // Only P1 0x00 is accepted. Any other value throws before Lc is read, and Deserialize
            // turns that exception into Command.Empty.
            if (P1 != 0x00)
            {
                throw new InvalidApduCommandException("Append record P1 must be 0x00");
            }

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
