/*
 * ServiceFixture starts a RemoteServer on a free loopback port and a virtual card, then builds the
 * service host through Program with the ports, a new identity and the shared key as arguments.
 * Tests speak to the service as the server, through packets read in order from Server.Received,
 * and as a monitor through the SignalR hub. The fixture is shared by every test in the class, so
 * card company and holder carry over between tests. Each test therefore sets its own company and
 * releases its IMEIs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Tacho.CardReader.Remoting.Protocol;
using Tacho.CardReader.Service;
using Tacho.CardReader.Shared;
using TachoServer;
using Card = VirtualCard.Card;
using Xunit;

namespace Tests.TachoService
{
    /// <summary>
    /// The service as Program builds it, with Identity and Key on its command line, the server stand-in on
    /// loopback and a virtual card in "Virtual PCD 00 01".
    /// </summary>
    public sealed class ServiceFixture : IAsyncLifetime
    {
        /// <summary>
        /// The first 48 hex digits, with "00" in front, are the card's first argument; the last 16
        /// are the start of its 256-byte file.
        /// </summary>
        public const string CardId = "111213141516171821222324252627283132333435363738FEDCBA9876543210";
        /// <summary>
        /// Given to the server directly and to the service as Base64 on its command line.
        /// </summary>
        private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
        private CancellationTokenSource _card;
        private IHost _host;

        public RemoteServer Server { get; } = new RemoteServer(Key);
        /// <summary>
        /// Chosen once when the fixture is built, before the host that binds it starts.
        /// </summary>
        public int ServicePort { get; } = FreePort();

        public async Task InitializeAsync()
        {
            var serverPort = FreePort();
            await Server.StartAsync(serverPort);
            InsertCard();
            _host = Program.CreateHostBuilder(Args(ServicePort, serverPort, Guid.NewGuid().ToString(), Convert.ToBase64String(Key))).Build();
            await _host.StartAsync();
        }

        public static string[] Args(int servicePort, int serverPort, string identity, string key)
        {
            return new[] { $"--ServicePort={servicePort}", "--ServerHost=127.0.0.1", $"--ServerPort={serverPort}", $"--Identity={identity}", $"--Key={key}" };
        }

        public static int FreePort()
        {
            // The using disposes the listener on return, releasing the port for whoever is handed
            // it.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void InsertCard()
        {
            _card = new CancellationTokenSource();
            // 8 bytes from CardId[48..] plus 248 zeros make 256 bytes; the task runs in the
            // background until _card is cancelled.
            _ = Card.Run("127.0.0.1", Card.DefaultPort + 1, Convert.FromHexString("00" + CardId[..48]), Convert.FromHexString(CardId[48..]).Concat(new byte[248]).ToArray(), _card.Token);
        }

        /// <summary>
        /// Cancelling stops the virtual card, so the reader sees it removed.
        /// </summary>
        public void RemoveCard() => _card.Cancel();

        /// <summary>
        /// The next packet of this type that matches, past the others (a Status comes at least every 30 s).
        /// </summary>
        public T Next<T>(Func<T, bool> match) where T : Packet
        {
            // 45 s is longer than the 30 s between Status packets; when it expires Take throws and
            // the test fails.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            while (true)
                if (Server.Received.Take(timeout.Token) is T packet && match(packet))
                    return packet;
        }

        public Connected Connect(int company, ulong imei)
        {
            // Blocks until sent, then skips to the Connected for this IMEI.
            Server.SendAsync(new Connect { CompanyId = company, Imei = imei }).Wait();
            return Next<Connected>(c => c.Imei == imei);
        }

        public TransmitResponse Transmit(int company, ulong imei, string apdu)
        {
            Server.SendAsync(new Transmit { CompanyId = company, Imei = imei, Apdu = Convert.FromHexString(apdu) }).Wait();
            return Next<TransmitResponse>(r => r.Imei == imei);
        }

        public void SetCompany(int company)
        {
            Server.SendAsync(new UpdateCardCompany { Items = new[] { new UpdateCardCompany.Item { Identifier = Convert.FromHexString(CardId), CompanyId = company } } }).Wait();
            // Waits for a Status showing the new company, so later packets see it applied.
            Next<Status>(s => s.Entries.Any(e => Convert.ToHexString(e.Identifier) == CardId && e.CompanyId == company));
        }

        public async Task DisposeAsync()
        {
            await _host.StopAsync();
            _host.Dispose();
            _card.Cancel();
            Server.Dispose();
        }
    }

    public class TachoServiceTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Bound for each hub reply.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly ServiceFixture _service;

        public TachoServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        private static bool HasCard(Status status) => status.Entries.Any(e => Convert.ToHexString(e.Identifier) == ServiceFixture.CardId);

        [Fact]
        public async Task CardGoesToTheServerAndTheMonitorsAsItComesAndGoes()
        {
            // Waits until the service reports the card, so GetCards will include it.
            _service.Next<Status>(HasCard);
            await using var hub = new HubConnectionBuilder().WithUrl($"http://127.0.0.1:{_service.ServicePort}/cardReport").Build();
            var version = new TaskCompletionSource<string>();
            var cards = new TaskCompletionSource<List<CardStateModel>>();
            var removed = new TaskCompletionSource<CardStateModel>();
            // Handlers are registered before StartAsync so no reply is missed.
            hub.On<string>("OnVersion", v => version.TrySetResult(v));
            hub.On<List<CardStateModel>>("OnGetCards", c => cards.TrySetResult(c));
            hub.On<CardStateModel>("OnCardRemoved", c => { if (c.Id == ServiceFixture.CardId) removed.TrySetResult(c); });
            await hub.StartAsync();
            await hub.SendAsync("GetVersion");
            await hub.SendAsync("GetCards");

            Assert.NotEmpty(await version.Task.WaitAsync(Timeout));
            var card = (await cards.Task.WaitAsync(Timeout)).Single(c => c.Id == ServiceFixture.CardId);
            Assert.Equal("Virtual PCD 00 01", card.Name);
            _service.RemoveCard();
            // The removed card has the same Guid that GetCards reported.
            Assert.Equal(card.Guid, (await removed.Task.WaitAsync(Timeout)).Guid);
            _service.Next<Status>(s => !HasCard(s));
            // Puts the card back for the other tests sharing the fixture.
            _service.InsertCard();
            _service.Next<Status>(HasCard);
        }

        [Fact]
        public async Task ServerConnectsTransmitsAndReleasesTheCard()
        {
            // Set first because another test may have left the card with company 9.
            _service.SetCompany(7);
            Assert.Equal(Card.Atr, _service.Connect(7, 111).Atr);
            // While IMEI 111 holds the card, 222 gets NoCard.
            Assert.Equal(ConnectError.NoCard, _service.Connect(7, 222).Error);
            Assert.Equal("9000", Convert.ToHexString(_service.Transmit(7, 111, "00A4020C020005").Response));
            // Reads 8 bytes: FEDCBA9876543210, the CardId tail that InsertCard put at the start of
            // the file, followed by 9000.
            Assert.Equal("FEDCBA98765432109000", Convert.ToHexString(_service.Transmit(7, 111, "00B0000008").Response));
            // Le 00: the whole 256 bytes of EF IC and the status word.
            Assert.Equal(258, _service.Transmit(7, 111, "00B0000000").Response.Length);

            await _service.Server.SendAsync(new Release { CompanyId = 7, Imei = 111 });
            // Once 111 is released, 222 can connect.
            Assert.Equal(ConnectError.Success, _service.Connect(7, 222).Error);
            // The reset on release cleared the selected file.
            Assert.Equal("6986", Convert.ToHexString(_service.Transmit(7, 222, "00B0000008").Response));
            await _service.Server.SendAsync(new Release { CompanyId = 7, Imei = 222 });
        }

        [Fact]
        public async Task TransmitWithoutACardOrWithoutAnAnswerIsAnError()
        {
            _service.SetCompany(9);
            // The card now belongs to company 9, so company 8 has no card.
            var noCard = _service.Transmit(8, 333, "00B0000008");
            Assert.Equal(TransmitError.Unknown, noCard.Error);
            Assert.Null(noCard.Response);

            Assert.Equal(ConnectError.Success, _service.Connect(9, 444).Error);
            // The reader sends no instruction it does not know, so the card gives no answer.
            var noAnswer = _service.Transmit(9, 444, "00010000");
            Assert.Equal(TransmitError.Unknown, noAnswer.Error);
            // The response may be null or empty; either counts as no answer.
            Assert.Empty(noAnswer.Response ?? new byte[0]);
            await _service.Server.SendAsync(new Release { CompanyId = 9, Imei = 444 });
        }

        [Fact]
        public async Task ServiceWithoutIdentityAndKeyStopsAtStart()
        {
            // Empty Identity and Key make the host fail at StartAsync with FormatException.
            using var host = Program.CreateHostBuilder(ServiceFixture.Args(ServiceFixture.FreePort(), ServiceFixture.FreePort(), "", "")).Build();
            await Assert.ThrowsAsync<FormatException>(() => host.StartAsync());
        }
    }
}
