/*
 * Turns the stream of Status messages into tray notifications about inserted and removed cards.
 * Each message's entries are folded into a State that holds the previous and current sets of card
 * identifiers in hex, plus the reader each card sits in. The difference between the two sets gives
 * the notifications. These are shown only while the main window is hidden, once the dispatcher is
 * idle.
 */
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
            // Removals are reported before insertions within one message.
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
            // The balloon puts the reader name and the card's hex identifier on separate lines.
            _notificationService.Show("Card inserted", $"{reader}\n{card}", ToolTipIcon.None);
        }

        void NotifyCardRemoved(string reader, string card)
        {
            _notificationService.Show("Card removed", $"{reader}\n{card}", ToolTipIcon.None);
        }

        /// <summary>
        /// A pair of card snapshots: each WithEntries turns the current sets into the previous
        /// ones. Cards are keyed by hex identifier, so a card that moves to another reader between
        /// two messages appears in both sets and raises no notification.
        /// </summary>
        struct State
        {
            readonly ISet<string> _previousCards;
            readonly ISet<string> _currentCards;
            readonly IReadOnlyDictionary<string, string> _previousReaders;
            readonly IReadOnlyDictionary<string, string> _currentReaders;

            public State(ISet<string> previousCards, ISet<string> currentCards, IReadOnlyDictionary<string, string> previousReaders, IReadOnlyDictionary<string, string> currentReaders)
            {
                _previousCards = previousCards;
                _currentCards = currentCards;
                _previousReaders = previousReaders;
                _currentReaders = currentReaders;
            }

            public State WithEntries(IEnumerable<Status.Entry> entries)
            {
                // Only inserted entries with a non-empty identifier count. If one identifier shows
                // up in two readers, GroupBy and First keep the reader from the earlier entry.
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
                // Shifts current to previous and installs the new snapshot; the old previous sets
                // are dropped.
                return new State(_currentCards, cards, _currentReaders, readers);
            }

            public IEnumerable<string> GetInsertedCards()
            {
                // With no previous set every current card is new; with no current set nothing is.
                return _previousCards == null ? (_currentCards ?? Enumerable.Empty<string>())
                    : _currentCards == null ? Enumerable.Empty<string>()
                    : _currentCards.Except(_previousCards);
            }

            public IEnumerable<string> GetRemovedCards()
            {
                // Mirrors GetInsertedCards: with no current set every previous card counts as
                // removed.
                return _currentCards == null ? (_previousCards ?? Enumerable.Empty<string>())
                    : _previousCards == null ? Enumerable.Empty<string>()
                    : _previousCards.Except(_currentCards);
            }

            public string GetInsertedCardReader(string card)
            {
                // Gives null when the card is not in the current map.
                _currentReaders.TryGetValue(card, out var reader);
                return reader;
            }

            public string GetRemovedCardReader(string card)
            {
                _previousReaders.TryGetValue(card, out var reader);
                return reader;
            }
        }
    }
}
