/*
 * Connects a reader manager to a remoting server and sends reader status snapshots to remote
 * clients. The constructor reads two endpoints from app settings, subscribes to events, then
 * connects and binds the server. Three sources trigger a status push: a 60-second timer, the
 * private StatusChanged event and newly added identities. StatusChanged is fed by the reader
 * manager and by the packet handlers. The merged triggers are sampled once per second before the
 * states are turned into a status and enqueued. Incoming packets are dispatched by type to
 * connect, transmit, release and company-update handlers, and Dispose detaches what the
 * constructor attached.
 */
namespace Jalterex.Tacho.CardReader
{
    using System;
    using System.Configuration;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Linq;
    using Models;
    using global::Tacho.CardReader.Remoting;
    using Protocol = global::Tacho.CardReader.Remoting.Protocol;

    public class CardReaderService : ICardReaderService, IDisposable
    {
        /// <summary>
        /// Period of the status push that happens even when nothing has changed.
        /// </summary>
        private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromSeconds(60);

        private readonly IRemotingServer _remotingServer;
        private readonly IDisposable _statusUpdateSubscription;
        private readonly IReaderManager _readerManager;
        /// <summary>
        /// Kept in a field so Dispose can remove the same delegate instance; a new lambda there
        /// would not match and would stay subscribed.
        /// </summary>
        private readonly Action _forwardStatusChanged;
        /// <summary>
        /// Starts with an empty handler so StatusChanged() can be invoked with no subscribers
        /// without a null check.
        /// </summary>
        private event Action StatusChanged = () => { };

        public CardReaderService(IReaderManager readerManager, IRemotingServer remotingServer)
        {
            if (readerManager == null)
            {
                throw new ArgumentNullException(nameof(readerManager));
            }

            if (remotingServer == null)
            {
                throw new ArgumentNullException(nameof(remotingServer));
            }

            _readerManager = readerManager;
            _remotingServer = remotingServer;

            // Both settings are checked before any event is wired, so a missing endpoint fails
            // construction with nothing attached.
            var serverEndpoint = ConfigurationManager.AppSettings["server-endpoint"];
            var serviceEndpoint = ConfigurationManager.AppSettings["service-endpoint"];

            if (string.IsNullOrWhiteSpace(serverEndpoint))
            {
                throw new InvalidOperationException("The \"server-endpoint\" has not been configured.");
            }

            if (string.IsNullOrWhiteSpace(serviceEndpoint))
            {
                throw new InvalidOperationException("The \"service-endpoint\" has not been configured.");
            }

            // Forwarding into this class's own event lets reader manager changes join the same
            // sampled status stream as the packet handlers.
            _forwardStatusChanged = () => StatusChanged();
            readerManager.StatusChanged += _forwardStatusChanged;

            // A zero due time makes the timer fire on subscription, so a status goes out right
            // after construction and then every 60 seconds.
            var timeSource = Observable
                .Timer(TimeSpan.Zero, StatusUpdateInterval)
                .Select(x => Unit.Default);

            var statusSource = Observable
                .FromEvent(x => StatusChanged += x, x => StatusChanged -= x)
                .Select(x => Unit.Default);

            var identityAdded = Observable
                .FromEvent<Guid>(x => remotingServer.Identities.Added += x, x => remotingServer.Identities.Added -= x)
                .Select(x => Unit.Default);

            // Sample emits only the latest trigger in each one-second window and nothing for an
            // empty window. For example, five triggers inside one second produce one GetStates
            // call and one enqueued status.
            _statusUpdateSubscription = Observable
                .Merge(timeSource, statusSource, identityAdded)
                .Sample(TimeSpan.FromSeconds(1))
                .Select(_ => _readerManager.GetStates().ToStatus())
                .Subscribe(x => remotingServer.TryEnqueue(x));

            // The packet handler is attached before Connect and Bind, so packets that arrive as
            // soon as the server is connected are already dispatched.
            remotingServer.PacketReceived += OnPacketReceived;
            remotingServer.Connect(serverEndpoint);
            remotingServer.Bind(serviceEndpoint);
        }

