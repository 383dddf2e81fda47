/*
 * Parses and rebuilds an internal-authenticate APDU made of header, Lc, data and Le. The Le
 * property starts at 0x80 and is always appended. ParseData only compares a trailing byte with
 * 0x80 and does not store it.
 */
using System;
using System.Collections.Generic;
using NLog;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class InternalAuthenticateCommand : Command
    {
        public byte Lc { get; set; }

        public byte[] Data { get; set; }

        public byte Le { get; set; } = 0x80;

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            Lc = apdu[4];

            Data = apdu.Slice(5, Convert.ToInt32(Lc)).ToArray();

            if (apdu.Length > Convert.ToInt32(Lc) + 5)
            {
                int position = apdu.Length - 1;

                // A mismatch only logs a warning; Le keeps its current value, which is 0x80 unless
                // a caller changed it.
                if (apdu[position] != 0x80)
                {
                    LogManager.GetCurrentClassLogger().Warn("An internal authentication command Le lenth" +
                                                            " is not equals to 0x80, overriding...");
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
            data.Add(Lc);
            data.AddRange(Data);
            // Example: Lc 16 gives 4 + 1 + 16 + 1 = 22 bytes, ending in 0x80 by default.
            data.Add(Le);

            return data.ToArray();
        }
    }
}
