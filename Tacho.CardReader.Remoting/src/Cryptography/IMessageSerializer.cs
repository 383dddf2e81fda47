/*
 * Converts messages to bytes and back for a given identity.
 */
using System;

namespace Tacho.CardReader.Remoting.Cryptography
{
    public interface IMessageSerializer
    {
        byte[] Serialize(Message message);
        Message? Deserialize(Guid identity,byte[] message);
    }
}