        public void Start()
        {
            _remotingServer.Start();
        }

        public void Stop()
        {
            _remotingServer.Stop();
        }

        public void Dispose()
        {
            _remotingServer.PacketReceived -= OnPacketReceived;
            _readerManager.StatusChanged -= _forwardStatusChanged;
            _statusUpdateSubscription.Dispose();
        }

        private void OnPacketReceived(PacketEnvelope envelope)
        {
            var packet = envelope.Packet;

            if (packet == null)
            {
                // Notify status changed to trigger status refresh
                StatusChanged();
                return;
            }

            // Types are tested in order, each handler returns early, and a packet of any other
            // type is ignored.
            var connect = packet as Protocol.Connect;
            if (connect != null)
            {
                OnConnect(envelope.Identity, connect);
                return;
            }

            var transmit = packet as Protocol.Transmit;
            if (transmit != null)
            {
                OnTransmit(envelope.Identity, transmit);
                return;
            }

            var release = packet as Protocol.Release;
            if (release != null)
            {
                OnRelease(release);
                return;
            }
            
            var updateCompany = packet as Protocol.UpdateCardCompany;
            if (updateCompany != null)
            {
                OnUpdateCompany(updateCompany);
                return;
            }
        }

        private void OnConnect(Guid identity, Protocol.Connect connect)
        {
            var atr = _readerManager.Connect(connect.CompanyId, connect.Imei);

            // A null answer-to-reset means the connect failed and is reported as NoCard; status is
            // refreshed only on success.
            if (atr != null)
            {
                StatusChanged();
            }

            // The reply goes only to the identity that sent the request and echoes its CompanyId
            // and Imei.
            _remotingServer.TryEnqueue(
                identity,
                new Protocol.Connected
                {
                    CompanyId = connect.CompanyId,
                    Imei = connect.Imei,
                    Atr = atr,
                    Error = atr != null ? Protocol.ConnectError.Success : Protocol.ConnectError.NoCard
                });
        }

        private void OnTransmit(Guid identity, Protocol.Transmit transmit)
        {
            // A null response from Transfer is reported as TransmitError.Unknown, and the original
            // APDU is sent back as Request.
            var response = _readerManager.Transfer(transmit.CompanyId, transmit.Imei, transmit.Apdu);

            if (response != null)
            {
                StatusChanged();
            }

            _remotingServer.TryEnqueue(
                identity,
                new Protocol.TransmitResponse
                {
                    CompanyId = transmit.CompanyId,
                    Imei = transmit.Imei,
                    Request = transmit.Apdu,
                    Response = response,
                    Error = response != null ? Protocol.TransmitError.Success : Protocol.TransmitError.Unknown
                });
        }

        private void OnRelease(Protocol.Release release)
        {
            // Status is refreshed whatever Release does, since it returns no result to test.
            _readerManager.Release(release.CompanyId, release.Imei);
            StatusChanged();
        }        

        private void OnUpdateCompany(Protocol.UpdateCardCompany updateCompany)
        {
            // Items are keyed by the hex string of their identifier. Duplicate identifiers keep
            // the CompanyId of the first such item, so ToDictionary never sees a repeated key. For
            // example, items (AB, 3) and (AB, 7) give {"AB": 3}.
            var companies = updateCompany
                .Items
                .Select(x => new { Id = x.Identifier.ToHexString(), CompanyId = x.CompanyId })
                .GroupBy(x => x.Id, x => x.CompanyId, (id, values) => new { Id = id, CompanyId = values.First() })
                .ToDictionary(x => x.Id, x => x.CompanyId);

            _readerManager.UpdateCompany(companies);

            StatusChanged();
        }
    }
}
