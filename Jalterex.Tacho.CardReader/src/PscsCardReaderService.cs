/*
 * Bridges the reader manager to a remoting server, answering connect, transmit, release and
 * company-update packets and pushing reader status to clients. The constructor needs
 * server-endpoint and service-endpoint in the app settings, hooks every event, then connects and
 * binds the remoting server; Start and Stop only toggle it. Status is pushed on a 60-second timer,
 * whenever the manager or a request signals a change, and when a new identity registers, at most
 * once per second.
 */
using CardReader.Shared;
using System;
using System.Configuration;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Protocol;
using Jalterex.Tacho.CardReader.Models;
using static Jalterex.Tacho.CardReader.Models.StatusEx;

namespace Jalterex.Tacho.CardReader
{
    public class PscsCardReaderService : ICardReaderService, IDisposable
    {
        private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromSeconds(60);

        private readonly IRemotingServer _remotingServer;
        private readonly IDisposable _statusUpdateSubscription;
        private readonly IReaderManager _readerManager;
        private readonly Action _forwardStatusChanged;
        private event Action StatusChanged = () => { };

        public PscsCardReaderService(IReaderManager readerManager, IRemotingServer remotingServer)
        {
            _readerManager = readerManager ?? throw new ArgumentNullException(nameof(readerManager));
            _remotingServer = remotingServer ?? throw new ArgumentNullException(nameof(remotingServer));

            string server = ConfigurationManager.AppSettings["server-endpoint"];
            string service = ConfigurationManager.AppSettings["service-endpoint"];
            if (string.IsNullOrWhiteSpace(server))
                throw new InvalidOperationException("The \"server-endpoint\" has not been configured.");
            if (string.IsNullOrWhiteSpace(service))
                throw new InvalidOperationException("The \"service-endpoint\" has not been configured.");

            // The delegate is kept in a field so that Dispose can unsubscribe the same instance.
            _forwardStatusChanged = () => StatusChanged();
            readerManager.StatusChanged += _forwardStatusChanged;

            var timer =
                Observable
                .Timer(TimeSpan.Zero, StatusUpdateInterval)
                .Select(_ => Unit.Default);
                       
            var notify =
                Observable
                .FromEvent(x => StatusChanged += x, x => StatusChanged -= x)
                .Select(_ => Unit.Default);

            var registered =
                Observable
                .FromEvent<Guid>(x => remotingServer.Identities.Added += x, x => remotingServer.Identities.Added -= x)
                .Select(_ => Unit.Default);

            // Sample emits at most once a second, and only if a trigger arrived in that second. A
            // burst of changes therefore produces one update, built from the reader states at
            // emission time.
            _statusUpdateSubscription =
                Observable
                .Merge(timer, notify, registered)
                .Sample(TimeSpan.FromSeconds(1))
                .Select(_ => readerManager.GetStates().ToStatus())
                .Subscribe(x => remotingServer.TryEnqueue(x));

            remotingServer.PacketReceived += OnPacketReceived;
            remotingServer.Connect(server);
            remotingServer.Bind(service);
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
            // Detaches the handlers and ends the status stream; it neither stops nor disposes the
            // remoting server or the reader manager.
            _remotingServer.PacketReceived -= OnPacketReceived;
            _readerManager.StatusChanged -= _forwardStatusChanged;
            _statusUpdateSubscription.Dispose();
        }

        private void OnPacketReceived(PacketEnvelope envelope)
        {
            // Packet types not listed are ignored; a null packet only triggers a status push.
            switch (envelope.Packet)
            {
                case Connect connect:
                    OnConnect(envelope.Identity, connect);
                    break;
                case Transmit transmit:
                    OnTransmit(envelope.Identity, transmit);
                    break;
                case Release release:
                    OnRelease(release);
                    break;
                case UpdateCardCompany updateCompany:
                    OnUpdateCompany(updateCompany);
                    break;
                case null:
                    StatusChanged();
                    break;
            }
        }

        private void OnConnect(Guid identity, Connect connect)
        {
            // A null ATR means no reader offered a card for this company and IMEI; it is reported
            // to the caller as NoCard.
            byte[] atr = _readerManager.Connect(connect.CompanyId, connect.Imei);
            // Status is signalled only when a card was actually handed out.
            if (atr != null)
                StatusChanged();

            _remotingServer.TryEnqueue(identity, new Connected
            {
                CompanyId = connect.CompanyId,
                Imei = connect.Imei,
                Atr = atr,
                Error = atr != null ? ConnectError.Success : ConnectError.NoCard,
            });
        }

        private void OnTransmit(Guid identity, Transmit transmit)
        {
            // A null response means this IMEI holds no card for the company, reported as
            // Unknown.
            byte[] response = _readerManager.Transfer(transmit.CompanyId, transmit.Imei, transmit.Apdu);
            if (response != null)
                StatusChanged();

            _remotingServer.TryEnqueue(identity, new TransmitResponse
            {
                CompanyId = transmit.CompanyId,
                Imei = transmit.Imei,
                Request = transmit.Apdu,
                Response = response,
                Error = response != null ? TransmitError.Success : TransmitError.Unknown,
            });
        }

        private void OnRelease(Release release)
        {
            _readerManager.Release(release.CompanyId, release.Imei);
            // The status signal follows even when this IMEI held no card.
            StatusChanged();
        }

        private void OnUpdateCompany(UpdateCardCompany updateCompany)
        {
            // Identifiers are converted with ToHexString, the same form ReaderManager uses for
            // card Ids, so the keys can match. When an identifier appears more than once the first
            // company wins, which also keeps ToDictionary from throwing on duplicate keys.
            var items =
                updateCompany
                .Items
                .Select(x => new { Id = x.Identifier.ToHexString(), x.CompanyId })
                .GroupBy(x => x.Id, x => x.CompanyId, (id, values) => new { Id = id, CompanyId = values.First() })
                .ToDictionary(x => x.Id, x => x.CompanyId);

            _readerManager.UpdateCompany(items);
            StatusChanged();
        }
    }
}
