/*
 * Creates a PcscReaderContext for each reader name, all sharing one CardRegistry, and lists the
 * readers the PC/SC service currently sees.
 */
using System;
using System.Collections.Generic;
using PCSC;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Shared.Interfaces;

namespace Tacho.CardReader.Pcsc
{
    public class PcscReaderContextFactory : IReaderContextFactory
    {
        private readonly CardRegistry _cardRegistry;

        public PcscReaderContextFactory(CardRegistry cardRegistry)
        {
            this._cardRegistry = cardRegistry;
        }

        /// <summary>
        /// On failure (no PC/SC service, no reader) this returns an empty list.
        /// </summary>
        public IEnumerable<string> GetReaders()
        {
            try
            {
                // A short-lived system-scope context is used only for listing and is disposed
                // before the method returns.
                using var context = ContextFactory.Instance.Establish(SCardScope.System);
                return context.GetReaders();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        public IReaderContext GetReaderContext(string reader)
        {
            // This only builds the object; no PC/SC connection exists until Connect is called on
            // it.
            return new PcscReaderContext(reader, this._cardRegistry);
        }
    }
}
