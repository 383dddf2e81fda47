/*
 * Abstract base for the packet messages, written and read through PacketModel. Serialize either
 * writes to a stream or returns a byte array. The Deserialize overloads narrow a buffer to a
 * read-only MemoryStream over the given range before handing it to PacketModel. The ProtoInclude
 * tags 1 to 7 identify the concrete subtype on the wire, so both ends must use the same tag
 * numbers for a packet to come back as its own class.
 */
using System;
using System.IO;
using ProtoBuf;

namespace Tacho.CardReader.Shared.Packets
{
    [ProtoContract, ProtoInclude(1, typeof(Connect)), ProtoInclude(2, typeof(Connected)), ProtoInclude(3, typeof(Release)), ProtoInclude(4, typeof(Transmit)), ProtoInclude(5, typeof(TransmitResponse)), ProtoInclude(6, typeof(UpdateCardCompany)), ProtoInclude(7, typeof(Status))]
    public abstract class Packet
    {
        /// <summary>
        /// Each subclass must supply its own log text.
        /// </summary>
        public abstract override string ToString();

        public void Serialize(Stream stream)
        {
            PacketModel.Serialize(stream, this);
        }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            {
                PacketModel.Serialize(ms, this);
                return ms.ToArray();
            }
        }

        public static Packet Deserialize(Stream stream)
        {
            return PacketModel.Deserialize(stream);
        }

        public static Packet Deserialize(byte[] buffer)
        {
            return Deserialize(new ArraySegment<byte>(buffer));
        }
        
        public static Packet Deserialize(byte[] buffer, int offset, int length)
        {
            return Deserialize(new ArraySegment<byte>(buffer, offset, length));
        }

        public static Packet Deserialize(ArraySegment<byte> segment)
        {
            using(var ms = new MemoryStream(segment.Array, segment.Offset, segment.Count, false))
                return PacketModel.Deserialize(ms);
        }

        public static string GetSchema()
        {
            return PacketModel.GetSchema();
        }
    }
}
