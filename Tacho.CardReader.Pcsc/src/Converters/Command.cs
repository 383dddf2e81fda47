/*
 * Holds the APDU header fields shared by every command case and an abstract serializer per PC/SC
 * protocol; Protocol stays Unknown until detection assigns it.
 */
using PCSC;

namespace Tacho.CardReader.Pcsc.Converters
{
    public enum ApduProtocol
    {
        T0,
        T1,
        Unknown = -1
    }

    public abstract class Command
    {
        public byte CLA { get; set; }
        public byte INS { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        public ApduProtocol Protocol { get; set; } = ApduProtocol.Unknown;

        public abstract byte[] ToByteArray(SCardProtocol protocol);
    }
}
