using System;

namespace Tacho.CardReader.Remoting.Cryptography
{
    /// <summary>
    /// One key for every identity.
    /// </summary>
    public sealed class SingleKeyStorage : IKeyStorage
    {
        readonly byte[] _key;

        public SingleKeyStorage(byte[] key)
        {
            _key = key;
        }

        public byte[] GetKey(Guid identity) => _key;
    }
}
