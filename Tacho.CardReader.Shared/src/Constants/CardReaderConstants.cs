/*
 * Reader frame constants; SyncByte opens each frame ReaderCommands builds.
 */
namespace Tacho.CardReader.Shared.Constants
{
    public class CardReaderConstants
    {
        public const byte SyncByte = 0x55;
        public const byte MaxCardAddresses = 0xF0;
    }
}
