/*
 * Round-trips every Packet type through PacketModel.Serialize and Deserialize, once with values
 * filled in and once with defaults. Each copy is compared by type and by its ToString text.
 * IsInserted is checked on its own, and the exact bytes of an empty Connect are pinned.
 */
using System;
using Tacho.CardReader.Remoting.Protocol;
using Xunit;

namespace Tests
{
    public class PacketModelTests
    {
        [Fact]
        public void EveryPacketSurvivesSerializeAndDeserializeWithZeroValuesKept()
        {
            // The first seven packets carry values; the rest repeat each type with default fields,
            // apart from an empty Atr on Connected.
            var packets = new Packet[]
            {
                new Connect { CompanyId = 7, Imei = 358240051111110 },
                new Connected { CompanyId = 7, Imei = 1, Atr = new byte[] { 0x3B, 0x8F }, Error = ConnectError.NoCard },
                new Release { CompanyId = 7, Imei = 1 },
                new Transmit { CompanyId = 7, Imei = 1, Apdu = new byte[] { 0x00, 0xA4 } },
                new TransmitResponse { CompanyId = 7, Imei = 1, Request = new byte[] { 0x00 }, Response = new byte[] { 0x90, 0x00 }, Error = TransmitError.Unknown },
                new UpdateCardCompany { Items = new[] { new UpdateCardCompany.Item { CompanyId = 7, Identifier = new byte[] { 0x12 } } } },
                new Status { Version = "3.0", Entries = new[] { new Status.Entry { Reader = "R", Identifier = new byte[] { 0x12 }, IsInserted = true, CompanyId = 7, Imei = 1 } } },
                new Connect(), new Connected { Atr = new byte[0] }, new Release(), new Transmit(), new TransmitResponse(),
                new UpdateCardCompany { Items = new[] { new UpdateCardCompany.Item() } },
                new Status { Entries = new[] { new Status.Entry() } },
            };

            foreach (var packet in packets)
            {
                var copy = PacketModel.Deserialize(PacketModel.Serialize(packet));

                Assert.IsType(packet.GetType(), copy);
                // The ToString text stands in for field-by-field equality, since the packets hold
                // arrays.
                Assert.Equal(packet.ToString(), copy.ToString());
            }
            // Status.Entry's text leaves IsInserted out.
            Assert.True(((Status)PacketModel.Deserialize(PacketModel.Serialize(packets[6]))).Entries[0].IsInserted);
            // Zero values go on the wire: Connect (tag 1) holds CompanyId 0 and Imei 0.
            Assert.Equal("0A0408001000", Convert.ToHexString(PacketModel.Serialize(new Connect())));
        }
    }
}
