/*
 * Seals a message for sending. TryEncrypt looks up the key by the message's identity and sets it,
 * with a fresh IV, on this thread's AES instance. Encrypt writes and encrypts the header and
 * payload, and the ciphertext is then signed with an HMAC. Format packs IV, ciphertext and
 * signature into the length-prefixed frame that MessageDecryptor.UnFormat reads back, and any
 * failure is logged and returns null.
 */
using Jalterex.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Tacho.CardReader.Remoting.Cryptography
{
    sealed class MessageEncryptor : IMessageEncryptor
    {
        /// <summary>
        /// Fixed at construction and written into every plaintext header in place of the message's
        /// own identity.
        /// </summary>
        readonly byte[] _identityArray;
        readonly IKeyStorage _keyStorage;
        static readonly ILog Log = LogManager.GetLogger(typeof(MessageEncryptor));
        /// <summary>
        /// Per-thread AES instance; TryEncrypt overwrites its key and IV on each call.
        /// </summary>
        readonly ThreadLocal<SymmetricAlgorithm> _algorithm = new ThreadLocal<SymmetricAlgorithm>(() => new AesManaged() {
            Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, BlockSize = 128
        });
        public MessageEncryptor(Guid identity, IKeyStorage keyStorage)
        {
            _identityArray = identity.ToByteArray();
            _keyStorage = keyStorage ?? throw new ArgumentNullException(nameof(keyStorage));
        }


        private SymmetricAlgorithm Algorithm => _algorithm.Value;


        public byte[] TryEncrypt(Message message)
        {
            // get key
            byte[] key = _keyStorage.GetKey(message.Identity);
            if (key == null)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("Key not found for {0}", message.Identity);
                }

                return null;
            }

            SymmetricAlgorithm aes = Algorithm;
            // CreateEncryptor captures the key and IV set just before it. A new random IV per
            // message keeps equal plaintexts from giving equal ciphertexts.
            aes.Key = key;
            aes.GenerateIV();

            ICryptoTransform encryptor = aes.CreateEncryptor();
            try
            {
                ArraySegment<byte> content = Encrypt(encryptor, _identityArray, message.DateTime, message.Data);
                byte[] iv = aes.IV;
                // Signing the ciphertext lets the decryptor reject a frame without decrypting it.
                byte[] signature = Signature.Sign(key, content);
                return Format(iv, content, signature);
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
                encryptor.Dispose();
            }
        }

        static byte[] Format(byte[] iv, ArraySegment<byte> content, byte[] signature)
        {
            // Layout: 4 version bytes, then IV, ciphertext and signature, each behind a 4-byte
            // length. A 16-byte IV, 32-byte ciphertext and 32-byte HMAC-SHA256 tag give
            // 4+4+16+4+32+4+32 = 96 bytes.
            byte[] bytes = new byte[4 + 4 + iv.Length + 4 + content.Count + 4 + signature.Length];

            // The version bytes stay zero, which UnFormat requires.
            int offset = 4; // SKIP VERSION

            int ivLength = iv.Length;
            // Big-endian: a length of 16 is written as 00 00 00 10.
            bytes[offset++] = (byte) (ivLength >> 24);
            bytes[offset++] = (byte)(ivLength >> 16);
            bytes[offset++] = (byte)(ivLength >> 8);
            bytes[offset++] = (byte)ivLength;

            Array.Copy(iv, 0, bytes, offset, ivLength);
            offset += ivLength;

            int contentLength = content.Count;
            bytes[offset++] = (byte)(contentLength >> 24);
            bytes[offset++] = (byte)(contentLength >> 16);
            bytes[offset++] = (byte)(contentLength >> 8);
            bytes[offset++] = (byte)contentLength;

            if (contentLength > 0)
            {
                Array.Copy(content.Array, content.Offset, bytes, offset, contentLength);
            }
            offset += contentLength;

            int signLength = signature.Length;
            bytes[offset++] = (byte)(signLength >> 24);
            bytes[offset++] = (byte)(signLength >> 16);
            bytes[offset++] = (byte)(signLength >> 8);
            bytes[offset++] = (byte)signLength;
            Array.Copy(signature, 0, bytes, offset, signLength);
            offset += signLength;

            // Confirms the writes filled the buffer exactly as sized above.
            if (offset != bytes.Length)
            {
                throw new IOException("Unable to encode encrypted packet.");
            }

            return bytes;
        }

        static ArraySegment<byte> Encrypt(ICryptoTransform transform, byte[] identity, DateTime dateTime, byte[] data)
        {
            //guid + datetime + data?
            int dataLength = data?.Length ?? 0;
            // Allows 28 header bytes plus the payload, plus one block for PKCS7 padding. For
            // example, a 4-byte payload gives 32 plaintext bytes, which are padded to 48.
            int capacity = 16 + 8 + 4 + dataLength + 16;

            MemoryStream stream = null;
            CryptoStream cryptoStream = null;
            BinaryWriter writer = null;
            try
            {
                stream = new MemoryStream(capacity);
                cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Write);
                writer = new BinaryWriter(cryptoStream, Encoding.UTF8, true);

                // Writes the raw 16 Guid bytes, then the ticks as a little-endian Int64.
                writer.Write(identity);
                writer.Write(dateTime.Ticks);

                //data length
                if (data != null)
                {
                    // Write(byte[]) adds no length prefix, so the count is written first; null
                    // data is sent as length 0.
                    writer.Write(data.Length);
                    writer.Write(data);
                }
                else
                {
                    writer.Write(0);
                }

                writer.Flush();
                // The last padded block is written only by FlushFinalBlock, so it must run before
                // Position is read as the ciphertext length.
                cryptoStream.FlushFinalBlock();

                // The stream's buffer can be larger than the ciphertext, so Position bounds the
                // segment.
                return new ArraySegment<byte>(stream.GetBuffer(), 0, (int)stream.Position);
            }
            finally
            {
                writer?.Dispose();
                cryptoStream?.Dispose();
                stream?.Dispose();
            }


        }

    }
}
