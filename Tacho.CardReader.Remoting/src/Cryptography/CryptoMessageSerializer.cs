/*
 * Adapts an encryptor and decryptor pair to the serializer interface. Serialize passes a message
 * to the encryptor, and Deserialize passes bytes and an expected identity to the decryptor. The
 * wire format and the failure results (null bytes or a null message) therefore come from those two
 * objects.
 */
using Jalterex.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Tacho.CardReader.Remoting.Cryptography
{
    public sealed class CryptoMessageSerializer : IMessageSerializer
    {
        readonly IMessageDecryptor _decryptor;
        readonly IMessageEncryptor _encryptor;

        /// <summary>
        /// Builds both halves over one key storage; identity is what the encryptor writes into
        /// every message it seals.
        /// </summary>
        public CryptoMessageSerializer(Guid identity, IKeyStorage keyStorage)
        {
            if (keyStorage == null)
            {
                throw new ArgumentNullException(nameof(keyStorage));
            }

            _encryptor = new MessageEncryptor(identity, keyStorage);
            _decryptor = new MessageDecryptor(keyStorage);
        }
        public CryptoMessageSerializer(IMessageEncryptor encryptor, IMessageDecryptor decryptor)
        {
            _encryptor = encryptor ?? throw new ArgumentNullException(nameof(encryptor));
            _decryptor = decryptor ?? throw new ArgumentNullException(nameof(decryptor));
        }


        public byte[] Serialize(Message message) => _encryptor.TryEncrypt(message);
        
        public Message? Deserialize(Guid identity, byte[] message) => _decryptor.TryDecrypt(identity, message);
    }
}
