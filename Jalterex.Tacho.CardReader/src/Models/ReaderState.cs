/*
 * Holds an immutable snapshot of one reader: its name, whether a card is inserted, and that card's
 * identifier, company and IMEI. Create builds it from a SmartCard that may be null, and ToString
 * turns it into a short bracketed label.
 */
using Jalterex.Tacho.CardReader.Models;

namespace CardReader.Shared
{
    public struct ReaderState
    {
        private readonly string _name;
        private readonly string _identifier;
        private readonly int _companyId;
        private readonly ulong _imei;
        private readonly bool _isInserted;

        /// <summary>
        /// Private, so Create is the only way to build a state from outside the struct.
        /// </summary>
        private ReaderState(
            string name,
            bool isInserted = false,
            string identifier = null,
            int companyId = -1,
            ulong imei = 0)
        {
            _name = name;
            _identifier = identifier;
            _companyId = companyId;
            _imei = imei;
            _isInserted = isInserted;
        }

        public static ReaderState Create(string name, SmartCard card)
        {
            if (card != null)
            {
                return new ReaderState(name, true, card.Id, card.CompanyId, card.Imei);
            }

            // With no card, company -1 and IMEI 0 serve as the "not set" markers that ToString
            // checks for.
            return new ReaderState(name, false, null, -1, 0UL);
        }

        public string Name { get { return _name; } }
        public string Identifier { get { return _identifier; } }
        public int CompanyId { get { return _companyId; } }
        public ulong Imei { get { return _imei; } }
        public bool IsInserted { get { return _isInserted; } }

        public override string ToString()
        {
            var name = _name;
            var id = _identifier;
            var companyId = _companyId;
            var imei = _imei;

            // A missing identifier is checked first. A card that is inserted but has no identifier
            // prints as "invalid", and no card prints as "empty".
            if (string.IsNullOrWhiteSpace(id))
            {
                return _isInserted ? $"[{name}:invalid]" : $"[{name}:empty]";
            }

            // Any company id of zero or less, including the -1 marker, prints as Unknown, and the
            // IMEI is then left out even if it is set.
            if (companyId <= 0)
            {
                return $"[{name}:{id},Company:Unknown,IMEI:none]";
            }

            return imei == 0
                ? $"[{name}:{id},Company:#{companyId},IMEI:none]"
                : $"[{name}:{id},Company:#{companyId},IMEI:{imei:D15}]";
        }
    }
}
