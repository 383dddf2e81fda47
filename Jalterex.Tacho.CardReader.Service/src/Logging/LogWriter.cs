/*
 * Adapts Topshelf's LogWriter to an ILog. Info and Error hand their arguments straight to the
 * wrapped log, which decides by its level whether anything is written.
 */
using System;
using Jalterex.Logging;

namespace Jalterex.Tacho.CardReader.Logging
{
    /// <summary>
    /// Writes Topshelf's own log through an ILog.
    /// </summary>
    internal sealed class LogWriter : Topshelf.Logging.LogWriter
    {
        private readonly ILog _log;

        public LogWriter(ILog log)
        {
            _log = log;
        }

        public void Info(object message)
        {
            _log.Info(message);
        }

        public void Error(object message, Exception exception)
        {
            _log.Error(message, exception);
        }
    }
}
