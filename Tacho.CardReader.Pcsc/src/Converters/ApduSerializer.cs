/*
 * Parses raw command APDU bytes into one of four case-specific command objects, chosen by packet
 * length and the Lc byte. It then tags each command with a T=0 or T=1 protocol inferred from its
 * header and length. The case classes turn the header and body back into bytes for a given PC/SC
 * protocol, adding or dropping a trailing byte depending on the transport.
 */
using NLog;
using PCSC;
using System;

namespace Tacho.CardReader.Pcsc.Converters
{
    public static class ApduSerializer
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A 4-byte packet gives a header-only Case 1 command, and a 5-byte packet gives a header
        /// plus Le. Any other length goes to the Lc-based Case 3/4 check, which throws
        /// ArgumentException if neither layout fits. Protocol detection runs afterwards on the same
        /// bytes.
        /// </summary>
        public static Command Deserialize(Span<byte> packet)
        {
            Command apduCommand;

            if (packet.Length == 4)
            {
                Logger.Debug("Creating Case 1 APDU Command.");
                apduCommand = new Case1ApduCommand
                {
                    CLA = packet[0],
                    INS = packet[1],
                    P1 = packet[2],
                    P2 = packet[3]
                };
            }
            else if (packet.Length == 5)
            {
                Logger.Debug("Creating Case 2 APDU Command.");
                apduCommand = new Case2ApduCommand
                {
                    CLA = packet[0],
                    INS = packet[1],
                    P1 = packet[2],
                    P2 = packet[3],
                    Le = packet[4],
                };
            }
            else
            {
                apduCommand = GetCase3Or4ApduCommand(packet);
            }

            DetectProtocol(ref apduCommand, packet);

            return apduCommand;
        }

        /// <summary>
        /// Protocol stays Unknown unless INS is 0x88, 0xC0 or 0xD6, or CLA is 0x0C. Past that gate,
        /// only three CLA/INS pairs are matched, so other commands that pass it, such as 00 C0,
        /// also stay Unknown.
        /// </summary>
        private static void DetectProtocol(ref Command apduCommand, Span<byte> apdu)
        {
            Logger.Debug("Detecting APDU Command protocol.");

            var lengthOfApdu = apdu.Length;

            var ins = apdu[1];
            switch (ins)
            {
                case 0x88:
                case 0xC0:
                case 0xD6:
                    break;
                default:
                    if (apdu[0] != 0x0C)
                    {
                        Logger.Debug($"APDU Command protocol - Unknown");
                        return;
                    }

                    break;
            }

            // An 00 88 command is marked T1 at 22 bytes and T0 at 21; any other length leaves
            // Protocol unchanged.
            if (apdu[0] == 0x00 && apdu[1] == 0x88)
            {
                if (lengthOfApdu == 22)
                {
                    Logger.Debug($"APDU Command protocol - {ApduProtocol.T1}");
                    apduCommand.Protocol = ApduProtocol.T1;
                }

                if (lengthOfApdu == 21)
                {
                    Logger.Debug($"APDU Command protocol - {ApduProtocol.T0}");
                    apduCommand.Protocol = ApduProtocol.T0;
                }
            }

            if (apdu[0] == 0x0C && apdu[1] == 0xB0)
            {
                if (lengthOfApdu == 15)
                {
                    Logger.Debug($"APDU Command protocol - {ApduProtocol.T1}");
                    apduCommand.Protocol = ApduProtocol.T1;
                }

                if (lengthOfApdu == 14)
                {
                    Logger.Debug($"APDU Command protocol - {ApduProtocol.T0}");
                    apduCommand.Protocol = ApduProtocol.T0;
                }
            }

            if (apdu[0] == 0x0C && apdu[1] == 0xD6)
            {
                // Here the byte at index 6 is read as a length. For example, apdu[6] = 4 with 17
                // bytes in total matches 4 + 13 and gives T0, while any other total, such as 18,
                // gives T1. The packet must hold at least seven bytes.
                if (apdu[6] + 13 == lengthOfApdu)
                {
                    Logger.Debug($"APDU Command protocol - {ApduProtocol.T0}");
                    apduCommand.Protocol = ApduProtocol.T0;
                }
                else
                {
                    Logger.Debug($"APDU Command protocol - {ApduProtocol.T1}");
                    apduCommand.Protocol = ApduProtocol.T1;
                }
            }

            Logger.Debug($"APDU Command protocol does not match any pattern.");
        }

