/*
 * Pairs the license identity with the raw key bytes that ApplyKeyService writes to the config
 * files.
 */
using System;

namespace ApplyKey
{
    public sealed class KeyModel
    {
        public KeyModel(Guid identity, byte[] key)
        {
            Identity = identity;
            Key = key;
        }

        public Guid Identity { get; }
        public byte[] Key { get; }
    }
}
