/*
 * Tracks which company a card belongs to and which IMEI currently holds it; 0 in _imei means free.
 * Fields go through Volatile and Interlocked, so threads can query and claim a card without a
 * lock. Each successful connect, ATR read or transfer raises TimerReset, which restarts a
 * 60-second timer. When it elapses the card is released and its reader reset, and it keeps firing
 * every 60 seconds until the next reset or disposal.
 */
using System;
using System.Reactive.Linq;
using System.Threading;

namespace Jalterex.Tacho.CardReader.Models
{
    public sealed class SmartCard : IDisposable
    {
        private static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(60);

        private readonly IDisposable _releaseSubscription;
        private readonly Reader _reader;
        private event Action TimerReset = () => { };

        private int _companyId;
        /// <summary>
        /// Stored as long for Interlocked and converted unchecked to and from ulong.
        /// </summary>
        private long _imei;

        public SmartCard(Reader reader, string id)
        {
            _reader = reader;
            Id = id;
            _releaseSubscription =
                Observable
                .FromEvent(x => TimerReset += x, x => TimerReset -= x)
                .Select(x =>
                {
                    int companyId = Volatile.Read(ref _companyId);
                    ulong imei = unchecked((ulong)Volatile.Read(ref _imei));
                    return
                        Observable
                        .Timer(ReleaseTimeout, ReleaseTimeout)
                        .Select(_ => new { CompanyId = companyId, Imei = imei });
                })
                .Switch()
                .Subscribe(x => Release());
            TimerReset();
        }

        public string Id { get; }

        public int CompanyId => Volatile.Read(ref _companyId);

        public ulong Imei => unchecked((ulong)Volatile.Read(ref _imei));

        public void UpdateCompany(int companyId)
        {
            Volatile.Write(ref _companyId, companyId);
        }

        public bool CanConnect(int companyId, ulong imei)
        {
            if (Volatile.Read(ref _companyId) != companyId)
                return false;

            long currentImei = Volatile.Read(ref _imei);
            // Zero means free, so any IMEI of the right company may try to connect.
            return currentImei == (long)imei || currentImei == 0;
        }

        public bool IsConnected(int companyId, ulong imei)
        {
            return
                Volatile.Read(ref _companyId) == companyId &&
                Volatile.Read(ref _imei) == (long)imei;
        }

        public bool Connect(int companyId, ulong imei)
        {
            if (Volatile.Read(ref _companyId) != companyId)
                return false;

            // Claims the card only if it is free. Example: with _imei at 0, Connect(c, 42) stores
            // 42 and succeeds. A later Connect(c, 43) sees 42 and fails, while Connect(c, 42) sees
            // 42 and succeeds.
            ulong currentImei = unchecked((ulong)Interlocked.CompareExchange(ref _imei, unchecked((long)imei), 0));
            bool connected = currentImei == 0 || currentImei == imei;
            if (connected)
                TimerReset();

            return connected;
        }

        public byte[] GetAtr(int companyId, ulong imei)
        {
            if (IsConnected(companyId, imei))
            {
                TimerReset();
                return ReaderService.Default.GetAtr(_reader.Name);
            }

            return null;
        }

        public byte[] Transfer(int companyId, ulong imei, byte[] apdu)
        {
            if (IsConnected(companyId, imei))
            {
                TimerReset();
                return ReaderService.Default.Transmit(_reader.Name, apdu);
            }

            return null;
        }

        public void Release()
        {
            Interlocked.Exchange(ref _imei, 0);
            ReaderService.Default.Reset(_reader.Name);
        }

        public void Dispose()
        {
            _releaseSubscription.Dispose();
        }
    }
}
