using System;

namespace Tacho.CardReader.Shared
{
    /// <summary>
    /// A card slot together with the reader context (ConnectionId) that registered it.
    /// </summary>
    public class CardContainer
    {
        public CardContainer(Guid connectionId, CardModel card)
        {
            ConnectionId = connectionId;
            Card = card;
        }

        public Guid ConnectionId { get; }
        public CardModel Card { get; }
    }
}
