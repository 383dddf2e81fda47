using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using Tacho.CardReader.Lisle;
using Tacho.CardReader.Shared;
using Jalterex.Tacho.CardReader;
using Jalterex.Tacho.CardReader.Models;
using static Jalterex.Tacho.CardReader.Models.ReaderMonitor;

namespace Lisle.Reader.Core
{
    /// <summary>
    /// Each card slot of the Lisle readers is a reader, named port:address as its reader context
    /// registers it in CardRegistry; it holds a card once the context has read the card's id.
    /// </summary>
    public sealed class LisleReaderService : IReaderService
    {
        private readonly CardRegistry _registry = new CardRegistry();
        private readonly List<LisleReaderContext> _contexts;

        /// <summary>
        /// The readers on the given serial ports; with none given, on those the factory finds.
        /// </summary>
        public LisleReaderService(IReadOnlyCollection<string> ports)
        {
            var factory = new LisleReaderContextFactory(_registry);
            _contexts =
                (ports.Count > 0 ? ports : factory.GetReaders())
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => (LisleReaderContext)factory.GetReaderContext(x))
                .ToList();
        }

        /// <summary>
        /// The readers are opened on subscription and closed when it ends. Every change of the
        /// registry gives a snapshot of all slots, turned into transitions as PC/SC's are.
        /// </summary>
        public IObservable<StateChange> ReaderStates => Observable.Create<StateChange>(observer =>
        {
            var subscription =
                ToStateChanges(
                    Observable
                    .FromEventPattern<IEnumerable<CardContainer>>(x => _registry.OnStateChanged += x, x => _registry.OnStateChanged -= x)
                    .Synchronize()
                    .Select(x => (IReadOnlyDictionary<string, State>)x.EventArgs.ToDictionary(
                        c => c.Card.Name,
                        c => string.IsNullOrEmpty(c.Card.Id) ? State.Connected : State.Connected | State.Present)))
                .Subscribe(observer);
            _contexts.ForEach(x => x.Connect(CancellationToken.None));
            return () =>
            {
                subscription.Dispose();
                _contexts.ForEach(x => x.Dispose());
            };
        });

        public byte[] GetAtr(string name)
        {
            var slot = GetSlot(name);
            return slot == null ? Array.Empty<byte>() : GetContext(slot).GetAttribute(slot.Card.Address).GetAwaiter().GetResult();
        }

        public byte[] Transmit(string name, byte[] apdu)
        {
            var slot = GetSlot(name);
            return slot == null ? Array.Empty<byte>() : GetContext(slot).Transmit(slot.Card.Address, apdu).GetAwaiter().GetResult();
        }

        public bool Reset(string name)
        {
            var slot = GetSlot(name);
            return slot != null && GetContext(slot).Reset(slot.Card.Address).GetAwaiter().GetResult().Length > 0;
        }

        /// <summary>
        /// The id the context read: the ICC bytes followed by the IC bytes, or null with no card.
        /// </summary>
        public byte[] ReadCardId(string name)
        {
            var slot = GetSlot(name);
            return slot == null ? null : Convert.FromHexString(slot.Card.Id);
        }

        private CardContainer GetSlot(string name)
        {
            return _registry.GetCardListWithId().FirstOrDefault(x => x.Card.Name == name);
        }

        private LisleReaderContext GetContext(CardContainer slot)
        {
            return _contexts.First(x => x.ConnectionId == slot.ConnectionId);
        }
    }
}
