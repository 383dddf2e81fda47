/*
 * Release is a protobuf packet naming a company id and an IMEI, and it prints the IMEI zero-padded
 * to 15 digits.
 */
using ProtoBuf;

namespace Tacho.CardReader.Remoting.Protocol
{
	[ProtoContract]
	public class Release : Packet
	{
		[ProtoMember(1)]
		public int CompanyId { get; set; }

		[ProtoMember(2)]
		public ulong Imei { get; set; }

		public override string ToString()
		{
			return string.Format(
				"RELEASE[Company:#{0},IMEI:{1:D15}]",
				this.CompanyId,
				this.Imei
			);
		}	
	}

}
