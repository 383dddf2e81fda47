/*
 * Immutable value holding an identity, a timestamp and an optional payload, which the encryptor
 * and decryptor carry across the wire.
 */
using System;

namespace Jalterex.Remoting.MessageQueue
{
    public struct Message
    {
        private readonly Guid _identity;
        private readonly DateTime _dateTime;
        private readonly byte[] _data;

        /// <summary>
        /// Only identity is required; the decryptor builds such identity-only messages when it has
        /// no key or no content frames.
        /// </summary>
        public Message(Guid identity, DateTime dateTime = default(DateTime), byte[] data = null)
        {
            _identity = identity;
            _data = data;
            _dateTime = dateTime;
        }

        public Guid Identity
        {
            get { return _identity; }
        }

        public DateTime DateTime
        {
            get { return _dateTime; }
        }

        public byte[] Data
        {
            get { return _data; }
        }

        public override string ToString()
        {
            // A null payload prints as an empty hex string.
            return string.Format("{0:D}:{1} [{2:yyyy-MM-dd HH:mm:ss}]", _identity, _data.ToHexString(), _dateTime);
        }
    }
}
