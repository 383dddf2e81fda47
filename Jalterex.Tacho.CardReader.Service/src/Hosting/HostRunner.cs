/*
 * Builds and runs the Windows service host through Topshelf. Logging is hooked in first, and the
 * reader type picks which Ninject module supplies the services. The service is then registered to
 * run as LocalSystem, start automatically after the smart card service, and restart on failure.
 * The resolved IServerHost is started and stopped along with the service, and the call returns
 * Topshelf's exit code once the host exits.
 */
using System;
using CardReader.Shared;
using Lisle.Reader.Core;
using Jalterex.Tacho.CardReader.Config;
using Jalterex.Tacho.CardReader.Logging;
using Topshelf;
using Topshelf.Ninject;



namespace Jalterex.Tacho.CardReader.Hosting
{
    public class HostRunner
    {
        /// <summary>
        /// Main host runner. Invokes host configurator lambda.
        /// </summary>
        public static TopshelfExitCode RunHost(ReaderType readerType)
        {

            

            return HostFactory.Run(x =>                                   
            {
                LogWriterFactory.Use();

                // Only Lisle and Pscs have a module. Unknown, or an undefined value parsed from a
                // number, throws ArgumentOutOfRangeException inside the configurator.
                switch (readerType)
                {
                    case ReaderType.Lisle:
                        x.UseNinject(new LisleServicesConfigModule());                        
                        break;
                    case ReaderType.Pscs:                        
                        x.UseNinject(new ServicesConfigModule());                        
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(readerType), readerType, null);
                }

                x.RunAsLocalSystem();

                x.SetDescription("Jalterex Card Reader Service for WEB DDD");
                x.SetDisplayName("Jalterex Card Reader Service");
                x.SetServiceName("Jalterex.CardReader.Service");
                x.StartAutomatically();
                x.DependsOn("SCardSvr");               
               
                x.EnableServiceRecovery(r =>
                {                   
                    // The first, second and later failures each restart the service with a delay
                    // of zero, and the failure count resets with a period of zero.
                    r.RestartService(0);
                    r.RestartService(0);
                    r.RestartService(0);
                    r.SetResetPeriod(0);
                });
                x.Service<IServerHost>(s =>              
                {
                    
                    // IServerHost must be bound by whichever module was chosen above, or
                    // construction fails.
                    s.ConstructUsingNinject();
                    s.WhenStarted(i => i.Start());                 
                    s.WhenStopped(i => i.Stop());                 
                });
            });

        }
    }
}
