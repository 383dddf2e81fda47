using System;
using Tacho.CardReader.Remoting.Protocol;

namespace Tacho.CardReader.Remoting
{
    public interface IRemotingServer
    {
        event Action<PacketEnvelope> PacketReceived;

        IObservable<PacketEnvelope> Packets { get; }

        IdentityCollection Identities { get; }

        void Connect(string endpoint);

        void Bind(string endpoint);

        void Start();

        void Stop();

        /// <summary>
        /// Queues the packet for every identity heard from so far.
        /// </summary>
        bool TryEnqueue(Packet packet);

        /// <summary>
        /// A null packet goes out as a message with no data.
        /// </summary>
        bool TryEnqueue(Guid identity, Packet packet);
    }
}
