using System;
using Tacho.CardReader.Shared.Enums;

namespace Tacho.CardReader.Shared
{
    /// <summary>
    /// One card slot of a reader. Id is empty while the slot holds no card; CompanyId 0 means no
    /// company yet and Imei 0 means no holder. Guid tells the slot apart for the monitor, and
    /// ModifiedAt is the time of its last change in CardRegistry.
    /// </summary>
    public class CardModel
    {
        public Guid Guid { get; } = Guid.NewGuid();
        public byte Address { get; set; }
        public string Name { get; set; }
        public ReaderType Type { get; set; }
        public string Id { get; set; }
        public int CompanyId { get; set; }
        public ulong Imei { get; set; }
        public DateTime ModifiedAt { get; set; }
    }
}
