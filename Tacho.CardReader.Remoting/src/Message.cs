/*
 * Immutable value holding a sender identity, a timestamp and a raw payload. The decryptor returns
 * identity-only instances, with default time and null data, when no key exists or input is empty.
 */
using Tacho.CardReader.Remoting.Cryptography;
using System;

namespace Tacho.CardReader.Remoting
{
    public readonly struct Message
    {
        readonly Guid _identity;
        readonly DateTime _dateTime;
        readonly byte[] _data;
        public Message(Guid identity, DateTime dateTime = default, byte[] data = null)
        {
            _identity = identity;
            _data = data;
            _dateTime = dateTime;
        }

        public Guid Identity => _identity;

        public DateTime DateTime => _dateTime;

        public byte[] Data => _data;

        public override string ToString()
        {
            return $"{Identity:D}:{Data.ToHexString()} [{DateTime:yyyy-MM-dd HH:mm:ss}]";
        }
    }
}
