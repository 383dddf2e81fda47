/*
 * Parses and rebuilds a get-challenge APDU made of the header and one Le byte. The last byte of
 * any longer packet is taken as Le, and a value other than 0x08 is logged but kept.
 */
using System;
using System.Collections.Generic;
using NLog;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class GetChallengeCommand : Command
    {
        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            if (apdu.Length > 4)
            {
                int position = apdu.Length - 1;

                Le = apdu[position];

                if (Le != 0x08)
                {
                    LogManager.GetCurrentClassLogger().Warn("Le packet is not equals 0x08");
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
            // Le is always written, so a command parsed from a bare 4-byte header serializes with
            // a 0x00 fifth byte.
            data.Add(Le);

            return data.ToArray();
        }
    }
}
