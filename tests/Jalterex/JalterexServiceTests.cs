/*
 * Integration tests of the Jalterex card-reader service on pcscd's virtual readers. A VirtualCard
 * emulator stands in for a card in the first reader. A test Server plays the remote side, and a
 * socat pseudo-terminal pair carries the Lisle serial reader. Server and UI packets are buffered
 * by Collect, and Next waits on them with a 20-second deadline. The tests run the built service as
 * a child process, then exercise ReaderContext, ReaderService, and the ReaderManager and server
 * host built by the service modules. Those checks cover company assignment, connect, transmit and
 * release commands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Jalterex.Tacho.CardReader;
using Jalterex.Tacho.CardReader.Config;
using Jalterex.Tacho.CardReader.Hosting;
using JalterexServer;
using Lisle.Reader.Core;
using PCSC;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Protocol;
using Topshelf;
using Xunit;

namespace Tests.Jalterex
{
    public class JalterexServiceTests
    {
        /// <summary>
        /// The card emulator is always inserted into Reader. OtherReader is only expected to show
        /// up as an entry in status lists.
        /// </summary>
        const string Reader = "Virtual PCD 00 00", OtherReader = "Virtual PCD 00 01";
        /// <summary>
        /// The IMEI is the client number in every connect, transmit and release command sent to the
        /// host.
        /// </summary>
        const ulong Imei = 358480081523995;
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Icc holds 25 bytes, which is exactly what the read with Le 19 (hex) returns in the
        /// server-host test.
        /// </summary>
        static readonly byte[] Icc = Convert.FromHexString("01A1A2A3A4A5A6A7A8B1B2B3B4B5B6B7B8C1D1D2D3D4D5E1E2"), Ic = Convert.FromHexString("0123456789ABCDEF");
        // The card id: EF ICC from offset 1, then EF IC.
        static readonly byte[] Id = Icc.Skip(1).Concat(Ic).ToArray();
        /// <summary>
        /// The card id is written as lowercase hex, as the "company" commands below spell it.
        /// </summary>
        static readonly string CardId = Convert.ToHexString(Id).ToLowerInvariant();

        /// <summary>
        /// Packets of another type, or ones the filter rejects, are taken and discarded, so a later
        /// call cannot see them. With match null, null?.Invoke gives null, and null != false is
        /// true, so any T is accepted.
        /// </summary>
        static T Next<T>(BlockingCollection<PacketEnvelope> packets, Func<T, bool> match = null) where T : Packet
        {
            var end = DateTime.UtcNow + Wait;
            TimeSpan left;
            // The time left is recomputed on each pass, so skipping many packets never stretches
            // the total wait beyond Wait.
            while ((left = end - DateTime.UtcNow) > TimeSpan.Zero && packets.TryTake(out var x, left))
            {
                if (x.Packet is T packet && match?.Invoke(packet) != false)
                    return packet;
            }

            throw new TimeoutException("No " + typeof(T).Name);
        }

        /// <summary>
        /// The observable pushes packets on its own thread, and the collection buffers them so that
        /// Next can block with a timeout.
        /// </summary>
        static BlockingCollection<PacketEnvelope> Collect(IObservable<PacketEnvelope> packets)
        {
            var result = new BlockingCollection<PacketEnvelope>();
            packets.Subscribe(result.Add);
            return result;
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free port. The listener is stopped at once so that the
        /// service can bind the port.
        /// </summary>
        static string FreeEndpoint()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "tcp://127.0.0.1:" + port;
        }

        [Fact]
        public async Task ProgramRunsWithItsAppConfigUntilSigtermAndRefusesUnknownReaderType()
        {
            // For an unknown reader type, RunHost returns AbnormalExit.
            Assert.Equal(TopshelfExitCode.AbnormalExit, HostRunner.RunHost(ReaderType.Unknown));

            using var server = new Server();
            var packets = Collect(server.Packets);
            // If the tests themselves run under the dotnet executable, that same executable starts
            // the service; otherwise "dotnet" is looked up on the PATH.
            var dotnet = Environment.ProcessPath.EndsWith("dotnet") ? Environment.ProcessPath : "dotnet";
            // The program runs from its own build output, which holds its App.config and its dependencies.
            var serviceOutput = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../..", "../Jalterex.Tacho.CardReader.Service/bin",
                Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))), "net10.0"));
            // Running in the build output lets the dll be named relatively and lets the program
            // find its App.config. Standard output is redirected so that its stop message can be
            // checked.
            var start = new ProcessStartInfo(dotnet, "Jalterex.Tacho.CardReader.Service.dll") { RedirectStandardOutput = true, WorkingDirectory = serviceOutput };
            using var service = Process.Start(start);
            // Output is read from the start, so the pipe cannot fill up and stall the child while
            // the test waits.
            var output = service.StandardOutput.ReadToEndAsync();
            try
            {
                // A Status entry for OtherReader shows that the process started, saw pcscd's
                // readers and reached the Server.
                Next<Status>(packets, x => x.Entries.Any(e => e.Reader == OtherReader));
            }
            finally
            {
                // The kill command delivers SIGTERM; Process.Kill would send SIGKILL and skip the
                // service's shutdown. Doing this in finally stops the child even when no status
                // arrived.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(10000));
            }

            // Exit code 0 plus the stop message confirm that SIGTERM led to an orderly stop.
            Assert.Equal(0, service.ExitCode);
            Assert.Contains("Identifier Reader Server stopped", await output);
        }

        [Fact]
        public void MessageWindowInMillisecondsIsReadAsMilliseconds()
        {
            // The value is read as milliseconds, so 90000 gives 90 seconds.
            Assert.Equal(TimeSpan.FromSeconds(90), new NameValueCollection { ["w"] = "90000" }.GetTimeSpan("w"));
        }

        [Fact]
        public void ReaderContextReportsAFailedReconnect()
        {
            // ReaderContext is internal; one that never connected gets an error from every reconnect.
            var type = typeof(ReaderService).Assembly.GetType("Jalterex.Tacho.CardReader.ReaderContext");
            // The instance is created through Activator from the reader name and protocol, and
            // disposed by the using statement.
            using var context = (IDisposable)Activator.CreateInstance(type, Reader, SCardProtocol.Any);
            Assert.False((bool)type.GetMethod("Reconnect").Invoke(context, new object[] { SCardReaderDisposition.Reset }));
        }

        [Fact]
        public async Task ReaderServiceSendsAWrongLeCommandAgainAndAT1UpdateBinaryOnT0()
        {
            var reader = ReaderService.Default;
            using var card = new CancellationTokenSource();
            // The emulator serves Icc and Ic to vpcd until the token is cancelled. Its task is
            // awaited in finally so that the card is gone before the next test.
            var inserted = VirtualCard.Card.Run("127.0.0.1", VirtualCard.Card.DefaultPort, Icc, Ic, card.Token);
            try
            {
                // A non-null card id shows that pcscd has seen the card and can talk to it.
                Assert.True(SpinWait.SpinUntil(() => reader.ReadCardId(Reader) != null, Wait));
                // EF IC holds 8 bytes, so Le 10 gets 6C 08 and the read is sent again with Le 08.
                reader.Transmit(Reader, Convert.FromHexString("00A4020C020005"));
                Assert.Equal(Ic.Concat(new byte[] { 0x90, 0 }), reader.Transmit(Reader, Convert.FromHexString("00B0000010")));
                // vpcd runs T=0: an UpdateBinary in T=1 form reaches the card, which refuses secure messaging.
                Assert.Equal(new byte[] { 0x68, 0x82 }, reader.Transmit(Reader, Convert.FromHexString("0CD60000050102030405")));
            }
            finally
            {
                // Cancelling first and then awaiting removes the card and surfaces any emulator
                // failure.
                card.Cancel();
                await inserted;
            }
        }

        [Fact]
        public async Task ReaderManagerOfTheModuleReadsTheCardIdUntilTheCardLeaves()
        {
            // Build gives an IServiceProvider. It is cast to ServiceProvider so that using can
            // dispose the manager it created.
            using var provider = (ServiceProvider)new ServicesConfigModule().Build();
            var manager = provider.GetRequiredService<IReaderManager>();
            using var card = new CancellationTokenSource();
            var inserted = VirtualCard.Card.Run("127.0.0.1", VirtualCard.Card.DefaultPort, Icc, Ic, card.Token);
            // The manager must report Reader with this card's id and the card inserted;
            // OtherReader must still be listed.
            Assert.True(SpinWait.SpinUntil(() => manager.GetStates().Any(x => x.Name == Reader && x.Identifier == CardId && x.IsInserted), Wait));
            Assert.Contains(manager.GetStates(), x => x.Name == OtherReader);
            card.Cancel();
            await inserted;
            // After the emulator stops, the same reader stays listed with its identifier cleared
            // to null.
            Assert.True(SpinWait.SpinUntil(() => manager.GetStates().Any(x => x.Name == Reader && x.Identifier == null), Wait));
        }

        [Fact]
        public async Task ServerHostOfTheModuleAnswersTheServerAndSendsStatusToTheUi()
        {
            // Server and service each get their own free port, and both sides use one key.
            string serverEndpoint = FreeEndpoint(), serviceEndpoint = FreeEndpoint(), key = Server.DefaultKey;
            var settings = ConfigurationManager.AppSettings;
            // These are written into the process's AppSettings before the module is built, so that
            // the host it builds starts with them.
            settings["server-endpoint"] = serverEndpoint;
            settings["service-endpoint"] = serviceEndpoint;
            settings["remoting:identity"] = Guid.NewGuid().ToString();
            settings["remoting:key"] = key;

            using var server = new Server(serverEndpoint, key);
            var packets = Collect(server.Packets);
            // The UI side, joined as the UI's StatusService joins it.
            var ui = RemotingFactory.Create(Guid.Parse("FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF"), Convert.FromBase64String(key), TimeSpan.FromMinutes(1));
            // Each packet that carries no payload is answered with an empty packet to the same
            // identity.
            ui.Packets.Where(x => x.Packet == null).Subscribe(x => ui.TryEnqueue(x.Identity, null));
            var uiPackets = Collect(ui.Packets);
            using var card = new CancellationTokenSource();
            var inserted = VirtualCard.Card.Run("127.0.0.1", VirtualCard.Card.DefaultPort, Icc, Ic, card.Token);
            // The provider is disposed in finally, after the host has stopped, rather than through
            // a using statement.
            var provider = (ServiceProvider)new ServicesConfigModule().Build();
            var host = provider.GetRequiredService<IServerHost>();
            try
            {
                // The UI joins only after the host has started, since it connects to the service
                // endpoint the host serves.
                Assert.True(host.Start());
                ui.Connect(serviceEndpoint);
                ui.Start();
                // The server must see the card's full 32-byte id on Reader, and the UI must get a
                // status for that reader too.
                Next<Status>(packets, x => x.Entries.Any(e => e.Reader == Reader && e.Identifier?.SequenceEqual(Id) == true));
                Next<Status>(uiPackets, x => x.Entries.Any(e => e.Reader == Reader));

                // Assigning the card to company 7 must come back as a Status entry with CompanyId
                // 7.
                server.Send(Server.Parse("company " + CardId + " 7"));
                Next<Status>(packets, x => x.Entries.Any(e => e.Reader == Reader && e.CompanyId == 7));
                // Company 8 owns no card, so the connect is answered with NoCard.
                server.Send(Server.Parse("connect 8 " + Imei));
                Assert.Equal(ConnectError.NoCard, Next<Connected>(packets).Error);
                server.Send(Server.Parse("connect 7 " + Imei));
                var connected = Next<Connected>(packets);
                Assert.Equal(ConnectError.Success, connected.Error);
                Assert.Equal(VirtualCard.Card.Atr, connected.Atr);

                // Sent together: pcscd powers an unused card off within a second, which clears the selection.
                server.Send(Server.Parse("transmit 7 " + Imei + " 00 A4 02 0C 02 00 02"));
                // The select answers 90 00. The read with Le 19 (hex), which is 25, returns all of
                // Icc followed by 90 00.
                server.Send(Server.Parse("transmit 7 " + Imei + " 00 B0 00 00 19"));
                Assert.Equal(new byte[] { 0x90, 0 }, Next<TransmitResponse>(packets).Response);
                Assert.Equal(Icc.Concat(new byte[] { 0x90, 0 }), Next<TransmitResponse>(packets).Response);

                // After release, a connect with a different IMEI (1) succeeds, which shows that
                // the card was freed.
                server.Send(Server.Parse("release 7 " + Imei));
                server.Send(Server.Parse("connect 7 1"));
                Assert.Equal(ConnectError.Success, Next<Connected>(packets).Error);
            }
            finally
            {
                // The host stops before its provider is disposed. The UI is stopped and the card
                // removed last.
                host.Stop();
                provider.Dispose();
                ui.Stop();
                card.Cancel();
                await inserted;
            }
        }

        [Fact]
        public async Task LisleModuleReadsTheSlotsCardAndAnswersTheServer()
        {
            // The temporary folder holds the two pseudo-terminal links, so deleting it in finally
            // clears them.
            var dir = Directory.CreateTempSubdirectory("lisle").FullName;
            string port = Path.Combine(dir, "a"), device = Path.Combine(dir, "b"), serverEndpoint = FreeEndpoint();
            // socat joins two ptys: the module opens port, and the emulator serves on device.
            using var socat = Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={device}");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(port) && File.Exists(device), Wait));
            var settings = ConfigurationManager.AppSettings;
            settings["server-endpoint"] = serverEndpoint;
            settings["service-endpoint"] = FreeEndpoint();
            settings["remoting:identity"] = Guid.NewGuid().ToString();
            settings["remoting:key"] = Server.DefaultKey;

            using var server = new Server(serverEndpoint);
            var packets = Collect(server.Packets);
            using var stop = new CancellationTokenSource();
            // The emulator answers on the device end with the same Icc and Ic as the vpcd card.
            var lisle = LisleReader.Reader.Run(device, Icc, Ic, stop.Token);
            // ReaderService.Default is saved here and restored in finally, so later tests get back
            // the reader service they started with.
            var previous = ReaderService.Default;
            var provider = (ServiceProvider)new LisleServicesConfigModule(port).Build();
            var host = provider.GetRequiredService<IServerHost>();
            try
            {
                Assert.True(host.Start());
                // The Lisle reader is named after its port plus the slot, here slot 1.
                Next<Status>(packets, x => x.Entries.Any(e => e.Reader == port + ":1" && e.Identifier?.SequenceEqual(Id) == true));
                server.Send(Server.Parse("company " + CardId + " 7"));
                Next<Status>(packets, x => x.Entries.Any(e => e.CompanyId == 7));
                server.Send(Server.Parse("connect 7 " + Imei));
                Assert.Equal(VirtualCard.Card.Atr, Next<Connected>(packets).Atr);
                server.Send(Server.Parse("transmit 7 " + Imei + " 00 A4 02 0C 02 00 05"));
                server.Send(Server.Parse("transmit 7 " + Imei + " 00 B0 00 00 08"));
                Assert.Equal(new byte[] { 0x90, 0 }, Next<TransmitResponse>(packets).Response);
                Assert.Equal(Ic.Concat(new byte[] { 0x90, 0 }), Next<TransmitResponse>(packets).Response);

                // Release resets the card, which leaves no file selected.
                server.Send(Server.Parse("release 7 " + Imei));
                // A read right after reconnecting, with no select, gets 69 86.
                server.Send(Server.Parse("connect 7 " + Imei));
                server.Send(Server.Parse("transmit 7 " + Imei + " 00 B0 00 00 08"));
                Assert.Equal(new byte[] { 0x69, 0x86 }, Next<TransmitResponse>(packets).Response);
            }
            finally
            {
                host.Stop();
                provider.Dispose();
                ReaderService.Default = previous;
                stop.Cancel();
                await lisle;
                // socat is killed before its folder is deleted.
                socat.Kill();
                Directory.Delete(dir, true);
            }
        }
    }
}
