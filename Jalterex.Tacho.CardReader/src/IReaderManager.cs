/*
 * Contract for reporting reader states and leasing readers to callers identified by company id and
 * IMEI; connect, APDU transfer and release are all keyed on that pair.
 */
using System;
using System.Collections.Generic;
using CardReader.Shared;

namespace Jalterex.Tacho.CardReader
{
    public interface IReaderManager
    {
        event Action StatusChanged;
        IReadOnlyList<ReaderState> GetStates();
        void UpdateCompany(IReadOnlyDictionary<string, int> companies);
        byte[] Connect(int companyId, ulong imei);
        byte[] Transfer(int companyId, ulong imei, byte[] apdu);
        void Release(int companyId, ulong imei);
    }
}
