/*
 * Protobuf message pairing card identifier bytes with company numbers, one pair per item; the list
 * reads as a shared empty array when unset. ToString gives "UpdateCard:[Empty]" for no items, and
 * otherwise a form such as "UpdateCard:[Count:2,ID:0a1f,Company:#5,...]".
 */
using System;
using ProtoBuf;

namespace Tacho.CardReader.Shared.Packets
{
    [ProtoContract]
    public sealed class UpdateCardCompany : Packet
    {
        private Item[] _items;
        private static readonly Item[] EmptyItems = Array.Empty<Item>();

        [ProtoMember(1)]
        public Item[] Items
        {
            // Returning the shared empty array spares readers of Items any null check after a
            // message with no items is deserialized.
            get { return _items ?? EmptyItems; }
            set { _items = value; }
        }

        public override string ToString()
        {
            var list = _items;
            if (list == null || list.Length == 0)
            {
                return "UpdateCard:[Empty]";
            }

            using var writer = new System.IO.StringWriter();
            writer.Write("UpdateCard:[Count:{0}", list.Length);
            foreach(var item in list)
            {
                writer.Write(",{0}", item);
            }
            writer.Write("]");
            return writer.ToString();
        }

        [ProtoContract]
        public sealed class Item
        {
            [ProtoMember(1)]
            public int CompanyId { get; set; }
            [ProtoMember(2)]
            public byte[] Identifier { get; set; }

            public override string ToString()
            {
                return string.Format("ID:{0},Company:#{1}", Identifier?.Stringify(), CompanyId);
            }
        }
    }
}
