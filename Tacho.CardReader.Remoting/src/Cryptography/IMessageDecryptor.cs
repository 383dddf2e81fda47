/*
 * Turns received bytes into a message for an expected identity.
 */
using System;

namespace Tacho.CardReader.Remoting.Cryptography
{
    public interface IMessageDecryptor
    {
        Message? TryDecrypt(Guid identity, byte[] message);
    }
}
