// Stand-in for the remote server that commands the Tacho service's readers: DotNetty on TCP with the client's
// handshake (its ConnectionHandler) and its length-prefixed encrypted frames (the remoting's serializer, the protocol's packets).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Cryptography;
using Tacho.CardReader.Remoting.Protocol;

namespace TachoServer
{
    public sealed class RemoteServer : IDisposable
    {
        private const long Prefix0 = 0x54454C544F4E494B;
        private const long Prefix1 = 0x4100000000000000;

        private readonly Guid _identity = Guid.NewGuid();
        private readonly CryptoMessageSerializer _serializer;
        private readonly MultithreadEventLoopGroup _group = new MultithreadEventLoopGroup(1);
        private IChannel _listener;
        private IChannel _client;
        private Guid _clientIdentity;

        /// <summary>
        /// The key is the one the service has (its setting Key): one key for every identity.
        /// </summary>
        public RemoteServer(byte[] key)
        {
            _serializer = new CryptoMessageSerializer(_identity, new SingleKeyStorage(key));
        }

        /// <summary>
        /// Every packet the service sends, in order of arrival.
        /// </summary>
        public BlockingCollection<Packet> Received { get; } = new BlockingCollection<Packet>();

        public async Task StartAsync(int port)
        {
            _listener = await new ServerBootstrap()
                .Group(_group)
                .Channel<TcpServerSocketChannel>()
                .ChildHandler(new ActionChannelInitializer<ISocketChannel>(channel =>
                    // A zero length every 15 s keeps the service's read side alive; it answers with one.
                    channel.Pipeline.AddLast(new IdleStateHandler(0, 15, 0), new Session(this))))
                .BindAsync(IPAddress.Loopback, port);
            Console.WriteLine($"Listening on 127.0.0.1:{port}");
        }

        /// <summary>
        /// Sends to the service that connected last.
        /// </summary>
        public Task SendAsync(Packet packet)
        {
            var client = _client ?? throw new InvalidOperationException("No service has connected");
            var data = _serializer.Serialize(new Message(_clientIdentity, DateTime.UtcNow, packet.Serialize()));
            Console.WriteLine($">> {packet}");
            return client.WriteAndFlushAsync(Unpooled.Buffer(4 + data.Length).WriteInt(data.Length).WriteBytes(data));
        }

        public void Dispose()
        {
            _client?.CloseAsync().Wait();
            _listener?.CloseAsync().Wait();
            _group.ShutdownGracefullyAsync(TimeSpan.Zero, TimeSpan.FromSeconds(1)).Wait();
        }

        /// <summary>
        /// One connection: the 32-byte handshake (prefix and the service's identity, answered with the prefix
        /// and this server's identity), then frames of a 4-byte length and that many encrypted bytes.
        /// </summary>
        private sealed class Session : ByteToMessageDecoder
        {
            private readonly RemoteServer _server;
            private Guid? _peer;

            public Session(RemoteServer server)
            {
                _server = server;
            }

            protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
            {
                if (_peer == null)
                {
                    if (input.ReadableBytes < 32)
                        return;
                    var valid = input.ReadLong() == Prefix0 & input.ReadLong() == Prefix1;
                    var identity = new byte[16];
                    input.ReadBytes(identity);
                    if (!valid)
                    {
                        Console.WriteLine("Handshake refused: wrong prefix");
                        context.CloseAsync();
                        return;
                    }

                    _peer = new Guid(identity);
                    context.WriteAndFlushAsync(context.Allocator.Buffer(32).WriteLong(Prefix0).WriteLong(Prefix1)
                        .WriteBytes(_server._identity.ToByteArray()));
                    _server._clientIdentity = _peer.Value;
                    _server._client = context.Channel;
                    Console.WriteLine($"Service {_peer} connected from {context.Channel.RemoteAddress}");
                }

                while (input.ReadableBytes >= 4)
                {
                    input.MarkReaderIndex();
                    var length = input.ReadInt();
                    if (length == 0)
                        continue;
                    if (length < 0)
                    {
                        context.CloseAsync();
                        return;
                    }

                    if (input.ReadableBytes < length)
                    {
                        input.ResetReaderIndex();
                        return;
                    }

                    var data = new byte[length];
                    input.ReadBytes(data);
                    var message = _server._serializer.Deserialize(_peer.Value, data);
                    if (message?.Data == null)
                    {
                        Console.WriteLine($"<< {length} bytes that do not decrypt with the key");
                        continue;
                    }

                    var packet = Packet.Deserialize(message.Value.Data);
                    Console.WriteLine($"<< {packet}");
                    _server.Received.Add(packet);
                }
            }

            public override void UserEventTriggered(IChannelHandlerContext context, object @event)
            {
                if (@event is IdleStateEvent { State: IdleState.WriterIdle })
                    context.WriteAndFlushAsync(context.Allocator.Buffer(4).WriteInt(0));
                base.UserEventTriggered(context, @event);
            }

            public override void ChannelInactive(IChannelHandlerContext context)
            {
                Console.WriteLine($"Service {_peer} disconnected");
                base.ChannelInactive(context);
            }
        }
    }
}
