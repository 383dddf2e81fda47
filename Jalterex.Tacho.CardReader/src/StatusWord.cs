/*
 * Names the first status byte (SW1) of an ISO 7816 APDU response and attaches readable text to
 * each value through a Description attribute. Only SW1 is stored, so a response ending in 90 00
 * maps through its 0x90 byte alone. The values 0x62 to 0x6F cover warnings and errors, and 0x61
 * means more response bytes are waiting, with their count in SW2.
 */
using System.ComponentModel;

namespace Jalterex.Tacho.CardReader
{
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

        /// <summary>
        /// The descriptions match 0x62 and 0x63, but 0x64 and 0x65 are execution errors, not
        /// warnings.
        /// </summary>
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

        /// <summary>
        /// Unlike 0x67, here SW2 carries the exact length the card expects.
        /// </summary>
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
