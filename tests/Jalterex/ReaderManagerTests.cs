/*
 * Drives ReaderManager with a fake IReaderService swapped into ReaderService.Default and with
 * reader state changes pushed through a Subject. The test checks several rules: a card is handed
 * out only to its company, one IMEI holds a card until it releases it, release resets the card,
 * and a removed card frees its reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Jalterex.Tacho.CardReader;
using Jalterex.Tacho.CardReader.Models;
using Xunit;
using static Jalterex.Tacho.CardReader.Models.ReaderMonitor;

namespace Tests.Jalterex
{
    public class ReaderManagerTests
    {
        // Cards whose id is the reader's name; the ATR names the reader, resets are counted.
        sealed class Cards : IReaderService
        {
            /// <summary>
            /// Records the name of each reader passed to Reset, in call order.
            /// </summary>
            public readonly List<string> Resets = new List<string>();
            /// <summary>
            /// The second character of the name becomes the single byte; "R\x01" gives { 1 }. That
            /// id reads as "01" in the company map below, and Transmit echoes the APDU.
            /// </summary>
            public byte[] GetAtr(string name) => new[] { (byte)name[1] };
            public byte[] Transmit(string name, byte[] apdu) => apdu;
            public bool Reset(string name) { Resets.Add(name); return true; }
            public byte[] ReadCardId(string name) => new[] { (byte)name[1] };
        }

        [Fact]
        public void CardGoesToItsCompanyAndOneImeiUntilReleased()
        {
            const ulong a = 358480081523995, b = 358480081523996, c = 358480081523997;
            var cards = new Cards();
            var previous = ReaderService.Default;
            ReaderService.Default = cards;
            var states = new Subject<StateChange>();
            var manager = new ReaderManager(states);
            try
            {
                // Moving from None to Connected | Present inserts a card into each of the two
                // readers.
                states.OnNext(new StateChange("R\x01", State.None, State.Connected | State.Present));
                states.OnNext(new StateChange("R\x02", State.None, State.Connected | State.Present));
                // No company owns a card yet, so the connect gets null.
                Assert.Null(manager.Connect(7, a));
                manager.UpdateCompany(new Dictionary<string, int> { ["01"] = 7, ["02"] = 7 });
                Assert.Null(manager.Connect(8, a));
                // IMEI b is given reader R\x01's card, ATR { 1 }; IMEI a then gets R\x02's card,
                // ATR { 2 }.
                Assert.Equal(new byte[] { 1 }, manager.Connect(7, b));
                Assert.Equal(new byte[] { 2 }, manager.Connect(7, a));

                // Both cards held: another IMEI is refused and can neither use nor release them.
                Assert.Null(manager.Connect(7, c));
                Assert.Null(manager.Transfer(7, c, new byte[] { 0, 0xB0 }));
                manager.Release(7, c);
                Assert.Empty(cards.Resets);

                // Release resets the card and frees it; a repeat connect keeps its own card.
                manager.Release(7, b);
                Assert.Equal(new[] { "R\x01" }, cards.Resets);
                // A second connect by a returns its own card again, and c now gets the card b
                // released.
                Assert.Equal(new byte[] { 2 }, manager.Connect(7, a));
                Assert.Equal(new byte[] { 1 }, manager.Connect(7, c));
                Assert.Equal(new byte[] { 0, 0xB0 }, manager.Transfer(7, a, new byte[] { 0, 0xB0 }));
                // Ordered by reader name, R\x01 is held by c and R\x02 by a.
                Assert.Equal(new[] { c, a }, manager.GetStates().OrderBy(x => x.Name).Select(x => x.Imei));

                // A removed card leaves its reader empty.
                states.OnNext(new StateChange("R\x01", State.Connected | State.Present, State.Connected));
                // Going from Connected | Present to Connected removes the card, so c can no longer
                // transmit.
                Assert.Null(manager.Transfer(7, c, new byte[] { 0, 0xB0 }));
                Assert.False(manager.GetStates().Single(x => x.Name == "R\x01").IsInserted);
            }
            finally
            {
                // Done in finally so that the fake service never leaks into other tests.
                manager.Dispose();
                ReaderService.Default = previous;
            }
        }
    }
}