        /// <summary>
        /// Reads byte 4 as Lc and compares the total length against Lc + 5 (no Le) and Lc + 6
        /// (trailing Le). With Lc = 3, an 8-byte packet becomes Case 3, a 9-byte packet becomes
        /// Case 4 with Le taken from the last byte, and a 10-byte packet throws.
        /// </summary>
        private static Command GetCase3Or4ApduCommand(Span<byte> packet)
        {
            var cla = packet[0];
            var ins = packet[1];
            var p1 = packet[2];
            var p2 = packet[3];
            var dataLength = packet[4];

            //CASE 3
            if (packet.Length == Convert.ToInt32(dataLength) + 5)
            {
                Logger.Debug("Creating Case 3 APDU Command.");
                return new Case3ApduCommand
                {
                    CLA = cla,
                    INS = ins,
                    P1 = p1,
                    P2 = p2,
                    Length = dataLength,
                    Data = packet.Slice(5, Convert.ToInt32(dataLength)).ToArray()
                };
            }
            // CASE 4
            else if (packet.Length == Convert.ToInt32(dataLength) + 6)
            {
                Logger.Debug("Creating Case 4 APDU Command.");
                return new Case4ApduCommand
                {
                    CLA = cla,
                    INS = ins,
                    P1 = p1,
                    P2 = p2,
                    Length = dataLength,
                    Data = packet.Slice(5, Convert.ToInt32(dataLength)).ToArray(),
                    Le = packet[packet.Length - 1]
                };
            }

            throw new ArgumentException("Unknown APDU packet format");
        }
    }

    public class Case1ApduCommand : Command
    {
        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            // Under T0 the header is always sent with a fifth byte, so a zero is appended; T1 gets
            // the bare four-byte header.
            var apdu = new byte[protocol == SCardProtocol.T0 ? 5 : 4];

            apdu[0] = CLA;
            apdu[1] = INS;
            apdu[2] = P1;
            apdu[3] = P2;

            if (protocol == SCardProtocol.T0)
            {
                apdu[4] = 0;
            }

            return apdu;
        }
    }

    public class Case2ApduCommand : Command
    {
        public byte Le { get; set; }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            return new[] { CLA, INS, P1, P2, Le };
        }
    }

    public class Case3ApduCommand : Command
    {
        public byte Length { get; set; }
        public byte[] Data { get; set; }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            // The buffer normally holds header, Lc and data. Under T1, commands with INS 0x88,
            // 0x86 or 0xD6, or CLA/INS 0C B0, get one extra trailing byte left at zero. For
            // example, Length 2 with INS 0x88 under T1 gives 8 bytes ending in 0.
            var apdu = new byte[Length + 5];
            if (protocol == SCardProtocol.T1)
            {
                if (INS == 0x88 || INS == 0x86 || (CLA == 0x0C && INS == 0xB0) || INS == 0xD6)
                {
                    apdu = new byte[Length + 6];
                }
            }

            apdu[0] = CLA;
            apdu[1] = INS;
            apdu[2] = P1;
            apdu[3] = P2;
            apdu[4] = Length;
            // Data must hold at least Length bytes or Array.Copy throws.
            Array.Copy(Data, 0, apdu, 5, Length);
            return apdu;
        }
    }

    public class Case4ApduCommand : Command
    {
        public byte Length { get; set; }
        public byte[] Data { get; set; }
        public byte? Le { get; set; }

        public override byte[] ToByteArray(SCardProtocol protocol)
        {
            // The size is header, Lc and data, plus one byte for Le under T1 only. With Length 3
            // that is 8 bytes for T0 and 9 for T1.
            int length = Length;
            length += 5;

            if (protocol == SCardProtocol.T1)
            {
                length++;
            }

            byte[] apdu = new byte[length];

            apdu[0] = CLA;
            apdu[1] = INS;
            apdu[2] = P1;
            apdu[3] = P2;
            apdu[4] = Length;
            Array.Copy(Data, 0, apdu, 5, Length);

            if (protocol == SCardProtocol.T1)
            {
                // A null Le is written as 0.
                apdu[apdu.Length - 1] = Le.GetValueOrDefault();
            }

            return apdu;
        }
    }
}
