/*
 * Declares start and stop operations that report their outcome as a boolean.
 */
namespace Jalterex.Tacho.CardReader
{
    public interface IServerHost
    {
        bool Start();

        bool Stop();
    }
}
