/*
 * Turns a raw command APDU into a typed Command object. Deserialize derives a key byte from the
 * packet through GetCommandByte and looks it up in the static Commands table. It then creates the
 * mapped type with its parameterless constructor and lets that type's ParseData fill its fields.
 * Unknown keys, and any exception along this path, yield the shared Command.Empty instance instead
 * of throwing, so callers must check for it. Calling ToByteArray on Empty throws
 * NotSupportedException. The table is filled once by the static initializer and only read
 * afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NLog;
using Tacho.CardReader.Apdu.Commands;

namespace Tacho.CardReader.Apdu
{
    public static class ApduCommandSerializer
    {
        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the generic command object from specified byte array.
        /// </summary>
        /// <param name="packet">   The packet. </param>
        /// <returns>   The command. </returns>
        public static Command Deserialize(Span<byte> packet)
        {
            try
            {
                // The key is normally the INS byte, packet[1], but four CLA and INS pairs are
                // remapped first, in this order: 0C B0 to 0xB1, 0C D6 to 0xD7, 00 D7 to 0xD6 and
                // 0C A4 to 0xA5. The key only picks the type; ParseData still stores the packet's
                // own INS. Example: 0C B0 00 00 02 AA BB yields a ReadBinaryWithDataCommand whose
                // INS is 0xB0. A packet shorter than 2 bytes throws here and ends in the catch
                // block.
                byte commandByte = GetCommandByte(packet);

                // Several keys share a type: 0x20, 0x24 and 0x2A all give VerifyCommand, and 0xB4
                // and 0x84 both give GetChallengeCommand.
                if (Commands.TryGetValue(commandByte, out Type commandType))
                {
                    Log.Debug($"Creating command {commandType.Name}");

                    // Every type now in the table derives from Command; this check turns a table
                    // entry of any other type into an exception.
                    if (!(Activator.CreateInstance(commandType) is Command command))
                    {
                        throw new NullReferenceException(
                            $"Unable to create instance of type {commandType.FullName}");
                    }

                    // Length checks live in each ParseData, and an out-of-range index or slice
                    // there throws and is caught below.
                    command.ParseData(packet);

                    return command;
                }

                return Command.Empty;
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so a malformed packet and an unknown key
                // both reach the caller as Command.Empty.
                Log.Error(e, "APDU Deserialization error");

                return Command.Empty;
            }
        }

        /// <summary>
        /// Internal command collection.
        /// </summary>
        private static readonly ConcurrentDictionary<byte, Type> Commands = new ConcurrentDictionary<byte, Type>(
            new List<KeyValuePair<byte, Type>>
            {
                // APDU COMMANDS

                new KeyValuePair<byte, Type>(0xB0, typeof(ReadBinaryCommand)),
                new KeyValuePair<byte, Type>(0xB1, typeof(ReadBinaryWithDataCommand)),
                new KeyValuePair<byte, Type>(0xD0, typeof(WriteBinaryCommand)),
                new KeyValuePair<byte, Type>(0xD6, typeof(UpdateBinaryCommand)),
                new KeyValuePair<byte, Type>(0xD7, typeof(UpdateBinaryWithResponseCommand)),
                new KeyValuePair<byte, Type>(0x0E, typeof(EraseBinaryCommand)),
                new KeyValuePair<byte, Type>(0xB2, typeof(ReadRecordsCommand)),
                new KeyValuePair<byte, Type>(0xD2, typeof(WriteRecordsCommand)),
                new KeyValuePair<byte, Type>(0xE2, typeof(AppendRecordsCommand)),
                new KeyValuePair<byte, Type>(0xDC, typeof(UpdateRecordsCommand)),
                new KeyValuePair<byte, Type>(0xCA, typeof(GetDataCommand)),
                new KeyValuePair<byte, Type>(0xDA, typeof(PutDataCommand)),
                new KeyValuePair<byte, Type>(0xA4, typeof(SelectFileCommand)),
                new KeyValuePair<byte, Type>(0xA5, typeof(SelectFileWithResponseCommand)),
                new KeyValuePair<byte, Type>(0x20, typeof(VerifyCommand)),
                new KeyValuePair<byte, Type>(0x24, typeof(VerifyCommand)),
                new KeyValuePair<byte, Type>(0x2A, typeof(VerifyCommand)),
                new KeyValuePair<byte, Type>(0x82, typeof(ExternalAuthenticateCommand)),
                new KeyValuePair<byte, Type>(0x88, typeof(InternalAuthenticateCommand)),
                new KeyValuePair<byte, Type>(0x86, typeof(GeneralAuthenticateCommand)),
                new KeyValuePair<byte, Type>(0xB4, typeof(GetChallengeCommand)),
                new KeyValuePair<byte, Type>(0x84, typeof(GetChallengeCommand)),
                new KeyValuePair<byte, Type>(0x70, typeof(ManageChannelCommand)),
                new KeyValuePair<byte, Type>(0xC0, typeof(GetResponseCommand)),
                new KeyValuePair<byte, Type>(0xC2, typeof(EnvelopeCommand)),
            
                // SMART TACHO COMMANDS

                new KeyValuePair<byte, Type>(0x22, typeof(TachographCommand))
            });

        /// <summary>
        /// Gets the command byte from specity packet using algorithms suitable for SAM, CARD, SIM etc.
        /// </summary>
        /// <param name="packet">   The packet. </param>
        /// <returns>   The command byte. </returns>
        private static byte GetCommandByte(in Span<byte> packet)
        {
            // {0x0C, 0xB0} forced SAM packet

            if (packet[0] == 0x0C && packet[1] == 0xB0) { return 0xB1; }

            // {0x0C, 0xD6} forced SAM, SIM packet

            if (packet[0] == 0x0C && packet[1] == 0xD6) { return 0xD7; }

            // {0x00, 0xD7} forced prefixed packet

            if (packet[0] == 0x00 && packet[1] == 0xD7) { return 0xD6; }

            // {0x0C, 0xA4} forced SAM packet

            if (packet[0] == 0x0C && packet[1] == 0xA4) { return 0xA5; }

            // command byte

            return packet[1];
        }
    }
}
