/*
 * Turns a received ZMessage into a Message value, or no value when it cannot.
 */
using ZeroMQ;

namespace Jalterex.Remoting.MessageQueue
{
    public interface IMessageDecryptor
    {
        Message? TryDecrypt([NotNull]ZMessage message);
    }
}
