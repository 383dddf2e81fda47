/*
 * Splits the inbound byte stream into frames, each a 4-byte length followed by that many encrypted
 * bytes. Each frame is decrypted with the peer identity and turned into a Packet for
 * MessageHandler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using NLog;
using Tacho.CardReader.Remoting.Cryptography;
using Tacho.CardReader.Remoting.Protocol;

namespace Tacho.CardReader.Client
{
    public class MessageDecoder : ByteToMessageDecoder
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly Guid _identity;
        private readonly CryptoMessageSerializer _serializer;

        public MessageDecoder(Guid identity, CryptoMessageSerializer serializer)
        {
            _identity = identity;
            _serializer = serializer;
        }

        protected override async void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
        {
            try
            {
                // Loops so that one read holding several complete frames yields several packets.
                while (input.IsReadable(4))
                {
                    input.MarkReaderIndex();
                    var length = input.ReadInt();
                    // A zero length is a heartbeat. It is answered with a zero frame, and decoding
                    // stops for this call, leaving any later bytes for the next read.
                    if (length == 0)
                    {
                        await context.WriteAndFlushAsync(context.Allocator.Buffer(4).WriteInt(0));
                        break;
                    }

                    // A negative length cannot be recovered from, so all buffered bytes are
                    // discarded and the connection is closed.
                    if (length < 0)
                    {
                        _logger.Error($"Channel[{context.Channel.Id}] Invalid message length {length}");
                        input.SkipBytes(input.ReadableBytes);
                        context.CloseAsync();
                        break;
                    }

                    if (input.IsReadable(length))
                    {
                        var buffer = new byte[length];
                        input.ReadBytes(buffer);
                        var message = _serializer.Deserialize(_identity, buffer);
                        // When the serializer yields no value, the frame's bytes are still
                        // consumed and nothing is emitted.
                        if (message.HasValue)
                            using (var stream = new MemoryStream(message.Value.Data))
                            {
                                output.Add(Packet.Deserialize(stream));
                            }
                    }
                    else
                    {
                        // Rewinds to before the length so the whole frame is decoded again once
                        // more bytes arrive.
                        input.ResetReaderIndex();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Channel[{context.Channel.Id}] {e.Message}");
            }
        }
    }
}
