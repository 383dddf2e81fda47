using System;
using Tacho.CardReader.Remoting.Protocol;

namespace Tacho.CardReader.Remoting
{
    /// <summary>
    /// A received packet and the identity of its sender; Packet is null for a message with no data.
    /// </summary>
    public sealed class PacketEnvelope
    {
        public PacketEnvelope(Guid identity, Packet packet)
        {
            Identity = identity;
            Packet = packet;
        }

        public Guid Identity { get; }

        public Packet Packet { get; }

        public override string ToString() => $"{Identity:D}: {Packet?.ToString() ?? "[no data]"}";
    }
}
