// Stand-in for the remote server of the Jalterex generation: a ZeroMQ peer on the project's RemotingFactory.
using System;
using System.Linq;
using System.Reactive.Linq;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Protocol;

namespace JalterexServer
{
    /// <summary>
    /// Binds the endpoint the service connects to as its server-endpoint, answers a probe with an
    /// empty message, hands on every packet it receives and sends what it is told to every peer
    /// heard from.
    /// </summary>
    public sealed class Server : IDisposable
    {
        public const string DefaultEndpoint = "tcp://127.0.0.1:5556";

        /// <summary>The remoting:key of the service's and the UI's App.config.</summary>
        public const string DefaultKey = "p0npgnNWJOodtc6rdIjyZdc+jwbFomJwvhcuhc8rUtw=";

        public const string Usage =
            "company <card id hex> <company> | connect <company> <imei> | transmit <company> <imei> <apdu hex> | release <company> <imei>";

        private readonly IRemotingServer _remoting;

        public Server(string endpoint = DefaultEndpoint, string key = DefaultKey)
        {
            _remoting = RemotingFactory.Create(Guid.NewGuid(), Convert.FromBase64String(key), TimeSpan.FromMinutes(1));
            _remoting.Packets.Where(x => x.Packet == null).Subscribe(x => _remoting.TryEnqueue(x.Identity, null));
            _remoting.Bind(endpoint);
            _remoting.Start();
        }

        public IObservable<PacketEnvelope> Packets => _remoting.Packets;

        /// <summary>Reads one command line (see Usage); hex may hold spaces.</summary>
        public static Packet Parse(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0].ToLowerInvariant())
            {
                case "company":
                    var item = new UpdateCardCompany.Item { Identifier = Convert.FromHexString(words[1]), CompanyId = int.Parse(words[2]) };
                    return new UpdateCardCompany { Items = new[] { item } };
                case "connect":
                    return new Connect { CompanyId = int.Parse(words[1]), Imei = ulong.Parse(words[2]) };
                case "transmit":
                    return new Transmit { CompanyId = int.Parse(words[1]), Imei = ulong.Parse(words[2]), Apdu = Convert.FromHexString(string.Concat(words.Skip(3))) };
                case "release":
                    return new Release { CompanyId = int.Parse(words[1]), Imei = ulong.Parse(words[2]) };
                default:
                    throw new FormatException("Unknown command " + words[0]);
            }
        }

        /// <summary>Sends the packet to every peer heard from so far.</summary>
        public void Send(Packet packet) => _remoting.TryEnqueue(packet);

        public void Dispose() => _remoting.Stop();
    }
}
