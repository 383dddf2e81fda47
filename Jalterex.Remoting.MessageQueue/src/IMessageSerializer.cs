using ZeroMQ;

namespace Jalterex.Remoting.MessageQueue
{
    public interface IMessageSerializer
    {
        /// <summary>
        /// Returns null when the message cannot be encrypted, e.g. when its peer has no key.
        /// </summary>
        [CanBeNull]
        ZMessage Serialize([NotNull]Message message);

        /// <summary>
        /// Returns null when the frames cannot be turned into a Message.
        /// </summary>
        Message? Deserialize([NotNull]ZMessage zMessage);
    }
}
