using Ninject.Modules;
using Tacho.CardReader.Remoting;
using Jalterex.Tacho.CardReader;
using Jalterex.Tacho.CardReader.Config;
using Jalterex.Tacho.CardReader.Models;

namespace Lisle.Reader.Core
{
    /// <summary>
    /// The services for reader-type Lisle: those ServicesConfigModule binds, with the reader
    /// manager fed by the card slots of Lisle readers.
    /// </summary>
    public sealed class LisleServicesConfigModule : NinjectModule
    {
        private readonly string[] _ports;

        /// <summary>
        /// The Lisle readers on the given serial ports; with none, on those that are found.
        /// </summary>
        public LisleServicesConfigModule(params string[] ports)
        {
            _ports = ports;
        }

        public override void Load()
        {
            Bind<IServerHost>().To<ServerHost>().InSingletonScope();
            Bind<ICardReaderService>().To<PscsCardReaderService>().InSingletonScope();
            Bind<IRemotingServer>().ToMethod(ServicesConfigModule.CreateRemotingServer).InSingletonScope();
            Bind<IReaderManager>().ToMethod(x =>
            {
                // The manager reads the cards of the readers it is told of through ReaderService.Default.
                var readers = new LisleReaderService(_ports);
                ReaderService.Default = readers;
                return new ReaderManager(readers.ReaderStates);
            }).InSingletonScope();
        }
    }
}
