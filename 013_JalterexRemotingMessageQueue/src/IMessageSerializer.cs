using ZeroMQ;

namespace Jalterex.Remoting.MessageQueue
{
    public interface IMessageSerializer
    {
        [NotNull]
        ZMessage Serialize([NotNull]Message message);

        /// <summary>
        /// Returns null when the frames cannot be turned into a Message.
        /// </summary>
        Message? Deserialize([NotNull]ZMessage zMessage);
    }
}
