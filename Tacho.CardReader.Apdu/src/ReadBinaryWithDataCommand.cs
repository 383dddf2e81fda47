/*
 * Parses and rebuilds a read-binary APDU that carries data: header, Lc, data and, only under the
 * T1 protocol, Le. Deserialize routes packets starting with 0C B0 to this class.
 */
using System;
using System.Collections.Generic;
using Tacho.CardReader.Apdu.Exceptions;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class ReadBinaryWithDataCommand : Command
    {
        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            Lc = apdu[4];

            Data = apdu.Slice(5, Convert.ToInt32(Lc)).ToArray();

            // Le is read only when bytes follow the data. Example: Lc 2 in an 8-byte packet sets
            // Le from byte 7.
            if (apdu.Length > Convert.ToInt32(Lc) + 5)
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
            data.Add(Lc);
            data.AddRange(Data);

            // Under T0 the Le byte is left out even if ParseData read one.
            if (protocol == SCardProtocol.T1)
            {
                data.Add(Le);
            }

            return data.ToArray();
        }
    }
}
