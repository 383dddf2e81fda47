/*
 * Looks up a byte key for a Guid identity; the result may be null.
 */
using System;

namespace Jalterex.Remoting.MessageQueue
{
    public interface IKeyStorage
    {
        [CanBeNull]
        byte[] GetKey(Guid identity);
    }
}
