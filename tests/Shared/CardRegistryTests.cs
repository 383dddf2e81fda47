/*
 * Checks CardRegistry rules for which company and IMEI may hold a card, and which events each
 * change raises. Every test starts from one slot at address 0 on one connection, holding card
 * "0A1B" assigned to company 5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tacho.CardReader.Shared;
using Xunit;

namespace Tests.Shared
{
    public class CardRegistryTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh registry and
        /// connection.
        /// </summary>
        private readonly CardRegistry _registry = new CardRegistry();
        private readonly Guid _connection = Guid.NewGuid();

        public CardRegistryTests()
        {
            // As PcscReaderContext does on Connect, then as MessageHandler does on UpdateCardCompany.
            _registry.RegisterCardSlot(_connection, new CardModel { Address = 0, Name = "Reader 00" });
            _registry.SetCardId(_connection, 0, "0A1B");
            _registry.SetCompanyId("0A1B", 5);
        }

        [Fact]
        public void CardServesOnlyItsCompany()
        {
            // Company 6 is refused because the card belongs to company 5.
            Assert.False(_registry.TryConnect(6, 111));
            Assert.True(_registry.TryConnect(5, 111));
            // Once the card id is removed from the slot, even its own company cannot connect.
            _registry.RemoveCardId(_connection, 0);
            Assert.False(_registry.TryConnect(5, 111));
        }

        [Fact]
        public void HeldCardRefusesAnotherImeiAndKeepsItsHolder()
        {
            Assert.True(_registry.TryConnect(5, 111));
            // While IMEI 111 holds the card another IMEI is refused, but the holder can connect
            // again.
            Assert.False(_registry.TryConnect(5, 222));
            Assert.True(_registry.TryConnect(5, 111));
            Assert.Equal(111UL, _registry.GetCardListWithId().Single().Card.Imei);
            // A non-holder gets null, not the held card.
            Assert.Null(_registry.GetConnectedCard(5, 222));
        }

        [Fact]
        public void ReleaseFreesTheCardAndRaisesOnCardReleaseImei()
        {
            var released = new List<CardContainer>();
            _registry.OnCardReleaseImei += (s, c) => released.Add(c);
            _registry.TryConnect(5, 111);
            // A release from an IMEI that does not hold the card does nothing and raises no event.
            _registry.ReleaseImei(5, 222);
            Assert.Empty(released);
            _registry.ReleaseImei(5, 111);
            Assert.Equal(_connection, released.Single().ConnectionId);
            // After the holder releases it, the card is free for another IMEI.
            Assert.True(_registry.TryConnect(5, 222));
        }

        [Fact]
        public void ChangesRaiseOnStateChangedWithTheCards()
        {
            var imeis = new List<ulong>();
            _registry.OnStateChanged += (s, cards) => imeis.Add(cards.Single().Card.Imei);
            _registry.TryConnect(5, 111);
            _registry.TryConnect(5, 111);
            _registry.ReleaseImei(5, 111);
            _registry.RemoveCardId(_connection, 0);
            // Trace: the first connect raises with 111, the repeat connect by the holder raises
            // nothing, the release raises with 0, and the removal raises with 0 while the event
            // still lists the card.
            Assert.Equal(new ulong[] { 111, 0, 0 }, imeis);
            Assert.Empty(_registry.GetCardListWithId());
        }
    }
}
