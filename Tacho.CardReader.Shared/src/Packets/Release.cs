/*
 * Protobuf message naming a company and an IMEI in fields 1 and 2; ToString pads the IMEI to 15
 * digits.
 */
using System;
using ProtoBuf;

namespace Tacho.CardReader.Shared.Packets
{
    [ProtoContract]
    public class Release : Packet
    {
        [ProtoMember(1)]
        public int CompanyId { get; set; }
        [ProtoMember(2)]
        public UInt64 Imei { get; set; }

        public override string ToString()
        {
            return $"RELEASE[Company:#{CompanyId},IMEI:{Imei:D15}]";
        }
    }
}
