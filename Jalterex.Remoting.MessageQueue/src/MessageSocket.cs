/*
 * Joins a serializer to a Socket. Outgoing Messages are serialized on the caller's thread and
 * placed in a concurrent queue. The Socket is given GetNextMessage, which hands out that queue one
 * message at a time, and OnReceived, which deserializes what it is passed and raises
 * MessageReceived. Because the queue is a ConcurrentQueue, TryEnqueue can be called from threads
 * other than the one that dequeues.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Jalterex.Logging;
using ZeroMQ;

namespace Jalterex.Remoting.MessageQueue
{
    public sealed class MessageSocket : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (MessageSocket));
        private readonly Socket _socket;
        private readonly IMessageSerializer _serializer;
        private readonly ConcurrentQueue<ZMessage> _pending = new ConcurrentQueue<ZMessage>();

        public event Action<Message> MessageReceived;

        public MessageSocket(Guid identity, IMessageSerializer serializer)
        {
            _serializer = serializer;
            _socket = new Socket(identity, GetNextMessage, OnReceived);
        }

        public void Bind(string endpoint)
        {
            if (Log.IsInfoEnabled)
            {
                Log.InfoFormat("Bind:{0}", endpoint);
            }

            _socket.Bind(endpoint);
        }

        public void Connect(string endpoint)
        {
            if (Log.IsInfoEnabled)
            {
                Log.InfoFormat("Connect:{0}", endpoint);
            }

            _socket.Connect(endpoint);
        }

        public void Run(long millisecondsTimeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            _socket.Run(millisecondsTimeout, cancellationToken);
        }

        public void Run(TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            _socket.Run(timeout, cancellationToken);
        }

        /// <summary>
        /// Returns false when serialization gives null, for example when there is no key for the
        /// identity; nothing is queued then.
        /// </summary>
        public bool TryEnqueue(Message message)
        {
            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("TryEnqueue: {0}", message);
            }

            var zMessage = _serializer.Serialize(message);
            if (zMessage == null)
            {
                return false;
            }

            _pending.Enqueue(zMessage);
            return true;
        }

        private ZMessage GetNextMessage()
        {
            ZMessage zMessage;
            // Returns null when nothing is pending.
            return _pending.TryDequeue(out zMessage) ? zMessage : null;
        }

        private void OnReceived(ZMessage zMessage)
        {
            // The handler is copied into a local, so Dispose clearing the event between the check
            // and the call cannot lead to calling null.
            var messageReceived = MessageReceived;
            if (messageReceived == null)
            {
                // With no subscriber, the message is disposed unread; every path leaves zMessage
                // disposed.
                zMessage.Dispose();
                return;
            }

            using (zMessage)
            {
                var message = _serializer.Deserialize(zMessage);
                if (message == null)
                {
                    // Messages that fail to deserialize are dropped without raising the event.
                    return;
                }

                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("Received: {0}", message);
                }

                messageReceived(message.Value);
            }
        }

        public void Dispose()
        {
            _socket.Dispose();
            // Clearing the event after the socket is disposed keeps any later OnReceived from
            // calling old subscribers.
            MessageReceived = null;
        }
    }
}
