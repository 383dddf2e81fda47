/*
 * Keeps the set of connected readers in step with the monitor's transitions and routes connect,
 * transfer and release requests to a matching card. State changes arrive through the constructor's
 * subscription and change the reader dictionary under a write lock. The request methods take only
 * a read lock to pick a card, and the card itself settles who owns it, so several requests can
 * search at once. StatusChanged fires after a card is inserted or removed, or after a change for
 * an untracked reader.
 */
using CardReader.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static Jalterex.Tacho.CardReader.Models.ReaderMonitor;

namespace Jalterex.Tacho.CardReader.Models
{
    public sealed class ReaderManager : IReaderManager, IDisposable
    {
        public event Action StatusChanged = () => { };

        private readonly IDisposable _stateChangeSubscription;

        public ReaderManager() : this(null) { }

        /// <summary>
        /// Without an explicit source, the shared one-second poller is used.
        /// </summary>
        public ReaderManager(IObservable<StateChange> readerStates = null)
        {
            if (readerStates == null)
                readerStates = ReaderMonitor.ReaderStates;

            _stateChangeSubscription = readerStates.Subscribe(OnStateChanged);
        }

        /// <summary>
        /// Under NoRecursion, OnStateChanged can still take the write lock while it holds the
        /// upgradeable read lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private readonly Dictionary<string, Reader> _readers = new Dictionary<string, Reader>();

        public IReadOnlyList<ReaderState> GetStates()
        {
            List<Reader> readers;
            _lock.EnterReadLock();
            try
            {
                readers = _readers.Values.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }

            return readers.ConvertAll(x =>
            {
                var card = x.Card;
                return card == null
                    ? ReaderState.Create(x.Name, null)
                    : ReaderState.Create(x.Name, card);
            });
        }

        public void UpdateCompany(IReadOnlyDictionary<string, int> companies)
        {
            List<SmartCard> cards;
            _lock.EnterReadLock();
            try
            {
                // Cards are collected under the lock and updated after it is released.
                cards =
                    _readers
                    .Values
                    .Select(x => x.Card)
                    .Where(x => x != null)
                    .Where(x => companies.ContainsKey(x.Id))
                    .ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }

            foreach (var card in cards)
            {
                if (companies.TryGetValue(card.Id, out int company))
                    card.UpdateCompany(company);
            }
        }

        public byte[] Connect(int companyId, ulong imei)
        {
            SmartCard card;

            _lock.EnterReadLock();
            try
            {
                // Readers that can accept this company and IMEI are tried, those already holding
                // this IMEI first; the stable sort keeps the rest in dictionary order. Connect
                // runs lazily, so FirstOrDefault stops at the first card whose SmartCard.Connect
                // succeeds. A card taken by another IMEI between CanConnect and Connect yields
                // null, and the next reader is tried.
                card =
                    _readers
                    .Values
                    .Where(x => x.CanConnect(companyId, imei))
                    .OrderByDescending(x => x.IsConnected(companyId, imei) ? 1 : 0)
                    .Select(x => x.Connect(companyId, imei))
                    .FirstOrDefault(x => x != null);
            }
            finally
            {
                _lock.ExitReadLock();
            }

            // GetAtr checks ownership again, so a card released after the lock gives null.
            return card?.GetAtr(companyId, imei);
        }

        public byte[] Transfer(int companyId, ulong imei, byte[] apdu)
        {
            SmartCard card;

            _lock.EnterReadLock();
            try
            {
                // Only a card already held by this IMEI is chosen; Connect confirms that and
                // restarts its release timer.
                card =
                    _readers
                    .Values
                    .Where(x => x.IsConnected(companyId, imei))
                    .Select(x => x.Connect(companyId, imei))
                    .FirstOrDefault(x => x != null);
            }
            finally
            {
                _lock.ExitReadLock();
            }

            return card?.Transfer(companyId, imei, apdu);
        }

        public void Release(int companyId, ulong imei)
        {
            SmartCard card;

            _lock.EnterReadLock();
            try
            {
                card =
                    _readers
                    .Values
                    .Where(x => x.IsConnected(companyId, imei))
                    .Select(x => x.Connect(companyId, imei))
                    .FirstOrDefault(x => x != null);
            }
            finally
            {
                _lock.ExitReadLock();
            }

            card?.Release();
        }

        private void OnStateChanged(StateChange stateChange)
        {
            Reader reader = null;
            // The upgradeable lock makes the lookup and the add or remove act as one step, while
            // readers can keep reading until the write lock is taken.
            _lock.EnterUpgradeableReadLock();
            try
            {
                _readers.TryGetValue(stateChange.Name, out reader);
                if (stateChange.IsConnected && reader == null)
                {
                    _lock.EnterWriteLock();
                    try
                    {
                        reader = new Reader(stateChange.Name);
                        _readers[stateChange.Name] = reader;
                    }
                    finally
                    {
                        _lock.ExitWriteLock();
                    }
                }

                // A removed reader stays in the local variable so that its card can still be
                // disposed below.
                if (!stateChange.IsConnected && reader != null)
                {
                    _lock.EnterWriteLock();
                    try
                    {
                        _readers.Remove(stateChange.Name);
                    }
                    finally
                    {
                        _lock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }

            // Card handling runs outside the lock; reading the card id goes through the reader
            // service.
            if (reader != null)
            {
                // Inserted builds a new SmartCard and disposes any previous one. A reader that
                // disconnects without a card reaches neither branch and raises no StatusChanged.
                if (stateChange.IsInserted)
                {
                    string cardId = ReaderService.Default.ReadCardId(stateChange.Name).ToHexString();
                    reader.Inserted(cardId);
                    StatusChanged();
                }
                else if (stateChange.WasInserted)
                {
                    reader.Removed();
                    StatusChanged();
                }
            }
            else
            {
                StatusChanged();
            }
        }

        public void Dispose()
        {
            _stateChangeSubscription.Dispose();
        }
    }
}
