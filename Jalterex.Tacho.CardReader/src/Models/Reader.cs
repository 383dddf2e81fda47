/*
 * Holds one named reader and the card currently in it, swapping the card atomically so that any
 * thread can read it. Each connect query works on a single read of the card, and a null card
 * answers false or null. Replacing or removing a card disposes the one it replaced, which stops
 * that card's release timer.
 */
using System.Threading;

namespace Jalterex.Tacho.CardReader.Models
{
    public sealed class Reader
    {
        private SmartCard _card;

        public Reader(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public SmartCard Card => Volatile.Read(ref _card);

        public void Inserted(string cardId)
        {
            SetCard(new SmartCard(this, cardId));
        }

        public void Removed()
        {
            SetCard(null);
        }

        public bool CanConnect(int companyId, ulong imei)
        {
            var card = Card;
            return card?.CanConnect(companyId, imei) ?? false;
        }

        public bool IsConnected(int companyId, ulong imei)
        {
            var card = Card;
            return card?.IsConnected(companyId, imei) ?? false;
        }

        public SmartCard Connect(int companyId, ulong imei)
        {
            var card = Card;
            if (card == null)
                return null;

            if (card.Connect(companyId, imei))
                return card;

            return null;
        }

        private void SetCard(SmartCard card)
        {
            SmartCard previous = Interlocked.Exchange(ref _card, card);
            // The identity check keeps a re-set of the same instance from disposing it.
            if (previous != null && previous != card)
                previous.Dispose();
        }
    }
}
