/*
 * Two protobuf messages that pass a command APDU to a card addressed by company and IMEI. Transmit
 * carries the request bytes, and TransmitResponse carries the request again together with the
 * response bytes and an error code. Both ToString methods begin with "TRANSMIT["; the response
 * text is told apart by its REQ and RES fields.
 */
using System;
using ProtoBuf;

namespace Tacho.CardReader.Shared.Packets
{
    [ProtoContract]
    public class Transmit : Packet
    {
        [ProtoMember(1)]
        public int CompanyId { get; set; }
        [ProtoMember(2)]
        public UInt64 Imei { get; set; }
        [ProtoMember(3)]
        public byte[] Apdu { get; set; }

        public override string ToString()
        {
            return $"TRANSMIT[Company:#{CompanyId},IMEI:{Imei:D15},APDU:{Apdu?.Stringify()}]";
        }
    }

    [ProtoContract]
    public sealed class TransmitResponse : Packet
    {
        [ProtoMember(1)]
        public int CompanyId { get; set; }
        [ProtoMember(2)]
        public UInt64 Imei { get; set; }
        [ProtoMember(3)]
        public byte[] Request { get; set; }
        [ProtoMember(4)]
        public byte[] Response { get; set; }
        [ProtoMember(5)]
        public TransmitError Error { get; set; }

        public override string ToString()
        {
            return string.Format("TRANSMIT[Company:#{0},IMEI:{1:D15},REQ:{2},RES:{3},Error:{4}]", 
                CompanyId, Imei, Request?.Stringify(),
                Response?.Stringify(), Error);
        }
    }
}
