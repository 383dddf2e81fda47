/*
 * Key lookup by identity; new hides the inherited GetKey.
 */
using System;

namespace Tacho.CardReader.Remoting.Cryptography
{
    public interface IKeyStorage : Jalterex.Remoting.MessageQueue.IKeyStorage
    {
        new byte[] GetKey(Guid identity);
    }
}
