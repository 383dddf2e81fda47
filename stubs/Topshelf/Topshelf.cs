// Stand-in for Topshelf, Topshelf.Logging and Topshelf.Ninject (not served): a console host that builds
// the service through the chosen Ninject module, starts it, waits for Ctrl+C or SIGTERM, stops it and
// returns a TopshelfExitCode. The Windows service settings are accepted and have no effect here.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Ninject.Modules;
using Topshelf.Logging;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1
    }

    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            try
            {
                var host = new HostConfigurator();
                configure(host);
                return host.Run();
            }
            catch (Exception e)
            {
                // Taken here, so the log is the one the configurator chose.
                HostLogger.Get("Topshelf").Error("The service host failed: " + e.Message, e);
                return TopshelfExitCode.AbnormalExit;
            }
            finally
            {
                HostLogger.Shutdown();
            }
        }
    }

    public class HostConfigurator
    {
        private Func<TopshelfExitCode> _run;

        internal NinjectModule Module { get; set; }

        /// <summary>The provider built from the module; disposing it disposes its singletons, as a kernel does.</summary>
        internal IDisposable Kernel { get; set; }

        public void RunAsLocalSystem() { }

        public void SetDescription(string description) { }

        public void SetDisplayName(string name) { }

        public void SetServiceName(string name) { }

        public void StartAutomatically() { }

        public void DependsOn(string serviceName) { }

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(new ServiceRecoveryConfigurator());

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>(this);
            configure(service);
            _run = () => service.Run(HostLogger.Get(typeof(T).Name));
        }

        internal TopshelfExitCode Run()
        {
            if (_run == null)
            {
                throw new InvalidOperationException("No service was configured.");
            }

            return _run();
        }
    }

    public class ServiceRecoveryConfigurator
    {
        public void RestartService(int delayInMinutes) { }

        public void SetResetPeriod(int days) { }
    }

    public class ServiceConfigurator<T> where T : class
    {
        private Func<T, bool> _start = _ => true;
        private Func<T, bool> _stop = _ => true;

        internal ServiceConfigurator(HostConfigurator host) => Host = host;

        internal HostConfigurator Host { get; }

        internal Func<T> Factory { get; set; }

        public void WhenStarted(Func<T, bool> start) => _start = start;

        public void WhenStopped(Func<T, bool> stop) => _stop = stop;

        internal TopshelfExitCode Run(LogWriter log)
        {
            try
            {
                return RunService(log);
            }
            finally
            {
                Host.Kernel?.Dispose();
            }
        }

        private TopshelfExitCode RunService(LogWriter log)
        {
            var service = Factory?.Invoke() ?? throw new InvalidOperationException("No service factory was configured.");
            var stopping = new ManualResetEventSlim();
            void Stop(PosixSignalContext context)
            {
                context.Cancel = true;
                stopping.Set();
            }

            using (stopping)
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop))
            {
                log.Info("Starting " + typeof(T).Name + "; press Ctrl+C to stop.");
                if (!_start(service))
                {
                    return TopshelfExitCode.AbnormalExit;
                }

                stopping.Wait();
                log.Info("Stopping " + typeof(T).Name);
                var stopped = _stop(service);
                return stopped ? TopshelfExitCode.Ok : TopshelfExitCode.AbnormalExit;
            }
        }
    }
}

namespace Topshelf.Ninject
{
    public static class NinjectExtensions
    {
        public static void UseNinject(this HostConfigurator configurator, NinjectModule module) => configurator.Module = module;

        public static void ConstructUsingNinject<T>(this ServiceConfigurator<T> configurator) where T : class
        {
            configurator.Factory = () =>
            {
                var module = configurator.Host.Module ?? throw new InvalidOperationException("UseNinject was not called.");
                var kernel = module.Build();
                configurator.Host.Kernel = kernel as IDisposable;
                return kernel.GetRequiredService<T>();
            };
        }
    }
}

namespace Topshelf.Logging
{
    public interface LogWriter
    {
        void Info(object message);

        void Error(object message, Exception exception);
    }

    public interface LogWriterFactory
    {
        LogWriter Get(string name);

        void Shutdown();
    }

    public interface HostLoggerConfigurator
    {
        LogWriterFactory CreateLogWriterFactory();
    }

    public static class HostLogger
    {
        private static LogWriterFactory _factory;

        public static void UseLogger(HostLoggerConfigurator configurator) => _factory = configurator.CreateLogWriterFactory();

        public static LogWriter Get(string name) => _factory?.Get(name) ?? new ConsoleWriter();

        public static void Shutdown() => _factory?.Shutdown();

        private sealed class ConsoleWriter : LogWriter
        {
            public void Info(object message) => Console.WriteLine(message);

            public void Error(object message, Exception exception) => Console.Error.WriteLine(message + Environment.NewLine + exception);
        }
    }
}
