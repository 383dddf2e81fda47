/*
 * Owns the DotNetty TCP client that carries packets to the server and exposes its channel state.
 * The constructor reads the identity and encryption key from configuration; these are shared by
 * every connection. It also builds a bootstrap whose pipeline starts with logging, idle detection
 * and the ConnectionHandler handshake. ConnectAsync then keeps the resulting channel for SendAsync
 * and the state properties.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Common.Internal.Logging;
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using Tacho.CardReader.Remoting.Cryptography;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Remoting.Protocol;

namespace Tacho.CardReader.Client
{
    public class TachoClient
    {
        private readonly Bootstrap bootstrap;
        private readonly ILogger<TachoClient> _logger;
        private IChannel _bootstrapChannel;

        public TachoClient(ILogger<TachoClient> logger, IConfiguration configuration, CardRegistry cardRegistry
            , CommandObserver commandObserver)
        {
            _logger = logger;
            // Routes DotNetty's internal logging to NLog; this is a process-wide setting.
            InternalLoggerFactory.DefaultFactory = new NLogLoggerFactory();
            // Identity must be a Guid and Key must be Base64 text. Otherwise Guid.Parse or
            // Convert.FromBase64String throws and construction fails.
            var identity = Guid.Parse(configuration.GetSection("Identity").Value);
            var keyStorage = new SingleKeyStorage(Convert.FromBase64String(configuration.GetSection("Key").Value));
            var serializer = new CryptoMessageSerializer(identity, keyStorage);
            var eventLoop = new MultithreadEventLoopGroup();
            bootstrap = new Bootstrap()
                .Group(eventLoop)
                .Channel<TcpSocketChannel>()
                .Option(ChannelOption.TcpNodelay, true)
                .Option(ChannelOption.Allocator, new UnpooledByteBufferAllocator())
                .Handler(new ActionChannelInitializer<ISocketChannel>(channel =>
                {
                    channel.Pipeline.AddFirst(new LoggingHandler("Tacho.CardReader.Client.DotNetty",
                        DotNetty.Handlers.Logging.LogLevel.TRACE));
                    // Reader idle after 60 s closes the channel and writer idle after 15 s sends a
                    // heartbeat, both via IdleHandler. The 0 disables the all-idle check.
                    channel.Pipeline.AddLast(new IdleStateHandler(60, 15, 0));
                    channel.Pipeline.AddLast(new ConnectionHandler(identity, serializer, cardRegistry, commandObserver));
                }));
        }

        /// <summary>
        /// Every state property reads false until a connection has succeeded.
        /// </summary>
        public bool IsOpen => _bootstrapChannel != null && _bootstrapChannel.Open;
        public bool IsWritable => _bootstrapChannel != null && _bootstrapChannel.IsWritable;
        public bool IsActive => _bootstrapChannel != null && _bootstrapChannel.Active;
        public bool IsRegistered => _bootstrapChannel != null && _bootstrapChannel.Registered;

        public async Task ConnectAsync(IPAddress ipAddress, int port)
        {
            try
            {
                // The channel is assigned only on success, so a failed attempt leaves the previous
                // channel in place. Errors are logged rather than thrown.
                _bootstrapChannel = await bootstrap.ConnectAsync(new IPEndPoint(ipAddress, port));
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
            }
        }

        public Task SendAsync(Packet data)
        {
            try
            {
                _logger.LogInformation(data.ToString());
                // Returns a completed task when no channel has been connected yet.
                return _bootstrapChannel?.WriteAndFlushAsync(data) ?? Task.CompletedTask;
            }
            catch (Exception e)
            {
                // Only exceptions thrown synchronously are caught; a write that fails later
                // surfaces in the returned task.
                _logger.LogError(e, e.Message);
                return Task.CompletedTask;
            }
        }
    }
}
