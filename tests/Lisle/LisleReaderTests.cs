/*
 * Tests the Lisle serial reader context over a socat pseudo-terminal pair in a temporary folder.
 * The context under test sits on one end. On the other end is either the LisleReader emulator or a
 * reply the test writes by hand. The checks cover slot registration, the card id, ATR and APDU
 * relay, Disconnect emptying the registry, an empty device search, and rejection of replies with a
 * bad sync byte, checksum or address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tacho.CardReader.Lisle;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Shared.Constants;
using Tacho.CardReader.Shared.Enums;
using Tacho.CardReader.Shared.ReaderPackets;
using Xunit;

namespace Tests.Lisle
{
    public sealed class LisleReaderTests : IDisposable
    {
        /// <summary>
        /// Icc begins with 00, and the registered card id leaves that byte out: it is the next 24
        /// bytes followed by Ic.
        /// </summary>
        private static readonly byte[] Icc = Convert.FromHexString("00" + "0102030405060708090A0B0C0D0E0F101112131415161718");
        private static readonly byte[] Ic = Convert.FromHexString("A1B2C3D4E5F60718");

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and socat
        /// pair.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("lisle").FullName;
        private readonly string _contextPort;
        private readonly string _devicePort;
        private readonly Process _socat;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        /// <summary>
        /// A pseudo-terminal pair: the context on one end, the device on the other.
        /// </summary>
        public LisleReaderTests()
        {
            this._contextPort = Path.Combine(this._dir, "a");
            this._devicePort = Path.Combine(this._dir, "b");
            this._socat = Process.Start("socat", $"pty,raw,echo=0,link={this._contextPort} pty,raw,echo=0,link={this._devicePort}");
            // Waits up to 50 × 100 ms, that is 5 seconds, for socat to create both links.
            for (var i = 0; i < 50 && !(File.Exists(this._contextPort) && File.Exists(this._devicePort)); i++)
                Thread.Sleep(100);
        }

        /// <summary>
        /// Cancelling first stops the emulator before its pty vanishes along with socat and the
        /// folder.
        /// </summary>
        public void Dispose()
        {
            this._stop.Cancel();
            this._socat.Kill();
            this._socat.Dispose();
            Directory.Delete(this._dir, true);
        }

        [Fact]
        public async Task FactoryContextRegistersSlotsReadsCardIdAndRelaysApdus()
        {
            var device = LisleReader.Reader.Run(this._devicePort, Icc, Ic, this._stop.Token);
            var registry = new CardRegistry();
            var slots = new List<CardContainer>();
            // The handler replaces the list under the same lock the assertions take.
            registry.OnStateChanged += (s, cards) => { lock (slots) { slots.Clear(); slots.AddRange(cards); } };

            using var context = new LisleReaderContextFactory(registry).GetReaderContext(this._contextPort);
            // A successful Connect returns the context's ConnectionId; a failed one returns
            // Guid.Empty, as in the corrupted-reply test.
            Assert.Equal(context.ConnectionId, await context.Connect(this._stop.Token));

            lock (slots)
            {
                // Both slots, addresses 0 and 1, must be registered as Lisle cards, but only slot
                // 1 holds a card with an id.
                Assert.Equal(new byte[] { 0, 1 }, slots.Select(c => c.Card.Address).OrderBy(a => a));
                Assert.All(slots, c => Assert.Equal(ReaderType.Lisle, c.Card.Type));
            }
            var card = Assert.Single(registry.GetCardListWithId());
            Assert.Equal(1, card.Card.Address);
            Assert.Equal("0102030405060708090A0B0C0D0E0F101112131415161718A1B2C3D4E5F60718", card.Card.Id);

            Assert.Equal(VirtualCard.Card.Atr, await context.GetAttribute(1));
            // Slot 0 has no card, so its ATR comes back empty.
            Assert.Empty(await context.GetAttribute(0));
            Assert.Equal(new byte[] { 0x90, 0x00 }, await context.Transmit(1, ReaderCommands.SelectIcFile));
            Assert.Equal(Ic.Append((byte)0x90).Append((byte)0x00), await context.Transmit(1, ReaderCommands.ReadIcFile));

            // Disconnect must take the slots out of the registry, and the emulator must not have
            // faulted.
            context.Disconnect();
            Assert.Empty(registry.GetCardListWithId());
            Assert.False(device.IsFaulted);
        }

        [Fact]
        public void GetReadersWithoutWmiGivesNoReaders()
        {
            Assert.Empty(new LisleReaderContextFactory(new CardRegistry()).GetReaders());
            // An empty list of names finds no devices.
            Assert.Empty(new PnpDeviceFinder().FindPnpDevices(new string[0]));
        }

        /// <summary>
        /// The device answers the first probe with a corrupted reply: the context must reject it,
        /// so no slot answers and Connect fails.
        /// </summary>
        [Theory]
        [InlineData("sync")]
        [InlineData("checksum")]
        [InlineData("address")]
        public async Task ReplyWithBadFrameIsRejected(string fault)
        {
            // Here the test plays the device itself on the device end. The three-second timeout
            // bounds the wait for the probe.
            using var line = new SerialPort(this._devicePort) { ReadTimeout = 3000 };
            line.Open();
            var device = Task.Run(() =>
            {
                var command = ReaderPacket.Read(line.BaseStream);
                // The address fault answers as if from the next slot.
                var address = fault == "address" ? (byte)(command.Address + 1) : command.Address;
                // A well-formed reply echoing the probe's instruction, carrying the data 3B 00.
                var reply = ReaderCommands.CreateCommand((InstructionCode)command.Instruction, address, new byte[] { 0x3B, 0x00 }).ToArray();
                if (fault == "sync")
                {
                    // XOR 0xFF turns the first byte x into 0xFF - x, a change of 0xFF - 2x. The
                    // last byte is lowered by that same amount, with x taken as SyncByte, so the
                    // sync fault is not also a checksum fault.
                    reply[0] ^= 0xFF;
                    reply[^1] -= 0xFF - 2 * CardReaderConstants.SyncByte;
                }
                if (fault == "checksum")
                    reply[^1] ^= 0x01;
                line.Write(reply, 0, reply.Length);
                // The probed address is returned so that the test can check the first probe went
                // to slot 0.
                return command.Address;
            });

            using var context = new LisleReaderContext(this._contextPort, new CardRegistry());
            Assert.Equal(Guid.Empty, await context.Connect(this._stop.Token));
            Assert.Equal(0, await device);
        }
    }
}
