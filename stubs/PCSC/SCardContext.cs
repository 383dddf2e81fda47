// Stand-in for the PCSC package (not served): a PC/SC context, handed on to pcsclite.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    public sealed class SCardContext : ISCardContext
    {
        internal nint Handle { get; private set; }

        public void Establish(SCardScope scope)
        {
            this.Dispose();
            Native.Check((SCardError)(long)Native.SCardEstablishContext((nuint)scope, IntPtr.Zero, IntPtr.Zero, out var handle));
            this.Handle = handle;
        }

        public unsafe string[] GetReaders()
        {
            nuint length = 0;
            var error = (SCardError)(long)Native.SCardListReaders(this.Handle, IntPtr.Zero, null, ref length);
            var buffer = new byte[(int)length];
            if (error == SCardError.Success)
            {
                fixed (byte* readers = buffer)
                {
                    error = (SCardError)(long)Native.SCardListReaders(this.Handle, IntPtr.Zero, readers, ref length);
                }
            }

            if ((long)error == Native.NoReadersAvailable)
            {
                return Array.Empty<string>();
            }

            Native.Check(error);
            // A list of NUL-terminated names, ended by an empty one.
            return Encoding.UTF8.GetString(buffer, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        public SCardReaderState GetReaderStatus(string readerName)
        {
            return this.GetReaderStatus(new[] { readerName })[0];
        }

        /// <summary>
        /// Asks pcscd for the states at once (no wait), as from a caller that knows nothing yet.
        /// </summary>
        public unsafe SCardReaderState[] GetReaderStatus(string[] readerNames)
        {
            var states = new Native.ReaderState[readerNames.Length];
            try
            {
                for (var i = 0; i < states.Length; i++)
                {
                    states[i].Reader = Marshal.StringToCoTaskMemUTF8(readerNames[i]);
                }

                fixed (Native.ReaderState* native = states)
                {
                    Native.Check((SCardError)(long)Native.SCardGetStatusChange(this.Handle, 0, native, (nuint)states.Length));
                }

                var result = new SCardReaderState[states.Length];
                for (var i = 0; i < states.Length; i++)
                {
                    var atr = new byte[Math.Min((int)states[i].AtrLength, 33)];
                    for (var j = 0; j < atr.Length; j++)
                    {
                        atr[j] = states[i].Atr[j];
                    }

                    result[i] = new SCardReaderState
                    {
                        ReaderName = readerNames[i],
                        EventState = (SCRState)(int)(states[i].EventState & 0xFFFF),
                        Atr = atr
                    };
                }

                return result;
            }
            finally
            {
                foreach (var state in states)
                {
                    Marshal.FreeCoTaskMem(state.Reader);
                }
            }
        }

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocols)
        {
            var reader = new SCardReader(this);
            Native.Check(reader.Connect(readerName, mode, preferredProtocols));
            return new CardReader(reader, this);
        }

        public void Dispose()
        {
            if (this.Handle != 0)
            {
                Native.SCardReleaseContext(this.Handle);
                this.Handle = 0;
            }
        }
    }
}
