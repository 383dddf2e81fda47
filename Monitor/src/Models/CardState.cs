namespace Monitor.Models
{
    /// <summary>
    /// The service's card state in the Monitor's models: MapperProvider maps
    /// Tacho.CardReader.Shared.CardState onto it, member for member.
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
