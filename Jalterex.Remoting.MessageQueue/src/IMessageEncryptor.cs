/*
 * Turns a Message into a ZMessage for sending; the result may be null.
 */
using ZeroMQ;

namespace Jalterex.Remoting.MessageQueue
{
    public interface IMessageEncryptor
    {
        [CanBeNull]
        ZMessage TryEncrypt([NotNull]Message message);
    }
}
