/*
 * Names the two kinds of reader that a CardModel's Type can hold.
 */
namespace Tacho.CardReader.Shared.Enums
{
    public enum ReaderType
    {
        SmartCard,
        Lisle
    }
}
