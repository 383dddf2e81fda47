/*
 * Adapts an encryptor and a decryptor to IMessageSerializer, passing Serialize to TryEncrypt and
 * Deserialize to TryDecrypt unchanged.
 */
using System;
using ZeroMQ;

namespace Jalterex.Remoting.MessageQueue
{
    public sealed class CryptoMessageSerializer : IMessageSerializer
    {
        private readonly IMessageEncryptor _encryptor;
        private readonly IMessageDecryptor _decryptor;

        /// <summary>
        /// Builds a MessageEncryptor and a MessageDecryptor over one key storage, so both
        /// directions look keys up in the same place; identity goes only to the encryptor.
        /// </summary>
        public CryptoMessageSerializer(Guid identity, IKeyStorage keyStorage)
        {
            if (keyStorage == null)
            {
                throw new ArgumentNullException("keyStorage");
            }

            _encryptor = new MessageEncryptor(identity, keyStorage);
            _decryptor = new MessageDecryptor(keyStorage);
        }

        public CryptoMessageSerializer(IMessageEncryptor encryptor, IMessageDecryptor decryptor)
        {
            if (encryptor == null)
            {
                throw new ArgumentNullException("encryptor");
            }

            if (decryptor == null)
            {
                throw new ArgumentNullException("decryptor");
            }

            _encryptor = encryptor;
            _decryptor = decryptor;
        }

        /// <summary>
        /// Null results pass straight through: a null ZMessage or a null Message means the message
        /// could not be encrypted or decrypted.
        /// </summary>
        public ZMessage Serialize(Message message)
        {
            return _encryptor.TryEncrypt(message);
        }

        public Message? Deserialize(ZMessage zMessage)
        {
            return _decryptor.TryDecrypt(zMessage);
        }
    }
}
