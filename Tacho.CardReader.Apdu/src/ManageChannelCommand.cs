/*
 * Parses a manage-channel APDU, reading the last byte after the header as Le, and rebuilds it from
 * the header; ToByteArray ignores the protocol.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace Tacho.CardReader.Apdu.Commands
{
    public class ManageChannelCommand : Command
    {
        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            if (apdu.Length > 4)
            {
                int position = apdu.Length - 1;

                Le = apdu[position];
            }
        }

        public override byte[] ToByteArray(PCSC.SCardProtocol protocol)
        {
            List<byte> packet = new List<byte>();

            packet.Add(CLA);
            packet.Add(INS);
            packet.Add(P1);
            packet.Add(P2);

            // When P1 and P2 are both 0x00, a fixed 0x01 byte is appended whatever Le holds, and a
            // Le other than 0x01 only logs a warning. Any other P1 or P2 yields the 4-byte header
            // alone.
            if (P1 == 0x00 && P2 == 0x00)
            {
                packet.Add(0x01);

                if(Le != 0x01)
                {
                    LogManager.GetCurrentClassLogger().Warn($"Manage channel Le {Le} field is not correct");
                }
            }

            return packet.ToArray();
        }
    }
}
