// Console of the remote-server stand-in: listens for the Tacho service, prints what it sends and sends what is typed.
using System;
using System.Threading.Tasks;
using Tacho.CardReader.Remoting.Protocol;

namespace TachoServer
{
    internal static class Program
    {
        private const string Usage = "company <card id hex> <company> | connect <company> <imei> | transmit <company> <imei> <apdu hex> | release <company> <imei>";

        /// <summary>
        /// Arguments: the port (5390 by default). The key is the environment's Key, as the service reads it.
        /// </summary>
        private static async Task Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5390;
            using var server = new RemoteServer(Convert.FromBase64String(Environment.GetEnvironmentVariable("Key") ?? string.Empty));
            await server.StartAsync(port);
            Console.WriteLine(Usage);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    var packet = Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    if (packet != null)
                        await server.SendAsync(packet);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{e.Message} ({Usage})");
                }
            }
        }

        private static Packet Parse(string[] words)
        {
            switch (words.Length > 0 ? words[0] : null)
            {
                case "company":
                    return new UpdateCardCompany { Items = new[] { new UpdateCardCompany.Item { Identifier = Convert.FromHexString(words[1]), CompanyId = int.Parse(words[2]) } } };
                case "connect":
                    return new Connect { CompanyId = int.Parse(words[1]), Imei = ulong.Parse(words[2]) };
                case "transmit":
                    return new Transmit { CompanyId = int.Parse(words[1]), Imei = ulong.Parse(words[2]), Apdu = Convert.FromHexString(words[3]) };
                case "release":
                    return new Release { CompanyId = int.Parse(words[1]), Imei = ulong.Parse(words[2]) };
                case null:
                    return null;
                default:
                    throw new ArgumentException($"Unknown command {words[0]}");
            }
        }
    }
}
