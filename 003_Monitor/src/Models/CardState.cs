namespace Monitor.Models
{
    /// <summary>
    /// The service's card state as the hub sends it (a number), so the order is that of
    /// Tacho.CardReader.Shared.CardState.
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
