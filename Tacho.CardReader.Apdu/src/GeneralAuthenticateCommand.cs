/*
 * Parses and rebuilds a general-authenticate APDU made of header, Lc and data. When a byte follows
 * the data, its value is only checked. ToByteArray appends the Le property only for the T1
 * protocol, so under T0 the packet ends with the data.
 */
using System;
using System.Collections.Generic;
using NLog;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class GeneralAuthenticateCommand : Command
    {
        public bool _includeLe;

        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            Lc = apdu[4];

            Data = apdu.Slice(5, Convert.ToInt32(Lc)).ToArray();

            if (apdu.Length > Convert.ToInt32(Lc) + 5)
            {
                _includeLe = true;
            }

            if (apdu.Length > Convert.ToInt32(Lc) + 5)
            {
                int position = apdu.Length - 1;

                // A trailing byte other than 0x00 only logs a warning, and parsing still succeeds.
                if (apdu[position] != 0x00)
                {
                    LogManager.GetCurrentClassLogger().Warn("An internal authentication command Le lenth" +
                                                            " is not equals to 0x00, overriding...");
                }
            }
        }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            List<byte> packet = new List<byte>();

            packet.Add(CLA);
            packet.Add(INS);
            packet.Add(P1);
            packet.Add(P2);
            packet.Add(Lc);
            packet.AddRange(Data);

            // Example: Lc 2 under T1 gives 4 + 1 + 2 + 1 = 8 bytes; the same command under T0
            // gives 7.
            if (protocol == SCardProtocol.T1)
            {
                packet.Add(Le);
            }

            return packet.ToArray();
        }
    }
}
