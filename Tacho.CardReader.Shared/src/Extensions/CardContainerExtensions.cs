/*
 * Turns a container's card into a status entry: the hex Id string becomes the identifier bytes,
 * and a card with no Id is reported as not inserted.
 */
using Tacho.CardReader.Remoting.Protocol;

namespace Tacho.CardReader.Shared.Extensions
{
    public static class CardContainerExtensions
    {
        public static Status.Entry GetCardEntry(this CardContainer c)
        {
            return new Status.Entry()
            {
                CompanyId = c.Card.CompanyId,
                Identifier = c.Card.Id.StringToByteArray(),
                Imei = c.Card.Imei,
                Reader = c.Card.Name,
                IsInserted = !string.IsNullOrEmpty(c.Card.Id)
            };
        }
    }
}
