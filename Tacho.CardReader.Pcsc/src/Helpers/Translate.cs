/*
 * Classifies smart-card command bytes by transmission protocol and turns two-byte card status
 * words into readable text. GetProtocol inspects the class and instruction bytes and the command
 * length to pick T0, T1, Unset or null. The public TranslateSw converts the first status byte to
 * the StatusWord enum and, unless it is 0x90, joins its name with a detail string chosen from the
 * second byte by the private overload.
 */
using System;
using System.ComponentModel;

namespace Tacho.CardReader.Pcsc.Helpers
{
    public static class Translate
    {
        /// <summary>
        /// Reads input[0] as the class byte and input[1] as the instruction byte, so input needs at
        /// least two bytes.
        /// </summary>
        public static PCSC.SCardProtocol? GetProtocol(byte[] input)
        {
            var length = input.Length;

            var cla = input[0];
            var ins = input[1];

            // Any command with class 0x0C passes this filter whatever its instruction. Otherwise
            // only instructions 0x88, 0xC0 and 0xD6 pass, and every other command returns Unset.
            if (ins != 0x88 && ins != 0xC0 && ins != 0xD6 && cla != 0x0C)
                return PCSC.SCardProtocol.Unset;

            // For this command, 22 bytes maps to T1 and 21 bytes to T0.
            if (cla == 0x00 && ins == 0x88)
            {
                if (length == 22) return PCSC.SCardProtocol.T1;
                if (length == 21) return PCSC.SCardProtocol.T0;
            }

            // For this command, 15 bytes maps to T1 and 14 bytes to T0.
            if (cla == 0x0C && ins == 0xB0)
            {
                if (length == 15) return PCSC.SCardProtocol.T1;
                if (length == 14) return PCSC.SCardProtocol.T0;
            }

            // Treats input[6] as a data length, so input needs at least seven bytes. Example:
            // input[6] = 4 gives T0 for a 17-byte command and T1 for any other length.
            if (cla == 0x0C && ins == 0xD6)
                return input[6] + 13 == length ? PCSC.SCardProtocol.T0 : PCSC.SCardProtocol.T1;

            // Reached by commands that pass the filter but match no pattern, such as class 0x00,
            // instruction 0x88 with 20 bytes, or class 0x00, instruction 0xC0.
            return null;
        }

        /// <summary>
        /// Example: sw1 0x69 with sw2 0x82 gives "CommandNotAllowed -&gt; Security status not
        /// satisfied". A byte that is not an enum member prints as its number.
        /// </summary>
        public static string TranslateSw(byte sw1, byte sw2)
        {
            try
            {
                var sw1Enum = (StatusWord) sw1;
                // 0x90 returns only the member name, and sw2 is ignored.
                if (sw1Enum == StatusWord.NoFurtherQualification) return Convert.ToString(sw1Enum);

                return $"{Convert.ToString(sw1Enum)} -> {TranslateSw(sw1Enum, sw2)}";
            }
            catch (Exception)
            {
            }

            // Any exception in the try block lands here.
            return "Undefined";
        }

        /// <summary>
        /// Returns "No information given" for sw2 0x00 under every status. Status bytes without a
        /// case here, and unlisted sw2 values, fall through to lowercase "undefined".
        /// </summary>
        private static string TranslateSw(StatusWord status, byte sw2)
        {
            if (sw2 == 0x00) return "No information given";

            switch (status)
            {
                case StatusWord.Warn_StateOfMemoryUnchanged:
                    switch (sw2)
                    {
                        case 0x81:
                            return "Part of returned data may be corrupted";
                        case 0x82:
                            return "End of file/record reached before reading all bytes";
                        case 0x83:
                            return "Selected file invalidated";
                        case 0x84:
                            return "FCI not formatted according to 1.1.5";
                    }

                    break;

                case StatusWord.Warn_StateOfMemoryChanged:
                    if (sw2 == 0x81) return "File filled up by the last write";
                    // Any sw2 other than 0x00 and 0x81 under 0x63 gets this text.
                    return "Counter provided by 'X' (valued from 0 to 15) (exact meaning depending on the command)";

                case StatusWord.ExecError_StateOfMemoryChanged:
                    if (sw2 == 0x81) return "Memory failure";
                    break;

                case StatusWord.FunctionNotSupported:
                    switch (sw2)
                    {
                        case 0x81:
                            return "Logical channel not supported";
                        case 0x82:
                            return "Secure messaging not supported";
                    }

                    break;

                case StatusWord.CommandNotAllowed:
                    switch (sw2)
                    {
                        case 0x81:
                            return "Command incompatible with file structure";
                        case 0x82:
                            return "Security status not satisfied";
                        case 0x83:
                            return "Authentication method blocked";
                        case 0x84:
                            return "Referenced data invalidated";
                        case 0x85:
                            return "Conditions of use not satisfied";
                        case 0x86:
                            return "Command not allowed (no current EF)";
                        case 0x87:
                            return "Expected SM data objects missing";
                        case 0x88:
                            return "SM data objects incorrect";
                    }

                    break;

                case StatusWord.WrongParameters1:
                    switch (sw2)
                    {
                        case 0x80:
                            return "Incorrect parameters in the data field";
                        case 0x81:
                            return "Function not supported";
                        case 0x82:
                            return "File not found";
                        case 0x83:
                            return "Record not found";
                        case 0x84:
                            return "Not enough memory space in the file";
                        case 0x85:
                            return "Lc inconsistent with TLV structure";
                        case 0x86:
                            return "Incorrect parameters P1-P2";
                        case 0x87:
                            return "Lc inconsistent with P1-P2";
                        case 0x88:
                            return "Referenced data not found";
                    }

                    break;
            }

            return "undefined";
        }
    }


    /// <summary>
    /// The byte values are the first status byte that TranslateSw casts to. The name printed in its
    /// output comes from the member name, not from the Description text.
    /// </summary>
    public enum StatusWord : byte
    {
        [Description("No further qualification")]
        NoFurtherQualification = 0x90,
        [Description("SW2 indicates the number of response bytes still available")]
        MoreDataAvailable = 0x61,

        [Description("State of non-volatile memory unchanged")]
        Warn_StateOfMemoryUnchanged = 0x62,
        [Description("State of non-volatile memory changed")]
        Warn_StateOfMemoryChanged = 0x63,

        [Description("State of non-volatile memory unchanged")]
        ExecError_StateOfMemoryUnchanged = 0x64,
        [Description("State of non-volatile memory changed")]
        ExecError_StateOfMemoryChanged = 0x65,
        [Description("Reserved for security-related issues")]
        SecurityRelatedIssues = 0x66,

        [Description("Wrong length")]
        WrongLength = 0x67,
        [Description("Functions in CLA not supported")]
        FunctionNotSupported = 0x68,
        [Description("Command not allowed")]
        CommandNotAllowed = 0x69,
        [Description("Wrong parameter(s)")]
        WrongParameters1 = 0x6A,
        [Description("Wrong parameter(s)")]
        WrongParameters2 = 0x6B,
        [Description("Wrong length")]
        WrongLength2 = 0x6C,
        [Description("Instruction code not supported or invalid")]
        InstructionNotSupported = 0x6D,
        [Description("Class not supported")]
        ClassNotSupported = 0x6E,
        [Description("No precise diagnosis")]
        Unknown = 0x6F
    }
}
