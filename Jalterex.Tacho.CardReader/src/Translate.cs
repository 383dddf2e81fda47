/*
 * Classifies command APDUs as T0 or T1 form by instruction byte, class byte and length, for
 * ReaderContext's protocol translation, and turns status bytes into readable text. GetProtocol
 * answers null when it cannot tell, and ReaderContext then keeps the previous form.
 */
using PCSC;
using PCSC.Iso7816;

namespace Jalterex.Tacho.CardReader
{
    public static class Translate
    {
        public static SCardProtocol? GetProtocol(byte[] input)
        {
            // Reads the first two bytes unconditionally, so an input shorter than two bytes
            // throws.
            int inputLength = input.Length;
            byte cl = input[0];
            byte ins = input[1];
            // InternalAuthenticate, GetResponse and UpdateBinary pass with any class byte, while
            // every other instruction needs class 0x0C. GetResponse matches none of the checks
            // below, so it always ends in null.
            switch (ins)
            {
                case 0x88: /* InternalAuthenticate */
                case 0xC0: /* GetResponse */
                case 0xD6: /* UpdateBinary */
                    break;

                default:
                    if (cl != 0x0c) return null;
                    break;
            }

            if (cl == 0 && ins == 0x88)
            {
                // Only class 0x00 InternalAuthenticate is classified here; 22 bytes is T1, 21 is
                // T0, and any other length falls through to null.
                if (inputLength == 22) return SCardProtocol.T1;
                if (inputLength == 21) return SCardProtocol.T0;
            }

            if (cl == 0x0c && ins == 0xB0)
            {
                // 15 bytes is T1, 14 is T0, and other lengths give null.
                if (inputLength == 15) return SCardProtocol.T1;
                if (inputLength == 14) return SCardProtocol.T0;
            }

            if (cl == 0x0c && ins == 0xD6)
            {
                // Byte 6 is taken as the data length, so the command needs at least seven bytes.
                // With input[6] = 0x10, a 29-byte command is T0 and any other length, such as 30,
                // is T1.
                return input[6] + 13 == inputLength ? SCardProtocol.T0 : SCardProtocol.T1;
            }

            return null;
        }

        public static string TranslateSw(byte sw1, byte sw2)
        {
            try
            {
                // Joins the StatusWord name for SW1 with the SW2 detail text, except for
                // NoFurtherQualification, which gets the name alone; any exception gives
                // "Undefined".
                var status = (StatusWord)sw1;
                if (status == StatusWord.NoFurtherQualification) return System.Convert.ToString(status);
                return System.Convert.ToString(status) + " -> " + TranslateSw(status, sw2);
            }
            catch (System.Exception) { return "Undefined"; }
        }

        static string TranslateSw(StatusWord status, byte sw2)
        {
            // An SW2 of 0x00 gives "No information given" before the status is looked at; pairs
            // with no entry below end in "undefined".
            if (sw2 == 0x00) return "No information given";

            switch (status)
            {
                case StatusWord.Warn_StateOfMemoryUnchanged:
                    switch (sw2)
                    {
                        case 0x81: return "Part of returned data may be corrupted";
                        case 0x82: return "End of file/record reached before reading all bytes";
                        case 0x83: return "Selected file invalidated";
                        case 0x84: return "FCI not formatted according to 1.1.5";
                    }
                    break;

                case StatusWord.Warn_StateOfMemoryChanged:
                    // Under this status, any SW2 other than 0x00 and 0x81 gets the counter text.
                    if (sw2 == 0x81) return "File filled up by the last write";
                    return "Counter provided by 'X' (valued from 0 to 15) (exact meaning depending on the command)";

                case StatusWord.ExecError_StateOfMemoryChanged:
                    if (sw2 == 0x81) return "Memory failure";
                    break;

                case StatusWord.FunctionNotSupported:
                    switch (sw2)
                    {
                        case 0x81: return "Logical channel not supported";
                        case 0x82: return "Secure messaging not supported";
                    }
                    break;

                case StatusWord.CommandNotAllowed:
                    switch (sw2)
                    {
                        case 0x81: return "Command incompatible with file structure";
                        case 0x82: return "Security status not satisfied";
                        case 0x83: return "Authentication method blocked";
                        case 0x84: return "Referenced data invalidated";
                        case 0x85: return "Conditions of use not satisfied";
                        case 0x86: return "Command not allowed (no current EF)";
                        case 0x87: return "Expected SM data objects missing";
                        case 0x88: return "SM data objects incorrect";
                    }
                    break;

                case StatusWord.WrongParameters1:
                    switch (sw2)
                    {
                        case 0x80: return "Incorrect parameters in the data field";
                        case 0x81: return "Function not supported";
                        case 0x82: return "File not found";
                        case 0x83: return "Record not found";
                        case 0x84: return "Not enough memory space in the file";
                        case 0x85: return "Lc inconsistent with TLV structure";
                        case 0x86: return "Incorrect parameters P1-P2";
                        case 0x87: return "Lc inconsistent with P1-P2";
                        case 0x88: return "Referenced data not found";
                    }
                    break;
            }

            return "undefined";
        }
    }
}
