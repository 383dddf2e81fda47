// Stand-in for the remote server of the Jalterex generation: its command line.
using System;
using System.Threading;

namespace JalterexServer
{
    public static class Program
    {
        /// <summary>
        /// JalterexServer [server-endpoint, tcp://127.0.0.1:5556] [remoting:key base64]; commands
        /// come one a line on stdin, and it runs until Ctrl+C.
        /// </summary>
        public static int Main(string[] args)
        {
            var endpoint = args.Length > 0 ? args[0] : Server.DefaultEndpoint;
            var key = args.Length > 1 ? args[1] : Server.DefaultKey;
            using var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };

            using (var server = new Server(endpoint, key))
            using (server.Packets.Subscribe(x => Console.WriteLine($"{DateTime.Now:HH:mm:ss} < {x}")))
            {
                Console.WriteLine($"Bound {endpoint}; commands: {Server.Usage}; Ctrl+C stops.");
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        try
                        {
                            var packet = Server.Parse(line);
                            server.Send(packet);
                            Console.WriteLine($"{DateTime.Now:HH:mm:ss} > {packet}");
                        }
                        catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException)
                        {
                            Console.WriteLine($"{ex.Message}; commands: {Server.Usage}");
                        }
                    }
                }) { IsBackground = true }.Start();
                stopped.Wait();
            }

            return 0;
        }
    }
}
