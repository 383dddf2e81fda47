using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Tacho.CardReader.Remoting
{
    /// <summary>
    /// The identities heard from so far; Added fires once for each new one.
    /// </summary>
    public sealed class IdentityCollection
    {
        readonly ConcurrentDictionary<Guid, bool> _identities = new ConcurrentDictionary<Guid, bool>();

        public event Action<Guid> Added;

        internal IEnumerable<Guid> Items => _identities.Keys;

        internal void Add(Guid identity)
        {
            if (_identities.TryAdd(identity, true))
            {
                Added?.Invoke(identity);
            }
        }
    }
}
