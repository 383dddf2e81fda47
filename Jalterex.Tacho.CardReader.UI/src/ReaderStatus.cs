namespace Jalterex.Tacho.CardReader.UI
{
    /// <summary>
    /// Members follow the order of the checks in ReaderViewModel.FormatReaderState.
    /// </summary>
    public enum ReaderStatus
    {
        Empty,
        Invalid,
        Present,
        Waiting,
        Authenticating
    }
}
