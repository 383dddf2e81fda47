/*
 * Performs the opening handshake of each client connection and then replaces itself with the
 * message pipeline. When the socket becomes active it sends a fixed 16-byte prefix followed by
 * this client's 16-byte identity. The first inbound read must start with the same prefix. The peer
 * identity that follows it keys the MessageEncoder and MessageDecoder installed here, which are
 * added together with MessageHandler and IdleHandler.
 */
using System;
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using Tacho.CardReader.Remoting.Cryptography;
using Tacho.CardReader.Shared;

namespace Tacho.CardReader.Client
{
    public class ConnectionHandler : ChannelHandlerAdapter
    {
        private const ulong Prefix0 = 0x54454C544F4E494B;
        private const ulong Prefix1 = 0x4100000000000000;

        private readonly CardRegistry _cardRegistry;
        private readonly CommandObserver _commandObserver;
        private readonly Guid _identity;
        private readonly CryptoMessageSerializer _serializer;

        public ConnectionHandler(Guid identity, CryptoMessageSerializer serializer, CardRegistry cardRegistry
            , CommandObserver commandObserver)
        {
            _identity = identity;
            _serializer = serializer;
            _cardRegistry = cardRegistry;
            _commandObserver = commandObserver;
        }

        public override async void ChannelActive(IChannelHandlerContext context)
        {
            // The 32-byte buffer exactly fits the two 8-byte prefix words plus the 16 bytes
            // returned by Guid.ToByteArray.
            await context.WriteAndFlushAsync(context.Allocator.Buffer(32).WriteLong((long) Prefix0).WriteLong((long) Prefix1)
                .WriteBytes(_identity.ToByteArray()));
        }

        public override void ChannelRead(IChannelHandlerContext context, object message)
        {
            var buffer = message as IByteBuffer;
            if (buffer != null)
            {
                // A mismatched prefix drops the buffer and closes the channel, so no message
                // handlers are ever installed.
                if (!IsValidPrefix(buffer))
                {
                    buffer.Release();
                    context.CloseAsync();
                    return;
                }

                var content = new byte[16];
                buffer.ReadBytes(content);
                var id = new Guid(content);
                // Removing this handler first means later reads skip the handshake. The new
                // handlers are appended after IdleStateHandler, so the decoder sees only framed
                // traffic.
                context.Channel.Pipeline.Remove(this);
                context.Channel.Pipeline.AddLast(new MessageEncoder(id, _serializer));
                context.Channel.Pipeline.AddLast(new MessageDecoder(id, _serializer));
                context.Channel.Pipeline.AddLast(new MessageHandler(_cardRegistry, _commandObserver));
                context.Channel.Pipeline.AddLast(new IdleHandler());
                // Bytes that came in the same read as the handshake go on to the decoder.
                if (buffer.IsReadable())
                    context.Channel.Pipeline.FireChannelRead(buffer);
                else
                    buffer.Release();
            }
        }

        private bool IsValidPrefix(IByteBuffer input)
        {
            var first = input.ReadLong();
            var second = (ulong) input.ReadLong();
            return first == (long) Prefix0 && second == Prefix1;
        }
    }
}
