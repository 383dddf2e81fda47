// Stand-in for a tachograph card: the command line of the virtual card for vpcd.
using System;
using System.Threading;

namespace VirtualCard
{
    public static class Program
    {
        /// <summary>
        /// VirtualCard &lt;EF ICC hex&gt; &lt;EF IC hex&gt; [port, 35963] [host, 127.0.0.1]; runs until Ctrl+C.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: VirtualCard <EF ICC hex> <EF IC hex> [port=35963] [host=127.0.0.1]");
                return 2;
            }

            var icc = Convert.FromHexString(args[0]);
            var ic = Convert.FromHexString(args[1]);
            var port = args.Length > 2 ? int.Parse(args[2]) : Card.DefaultPort;
            var host = args.Length > 3 ? args[3] : "127.0.0.1";

            using var cancellation = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                cancellation.Cancel();
            };

            Console.WriteLine($"Card for vpcd at {host}:{port}, EF ICC {args[0]}, EF IC {args[1]}");
            Card.Run(host, port, icc, ic, cancellation.Token).GetAwaiter().GetResult();
            return 0;
        }
    }
}
