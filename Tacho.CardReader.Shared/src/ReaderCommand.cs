namespace Tacho.CardReader.Shared
{
    /// <summary>
    /// What a server packet handed to CommandObserver asks of a reader: Connected for a Connect
    /// that claimed a card, TransferData for a Transmit.
    /// </summary>
    public enum ReaderCommand
    {
        Connected,
        TransferData
    }
}
