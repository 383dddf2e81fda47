/*
 * Turns a message into bytes ready for sending.
 */
namespace Tacho.CardReader.Remoting.Cryptography
{
    public interface IMessageEncryptor
    {
        byte[] TryEncrypt(Message message);
    }
}
