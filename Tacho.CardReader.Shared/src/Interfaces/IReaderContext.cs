using System;
using System.Threading;
using System.Threading.Tasks;

namespace Tacho.CardReader.Shared.Interfaces
{
    /// <summary>
    /// One reader, whose card slots (addresses) it registers in CardRegistry under ConnectionId.
    /// Connect gives Guid.Empty when it fails.
    /// </summary>
    public interface IReaderContext : IDisposable
    {
        bool IsOpen { get; }
        Guid ConnectionId { get; }
        Task<Guid> Connect(CancellationToken stoppingToken);
        void Disconnect();
        Task<byte[]> GetAttribute(byte address);
        Task<byte[]> Transmit(byte address, byte[] apdu);
    }
}
