/*
 * Wraps the remoting server that receives Status messages, using app settings for the endpoint and
 * a base64 key. Status exposes only the packets that are Status messages. Envelopes with no packet
 * are answered by enqueuing a null packet to the sender's identity. Start connects to the endpoint
 * and starts the server. The shared Default instance is used by the view models and by change
 * detection.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using IRemotingServer = global::Tacho.CardReader.Remoting.IRemotingServer;
    using PacketEnvelope = global::Tacho.CardReader.Remoting.PacketEnvelope;
    using RemotingFactory = global::Tacho.CardReader.Remoting.RemotingFactory;
    using Packet = global::Tacho.CardReader.Remoting.Protocol.Packet;
    using System;
    using System.Configuration;
    using System.Reactive.Linq;

    public class StatusService : IDisposable
    {
        public static readonly StatusService Default = new StatusService();
        readonly IRemotingServer _remotingServer;
        readonly string _serviceEndPoint;

        StatusService()
        {
            _serviceEndPoint = ConfigurationManager.AppSettings["service-endpoint"];
            // Convert.FromBase64String throws if the setting is missing or is not valid base64.
            var key = Convert.FromBase64String(ConfigurationManager.AppSettings["remoting:key"]);
            var identity = Guid.Parse("FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF");
            
            _remotingServer = RemotingFactory.Create(identity, key, TimeSpan.FromMinutes(1));
            Status = _remotingServer.Packets.Select(x => x.Packet).OfType<global::Tacho.CardReader.Remoting.Protocol.Status>();

            // Subscribed in the constructor, so these replies are wired up before Start runs.
            _remotingServer.Packets
                .Where(x => x.Packet == null)
                .Subscribe(x => _remotingServer.TryEnqueue(x.Identity, null));
        }

        public void Start()
        {
            _remotingServer.Connect(_serviceEndPoint);
            _remotingServer.Start();
        }

        public IObservable<global::Tacho.CardReader.Remoting.Protocol.Status> Status { get; }

        public void Dispose()
        {
            _remotingServer.Stop();
        }
    }
}
