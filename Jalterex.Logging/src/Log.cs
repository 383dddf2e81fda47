/*
 * Wraps an NLog Logger behind ILog. The level checks read the logger's own flags. Each plain
 * method maps to an NLog level and goes through Write. Each *Format method goes through
 * WriteFormat, which formats the text and then calls Write. Write checks the level again and
 * builds a LogEventInfo whose message is already a string.
 */
using System;
using NLog;

namespace Jalterex.Logging
{
    /// <summary>
    /// Hands every entry to an NLog logger of the same name; the text is passed on already
    /// formatted, so NLog does not parse it as a template.
    /// </summary>
    internal sealed class Log : ILog
    {
        private readonly Logger _logger;

        public Log(Logger logger)
        {
            _logger = logger;
        }

        public bool IsDebugEnabled => _logger.IsDebugEnabled;
        public bool IsInfoEnabled => _logger.IsInfoEnabled;
        public bool IsWarnEnabled => _logger.IsWarnEnabled;
        public bool IsErrorEnabled => _logger.IsErrorEnabled;
        public bool IsFatalEnabled => _logger.IsFatalEnabled;

        public void Debug(object message) => Write(LogLevel.Debug, message, null);
        public void Info(object message) => Write(LogLevel.Info, message, null);
        public void Warn(object message) => Write(LogLevel.Warn, message, null);
        public void Error(object message) => Write(LogLevel.Error, message, null);
        public void Error(object message, Exception exception) => Write(LogLevel.Error, message, exception);
        public void Fatal(object message) => Write(LogLevel.Fatal, message, null);

        public void DebugFormat(string format, params object[] args) => WriteFormat(LogLevel.Debug, null, format, args);
        public void InfoFormat(string format, params object[] args) => WriteFormat(LogLevel.Info, null, format, args);
        public void WarnFormat(string format, params object[] args) => WriteFormat(LogLevel.Warn, null, format, args);
        public void ErrorFormat(string format, params object[] args) => WriteFormat(LogLevel.Error, null, format, args);
        public void FatalFormat(IFormatProvider provider, string format, params object[] args) => WriteFormat(LogLevel.Fatal, provider, format, args);

        private void Write(LogLevel level, object message, Exception exception)
        {
            if (_logger.IsEnabled(level))
            {
                // Passing typeof(Log) as the wrapper type lets NLog skip this class when it finds
                // the calling method for the entry. A null message becomes a null text.
                _logger.Log(typeof(Log), new LogEventInfo(level, _logger.Name, message?.ToString()) { Exception = exception });
            }
        }

        private void WriteFormat(LogLevel level, IFormatProvider provider, string format, object[] args)
        {
            // The check comes before string.Format, so a disabled level costs no formatting. Write
            // then checks the same level a second time.
            if (_logger.IsEnabled(level))
            {
                // Every *Format method except FatalFormat passes a null provider, so string.Format
                // uses the current culture. For example, InfoFormat("{0} slots", 4) writes "4
                // slots".
                Write(level, string.Format(provider, format, args), null);
            }
        }
    }
}
