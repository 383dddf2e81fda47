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
        readonly IRemotingServer _remotingFactory;
        readonly string _serviceEndPoint;

        StatusService()
        {
            _serviceEndPoint = ConfigurationManager.AppSettings["service-endpoint"];
            var key = Convert.FromBase64String(ConfigurationManager.AppSettings["remoting:key"]);
            var iv = Guid.Parse("FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF");
            
            _remotingFactory = RemotingFactory.Create(iv, key, TimeSpan.FromMinutes(1));
            Status = _remotingFactory.Packets.Select(x => x.Packet).OfType<global::Tacho.CardReader.Remoting.Protocol.Status>();

            _remotingFactory.Packets
                .Where(x => x.Packet == null)
                .Subscribe(x => _remotingFactory.TryEnqueue(x.Identity, null));
        }

        public void Start()
        {
            _remotingFactory.Connect(_serviceEndPoint);
            _remotingFactory.Start();
        }

        public IObservable<global::Tacho.CardReader.Remoting.Protocol.Status> Status { get; }

        public void Dispose()
        {
            _remotingFactory.Stop();
        }
    }
}
