/*
 * Derives a card's state from its Id, CompanyId and Imei, testing from the most complete case to
 * the least, so an Id with CompanyId 5 and Imei 0 gives CardReady.
 */
namespace Tacho.CardReader.Shared.Extensions
{
    public static class CardModelExtensions
    {
        public static CardState GetCardState(this CardModel model)
        {
            // CardError is reached only when Id is set and CompanyId is negative, because every
            // other combination matches an earlier test.
            if (!string.IsNullOrEmpty(model.Id) && model.CompanyId > 0 && model.Imei > 0)
                return CardState.CardImeiAssigned;
            if (!string.IsNullOrEmpty(model.Id) && model.CompanyId > 0)
                return CardState.CardReady;
            if (!string.IsNullOrEmpty(model.Id) && model.CompanyId == 0)
                return CardState.CardIdAcquired;
            if (string.IsNullOrEmpty(model.Id))
                return CardState.CardInserted;
            return CardState.CardError;
        }
    }
}
