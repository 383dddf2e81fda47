using System;
using System.Collections.Generic;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    /// <summary>
    /// Get Data: header plus Le; the last byte after the header is taken as Le.
    /// </summary>
    public class GetDataCommand : Command
    {
        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            // A bare 4-byte header has no Le, which then stays 0.
            if (apdu.Length > 4)
            {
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
            data.Add(Le);

            return data.ToArray();
        }
    }
}
