using System;
using System.Collections.Generic;
using System.Linq;

namespace Tacho.CardReader.Shared
{
    /// <summary>
    /// The card slots of every reader context, one per ConnectionId and address. A card serves only
    /// its company and one IMEI at a time (IMEI 0: free); Release frees it. Every change raises
    /// OnStateChanged with all slots, after the lock is left.
    /// </summary>
    public class CardRegistry
    {
        private readonly object _lock = new object();
        private readonly List<CardContainer> _cards = new List<CardContainer>();

        public event EventHandler<IEnumerable<CardContainer>> OnStateChanged;
        public event EventHandler<CardContainer> OnCardConnectImei;

        /// <summary>
        /// Raised after the holder is cleared; the reader context resets the card.
        /// </summary>
        public event EventHandler<CardContainer> OnCardReleaseImei;

        public IEnumerable<CardContainer> GetCardListWithId()
        {
            lock (_lock)
                return _cards.Where(HasCard).ToList();
        }

        /// <summary>
        /// Registering a slot again replaces the earlier entry for the same connection and address.
        /// </summary>
        public void RegisterCardSlot(Guid connectionId, CardModel card)
        {
            lock (_lock)
            {
                _cards.RemoveAll(c => c.ConnectionId == connectionId && c.Card.Address == card.Address);
                card.ModifiedAt = DateTime.UtcNow;
                _cards.Add(new CardContainer(connectionId, card));
            }
            StateChanged();
        }

        public void UnregisterAllCards(Guid connectionId)
        {
            lock (_lock)
                _cards.RemoveAll(c => c.ConnectionId == connectionId);
            StateChanged();
        }

        /// <summary>
        /// Another id is another card: it starts with no company and no holder. The same id again
        /// changes nothing.
        /// </summary>
        public void SetCardId(Guid connectionId, byte address, string id)
        {
            lock (_lock)
            {
                var card = _cards.FirstOrDefault(c => c.ConnectionId == connectionId && c.Card.Address == address)?.Card;
                if (card == null || (card.Id ?? string.Empty) == (id ?? string.Empty))
                    return;
                card.Id = id;
                card.CompanyId = 0;
                card.Imei = 0;
                card.ModifiedAt = DateTime.UtcNow;
            }
            StateChanged();
        }

        public void RemoveCardId(Guid connectionId, byte address)
        {
            SetCardId(connectionId, address, string.Empty);
        }

        /// <summary>
        /// Gives every card with this id the company; its holder stays.
        /// </summary>
        public void SetCompanyId(string id, int companyId)
        {
            List<CardContainer> changed;
            lock (_lock)
            {
                changed = _cards.Where(c => HasCard(c) && c.Card.Id == id && c.Card.CompanyId != companyId).ToList();
                foreach (var c in changed)
                {
                    c.Card.CompanyId = companyId;
                    c.Card.ModifiedAt = DateTime.UtcNow;
                }
            }
            if (changed.Count > 0)
                StateChanged();
        }

        /// <summary>
        /// Claims a card of the company that is free or already held by this IMEI; a card the IMEI
        /// holds comes first, so a repeat connect keeps its card. False when there is none.
        /// </summary>
        public bool TryConnect(int companyId, ulong imei)
        {
            CardContainer container;
            bool claimed;
            lock (_lock)
            {
                container = _cards
                    .Where(c => HasCard(c) && c.Card.CompanyId == companyId && (c.Card.Imei == imei || c.Card.Imei == 0))
                    .OrderByDescending(c => c.Card.Imei == imei)
                    .FirstOrDefault();
                if (container == null)
                    return false;
                claimed = container.Card.Imei != imei;
                if (claimed)
                {
                    container.Card.Imei = imei;
                    container.Card.ModifiedAt = DateTime.UtcNow;
                }
            }
            OnCardConnectImei?.Invoke(this, container);
            if (claimed)
                StateChanged();
            return true;
        }

        /// <summary>
        /// The card this company and IMEI hold, or null; ReaderPacketObserver answers through it.
        /// </summary>
        public CardContainer GetConnectedCard(int companyId, ulong imei)
        {
            lock (_lock)
                return _cards.FirstOrDefault(c => IsConnected(c, companyId, imei));
        }

        /// <summary>
        /// Frees the card this company and IMEI hold; nothing happens for anyone else.
        /// </summary>
        public void ReleaseImei(int companyId, ulong imei)
        {
            CardContainer container;
            lock (_lock)
            {
                container = _cards.FirstOrDefault(c => IsConnected(c, companyId, imei));
                if (container == null)
                    return;
                container.Card.Imei = 0;
                container.Card.ModifiedAt = DateTime.UtcNow;
            }
            StateChanged();
            OnCardReleaseImei?.Invoke(this, container);
        }

        private static bool HasCard(CardContainer c)
        {
            return !string.IsNullOrEmpty(c.Card.Id);
        }

        private static bool IsConnected(CardContainer c, int companyId, ulong imei)
        {
            return HasCard(c) && c.Card.CompanyId == companyId && c.Card.Imei == imei;
        }

        private void StateChanged()
        {
            List<CardContainer> cards;
            lock (_lock)
                cards = _cards.ToList();
            OnStateChanged?.Invoke(this, cards);
        }
    }
}
