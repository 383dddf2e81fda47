/*
 * Builds or parses a get-response APDU with the default header 00 C0 00 00 and an optional Le.
 * SetLe keeps Le and _includeLe in step, so whether Le is written depends on how it was set, not
 * on its value.
 */
using System;
using System.Collections.Generic;
using PCSC;

namespace Tacho.CardReader.Apdu.Commands
{
    public class GetResponseCommand : Command
    {
        private bool _includeLe;

        /// <summary>
        /// Activator.CreateInstance in Deserialize uses this parameterless constructor, which
        /// starts the command with no Le.
        /// </summary>
        public GetResponseCommand() : this(null)
        {
        }

        public GetResponseCommand(byte? le = null)
        {
            CLA = 0x00;
            INS = 0xC0;
            P1 = 0x00;
            P2 = 0x00;

            SetLe(le);
        }

        public byte Le { get; set; }

        public override void ParseData(Span<byte> apdu)
        {
            base.ParseData(apdu);

            if (apdu.Length > 4)
            {
                int position = apdu.Length - 1;

                SetLe(apdu[position]);
            }
        }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            List<byte> packet = new List<byte>();

            packet.Add(CLA);
            packet.Add(INS);
            packet.Add(P1);
            packet.Add(P2);

            if (_includeLe)
            {
                packet.Add(Le);
            }

            return packet.ToArray();
        }

        /// <summary>
        /// Example: SetLe(null) gives Le 0x00 with no Le byte written, while SetLe(0x00) gives Le
        /// 0x00 that is written. Setting the Le property directly leaves the flag unchanged.
        /// </summary>
        private void SetLe(byte? le = null)
        {
            Le = le ?? 0x00;
            _includeLe = le != null;
        }
    }
}
