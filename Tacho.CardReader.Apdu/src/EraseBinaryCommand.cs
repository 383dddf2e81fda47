/*
 * Parses and rebuilds an erase-binary APDU whose Lc and data are optional; a bare 4-byte header
 * leaves Lc at 0 and Data null.
 */
using System;
using System.Collections.Generic;
using Tacho.CardReader.Apdu.Exceptions;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class EraseBinaryCommand : Command
    {
        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            // Any fifth byte is read as Lc; with Lc 0 the slice is empty and Data becomes an empty
            // array.
            if (apdu.Length > 4)
            {
                Lc = apdu[4];
                Data = apdu.Slice(5, Convert.ToInt32(Lc)).ToArray();
            }
        }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            List<byte> data = new List<byte>();

            data.Add(CLA);
            data.Add(INS);
            data.Add(P1);
            data.Add(P2);

            // Lc 0 drops both Lc and data, so the output is the 4-byte header alone.
            if (Lc > 0)
            {
                data.Add(Lc);
                data.AddRange(Data);
            }

            return data.ToArray();
        }
    }
}
