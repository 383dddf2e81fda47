namespace Tacho.CardReader.Shared
{
    /// <summary>
    /// A card slot's state as CardModelExtensions.GetCardState derives it, in the order a card
    /// goes through them.
    /// </summary>
    public enum CardState
    {
        CardInserted,
        CardIdAcquired,
        CardReady,
        CardImeiAssigned,
        CardError
    }
}
