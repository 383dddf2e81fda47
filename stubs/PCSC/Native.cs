// Stand-in for the PCSC package (not served): the calls into Debian's libpcsclite1, where pcscd does the work.
using System;
using System.Runtime.InteropServices;
using PCSC.Exceptions;

namespace PCSC
{
    /// <summary>
    /// pcsclite's API. On 64-bit Linux DWORD and LONG are 8 bytes (nuint, nint), as are the
    /// context and card handles.
    /// </summary>
    internal static unsafe class Native
    {
        private const string Library = "libpcsclite.so.1";

        internal const long NoSmartcard = 0x8010000C;
        internal const long NoReadersAvailable = 0x8010002E;
        internal const long RemovedCard = 0x80100069;

        /// <summary>pcsclite's SCardStatus flags.</summary>
        internal const long Absent = 0x0002;
        internal const long Present = 0x0004;
        internal const long Powered = 0x0010;

        /// <summary>SCARD_READERSTATE: szReader 0, pvUserData 8, dwCurrentState 16, dwEventState 24, cbAtr 32, rgbAtr 40 (80 bytes).</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ReaderState
        {
            public IntPtr Reader;
            public IntPtr UserData;
            public nuint CurrentState;
            public nuint EventState;
            public nuint AtrLength;
            public fixed byte Atr[33];
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct IoRequest
        {
            public nuint Protocol;
            public nuint PciLength;
        }

        [DllImport(Library)]
        internal static extern nint SCardEstablishContext(nuint scope, IntPtr reserved1, IntPtr reserved2, out nint context);

        [DllImport(Library)]
        internal static extern nint SCardReleaseContext(nint context);

        [DllImport(Library)]
        internal static extern nint SCardListReaders(nint context, IntPtr groups, byte* readers, ref nuint readersLength);

        [DllImport(Library)]
        internal static extern nint SCardGetStatusChange(nint context, nuint timeout, ReaderState* states, nuint count);

        [DllImport(Library)]
        internal static extern nint SCardConnect(nint context, [MarshalAs(UnmanagedType.LPUTF8Str)] string reader, nuint shareMode, nuint preferredProtocols, out nint card, out nuint activeProtocol);

        [DllImport(Library)]
        internal static extern nint SCardReconnect(nint card, nuint shareMode, nuint preferredProtocols, nuint initialization, out nuint activeProtocol);

        [DllImport(Library)]
        internal static extern nint SCardDisconnect(nint card, nuint disposition);

        [DllImport(Library)]
        internal static extern nint SCardStatus(nint card, byte* readerNames, ref nuint readerLength, out nuint state, out nuint protocol, byte* atr, ref nuint atrLength);

        [DllImport(Library)]
        internal static extern nint SCardGetAttrib(nint card, nuint attribute, byte* value, ref nuint valueLength);

        [DllImport(Library)]
        internal static extern nint SCardTransmit(nint card, IoRequest* sendPci, byte* sendBuffer, nuint sendLength, IoRequest* receivePci, byte* receiveBuffer, ref nuint receiveLength);

        [DllImport(Library)]
        private static extern IntPtr pcsc_stringify_error(nint error);

        /// <summary>
        /// Turns a failure into the exception the callers expect: a card that was removed, or is
        /// not there to connect to, is a RemovedCardException.
        /// </summary>
        internal static void Check(SCardError error)
        {
            switch ((long)error)
            {
                case (long)SCardError.Success:
                    return;
                case RemovedCard:
                case NoSmartcard:
                    throw new RemovedCardException(StringifyError((long)error));
                default:
                    throw new InvalidOperationException(StringifyError((long)error));
            }
        }

        internal static string StringifyError(long error)
        {
            return Marshal.PtrToStringUTF8(pcsc_stringify_error((nint)error));
        }
    }
}
