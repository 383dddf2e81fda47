/*
 * Registers the service host, card reader service, remoting server and reader manager with Ninject
 * as singletons, so each resolves to one shared instance per kernel. The remoting server comes
 * from a factory method that reads its identity, key and message window from the application
 * settings through the SettingsEx helpers, so a bad configuration surfaces when the server is
 * first resolved.
 */
using System;
using System.Configuration;
using CardReader.Shared;
using Ninject.Activation;
using Ninject.Modules;
using Tacho.CardReader.Remoting;
using Jalterex.Tacho.CardReader.Models;

namespace Jalterex.Tacho.CardReader.Config
{
    public sealed class ServicesConfigModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IServerHost>().To<ServerHost>().InSingletonScope();
            Bind<ICardReaderService>().To<PscsCardReaderService>().InSingletonScope();
            Bind<IRemotingServer>().ToMethod(CreateRemotingServer).InSingletonScope();
            Bind<IReaderManager>().ToMethod(x => new ReaderManager()).InSingletonScope();
        }

        internal static IRemotingServer CreateRemotingServer(IContext context)
        {
            var settings = ConfigurationManager.AppSettings;
            var identity = settings.GetGuid("remoting:identity");
            var key = settings.GetBytesBase64("remoting:key");
            // A message window that is missing or cannot be parsed falls back to one minute;
            // identity and key have no default and throw instead.
            var messageWindow = settings.GetTimeSpan("remoting:message-window") ?? TimeSpan.FromMinutes(1);

            if (identity == null)
            {
                throw new InvalidOperationException("Configuration setting \"remoting:identity\" is missing or invalid.");
            }

            if (key == null)
            {
                throw new InvalidOperationException("Configuration setting \"remoting:key\" is missing or invalid.");
            }

            return RemotingFactory.Create(identity.Value, key, messageWindow);
        }
    }
}
