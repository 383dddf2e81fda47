/*
 * Turns a received ZeroMQ message back into a Message. The first frame holds a 16-byte identity
 * that selects the key, and the three frames after it are the IV, the AES-CBC ciphertext and an
 * HMAC-SHA256 signature over that ciphertext. The signature is checked before anything is
 * decrypted, and the decrypted body must repeat the same identity. A malformed message or any
 * failing step gives null, while a missing key or an empty body gives a message carrying only the
 * identity. Ciphertext and signature are copied into pooled buffers that the finally block
 * returns.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Jalterex.Logging;
using ZeroMQ;

namespace Jalterex.Remoting.MessageQueue
{
    public class MessageDecryptor : IMessageDecryptor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (MessageDecryptor));
        private readonly IKeyStorage _keyStorage;
        /// <summary>
        /// Each thread gets its own AES instance; key and IV are passed to CreateDecryptor on each
        /// call, so this object's settings are never changed.
        /// </summary>
        private readonly ThreadLocal<SymmetricAlgorithm> _algorithm =
            new ThreadLocal<SymmetricAlgorithm>(() => new AesManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
                // ReSharper disable once MagicNumber
                BlockSize = 128
            });
        private readonly IArrayPool<byte> _arrayPool;

        public MessageDecryptor(IKeyStorage keyStorage, IArrayPool<byte> arrayPool = null)
        {
            if (keyStorage == null)
            {
                throw new ArgumentNullException("keyStorage");
            }

            _keyStorage = keyStorage;
            _arrayPool = arrayPool ?? ArrayPool<byte>.Default;
        }

        private SymmetricAlgorithm Algorithm
        {
            get { return _algorithm.Value; }
        }

        public Message? TryDecrypt(ZMessage message)
        {
            if (message == null)
            {
                return null;
            }

            // Unwrap takes the identity frame, and the empty delimiter the encryptor puts after
            // it, off the message, so Count below counts only what follows.
            var identity = ReadFrame(message.Unwrap());
            // A Guid needs exactly 16 bytes; any other length cannot name a key.
            if (identity == null || identity.Length != 16)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("Identity frame is missing or invalid: {0}", identity.Stringify());
                }

                return null;
            }

            var messageIdentity = new Guid(identity);
            var key = _keyStorage.GetKey(messageIdentity);
            if (key == null)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("Key not found for identity: {0}", messageIdentity);
                }

                // With no key, the caller still gets a message from this identity, but it carries
                // no data.
                return new Message(messageIdentity);
            }

            if (message.Count == 0)
            {
                return new Message(messageIdentity);
            }

            // The encryptor's layout leaves exactly three frames after the identity: IV,
            // ciphertext, signature.
            if (message.Count != 3)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("Invalid message frame count: \n{0}", message.Stringify());
                }

                return null;
            }

            var ivFrame = message[0];
            var contentFrame = message[1];
            var signatureFrame = message[2];

            var symmetric = Algorithm;
            var iv = ReadFrame(ivFrame);
            ICryptoTransform decoder = null;
            // Default segments have a null Array, so if an exception comes before ReadToBuffer,
            // the finally block returns nothing to the pool.
            var contentSegment = new ArraySegment<byte>();
            var signatureSegment = new ArraySegment<byte>();

            try
            {
                // An IV of the wrong length throws here, inside the try, so it gives null too.
                decoder = symmetric.CreateDecryptor(key, iv);
                contentSegment = ReadToBuffer(contentFrame);
                signatureSegment = ReadToBuffer(signatureFrame);
                // The HMAC is computed over the ciphertext and compared before decryption, so
                // altered content is rejected without being decrypted.
                if (Signature.Verify(key, contentSegment, signatureSegment) == false)
                {
                    return null;
                }

                return Decrypt(contentSegment, decoder, messageIdentity);
            }
            catch (Exception ex)
            {
                if (Log.IsErrorEnabled)
                {
                    Log.ErrorFormat("Error while decrypting\n {0} {1}", message.Stringify(), ex);
                }

                return null;
            }
            finally
            {
                // Runs on every exit, including the early null for a bad signature; the payload
                // comes from ReadBytes as a fresh array, so the returned Message does not point
                // into these buffers.
                _arrayPool.Return(contentSegment);
                _arrayPool.Return(signatureSegment);
                decoder?.Dispose();
            }
        }

        private static Message? Decrypt(ArraySegment<byte> data, ICryptoTransform decoder, Guid identity)
        {
            // 28 bytes is the plaintext header alone (16 for the identity, 8 for the ticks, 4 for
            // the payload length), so a shorter ciphertext cannot hold it.
            if (data.Count < 28)
            {
                return null;
            }

            using (var memoryStream = new MemoryStream(data.Array, data.Offset, data.Count, false))
            using (var cryptoStream = new CryptoStream(memoryStream, decoder, CryptoStreamMode.Read))
            using (var binaryReader = new BinaryReader(cryptoStream, Encoding.UTF8, true))
            {
                var idBuffer = new byte[16];
                // The inner identity must match the identity frame, tying the encrypted body to
                // the key it was looked up by.
                if (binaryReader.Read(idBuffer, 0, idBuffer.Length) != 16)
                {
                    return null;
                }

                var messageIdentity = new Guid(idBuffer);
                if (identity != messageIdentity)
                {
                    return null;
                }

                // Ticks are read back as UTC, whatever Kind the sender's DateTime had.
                var messageDateTime = new DateTime(binaryReader.ReadInt64(), DateTimeKind.Utc);
                // A negative length makes ReadBytes throw, which TryDecrypt catches and turns into
                // null.
                var payloadLength = binaryReader.ReadInt32();
                var payloadBuffer = binaryReader.ReadBytes(payloadLength);
                // ReadBytes returns fewer bytes at the end of the stream, so a length larger than
                // the decrypted data gives null rather than a short payload.
                if (payloadBuffer.Length != payloadLength)
                {
                    return null;
                }

                return new Message(messageIdentity, messageDateTime, payloadBuffer);
            }
        }

        private static byte[] ReadFrame(ZFrame frame)
        {
            if (frame == null)
            {
                return null;
            }

            // Position is reset before and after, so this read does not disturb later reads or
            // Stringify.
            frame.Position = 0;
            var result = frame.Read();
            frame.Position = 0;

            return result;
        }

        private ArraySegment<byte> ReadToBuffer(ZFrame frame)
        {
            frame.Position = 0;
            var frameLength = (int)frame.Length;
            // The pooled buffer may be longer than the frame; the segment bounds it to
            // frameLength, so signing and decrypting see only the frame's bytes.
            var buffer = _arrayPool.Take(frameLength);
            frame.Read(buffer, 0, frameLength);
            return new ArraySegment<byte>(buffer, 0, frameLength);
        }
    }
}
