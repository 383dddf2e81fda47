// Stand-in for the ZeroMQ binding, written from what its callers use: one message part, held in managed memory.
using System;

namespace ZeroMQ
{
    /// <summary>
    /// The bytes of one part with a read position; an empty frame is the delimiter.
    /// </summary>
    public sealed class ZFrame : IDisposable
    {
        private readonly byte[] _data;

        public ZFrame() : this(new byte[0])
        {
        }

        public ZFrame(byte[] data) : this(data, 0, data.Length)
        {
        }

        public ZFrame(byte[] data, int offset, int count)
        {
            _data = new byte[count];
            Buffer.BlockCopy(data, offset, _data, 0, count);
        }

        internal byte[] Data => _data;

        public long Length => _data.Length;

        public long Position { get; set; }

        /// <summary>
        /// Returns the bytes from the position to the end and moves the position there.
        /// </summary>
        public byte[] Read()
        {
            var result = new byte[Math.Max(0, Length - Position)];
            Read(result, 0, result.Length);
            return result;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            var read = (int)Math.Max(0, Math.Min(count, Length - Position));
            Buffer.BlockCopy(_data, (int)Position, buffer, offset, read);
            Position += read;
            return read;
        }

        public ZFrame Duplicate()
        {
            return new ZFrame(_data);
        }

        public void Dispose()
        {
        }
    }
}
