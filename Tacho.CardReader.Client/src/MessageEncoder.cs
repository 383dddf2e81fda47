/*
 * Frames each outgoing Packet. Its serialized bytes are wrapped in a Message stamped with the
 * identity received in the handshake and the current UTC time, then encrypted by the serializer.
 * The result is written after a 4-byte length, the format MessageDecoder reads back.
 */
using System;
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Cryptography;
using Tacho.CardReader.Remoting.Protocol;

namespace Tacho.CardReader.Client
{
    public class MessageEncoder : MessageToByteEncoder<Packet>
    {
        private readonly Guid _identity;
        private readonly CryptoMessageSerializer _serializer;

        public MessageEncoder(Guid identity, CryptoMessageSerializer serializer)
        {
            _identity = identity;
            _serializer = serializer;
        }

        protected override void Encode(IChannelHandlerContext context, Packet packet, IByteBuffer output)
        {
            var raw = packet.Serialize();
            var message = new Message(_identity, DateTime.UtcNow, raw);
            var data = _serializer.Serialize(message);
            output.WriteInt(data.Length);
            output.WriteBytes(data);
        }
    }
}
