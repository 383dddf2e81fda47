using System.Collections.Generic;
using System.Linq;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Shared.Interfaces;

namespace Tacho.CardReader.Lisle
{
    /// <summary>
    /// Lists Lisle readers by port name and creates their contexts.
    /// </summary>
    public class LisleReaderContextFactory : IReaderContextFactory
    {
        private readonly CardRegistry _cardRegistry;
        private readonly PnpDeviceFinder _deviceFinder = new PnpDeviceFinder();

        public LisleReaderContextFactory(CardRegistry cardRegistry)
        {
            _cardRegistry = cardRegistry;
        }

        /// <summary>
        /// Builds a context for the given reader name, sharing this factory's card registry.
        /// </summary>
        public IReaderContext GetReaderContext(string reader)
        {
            return new LisleReaderContext(reader, _cardRegistry);
        }
        
        public IEnumerable<string> GetReaders()
        {
            try
            {
                // The C# literal holds a doubled backslash, which WQL reads as one literal
                // backslash in the LIKE pattern.
                // ToList runs the lazy search here, so its failures (WMI is Windows-only) are caught.
                return _deviceFinder.FindPnpDevices(new[] {"FTDIBUS\\\\VID_0403+PID_6015"}).ToList();            
            }
            catch {}
            
            // if anything goes wrong, Lisle reader detection should never break the entire testing setup
            return new string[0];
        }
    }
}
