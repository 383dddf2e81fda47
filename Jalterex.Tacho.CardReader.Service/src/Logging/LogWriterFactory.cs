/*
 * Routes Topshelf's own host logging to the Jalterex LogManager. Use configures LogManager and
 * registers a configurator whose factory wraps each named Jalterex logger in a LogWriter, while
 * Shutdown passes through to LogManager.
 */
using System;
using Jalterex.Logging;
using Topshelf.Logging;

namespace Jalterex.Tacho.CardReader.Logging
{
    internal sealed class LogWriterFactory : Topshelf.Logging.LogWriterFactory
    {
        public Topshelf.Logging.LogWriter Get(string name)
        {
            var logger = LogManager.GetLogger(name);
            return new LogWriter(logger);
        }

        public void Shutdown()
        {
            LogManager.Shutdown();
        }

        public static void Use()
        {
            LogManager.Configure();
            HostLogger.UseLogger(new LoggerConfigurator());
        }

        [Serializable]
        private class LoggerConfigurator : HostLoggerConfigurator
        {
            public Topshelf.Logging.LogWriterFactory CreateLogWriterFactory()
            {
                return new LogWriterFactory();
            }
        }
    }
}
