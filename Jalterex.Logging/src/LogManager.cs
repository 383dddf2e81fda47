using System;
using NLog;

namespace Jalterex.Logging
{
    /// <summary>
    /// Gives out loggers backed by NLog, which does the writing.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        public static ILog GetLogger(string name)
        {
            return new Log(NLog.LogManager.GetLogger(name));
        }

        /// <summary>
        /// Uses NLog's own configuration file (NLog.config beside the program) when there is one;
        /// otherwise Info and above go to the console. Calling it again changes nothing.
        /// </summary>
        public static void Configure()
        {
            if (NLog.LogManager.Configuration == null)
            {
                NLog.LogManager.Setup().LoadConfiguration(x => x.ForLogger().FilterMinLevel(NLog.LogLevel.Info).WriteToConsole());
            }
        }

        /// <summary>
        /// Flushes and closes every target.
        /// </summary>
        public static void Shutdown()
        {
            NLog.LogManager.Shutdown();
        }
    }
}
