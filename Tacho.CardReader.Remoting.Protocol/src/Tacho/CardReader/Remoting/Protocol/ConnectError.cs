/*
 * Packet is the abstract root of every message, and its ProtoInclude tags 1 to 7 record which
 * subclass was written, so Deserialize rebuilds that concrete type. These tags are part of the
 * wire format and must stay unique and unchanged. Every serialization method here hands off to
 * PacketModel. ConnectError lists the outcome codes carried by Connected.
 */
using System;
using ProtoBuf;

namespace Tacho.CardReader.Remoting.Protocol
{
	[ProtoContract]
	[ProtoInclude(1, typeof(Connect))]
	[ProtoInclude(2, typeof(Connected))]
	[ProtoInclude(3, typeof(Release))]
	[ProtoInclude(4, typeof(Transmit))]
	[ProtoInclude(5, typeof(TransmitResponse))]
	[ProtoInclude(6, typeof(UpdateCardCompany))]
	[ProtoInclude(7, typeof(Status))]
	public abstract class Packet
	{
		#region Serialization

		public void Serialize(System.IO.Stream stream)
		{
			PacketModel.Serialize(stream, this);
		}

		public byte[] Serialize()
		{
			using (var stream = new System.IO.MemoryStream())
			{
				PacketModel.Serialize(stream, this);
				return stream.ToArray();
			}
		}

		public static Packet Deserialize(System.IO.Stream stream)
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
			// The stream is read-only and covers only the segment's range. The byte[] overloads
			// reach this method through ArraySegment, whose constructor rejects a null array or a
			// bad offset and length.
			using (var stream = new System.IO.MemoryStream(segment.Array, segment.Offset, segment.Count, false))
			{
				return PacketModel.Deserialize(stream);
			}
		}

		public static string GetSchema()
		{
			return PacketModel.GetSchema();
		}

		public abstract override string ToString();

		#endregion
	}

	public enum ConnectError : int
	{
		Success = 0x00,
		Busy = 0x01,
		NoCard = 0x02,
		Unknown = 0xFF
	}
}
