namespace Jalterex.Tacho.CardReader.UI
{
    using global::Tacho.CardReader.Remoting.Protocol;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Threading;

    public sealed class StatusChangeDetectionService
    {
        readonly NotificationService _notificationService;

        public StatusChangeDetectionService(NotificationService notificationService)
        {
            _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));

            StatusService.Default
                .Status
                .Select(x => x.Entries)
                .Scan(default(State), (state, entries) => state.WithEntries(entries))
                .ObserveOnDispatcher(DispatcherPriority.ApplicationIdle)
                .Where(x => !System.Windows.Application.Current.MainWindow.IsVisible)
                .Subscribe(OnStateChanged);
        }

        void OnStateChanged(State state)
        {
            foreach (var card in state.GetRemovedCards())
            {
                var reader = state.GetRemovedCardReader(card);
                NotifyCardRemoved(reader, card);
            }

            foreach (var card in state.GetInsertedCards())
            {
                var reader = state.GetInsertedCardReader(card);
                NotifyCardInserted(reader, card);
            }
        }

        void NotifyCardInserted(string reader, string card)
        {
            _notificationService.Show("Card inserted", $"{reader}\n{card}", ToolTipIcon.None);
        }

        void NotifyCardRemoved(string reader, string card)
        {
            _notificationService.Show("Card removed", $"{reader}\n{card}", ToolTipIcon.None);
        }

        struct State
        {
            readonly ISet<string> _cards1;
            readonly ISet<string> _cards2;
            readonly IReadOnlyDictionary<string, string> _readers1;
            readonly IReadOnlyDictionary<string, string> _readers2;

            public State(ISet<string> cards1, ISet<string> cards2, IReadOnlyDictionary<string, string> readers1, IReadOnlyDictionary<string, string> readers2)
            {
                _cards1 = cards1;
                _cards2 = cards2;
                _readers1 = readers1;
                _readers2 = readers2;
            }

            public State WithEntries(IEnumerable<Status.Entry> entries)
            {
                var inserted = entries
                    .Where(x => x.IsInserted && x.Identifier != null && x.Identifier.Length > 0)
                    .Select(x => new { Identifier = x.Identifier.ToHexString(), x.Reader }) // NB! "x.Identifier.ToHexString()" could get expensive
                    .GroupBy(x => x.Identifier, x => x.Reader)
                    .ToDictionary(x => x.Key, x => x.First());
                var cards = new HashSet<string>(inserted.Keys);
                return With(cards, inserted);
            }

            State With(ISet<string> cards, IReadOnlyDictionary<string, string> readers)
            {
                return new State(_cards2, cards, _readers2, readers);
            }

            public IEnumerable<string> GetInsertedCards()
            {
                return _cards1 == null ? (_cards2 ?? Enumerable.Empty<string>())
                    : _cards2 == null ? Enumerable.Empty<string>()
                    : _cards2.Except(_cards1);
            }

            public IEnumerable<string> GetRemovedCards()
            {
                return _cards2 == null ? (_cards1 ?? Enumerable.Empty<string>())
                    : _cards1 == null ? Enumerable.Empty<string>()
                    : _cards1.Except(_cards2);
            }

            public string GetInsertedCardReader(string card)
            {
                _readers2.TryGetValue(card, out var reader);
                return reader;
            }

            public string GetRemovedCardReader(string card)
            {
                _readers1.TryGetValue(card, out var reader);
                return reader;
            }
        }
    }
}
