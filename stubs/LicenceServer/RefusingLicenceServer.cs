// Stand-in for the licence server, which cannot be had here: it always refuses, answering every request with an empty body.
using System;
using System.Net;
using System.Threading;

namespace LicenceServer
{
    public sealed class RefusingLicenceServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private volatile bool _closing;

        /// <summary>
        /// Starts listening on the prefix (for example http://127.0.0.1:5380/) at once.
        /// </summary>
        public RefusingLicenceServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    Console.WriteLine($"Refused {context.Request.HttpMethod} {context.Request.Url}");
                    context.Response.ContentLength64 = 0;
                    context.Response.Close();
                }
            }
            catch (Exception) when (_closing)
            {
                // Dispose stopped the listener; IsListening may still be true while it closes.
            }
        }

        public void Dispose()
        {
            _closing = true;
            _listener.Close();
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The default matches keyRequestUrl in ApplyKey/appsettings.json.
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5380/";

            using (new RefusingLicenceServer(prefix))
            {
                Console.WriteLine($"Licence server stand-in refusing on {prefix}; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
