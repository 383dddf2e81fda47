using System;

namespace Monitor.Models
{
    /// <summary>
    /// A card slot as the service's hub sends it in OnGetCards, OnCardStateChanged and
    /// OnCardRemoved.
    /// </summary>
    public class CardStateModel
    {
        public string Id { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public CardState State { get; set; }
        public ulong Imei { get; set; }
        public DateTime ModifiedAt { get; set; }
    }
}
