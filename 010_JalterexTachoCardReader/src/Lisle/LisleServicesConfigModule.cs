using Ninject.Modules;
using Tacho.CardReader.Remoting;
using Jalterex.Tacho.CardReader;
using Jalterex.Tacho.CardReader.Config;
using Jalterex.Tacho.CardReader.Models;

namespace Lisle.Reader.Core
{
    /// <summary>
    /// The services for reader-type Lisle; until the Lisle readers are joined it binds what
    /// ServicesConfigModule binds.
    /// </summary>
    public sealed class LisleServicesConfigModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IServerHost>().To<ServerHost>().InSingletonScope();
            Bind<ICardReaderService>().To<PscsCardReaderService>().InSingletonScope();
            Bind<IRemotingServer>().ToMethod(ServicesConfigModule.CreateRemotingServer).InSingletonScope();
            Bind<IReaderManager>().ToMethod(x => new ReaderManager()).InSingletonScope();
        }
    }
}
