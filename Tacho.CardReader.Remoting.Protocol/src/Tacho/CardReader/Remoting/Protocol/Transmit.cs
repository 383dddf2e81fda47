/*
 * Transmit carries an Apdu byte array for a company id and IMEI. TransmitResponse carries the
 * Request and Response bytes with a TransmitError code, whose only defined values are Success and
 * Unknown.
 */
using ProtoBuf;

namespace Tacho.CardReader.Remoting.Protocol
{
	[ProtoContract]
	public class Transmit : Packet
	{
		[ProtoMember(1)]
		public int CompanyId { get; set; }

		[ProtoMember(2)]
		public ulong Imei { get; set; }

		[ProtoMember(3)]
		public byte[] Apdu { get; set; }
		
		public override string ToString()
		{
			return string.Format("TRANSMIT[Company:#{0},IMEI:{1:D15},APDU:{2}]", 
				this.CompanyId, 
				this.Imei,
				this.Apdu.Stringify()
			);
		}
	}

	[ProtoContract]
	public sealed class TransmitResponse : Packet
	{
		[ProtoMember(1)]
		public int CompanyId { get; set; }

		[ProtoMember(2)]
		public ulong Imei { get; set; }

		[ProtoMember(3)]
		public byte[] Request { get; set; }

		[ProtoMember(4)]
		public byte[] Response { get; set; }
		
		[ProtoMember(5)]
		public TransmitError Error { get; set; }
		
		public override string ToString()
		{
			// A null Request or Response prints as [null] and an empty one as [empty], so either
			// can be left unset when formatting.
			return string.Format("TRANSMIT[Company:#{0},IMEI:{1:D15},REQ:{2},RES:{3},Error:{4}]", 
				this.CompanyId, 
				this.Imei,
				this.Request.Stringify(),
				this.Response.Stringify(),
				this.Error
			);
		}
	}

	public enum TransmitError : int
	{
		Success = 0x00,
		Unknown = 0xFF
	}
}
