/*
 * Wraps a MessageSocket built with this server's identity and key storage. Start runs the socket's
 * loop on a background thread until Stop cancels it. Each received message is checked for its
 * time, its data is turned into a Packet, its sender is added to Identities, and the result is
 * raised through PacketReceived and Packets. Outgoing packets go out serialized with the current
 * UTC time.
 */
using Jalterex.Logging;
using Jalterex.Remoting.MessageQueue;
using System;
using System.Reactive.Linq;
using System.Threading;
using Tacho.CardReader.Remoting.Protocol;
using IKeyStorage = Tacho.CardReader.Remoting.Cryptography.IKeyStorage;
using QueueMessage = Jalterex.Remoting.MessageQueue.Message;

namespace Tacho.CardReader.Remoting
{
    /// <summary>
    /// Sends and receives packets through a MessageSocket, which runs on its own thread between
    /// Start and Stop; received messages whose time lies outside the message window are dropped.
    /// </summary>
    sealed class RemotingServer : IRemotingServer
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(RemotingServer));
        static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(1);

        readonly MessageSocket _socket;
        readonly TimeSpan _messageWindow;
        CancellationTokenSource _cancellation;
        Thread _thread;

        public RemotingServer(Guid identity, IKeyStorage keyStorage, TimeSpan messageWindow)
        {
            _messageWindow = messageWindow;
            _socket = new MessageSocket(identity, new Jalterex.Remoting.MessageQueue.CryptoMessageSerializer(identity, keyStorage));
            _socket.MessageReceived += OnMessageReceived;
            // Packets adds a PacketReceived handler per subscriber and removes it afterwards, so
            // it carries only packets received while subscribed.
            Packets = Observable.FromEvent<PacketEnvelope>(x => PacketReceived += x, x => PacketReceived -= x);
        }

        public event Action<PacketEnvelope> PacketReceived;

        public IObservable<PacketEnvelope> Packets { get; }

        public IdentityCollection Identities { get; } = new IdentityCollection();

        public void Connect(string endpoint) => _socket.Connect(endpoint);

        public void Bind(string endpoint) => _socket.Bind(endpoint);

        public void Start()
        {
            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;
            // The lambda captures the token of this Start call. The background flag keeps the
            // thread from holding the process open.
            _thread = new Thread(() => _socket.Run(PollTimeout, token)) { IsBackground = true, Name = nameof(RemotingServer) };
            _thread.Start();
        }

        /// <summary>
        /// Ends the socket's thread and closes the socket.
        /// </summary>
        public void Stop()
        {
            _cancellation?.Cancel();
            // Join waits for the socket's loop to return after cancellation, so the socket is not
            // disposed while the loop still runs.
            _thread?.Join();
            _socket.Dispose();
        }

        public bool TryEnqueue(Packet packet)
        {
            bool result = true;
            foreach (Guid identity in Identities.Items)
            {
                // The &= keeps trying every identity after a failure, and the result is true only
                // if all of them were queued. With no identities heard from yet, the result is
                // true.
                result &= TryEnqueue(identity, packet);
            }
            return result;
        }

        public bool TryEnqueue(Guid identity, Packet packet) => _socket.TryEnqueue(new QueueMessage(identity, DateTime.UtcNow, packet?.Serialize()));

        void OnMessageReceived(QueueMessage message)
        {
            // Every encrypted message carries its time; only the identity-only message (a probe)
            // has none.
            if (message.DateTime != default && (DateTime.UtcNow - message.DateTime).Duration() > _messageWindow)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("Message outside the window dropped: {0}", message);
                }
                return;
            }

            Packet packet = null;
            if (message.Data != null && message.Data.Length > 0)
            {
                try
                {
                    packet = Packet.Deserialize(message.Data);
                }
                catch (Exception ex)
                {
                    Log.Error("Packet dropped: " + message, ex);
                    return;
                }
            }

            // The sender is recorded only after both checks pass, so a dropped message adds no
            // identity and TryEnqueue(packet) never targets it.
            Identities.Add(message.Identity);
            PacketReceived?.Invoke(new PacketEnvelope(message.Identity, packet));
        }
    }
}
