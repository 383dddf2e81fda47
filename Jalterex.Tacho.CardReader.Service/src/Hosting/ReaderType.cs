namespace Jalterex.Tacho.CardReader.Hosting
{
    public enum ReaderType
    {
        /// <summary>
        /// First member, value 0; never selected by the host and rejected at startup.
        /// </summary>
        Unknown,
        /// <summary>
        /// Lisle Technologies.
        /// </summary>
        Lisle,
        /// <summary>
        /// Generic PCSC reader.
        /// </summary>
        Pscs
    }
}
