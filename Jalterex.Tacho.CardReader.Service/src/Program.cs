/*
 * Entry point of the card reader service. It sets up logging, attaches a last-chance handler for
 * unhandled exceptions, and reads the reader type from the app settings. It then hands that type
 * to HostRunner and returns the Topshelf exit code as the process exit code.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using Jalterex.Logging;
using Jalterex.Tacho.CardReader.Logging;
using Jalterex.Tacho.CardReader.Hosting;

namespace Jalterex.Tacho.CardReader
{
    static class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(string.Empty);

        public static int Main()
        {
            LoggingConfiguration.Configure();
            LogManager.Configure();
           
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            var readerTypeSetting = ConfigurationManager.AppSettings["reader-type"];

            // The handler is already attached, so this and the next exception reach
            // OnUnhandledException.
            if (string.IsNullOrEmpty(readerTypeSetting))
            {
                throw new InvalidOperationException("Parameter \"reader-type\" is not defined or empty.");
            }

            // Parsing ignores case, so "lisle" gives Lisle. A number or "Unknown" also parses here
            // and is rejected later by HostRunner.
            if (!Enum.TryParse<ReaderType>(readerTypeSetting, true, out ReaderType readerType))
            {
                throw new InvalidOperationException("Parameter \"reader-type\" is invalid.");
            }

            return (int) HostRunner.RunHost(readerType);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (Log.IsFatalEnabled)
            {
                // The placeholder order differs from the argument order: {1} is IsTerminating and
                // {0} the exception.
                Log.FatalFormat(CultureInfo.InvariantCulture, "IsTerminating: {1}, Error: {0}", e.ExceptionObject,
                    e.IsTerminating);
            }

            Trace.WriteLine(e.ExceptionObject.ToString());
        }
    }
}
