/*
 * Runs a service bound to a free loopback port, a UI client connected to it, and a bare
 * message-queue peer whose key the test can change between messages. A new sender shows up first
 * as a PacketReceived with its identity and a null packet, and its identity is added to Identities
 * in order of first contact. The test then checks a status sent to one identity, a status sent to
 * all, and that messages under a different key or with a timestamp outside the one-minute window
 * never reach the service. The second test checks that the decryptor rejects frames with a
 * replaced third frame, and that Socket.Run waits in its poll on an idle socket.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalterex.Remoting.MessageQueue;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Protocol;
using Xunit;
using ZeroMQ;
using QueueMessage = Jalterex.Remoting.MessageQueue.Message;

namespace Tests.Remoting
{
    public class RemotingServerTests
    {
        /// <summary>
        /// Upper bound for each blocking take; a timed-out TryTake returns false, so the assert
        /// fails instead of the test hanging.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        // A peer whose key can be swapped between messages.
        sealed class Keys : IKeyStorage
        {
            /// <summary>
            /// Public so the test can change it between enqueues; GetKey ignores the identity and
            /// hands every caller this key.
            /// </summary>
            public byte[] Key;
            public byte[] GetKey(Guid identity) => Key;
        }

        /// <summary>
        /// Only Version differs between calls, so Version or the serialized bytes tell the messages
        /// apart.
        /// </summary>
        static Status NewStatus(string version) => new Status
        {
            Version = version,
            Entries = new[] { new Status.Entry { Reader = "Virtual PCD 00 00", Identifier = new byte[] { 0x0A, 0xFF }, IsInserted = true, CompanyId = 7, Imei = 123456789012345 } }
        };

        [Fact]
        public async Task ServiceAndPeersExchangeStatusAndDropForeignOrStaleMessages()
        {
            // Key bytes 1 to 32, shared by the service, the UI and, at first, the peer.
            var key = Enumerable.Range(1, 32).Select(x => (byte)x).ToArray();
            // Binding to port 0 lets the OS pick a free port, which is read and released before
            // the service binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var endpoint = "tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Guid serviceId = Guid.NewGuid(), uiId = Guid.NewGuid(), peerId = Guid.NewGuid();

            // The one-minute value is the window that the two-minute-old message below falls
            // outside.
            var service = RemotingFactory.Create(serviceId, key, TimeSpan.FromMinutes(1));
            var received = new BlockingCollection<PacketEnvelope>();
            var added = new ConcurrentQueue<Guid>();
            // Handlers are attached before Bind and Start so the first probe cannot be missed.
            service.PacketReceived += received.Add;
            service.Identities.Added += added.Enqueue;
            service.Bind(endpoint);
            service.Start();

            // The UI side, joined as StatusService joins it.
            var ui = RemotingFactory.Create(uiId, key, TimeSpan.FromMinutes(1));
            var uiStatus = new BlockingCollection<Status>();
            // The UI side keeps only Status packets; every other packet type is filtered out.
            ui.Packets.Select(x => x.Packet).OfType<Status>().Subscribe(uiStatus.Add);
            ui.Connect(endpoint);
            ui.Start();

            // A peer on the message queue's socket that can send with another key or an old time.
            var peerKeys = new Keys { Key = key };
            var peer = new MessageSocket(peerId, new CryptoMessageSerializer(peerId, peerKeys));
            var peerReceived = new BlockingCollection<QueueMessage>();
            peer.MessageReceived += peerReceived.Add;
            var stop = new CancellationTokenSource();
            // Starts as a completed task so the finally block can await it even if the peer never
            // started.
            Task peerRun = Task.CompletedTask;
            try
            {
                // The first event after the UI connects is its probe: the UI identity with no
                // packet.
                Assert.True(received.TryTake(out var probe, Wait));
                Assert.Equal(uiId, probe.Identity);
                Assert.Null(probe.Packet);

                var status = NewStatus("one");
                Assert.True(service.TryEnqueue(uiId, status));
                Assert.True(uiStatus.TryTake(out var uiGot, Wait));
                // Compared by serialized bytes, so every field of the entry must round-trip.
                Assert.Equal(status.Serialize(), uiGot.Serialize());

                peer.Connect(endpoint);
                peerRun = Task.Run(() => peer.Run(TimeSpan.FromMilliseconds(100), stop.Token));
                Assert.True(received.TryTake(out probe, Wait));
                Assert.Equal(peerId, probe.Identity);
                // The peer also hears from the service identity once it connects.
                Assert.True(peerReceived.TryTake(out var serviceProbe, Wait));
                Assert.Equal(serviceId, serviceProbe.Identity);

                // Sent to every identity heard from.
                var all = NewStatus("all");
                // Without an identity the status goes to both the UI and the peer.
                Assert.True(service.TryEnqueue(all));
                Assert.True(uiStatus.TryTake(out uiGot, Wait));
                Assert.Equal(all.Serialize(), uiGot.Serialize());
                Assert.True(peerReceived.TryTake(out var peerGot, Wait));
                // The peer gets the raw queue message, whose Data is the serialized status.
                Assert.Equal(all.Serialize(), peerGot.Data);

                // Another key, then a time older than the window, then a good one: only the last arrives.
                peerKeys.Key = key.Reverse().ToArray();
                // Encrypted under the reversed key, so the service cannot read it under its own
                // key.
                Assert.True(peer.TryEnqueue(new QueueMessage(serviceId, DateTime.UtcNow, NewStatus("foreign key").Serialize())));
                peerKeys.Key = key;
                // Two minutes old, older than the one-minute window given to the service.
                Assert.True(peer.TryEnqueue(new QueueMessage(serviceId, DateTime.UtcNow.AddMinutes(-2), NewStatus("stale").Serialize())));
                Assert.True(peer.TryEnqueue(new QueueMessage(serviceId, DateTime.UtcNow, NewStatus("good").Serialize())));
                // One take is enough: if either earlier message had arrived it would come first
                // and fail the Version check.
                Assert.True(received.TryTake(out var last, Wait));
                Assert.Equal(peerId, last.Identity);
                Assert.Equal("good", Assert.IsType<Status>(last.Packet).Version);

                // Each identity appears once, in order of first contact, despite the peer sending
                // several messages.
                Assert.Equal(new[] { uiId, peerId }, added.ToArray());
            }
            finally
            {
                // Cancelling first lets peer.Run return; otherwise awaiting peerRun would not
                // complete.
                stop.Cancel();
                await peerRun;
                peer.Dispose();
                ui.Stop();
                service.Stop();
            }
        }

        [Fact]
        public void QueueRefusesABadIvAndWaitsOnAnIdleSocket()
        {
            var id = Guid.NewGuid();
            var keys = new Keys { Key = new byte[32] };
            var frames = new MessageEncryptor(id, keys).TryEncrypt(new QueueMessage(id, DateTime.UtcNow, new byte[] { 1 }));
            // Replaces the third frame with three zero bytes, which TryDecrypt must refuse by
            // returning null.
            frames[2] = new ZFrame(new byte[3]);
            Assert.Null(new MessageDecryptor(keys).TryDecrypt(frames));

            // The default timeout waits in the poll rather than spinning on it.
            var pulls = 0;
            // The pull callback counts calls and returns null, so there is never anything to send.
            using (var socket = new global::Jalterex.Remoting.MessageQueue.Socket(id, () => { pulls++; return null; }, _ => { }))
            using (var stop = new CancellationTokenSource(300))
                socket.Run(cancellationToken: stop.Token);
            // Over 300 ms with the default timeout, one to three pulls are expected; a loop that
            // did not wait would pull far more.
            Assert.InRange(pulls, 1, 3);
        }
    }
}
