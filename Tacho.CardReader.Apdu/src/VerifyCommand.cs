/*
 * Parses and rebuilds the APDU registered for INS 0x20, 0x24 and 0x2A, with optional Lc, data and
 * Le. Le is written only if the parsed packet had one, which _includeLe tracks.
 */
using System;
using System.Collections.Generic;
using NLog;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class VerifyCommand : Command
    {
        private bool _includeLe = false;

        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            if (apdu.Length > 5)
            {
                Lc = apdu[4];
                Data = apdu.Slice(5, Convert.ToInt32(Lc)).ToArray();
            }

            // Example: a 5-byte packet is the header plus Le. With Lc 4, a 9-byte packet has no
            // Le, and a 10-byte packet takes byte 9 as Le.
            if (apdu.Length == 5 || apdu.Length > Convert.ToInt32(Lc) + 5)
            {
                int position = apdu.Length - 1;

                Le = apdu[position];
                _includeLe = true;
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

            // A command built in code rather than parsed never writes Le, because only ParseData
            // sets _includeLe.
            if(_includeLe)
            {
                data.Add(Le);
            }

            return data.ToArray();
        }
    }
}
