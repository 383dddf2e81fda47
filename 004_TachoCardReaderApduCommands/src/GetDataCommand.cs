using System;
using System.Collections.Generic;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    /// <summary>
    /// Get Data: header plus Le; the last byte is always taken as Le.
    /// </summary>
    public class GetDataCommand : Command
    {
        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            // With a bare 4-byte header this reads P2 as Le, so the rebuilt packet gets an extra
            // byte equal to P2.
            int position = apdu.Length - 1;

            Le = apdu[position];
        }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            List<byte> data = new List<byte>();

            data.Add(CLA);
            data.Add(INS);
            data.Add(P1);
            data.Add(P2);
            data.Add(Le);

            return data.ToArray();
        }
    }
}
