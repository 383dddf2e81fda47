/*
 * Sends DotNetty's internal logging to the Jalterex LogManager by installing a
 * Microsoft.Extensions.Logging factory, with one provider, as DotNetty's default factory. Each
 * category gets a Logger wrapping the LogManager logger of the same name. That Logger maps the
 * Microsoft log levels onto Debug, Info, Warn, Error and Fatal.
 */
using System;
using DotNetty.Common.Internal.Logging;
using Microsoft.Extensions.Logging;
using Jalterex.Logging;
using ILog = Jalterex.Logging.ILog;

namespace Jalterex.Tacho.CardReader.Logging
{
    internal static class LoggingConfiguration
    {
        public static void Configure()
        {
            var loggerFactory = new LoggerFactory();

            loggerFactory.AddProvider(new LoggerProvider());

            // Program calls this as the first step of Main, so the factory is in place before the
            // host is built.
            InternalLoggerFactory.DefaultFactory = loggerFactory;
        }

        private sealed class LoggerProvider : ILoggerProvider
        {
            public void Dispose()
            {
                // NOP
            }

            public ILogger CreateLogger(string categoryName) => new Logger(categoryName);
        }

        private sealed class Logger : ILogger
        {
            private readonly ILog _log;

            public Logger(string categoryName)
            {
                _log = LogManager.GetLogger(categoryName);
            }

            // ReSharper disable once UnusedTypeParameter
            public IDisposable BeginScope<TState>(TState state)
            {
                // NOP
                return null;
            }

            /// <summary>
            /// The formatter runs only when the level is enabled, so disabled levels cost no
            /// message formatting. The exception reaches the log only through whatever text the
            /// formatter builds from it.
            /// </summary>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
                Func<TState, Exception, string> formatter)
            {
                switch (logLevel)
                {
                    // Trace has no level of its own and is written at Debug, so with Debug enabled
                    // a Trace message still appears.
                    case LogLevel.Trace:
                    case LogLevel.Debug:
                        if (_log.IsDebugEnabled)
                        {
                            _log.Debug(formatter(state, exception));
                        }

                        break;
                    case LogLevel.Information:
                        if (_log.IsInfoEnabled)
                        {
                            _log.Info(formatter(state, exception));
                        }

                        break;
                    case LogLevel.Warning:
                        if (_log.IsWarnEnabled)
                        {
                            _log.Warn(formatter(state, exception));
                        }

                        break;
                    case LogLevel.Error:
                        if (_log.IsErrorEnabled)
                        {
                            _log.Error(formatter(state, exception));
                        }

                        break;
                    case LogLevel.Critical:
                        if (_log.IsFatalEnabled)
                        {
                            _log.Fatal(formatter(state, exception));
                        }

                        break;
                    // LogLevel.None or an out-of-range value is written at Warn with its level in
                    // the text, e.g. "Unknown log level None: ...", without checking
                    // IsWarnEnabled.
                    default:
                        _log.Warn($"Unknown log level {logLevel}: {formatter(state, exception)}");
                        break;
                }
            }

            /// <summary>
            /// Uses the same level mapping as Log, with None and unknown levels reporting false.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel)
            {
                switch (logLevel)
                {
                    case LogLevel.Trace:
                    case LogLevel.Debug:
                        return _log.IsDebugEnabled;
                    case LogLevel.Information:
                        return _log.IsInfoEnabled;
                    case LogLevel.Warning:
                        return _log.IsWarnEnabled;
                    case LogLevel.Error:
                        return _log.IsErrorEnabled;
                    case LogLevel.Critical:
                        return _log.IsFatalEnabled;
                    default:
                        return false;
                }
            }
        }
    }
}
