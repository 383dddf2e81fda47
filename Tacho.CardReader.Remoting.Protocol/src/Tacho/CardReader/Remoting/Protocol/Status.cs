/*
 * Status is a protobuf packet that lists Entry records plus an optional version string. Each Entry
 * pairs a reader name and identifier bytes with an inserted flag, a company id and an IMEI. The
 * Entries getter returns a shared empty array in place of null, so callers can iterate without a
 * check. ToString reads the backing field directly and prints null and empty lists the same way.
 */
using System;
using System.IO;
using ProtoBuf;

namespace Tacho.CardReader.Remoting.Protocol
{
    [ProtoContract]
    public class Status : Packet
    {
        #region Fields

        private static readonly Entry[] EmptyEntries = new Entry[0];
            
        #endregion
        
        #region Nested Types
        
        [ProtoContract]
        public sealed class Entry
        {
            #region Properties

            [ProtoMember(1)]
            public string Reader { get; set; }

            [ProtoMember(2)]
            public byte[] Identifier { get; set; }

            [ProtoMember(3)]
            public bool IsInserted { get; set; }

            [ProtoMember(4)]
            public int CompanyId { get; set; }

            [ProtoMember(5)]
            public ulong Imei { get; set; }

            #endregion

            #region インスタンスメソッド

            public override string ToString()
            {
                // A null Identifier prints as [null] through Stringify instead of throwing.
                return string.Format(
                    "Reader:{0},Identifier:{1},Company:#{2},IMEI:{3:D15}",
                    this.Reader,
                    this.Identifier.Stringify(),
                    this.CompanyId,
                    this.Imei
                );
            }
			
            #endregion
        }
        
        #endregion
        
        private Entry[] _entries;

        [ProtoMember(1)]
        public Entry[] Entries { 
        	get {
        		var value = _entries;
        		return value == null ? EmptyEntries : value;
        	}
        	set { _entries = value; } 
        }
        
        /// <summary>
        /// IsRequired = false lets Version be absent on the wire; it then stays null and ToString
        /// shows (unknown).
        /// </summary>
        [ProtoMember(2, IsRequired = false)]
        public string Version { get; set; }

        public override string ToString()
        {
            var version = this.Version ?? "(unknown)";
            var entries = _entries;
            
            if (entries == null || entries.Length == 0)
            {
                return "V:" + version + ";Status:[empty]";
            }
			using 
			(
				var writer = new StringWriter{
					NewLine = "\r\n" 
				}
			)
			{
				// For Version 2 with two entries this builds V:2;Status:[Count:2,<entry>,<entry>],
				// with each entry formatted by Entry.ToString.
				writer.Write("V:{0};Status:[Count:{1}", version, entries.Length);
				
                foreach (var entry in entries)
                {
                	writer.Write(",{0}", entry);
                }
                
                writer.Write("]");
				
				return writer.ToString();
            }
        }
    }
}
