/*
 * UpdateCardCompany is a protobuf packet holding a list of Item pairs, each binding identifier
 * bytes to a company id. Like Status, its Items getter never returns null and falls back to a
 * shared zero-length array, while ToString inspects the backing field.
 */
using System.IO;
using ProtoBuf;

namespace Tacho.CardReader.Remoting.Protocol
{
	[ProtoContract]
	public sealed class UpdateCardCompany : Packet
	{
		[ProtoContract]
		public sealed class Item
		{
			[ProtoMember(1)]
			public int CompanyId { get; set; }

			[ProtoMember(2)]
			public byte[] Identifier { get; set; }
			
			public override string ToString()
			{
				return string.Format("ID:{0},Company:#{1}", 
					this.Identifier.Stringify(),
					this.CompanyId
				);
			}
		}
	    
	    private static readonly Item[] EmptyItems = new Item[0];

		private Item[] _items;
	    
		[ProtoMember(1)]
		public Item[] Items { 
        	get {
        		var value = _items;
        		return value == null ? EmptyItems : value;
        	}
        	set { _items = value; } 
        }
		
		public override string ToString()
		{
			var items = _items;
			
			if (items == null || items.Length == 0)
			{
				return "UpdateCard:[Empty]";
			}
			
			using 
			(
				var writer = new StringWriter{
					NewLine = "\r\n" 
				}
			)
			{
                // Two items print as UpdateCard:[Count:2,ID:0a01,Company:#5,ID:...], while a null
                // or empty list prints as UpdateCard:[Empty] instead.
                writer.Write("UpdateCard:[Count:{0}", items.Length);
                
                foreach (var item in items)
                {
                	writer.Write(",{0}", item);
                }
                
                writer.Write("]");
                
                return writer.ToString();
            }
		}
	}
}
