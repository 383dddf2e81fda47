/*
 * Holds the card list, service version and connection state shown by the main window, fed by
 * CardReaderService events. A full list replaces Cards sorted, while single updates are matched by
 * Guid and applied through the WPF dispatcher. Some changes also raise tray balloons.
 * CopyIdCommand copies a card's Id to the clipboard and flags the card briefly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.AspNetCore.SignalR.Client;
using Monitor.Models;
using Monitor.Services;
using Unity;

namespace Monitor.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly NotificationService _notificationService;
        private static readonly Regex CardNumberRegex = new Regex(@"\d+$", RegexOptions.Compiled);
        private ObservableCollection<CardModel> _cards;
        private HubConnectionState _connectionState;
        private string _version = "Unknown";

        /// <summary>
        /// Without services this constructor only fills two sample cards; no events are subscribed
        /// and CopyIdCommand stays null.
        /// </summary>
        public MainWindowViewModel()
        {
            Cards = new ObservableCollection<CardModel>
                    {
                        new()
                        {
                            Id = "1",
                            Name = "First card name",
                            State = CardState.CardInserted,
                            ShowNotification = false,
                            Imei = 123456789
                        },
                        new()
                        {
                            Id = "2",
                            Name = "Second card name",
                            State = CardState.CardReady,
                            ShowNotification = true,
                            Imei = 123456789
                        }
                    };
        }

        public MainWindowViewModel(CardReaderService cardReaderService, NotificationService notificationService)
        {
            cardReaderService.OnConnectionStateChanged += ConnectionStateChanged;
            cardReaderService.OnVersion += (s, e) => Version = e;
            cardReaderService.OnCardsArrival += OnCardsArrival;
            cardReaderService.OnCardStateChanged += OnCardStateChanged;
            cardReaderService.OnCardRemoval += OnCardRemoval;

            // Start is not awaited: the constructor returns while its retry loop keeps running,
            // and the handlers are attached first so its first events reach them.
            cardReaderService.Start();

            _notificationService = notificationService;
            CopyIdCommand = new RelayCommand<CardModel>(OnCopyIdCommand);
        }

        public RelayCommand<CardModel> CopyIdCommand { get; }

        public ObservableCollection<CardModel> Cards
        {
            get => _cards;
            set => SetProperty(ref _cards, value);
        }

        public string Version
        {
            get => _version;
            set => SetProperty(ref _version, value);
        }

        public HubConnectionState ConnectionState
        {
            get => _connectionState;
            set => SetProperty(ref _connectionState, value);
        }

        private void ConnectionStateChanged(object sender, HubConnectionState state)
        {
            // A dropped connection clears the list and version; Start requests both again once it
            // reconnects.
            if (state == HubConnectionState.Disconnected)
            {
                Cards = new ObservableCollection<CardModel>();
                Version = "Unknown";
            }

            ConnectionState = state;
            _notificationService.Show("Status", state.ToString());
        }

        private void OnCardsArrival(object sender, IList<CardModel> cards)
        {
            SortAndSetCards(cards);
        }

        private void OnCardStateChanged(object sender, CardModel updatedCard)
        {
            if (updatedCard.State == CardState.CardIdAcquired)
                _notificationService.Show("Card inserted",
                    $"{updatedCard.Name}\n{updatedCard.Id}");

            // Cards are matched by Guid, not Id. An unknown Guid is appended and the whole list
            // resorted, while a known one is replaced at its index without resorting.
            var card = Cards.FirstOrDefault(x => x.Guid == updatedCard.Guid);
            if (card == null)
            {
                Application.Current.Dispatcher?.Invoke(delegate
                {
                    Cards.Add(updatedCard);
                    SortAndSetCards();
                });

                return;
            }

            var i = Cards.IndexOf(card);
            Application.Current.Dispatcher?.Invoke(delegate { Cards[i] = updatedCard; });
        }

        private void OnCardRemoval(object sender, CardModel removedCard)
        {
            // A removal for a card not in the list is ignored; the balloon uses the stored card's
            // name and Id.
            var cardToRemove = Cards.FirstOrDefault(x => x.Guid == removedCard.Guid);
            if (cardToRemove == null)
                return;

            Application.Current.Dispatcher?.Invoke(delegate { Cards.Remove(cardToRemove); });
            _notificationService.Show("Card removed",
                $"{cardToRemove.Name}\n{cardToRemove.Id}");
        }

        /// <summary>
        /// ShowNotification is true for about one second after each copy, then set back to false.
        /// </summary>
        private async void OnCopyIdCommand(CardModel card)
        {
            Clipboard.SetText(card.Id, TextDataFormat.Text);
            card.ShowNotification = true;

            await Task.Delay(1000);

            card.ShowNotification = false;
        }

        /// <summary>
        /// With no argument the current Cards are resorted. Either way Cards is replaced by a new
        /// collection, which raises PropertyChanged for Cards.
        /// </summary>
        private void SortAndSetCards(IEnumerable<CardModel> cards = null)
        {
            // Names sort first by all but their last three characters, then by the trailing digit
            // run as a number, or 0 if there is none or it overflows int. "Slot 010" and "Slot
            // 002" tie on "Slot ", so 2 comes before 10. A name shorter than three characters
            // throws.
            var sortedCards = (cards ?? Cards)
                .OrderBy(x => x.Name[..^3])
                .ThenBy(x => int.TryParse(CardNumberRegex.Match(x.Name).Value, out var i) ? i : 0);

            Cards = new ObservableCollection<CardModel>(sortedCards);
        }
    }
}
