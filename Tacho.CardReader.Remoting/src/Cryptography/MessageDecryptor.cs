/*
 * Opens frames built by MessageEncryptor. TryDecrypt looks up the key for the expected identity
 * and splits the frame into IV, ciphertext and HMAC with UnFormat. It checks the HMAC over the
 * ciphertext before decrypting, and Decrypt then reads the plaintext header and payload.
 * Malformed, altered or mismatched input ends as null, while a missing key or empty input yields
 * an identity-only Message.
 */
using Jalterex.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Tacho.CardReader.Remoting.Cryptography
{
    sealed class MessageDecryptor : IMessageDecryptor
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(MessageDecryptor));

        readonly IKeyStorage _keyStorage;

        /// <summary>
        /// One AES-CBC instance per thread, so concurrent callers never share algorithm state;
        /// these settings must match the encryptor's.
        /// </summary>
        readonly ThreadLocal<SymmetricAlgorithm> _algorithm = new ThreadLocal<SymmetricAlgorithm>(() => new AesManaged()
        {
            Mode = CipherMode.CBC,
            Padding = PaddingMode.PKCS7,
            BlockSize = 128
        });

        public MessageDecryptor(IKeyStorage keyStorage)
        {
            _keyStorage = keyStorage ?? throw new ArgumentNullException(nameof(keyStorage));
        }

        SymmetricAlgorithm Algorithm => _algorithm.Value;


        public Message? TryDecrypt(Guid identity, byte[] message)
        {
            if (message == null)
            {
                return null;
            }
            byte[] key = _keyStorage.GetKey(identity);
            if (key == null)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("Key not found for identity: {0}", identity);
                }
                // A missing key is reported as an identity-only message with default time and null
                // data, not as null.
                return new Message(identity);
            }
            if (message.Length == 0)
            {
                return new Message(identity);
            }
            SymmetricAlgorithm aes = Algorithm;
            ICryptoTransform decoder = null;
            try
            {
                (byte[] iv, ArraySegment<byte> content, ArraySegment<byte> signature) = UnFormat(message);
                decoder = aes.CreateDecryptor(key, iv);
                // The HMAC covers the ciphertext, so altered or wrongly keyed frames are rejected
                // before any decryption runs.
                if (!Signature.Verify(key, content, signature))
                {
                    return null;
                }
                return Decrypt(content, decoder, identity);
            }
            catch (Exception ex)
            {
                if (Log.IsErrorEnabled)
                {
                    // Frame errors from UnFormat, out-of-range lengths, bad padding and invalid
                    // ticks all end here as null.
                    Log.ErrorFormat("Error while decrypting\n {0} {1}", message.ToHexString(), ex);
                }
                return null;
            }
            finally
            {
                decoder?.Dispose();
            }
        }
        
        (byte[] iv, ArraySegment<byte> content, ArraySegment<byte> signature) UnFormat(byte[] message)
        {
            // Frames shorter than 16 bytes are rejected. So are frames whose first two bytes, read
            // as an Int16, are not zero.
            if (message.Length < 16 || BitConverter.ToInt16(message, 0) != 0)
            {
                throw new IOException("Invalid message format.");
            }

            int offset = 4;

            int ivLength = 0;
            // Lengths are 4-byte big-endian, as Format writes them: 00 00 00 10 gives 16.
            ivLength |= message[offset++] << 24;
            ivLength |= message[offset++] << 16;
            ivLength |= message[offset++] << 8;
            ivLength |= message[offset++];

            byte[] iv = new byte[ivLength];
            // A length running past the array makes Array.Copy or the ArraySegment constructor
            // throw, and TryDecrypt catches it.
            Array.Copy(message, offset, iv, 0, ivLength);
            offset += ivLength;

            int contentLength = 0;
            contentLength |= message[offset++] << 24;
            contentLength |= message[offset++] << 16;
            contentLength |= message[offset++] << 8;
            contentLength |= message[offset++];
            ArraySegment<byte> content = new ArraySegment<byte>(message, offset, contentLength);
            offset += contentLength;

            int signLength = 0;
            signLength |= message[offset++] << 24;
            signLength |= message[offset++] << 16;
            signLength |= message[offset++] << 8;
            signLength |= message[offset++];
            ArraySegment<byte> signature = new ArraySegment<byte>(message, offset, signLength);
            offset += signLength;

            // Leftover or missing bytes after the signature mean the layout does not match.
            if (offset != message.Length)
            {
                throw new IOException("Invalid message format");
            }

            return (iv, content, signature);
        }
        static Message? Decrypt(ArraySegment<byte> data, ICryptoTransform decoder, Guid identity)
        {
            // Ciphertext shorter than the 28-byte plaintext header cannot hold it; with PKCS7
            // padding the smallest real ciphertext is 32 bytes.
            const int headerSize = 16 + 8 + 4; // guid + time + length
            if (data.Count < headerSize)
            {
                return null;
            }

            DateTime dateTime;

            using (MemoryStream inputStream = new MemoryStream(data.Array, data.Offset, data.Count, false))
            using (CryptoStream cryptoStream = new CryptoStream(inputStream, decoder, CryptoStreamMode.Read))
            using (BinaryReader reader = new BinaryReader(cryptoStream, Encoding.UTF8, true))
            {
                byte[] guidArray = new byte[16];
                if (reader.Read(guidArray, 0, guidArray.Length) != 16)
                {
                    return null;
                }

                // check identity
                Guid id = new Guid(guidArray);
                // The sender identity inside the ciphertext must equal the identity the caller
                // expects.
                if (identity != id)
                {
                    return null;
                }

                // read data
                long ticks = reader.ReadInt64();
                // Ticks were written little-endian by BinaryWriter; a value outside DateTime's
                // range throws here and TryDecrypt catches it.
                dateTime = new DateTime(ticks, DateTimeKind.Utc);

                int dataLength = reader.ReadInt32();
                byte[] messageData = reader.ReadBytes(dataLength);

                // ReadBytes returns fewer bytes when the plaintext ends before the declared
                // length.
                if (messageData.Length != dataLength)
                {
                    return null;
                }

                return new Message(identity, dateTime, messageData);
            }
        }

    }
}
