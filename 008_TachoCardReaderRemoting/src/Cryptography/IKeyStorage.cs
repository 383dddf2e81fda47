using System;

namespace Tacho.CardReader.Remoting.Cryptography
{
    public interface IKeyStorage
    {
        byte[] GetKey(Guid identity);
    }
}
