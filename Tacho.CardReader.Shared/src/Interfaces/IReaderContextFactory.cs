using System.Collections.Generic;

namespace Tacho.CardReader.Shared.Interfaces
{
    /// <summary>
    /// Lists one kind of reader by name and creates a context for each.
    /// </summary>
    public interface IReaderContextFactory
    {
        IEnumerable<string> GetReaders();
        IReaderContext GetReaderContext(string reader);
    }
}
