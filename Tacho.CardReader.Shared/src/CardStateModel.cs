using System;

namespace Tacho.CardReader.Shared
{
    /// <summary>
    /// A card as the service's monitor hub reports it (OnGetCards, OnCardStateChanged, OnCardRemoved):
    /// the slot's Guid tells cards apart, State is CardModelExtensions.GetCardState.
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
