/*
 * Connect and Connected are protobuf packets that both carry a company id and an IMEI; Connected
 * adds the Atr bytes and a ConnectError value.
 */
using ProtoBuf;

namespace Tacho.CardReader.Remoting.Protocol
{
	[ProtoContract]
	public class Connect : Packet
	{
		[ProtoMember(1)]
		public int CompanyId { get; set; }

		[ProtoMember(2)]
		public ulong Imei { get; set; }
		
		public override string ToString()
		{
			// D15 pads the IMEI with zeros to at least 15 digits, so 12345 prints as
			// 000000000012345.
			return string.Format(
				"CONNECT[Company:#{0},IMEI:{1:D15}]", 
				this.CompanyId,
				this.Imei
			);
		}
			
	}

	[ProtoContract]
    public class Connected : Packet
    {
    	[ProtoMember(1)]
    	public int CompanyId { get; set;  }
    	
    	[ProtoMember(2)]
    	public ulong Imei { get; set; }
    	
    	[ProtoMember(3)]
    	public byte[] Atr { get; set; }
    	
    	[ProtoMember(4)]
		public ConnectError Error { get; set; }    	
    	
    	public override string ToString()
    	{
    		return string.Format("CONNECTED[Company:#{0},IMEI:{1:D15},ATR:{2},Error:{3}]",
    			this.CompanyId,
    			this.Imei,
    			this.Atr.Stringify(),
    			this.Error
    		);
    	}
	}
}
