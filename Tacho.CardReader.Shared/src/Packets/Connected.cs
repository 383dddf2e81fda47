/*
 * Protobuf message carrying a company, an IMEI, ATR bytes and an error code in fields 1 to 4.
 * ToString pads the IMEI to 15 digits and prints the ATR as hex.
 */
using System;
using ProtoBuf;

namespace Tacho.CardReader.Shared.Packets
{
    [ProtoContract]
    public class Connected : Packet
    {
        [ProtoMember(1)]
        public int CompanyId { get; set; }
        [ProtoMember(2)]
        public UInt64 Imei { get; set; }
        [ProtoMember(3)]
        public byte[] Atr { get; set; }
        [ProtoMember(4)]
        public ConnectError Error { get; set; }

        public override string ToString()
        {
            return string.Format("CONNECTED[Company:#{0},IMEI:{1:D15},ATR:{2},Error:{3}]", 
                CompanyId, Imei, Atr?.Stringify(), Error);
        }
    }
}
