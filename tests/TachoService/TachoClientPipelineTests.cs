/*
 * Drives the client's pipeline handlers on DotNetty's EmbeddedChannel, with no network. Frame
 * builds what the server would send: a 4-byte length followed by a message encrypted under the
 * server identity for the client. One test splits frames across reads for MessageDecoder, and the
 * other puts the handshake and a frame in a single read for ConnectionHandler.
 */
using System;
using System.Security.Cryptography;
using DotNetty.Buffers;
using DotNetty.Transport.Channels.Embedded;
using Tacho.CardReader.Client;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Cryptography;
using Tacho.CardReader.Remoting.Protocol;
using Tacho.CardReader.Shared;
using Xunit;

namespace Tests.TachoService
{
    /// <summary>
    /// The client's handshake and framing on an in-memory channel, fed with what the server sends.
    /// </summary>
    public class TachoClientPipelineTests
    {
        /// <summary>
        /// A random key for each run, used by both sides through SingleKeyStorage.
        /// </summary>
        private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
        private static readonly Guid Client = Guid.NewGuid();
        private static readonly Guid Server = Guid.NewGuid();

        private static byte[] Frame(ulong imei)
        {
            // Serialized as the server, with the message addressed to the client.
            var data = new CryptoMessageSerializer(Server, new SingleKeyStorage(Key))
                .Serialize(new Message(Client, DateTime.UtcNow, new Transmit { CompanyId = 1, Imei = imei, Apdu = new byte[] { 0 } }.Serialize()));
            // Four bytes of length, then the data: a 100-byte message gives a 104-byte frame
            // beginning with the value 100, written big-endian by DotNetty's SetInt.
            var frame = new byte[4 + data.Length];
            Unpooled.WrappedBuffer(frame).SetInt(0, data.Length).SetBytes(4, data);
            return frame;
        }

        [Fact]
        public void AFrameFollowedByPartOfTheNextIsDecodedOnce()
        {
            // The receiving side: the decoder takes the server identity and a serializer for the
            // client.
            var channel = new EmbeddedChannel(new MessageDecoder(Server, new CryptoMessageSerializer(Client, new SingleKeyStorage(Key))));
            var second = Frame(2);
            // The first read holds frame 1 and the first 10 bytes of frame 2: its 4-byte length
            // and 6 payload bytes, which must be kept until the rest arrives.
            channel.WriteInbound(Unpooled.Buffer().WriteBytes(Frame(1)).WriteBytes(second, 0, 10));
            channel.WriteInbound(Unpooled.WrappedBuffer(second, 10, second.Length - 10));
            Assert.Equal(1ul, channel.ReadInbound<Transmit>().Imei);
            Assert.Equal(2ul, channel.ReadInbound<Transmit>().Imei);
            // Nothing else is left over, so each frame was decoded exactly once.
            Assert.Null(channel.ReadInbound<object>());
        }

        [Fact]
        public void AFrameInTheSameReadAsTheHandshakeIsHandled()
        {
            var observer = new CommandObserver();
            Packet received = null;
            observer.OnCommand += (command, packet) => received = packet;
            var channel = new EmbeddedChannel(new ConnectionHandler(Client, new CryptoMessageSerializer(Client, new SingleKeyStorage(Key)), new CardRegistry(), observer));
            // One read holds two 8-byte handshake values, the server Guid's 16 bytes and a whole
            // frame.
            channel.WriteInbound(Unpooled.Buffer().WriteLong(0x54454C544F4E494B).WriteLong(0x4100000000000000).WriteBytes(Server.ToByteArray()).WriteBytes(Frame(1)));
            // Passes only if the handler goes on to decode the bytes left after the handshake and
            // reports the Transmit to the observer.
            Assert.Equal(1ul, (received as Transmit)?.Imei);
        }
    }
}
