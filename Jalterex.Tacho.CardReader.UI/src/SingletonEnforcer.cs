/*
 * Detects a second running instance by creating a named mutex: if the name already exists, the out
 * flag is false and HasBeenCreated returns true.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using System.Threading;

    public sealed class SingletonEnforcer
    {
        const string Name = @"Jalterex.Tacho.RemoteSmartCardReader.Monitor";
        static readonly bool _hasNotBeenCreated;
        static readonly Mutex Mutex = new Mutex(true, Name, out _hasNotBeenCreated);

        public static readonly SingletonEnforcer Default = new SingletonEnforcer();

        public bool HasBeenCreated => !_hasNotBeenCreated;
    }
}
