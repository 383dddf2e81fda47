/*
 * Protobuf message listing card reader entries plus an optional version string. Each entry gives a
 * reader name, card identifier bytes, an insertion flag, a company and an IMEI. When there is no
 * version and there are no entries, ToString prints "V:(unknown);Status:[empty]"; otherwise it
 * prints the count followed by the text of each entry.
 */
using System;
using ProtoBuf;

namespace Tacho.CardReader.Shared.Packets
{
    [ProtoContract]
    public class Status : Packet
    {
        private Entry[] _entries;

        private static readonly Entry[] EmptyEntries = Array.Empty<Entry>();

        [ProtoMember(1)]
        public Entry[] Entries
        {
            // A null or unset list reads as a shared empty array, so callers can loop over it
            // without a null check.
            get { return _entries ?? EmptyEntries; }
            set { _entries = value; }
        }


        /// <summary>
        /// IsRequired = false lets a message with no version deserialize, leaving Version null.
        /// </summary>
        [ProtoMember(2, IsRequired = false)]
        public string Version { get; set; }

        public override string ToString()
        {
            var version = Version ?? "(unknown)";
            var entries = _entries;
            if (entries == null || entries.Length == 0)
            {
                return "V:" + version + ";Status:[empty]";
            }

            using var writer = new System.IO.StringWriter();
            writer.Write("V:{0};Status:[Count:{1}", version, entries.Length);
            foreach (var e in entries)
            {
                writer.Write(",{0}", e);
            }
            writer.Write("]");
            return writer.ToString();
        }

        [ProtoContract]
        public sealed class Entry
        {
            [ProtoMember(1)]
            public string Reader { get; set; }
            [ProtoMember(2)]
            public byte[] Identifier { get; set; }
            [ProtoMember(3)]
            public bool IsInserted { get; set; }
            [ProtoMember(4)]
            public int CompanyId { get; set; }
            [ProtoMember(5)]
            public UInt64 Imei { get; set; }

            public override string ToString()
            {
                return string.Format("Reader:{0},Identifier:{1},Company:#{2},IMEI:{3:D15}", Reader, Identifier?.Stringify(), CompanyId, Imei);
            }
        }
    }
}
