/*
 * Whether a reader's entry carried a positive company id (Detected) or not.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    public enum CompanyStatus
    {
        Unknown,
        Detected
    }
}
