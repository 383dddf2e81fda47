// Stand-in for the Lisle device: the command line of the Lisle reader stand-in.
using System;
using System.Threading;

namespace LisleReader
{
    public static class Program
    {
        /// <summary>
        /// LisleReader &lt;port&gt; &lt;EF ICC hex&gt; &lt;EF IC hex&gt;; each Enter takes the card out
        /// of its slot or puts it back; runs until Ctrl+C.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: LisleReader <port> <EF ICC hex> <EF IC hex>");
                return 2;
            }

            var reader = new Reader(Convert.FromHexString(args[1]), Convert.FromHexString(args[2]));
            using var cancellation = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                cancellation.Cancel();
            };

            var serving = reader.Serve(args[0], cancellation.Token);
            Console.WriteLine($"Lisle reader on {args[0]}: slots 0 and 1, card in slot {Reader.CardSlot}; Enter takes it out or puts it back");
            new Thread(() =>
            {
                while (Console.ReadLine() != null)
                {
                    reader.CardInserted = !reader.CardInserted;
                    Console.WriteLine(reader.CardInserted ? "card inserted" : "card removed");
                }
            }) { IsBackground = true }.Start();
            serving.GetAwaiter().GetResult();
            return 0;
        }
    }
}
