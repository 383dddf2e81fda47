/*
 * Builds a remoting server from an identity, key storage and message window. The byte-key overload
 * wraps its key in a SingleKeyStorage, and the storage overload rejects null first.
 */
using System;
using Tacho.CardReader.Remoting.Cryptography;

namespace Tacho.CardReader.Remoting
{
    public static class RemotingFactory
    {
        public static IRemotingServer Create(Guid identity, byte[] key, TimeSpan messageWindow)
        {
            var keyStorage = new SingleKeyStorage(key);
            return new RemotingServer(identity, keyStorage, messageWindow);
        }

        public static IRemotingServer Create(Guid identity, IKeyStorage keyStorage, TimeSpan messageWindow)
        {

            if (keyStorage == null)
            {
                throw new ArgumentNullException(nameof(keyStorage));
            }

            return new RemotingServer(identity, keyStorage, messageWindow);
        }
    }
}
