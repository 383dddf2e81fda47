/*
 * Builds the five-frame ZeroMQ message that MessageDecryptor reads: the identity, an empty
 * delimiter, a fresh random IV, the AES-CBC ciphertext and an HMAC-SHA256 of that ciphertext, all
 * using the key stored for the message's identity. The plaintext is this encryptor's own identity,
 * then the timestamp ticks, the payload length and the payload. It is written into a pooled buffer
 * that the finally block returns. A missing key or any exception gives null.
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
    public class MessageEncryptor : IMessageEncryptor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (MessageEncryptor));
        private readonly byte[] _identityArray;
        private readonly IKeyStorage _keyStorage;

        private readonly ThreadLocal<SymmetricAlgorithm> _algorithm =
            new ThreadLocal<SymmetricAlgorithm>(() => new AesManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
                // ReSharper disable once MagicNumber
                BlockSize = 128
            });

        private readonly IArrayPool<byte> _arrayPool;

        public MessageEncryptor(Guid identity, IKeyStorage keyStorage, IArrayPool<byte> arrayPool = null)
        {
            if (keyStorage == null)
            {
                throw new ArgumentNullException("keyStorage");
            }

            // Converted once; these bytes go inside every ciphertext, while the outer identity
            // frame comes from each message's Identity.
            _identityArray = identity.ToByteArray();
            _keyStorage = keyStorage;
            _arrayPool = arrayPool ?? ArrayPool<byte>.Default;
        }

        private SymmetricAlgorithm Algorithm
        {
            get { return _algorithm.Value; }
        }

        public ZMessage TryEncrypt(Message message)
        {
            var key = _keyStorage.GetKey(message.Identity);
            if (key == null)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("Key not found for {0}", message.Identity);
                }

                return null;
            }

            byte[] identity = message.Identity.ToByteArray();
            var algorithm = Algorithm;
            // Setting Key and generating the IV change the algorithm object itself, so the
            // thread-local instance keeps each thread's settings apart; a new IV for each message
            // makes equal plaintexts give different ciphertext.
            algorithm.Key = key;
            algorithm.GenerateIV();
            var encoder = algorithm.CreateEncryptor();
            // Stays default until Encrypt succeeds, so if Encrypt throws, the finally block
            // returns a null array, which the pool ignores.
            var encoded = new ArraySegment<byte>();

            try
            {
                encoded = Encrypt(encoder, _identityArray, message.DateTime, message.Data);

                var zMessage = new ZMessage();
                zMessage.Add(new ZFrame(identity)); // Identity
                zMessage.Add(new ZFrame()); // Delimiter
                zMessage.Add(new ZFrame(algorithm.IV)); // Initialization Vector
                zMessage.Add(new ZFrame(encoded.Array, encoded.Offset, encoded.Count)); // Message
                // The signature covers only the ciphertext, the same bytes the decryptor verifies
                // before it decrypts.
                zMessage.Add(new ZFrame(Signature.Sign(key, encoded))); // Signature

                return zMessage;
            }
            catch (Exception ex)
            {
                if (Log.IsErrorEnabled)
                {
                    Log.ErrorFormat("Error while encrypting {0}: {1}", message, ex);
                }

                return null;
            }
            finally
            {
                _arrayPool.Return(encoded.Array);
                encoder.Dispose();
            }
        }

        private ArraySegment<byte> Encrypt(ICryptoTransform transform, byte[] identity, DateTime dateTime, byte[] data)
        {
            var length = data == null ? 0 : data.Length;
            // The 28-byte header plus the payload plus one block, because PKCS7 adds 1 to 16
            // bytes: a 10-byte payload gives 38 bytes of plaintext and 48 of ciphertext, in a
            // buffer of at least 54.
            var buffer = _arrayPool.Take(16 + 8 + 4 + length + 16);

            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null;
            BinaryWriter binaryWriter = null;
            try
            {
                // A MemoryStream over an existing array cannot grow, so the size computed above
                // must cover the padded ciphertext.
                memoryStream = new MemoryStream(buffer);
                cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);

                binaryWriter = new BinaryWriter(cryptoStream, Encoding.UTF8, true);
                // Identity
                binaryWriter.Write(identity);
                // DateTime (Long)
                binaryWriter.Write(dateTime.Ticks);
                // Data length (Int)
                binaryWriter.Write(length);
                // Data
                if (data != null)
                {
                    binaryWriter.Write(data);
                }

                binaryWriter.Flush();
                // FlushFinalBlock writes the padded last block; without it the final partial block
                // would never reach memoryStream.
                cryptoStream.FlushFinalBlock();
                // Position is the ciphertext length: for example 32 for a null payload, where 28
                // bytes are padded to 32.
                return new ArraySegment<byte>(buffer, 0, (int)memoryStream.Position);
            }
            finally
            {
                if (binaryWriter != null)
                {
                    binaryWriter.Dispose();
                }

                if (cryptoStream != null)
                {
                    cryptoStream.Dispose();
                }

                if (memoryStream != null)
                {
                    memoryStream.Dispose();
                }
            }
        }
    }
}
