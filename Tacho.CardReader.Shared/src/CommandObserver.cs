using System;
using Tacho.CardReader.Remoting.Protocol;

namespace Tacho.CardReader.Shared
{
    /// <summary>
    /// Hands server requests that need a reader on to whoever listens to OnCommand. Listeners run
    /// on the caller's thread, in the order they subscribed.
    /// </summary>
    public class CommandObserver
    {
        public event Action<ReaderCommand, Packet> OnCommand;

        public void Notify(ReaderCommand command, Packet packet)
        {
            OnCommand?.Invoke(command, packet);
        }
    }
}
