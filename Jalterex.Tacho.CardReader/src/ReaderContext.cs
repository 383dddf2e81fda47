/*
 * Drives one named smart-card reader through PC/SC: it establishes the context, connects with T0
 * and/or T1, reads the ATR, checks for a card and exchanges APDUs. Failures are logged and
 * reported as false or null instead of thrown. Transmit sends each command through
 * TranslateTransmit, and DoTransmit does the actual exchange. TranslateTransmit compares the
 * command's T0 or T1 form, as judged by Translate.GetProtocol, with the reader's active protocol,
 * and rewrites or holds back commands when they differ. The translation state kept between calls
 * is cleared only by Disconnect with Reset.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Jalterex.Logging;
using PCSC;
using PCSC.Utils;
using PCSC.Iso7816;

namespace Jalterex.Tacho.CardReader
{
	internal sealed class ReaderContext : BaseReaderContext, IReaderContext
	{
		/// <summary>
		/// One 65535-byte receive buffer per thread, shared by all instances on that thread;
		/// DoTransmit copies each reply out of it before returning, so later exchanges can reuse
		/// it.
		/// </summary>
		private static readonly ThreadLocal<byte[]> TransmitBuffer = new ThreadLocal<byte[]>(() => new byte[ushort.MaxValue]);
		/// <summary>
		/// Form of the last command that GetProtocol could classify. A command it returns null for,
		/// such as a GetResponse, keeps the earlier value and is handled by the form of the command
		/// before it.
		/// </summary>
		private SCardProtocol _apduRequestProtocol;
		/// <summary>
		/// Command held back on the T0-to-T1 path, one byte longer than the caller's, until the
		/// next GetResponse releases it.
		/// </summary>
		private byte[] _buffer;

		public ReaderContext(String name, SCardProtocol protocol)
			: base(name, protocol)
		{
		}

		/// <summary>
		/// Returns false when no context could be created or when establishing it throws.
		/// </summary>
		public Boolean Establish(SCardScope scope = SCardScope.System)
		{
			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("[{0}] Establish(scope: {1})", Name, scope);
			}

			ISCardContext context = Context;
			if (context == null)
			{
				return false;
			}

			try
			{
				context.Establish(scope);
				return true;
			}
			catch (Exception ex)
			{
				if (Log.IsErrorEnabled)
				{
					Log.ErrorFormat("[{0}] Establish(scope: {1}) {2}", Name, scope, ex);
				}

				return false;
			}
		}

		/// <summary>
		/// T0 or T1 gives only itself; every other value, Any included, gives T0 and then T1, which
		/// sets the order in which Connect and Reconnect try them.
		/// </summary>
		private IEnumerable<SCardProtocol> GetProtocols(SCardProtocol protocol)
		{
			switch (protocol)
			{
				case SCardProtocol.T0:
				case SCardProtocol.T1:
					yield return protocol;
					break;
				default: /* SCardProtocol.Any */
					yield return SCardProtocol.T0;
					yield return SCardProtocol.T1;
					break;
			}
		}

		/// <summary>
		/// Stops at the first protocol that connects and returns false only when every candidate
		/// failed; Reconnect follows the same order and rule.
		/// </summary>
		public Boolean Connect()
		{
			foreach (SCardProtocol protocol in GetProtocols(Protocol))
			{
				if (Connect(protocol))
				{
					return true;
				}
			}

			return false;
		}

		private Boolean Connect(SCardProtocol protocol)
		{
			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("[{0}] Connect(mode: {1}, protocol: {2})", Name, Mode, protocol);
			}

			ISCardReader reader = Reader;
			if (reader == null)
			{
				return false;
			}

			try
			{
				SCardError error = reader.Connect(Name, Mode, protocol);
				if (error == SCardError.Success)
				{
					return true;
				}

				if (Log.IsWarnEnabled)
				{
					Log.WarnFormat("[{0}] Connect(mode: {1}, protocol: {2}) {3}", Name, Mode, protocol, SCardHelper.StringifyError(error));
				}

				return false;
			}
			catch (Exception ex)
			{
				if (Log.IsErrorEnabled)
				{
					Log.ErrorFormat("[{0}] Connect() {1}", Name, ex);
				}

				return false;
			}
		}

		public Boolean Reconnect(SCardReaderDisposition disposition)
		{
			foreach (SCardProtocol protocol in GetProtocols(Protocol))
			{
				if (ReconnectWithProtocol(protocol, disposition))
				{
					return true;
				}
			}

			return false;
		}

		private Boolean ReconnectWithProtocol(SCardProtocol protocol, SCardReaderDisposition disposition)
		{
			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("[{0}] Reconnect(mode: {1}, protocol: {2}, disposition: {3})", Name, Mode, protocol, disposition);
			}

			ISCardReader reader = Reader;
			if (reader == null)
			{
				return false;
			}

			try
			{
				SCardError error = reader.Reconnect(Mode, protocol, disposition);
				if (error == SCardError.Success)
				{
					return true;
				}

				if (Log.IsWarnEnabled)
				{
					Log.WarnFormat("[{0}] Reconnect(mode: {1}, protocol: {2}, disposition: {3}) {4}", Name, Mode, protocol, disposition, SCardHelper.StringifyError(error));
				}

				return false;
			}
			catch (Exception ex)
			{
				if (Log.IsErrorEnabled)
				{
					Log.ErrorFormat("[{0}] Reconnect() {1}", Name, ex);
				}

				return false;
			}
		}

		public Boolean Disconnect(SCardReaderDisposition disposition = SCardReaderDisposition.Leave)
		{
			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("[{0}] Disconnect(disposition: {1})", Name, disposition);
			}

			// Cleared before the reader is reached, so a Reset drops the held state even when no
			// reader exists or the disconnect fails.
			if (disposition == SCardReaderDisposition.Reset)
			{
				_apduRequestProtocol = default;
				_buffer = null;
			}

			ISCardReader reader = Reader;
			if (reader == null)
			{
				return false;
			}

			try
			{
				SCardError error = reader.Disconnect(disposition);
				if (error == SCardError.Success)
				{
					return true;
				}

				if (Log.IsWarnEnabled)
				{
					Log.WarnFormat("[{0}] Disconnect(disposition: {1}) {2}", Name, disposition, SCardHelper.StringifyError(error));
				}

				return false;
			}
			catch (Exception ex)
			{
				if (Log.IsErrorEnabled)
				{
					Log.ErrorFormat("[{0}] Disconnect(disposition: {1}) {2}", Name, disposition, ex);
				}

				return false;
			}
		}

		public byte[] GetAtr()
		{
			const SCardAttribute ATTR_ATR_STRING = SCardAttribute.AtrString;

			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("[{0}] GetAtr()", Name);
			}

			ISCardReader reader = Reader;
			if (reader == null)
			{
				return null;
			}

			try
			{
				// Null when the reader is missing, when the attribute call returns an error, or
				// when it throws.
				SCardError error = reader.GetAttrib(ATTR_ATR_STRING, out byte[] attr);
				if (error == SCardError.Success)
				{
					return attr;
				}

				if (Log.IsWarnEnabled)
				{
					Log.WarnFormat("[{0}] GetAtr(): {1}", Name, SCardHelper.StringifyError(error));
				}

				return null;
			}
			catch (Exception ex)
			{
				if (Log.IsErrorEnabled)
				{
					Log.ErrorFormat("[{0}] GetAtr() {1}", Name, ex);
				}

				return null;
			}
		}

		public Boolean IsCardInserted()
		{
			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("[{0}] IsCardInserted()", Name);
			}

			ISCardContext context = Context;
			if (context == null)
			{
				return false;
			}

			SCardReaderState state = null;
			try
			{
				// Uses the context's status query, so no connection is needed; a card counts as
				// present when the reported ATR is non-empty. Once assigned, the state is disposed
				// in finally on every path.
				state = context.GetReaderStatus(Name);
				if (state == null)
				{
					return false;
				}

				return state.Atr.Length > 0;
			}
			catch (Exception ex)
			{
				if (Log.IsErrorEnabled)
				{
					Log.ErrorFormat("[{0}] IsCardInserted() {1})", Name, ex);
				}

				return false;
			}
			finally
			{
				if (state != null)
				{
					state.Dispose();
				}
			}
		}

		public byte[] Transmit(byte[] apdu)
		{
			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("[{0}] Transmit({1})", Name, apdu.ToHexString());
			}

			ISCardReader reader = Reader;
			if (reader == null)
			{
				return null;
			}

			try
			{
				byte[] response = TranslateTransmit(reader, apdu);
				// A null reply, or one under two bytes, has no status, and null is returned.
				int? resp = response.GetResponseStatus();
				if (resp == null)
				{
					return null;
				}

				// For a status of 0x9000, SW1 is 0x90 and SW2 is 0x00.
				Byte sw1 = (Byte)(resp >> 8);
				Byte sw2 = (Byte)resp;

				// A "data available" status is answered at once with GetResponse (00 C0 00 00), and a
				// "wrong Le" status by the same command again; both use SW2 as the length. The second
				// reply replaces the first.
				switch ((SW1Code)sw1)
				{
					case SW1Code.NormalDataResponse:
					case SW1Code.ErrorP3Incorrect:
						{
							if (Log.IsWarnEnabled)
							{
								Log.WarnFormat("SW1 SW2 = {0:X2} {1:X2} [{2}]", sw1, sw2, Translate.TranslateSw(sw1, sw2));
								Log.Warn("Wrong response length received. Sending GetResponse or the command again");
							}

							// For example, an SW2 of 0x10 gives the follow-up 00 C0 00 00 10. The
							// wrong-length case clones the caller's command, which leaves their
							// array untouched, and overwrites its last byte with SW2. Only one
							// follow-up is sent, and its reply is returned whatever its status, or
							// null if that exchange failed.
							byte[] next = { 0x00, 0xC0, 0x00, 0x00, sw2 };
							if ((SW1Code)sw1 == SW1Code.ErrorP3Incorrect)
							{
								next = (byte[])apdu.Clone();
								next[next.Length - 1] = sw2;
							}

							response = TranslateTransmit(reader, next);
							break;
						}
				}

				if (Log.IsInfoEnabled)
				{
					Log.InfoFormat("[{0}] Transmit [{1}] -> [{2}]", Name, apdu.ToHexString(), response.ToHexString());
				}

				return response;
			}
			catch (Exception ex)
			{
				if (Log.IsErrorEnabled)
				{
					Log.ErrorFormat("[{0}] Transmit({1}) {2}", Name, apdu.ToHexString(), ex);
				}

				return null;
			}
		}

		/// <summary>
		/// Returns the card's reply or, on the T0-to-T1 path, sometimes a reply built here without
		/// contacting the card. GetProtocol runs before the comparison, and a non-null result
		/// replaces the stored form.
		/// </summary>
		private byte[] TranslateTransmit(ISCardReader reader, byte[] apduRequest)
		{
			Log.Info($"[{Name}] Before protocol translation apdu: {apduRequest.ToHexString()}");
			SCardProtocol protocol = reader.ActiveProtocol;
			_apduRequestProtocol = Translate.GetProtocol(apduRequest) ?? _apduRequestProtocol;
			if (protocol == _apduRequestProtocol)
			{
				return DoTransmit(reader, apduRequest);
			}

			if (Log.IsWarnEnabled)
			{
				Log.WarnFormat("[{0}] The protocols do not match. Translating [{1} -> {2}] [{3}]", Name, _apduRequestProtocol, protocol, apduRequest.ToHexString());
			}

			if (_apduRequestProtocol == SCardProtocol.T0 && protocol == SCardProtocol.T1)
			{
				// Sends the stored command once; with none stored the GetResponse itself is sent.
				if (apduRequest[1] == 0xC0)
				{
					byte[] stored = _buffer;
					_buffer = null;
					return DoTransmit(reader, stored ?? apduRequest);
				}

				// The extra trailing byte turns a 21-byte InternalAuthenticate into 22 bytes, a
				// 14-byte ReadBinary into 15, and an UpdateBinary of input[6] + 13 bytes into one
				// more; those are the lengths GetProtocol reads as T1.
				_buffer = new byte[apduRequest.Length + 1];

				Buffer.BlockCopy(apduRequest, 0, _buffer, 0, apduRequest.Length);

				// This 61 XX reply is made here and the card is not contacted yet. When the caller
				// follows it with a GetResponse, GetProtocol returns null for that command, so the
				// T0 form stays. The 0xC0 branch above then sends the stored copy in its place.
				Byte[] response = { 0x61, 0x00 };

				// InternalAuthenticate
				if (apduRequest[1] == 0x88)
				{
					_buffer[apduRequest.Length] = 0x80;
					response[1] = 128;
					return response;
				}

				// ReadBinary
				if (apduRequest[1] == 0xB0)
				{
					_buffer[apduRequest.Length] = 0x00;
					// A 14-byte ReadBinary whose byte 7 is 0x20 gets the reply 61 20.
					response[1] = apduRequest[7];
					return response;
				}

				// UpdateBinary
				if (apduRequest[1] == 0xD6)
				{
					_buffer[apduRequest.Length] = 0x00;
					response[1] = 0x0A;
					return response;
				}
			}

			// Built for T=1 but the reader runs T=0. For InternalAuthenticate and ReadBinary the
			// trailing Le is removed (22 to 21 bytes, 15 to 14), the command is sent, and a 2-byte
			// status is followed by GetResponse with SW2 as the length. Others are sent as they are.
			if (_apduRequestProtocol == SCardProtocol.T1 && protocol == SCardProtocol.T0 && (apduRequest[1] == 0x88 || apduRequest[1] == 0xB0))
			{
				byte[] response = null;

				// InternalAuthenticate
				if (apduRequest[1] == 0x88)
				{
					byte[] apdu0 = new byte[21];
					Array.Copy(apduRequest, apdu0, 21);
					response = DoTransmit(reader, apdu0);
					// A null reply from DoTransmit makes this Length check throw; Transmit catches
					// the exception and returns null.
					if (response.Length != 2)
					{
						return response;
					}
				}

				// ReadBinary
				if (apduRequest[1] == 0xB0)
				{
					byte[] apdu0 = new byte[14];
					Array.Copy(apduRequest, apdu0, 14);
					response = DoTransmit(reader, apdu0);
					if (response.Length != 2)
					{
						return response;
					}
				}

				byte[] apdu = { 0x00, 0xC0, 0x00, 0x00, response[1] };
				response = DoTransmit(reader, apdu);
				return response;
			}

			// Reached by every other combination, such as the default form before any command was
			// classified. T0 commands other than the three above also end here, sent as they are,
			// and their stored copy stays in _buffer.
			return DoTransmit(reader, apduRequest);
		}

		private byte[] DoTransmit(ISCardReader reader, byte[] apdu)
		{
			const ushort MAX_APDU = ushort.MaxValue;
			Byte[] buffer = TransmitBuffer.Value;

			// Set to the full capacity before each call; on success, Transmit lowers it to the
			// received count, which bounds the copy below. Any error code gives null.
			int size = MAX_APDU;

			Log.Info($"[{Name}] Transmitting apdu: {apdu.ToHexString()}");

			SCardError error = reader.Transmit(apdu, buffer, ref size);
			if (error == SCardError.Success)
			{
				var res = new byte[size];
				Buffer.BlockCopy(buffer, 0, res, 0, size);

				if (Log.IsInfoEnabled)
				{
					Log.InfoFormat("[{0}] DoTransmit [{1}] -> [{2}]", Name, apdu.ToHexString(), res.ToHexString());
				}

				Log.Info($"[{Name}] Apdu transmit response: {res.ToHexString()}");

				return res;
			}

			if (Log.IsErrorEnabled)
			{
				Log.ErrorFormat("[{0}] DoTransmit({1}) {2}", Name, apdu.ToHexString(), SCardHelper.StringifyError(error));
			}

			return null;
		}
	}
}
