/*
 * Declares the start and stop operations that ServerHost calls on the card reader service.
 */
namespace Jalterex.Tacho.CardReader
{
    public interface ICardReaderService
    {
        void Start();
        void Stop();
    }
}
