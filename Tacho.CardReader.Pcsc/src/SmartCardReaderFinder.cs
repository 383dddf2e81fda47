/*
 * Lists reader names through a short-lived system-scope context; unlike the factory, it does not
 * catch failures.
 */
using PCSC;
using System.Collections.Generic;

namespace Tacho.CardReader.Pcsc
{
    public class SmartCardReaderFinder
    {
        public IEnumerable<string> FindReader()
        {
            using (var context = ContextFactory.Instance.Establish(SCardScope.System))
            {
                return context.GetReaders();
            }
        }
    }
}
