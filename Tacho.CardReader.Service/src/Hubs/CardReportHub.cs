using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Shared.Extensions;

namespace Tacho.CardReader.Service.Hubs
{
    /// <summary>
    /// The monitors' hub: GetVersion is answered with OnVersion and GetCards with OnGetCards (the cards that
    /// have an id). CardReader pushes OnCardStateChanged and OnCardRemoved to every monitor as cards change.
    /// </summary>
    public class CardReportHub : Hub
    {
        private readonly CardRegistry _cardRegistry;

        public CardReportHub(CardRegistry cardRegistry)
        {
            _cardRegistry = cardRegistry;
        }

        public Task GetVersion()
        {
            return Clients.Caller.SendAsync("OnVersion", GetType().Assembly.GetName().Version.ToString());
        }

        public Task GetCards()
        {
            return Clients.Caller.SendAsync("OnGetCards", _cardRegistry.GetCardListWithId().Select(c => ToStateModel(c.Card)).ToList());
        }

        /// <summary>
        /// A copy of the card's values at this moment.
        /// </summary>
        public static CardStateModel ToStateModel(CardModel card)
        {
            return new CardStateModel
            {
                Id = card.Id,
                Guid = card.Guid,
                Name = card.Name,
                State = card.GetCardState(),
                Imei = card.Imei,
                ModifiedAt = card.ModifiedAt
            };
        }
    }
}
