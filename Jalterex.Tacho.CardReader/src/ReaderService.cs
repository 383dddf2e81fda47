/*
 * Offers reader operations keyed by reader name. Every call builds a fresh context from
 * ReaderContextFactory.Default, runs the establish, presence and connect steps in order, does its
 * work, and lets using dispose the context, so no connection outlives a call. A failure in those
 * steps comes back as false, an empty array or null.
 */
using System;
using PCSC;
using Jalterex.Logging;

namespace Jalterex.Tacho.CardReader
{
	public sealed class ReaderService : IReaderService
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(ReaderService));

		private static readonly Byte[] SelectIccFile = { 0x00, 0xa4, 0x02, 0x0c, 0x02, 0x00, 0x02 };
		private static readonly Byte[] ReadIccFile = { 0x00, 0xb0, 0x00, 0x01, 0x18 };
		private static readonly Byte[] SelectIcFile = { 0x00, 0xa4, 0x02, 0x0c, 0x02, 0x00, 0x05 };
		private static readonly Byte[] ReadIcFile = { 0x00, 0xb0, 0x00, 0x00, 0x08 };

		public static IReaderService Default { get; set; } = new ReaderService();

		private ReaderService()
		{
		}

		public Boolean Reset(String name)
		{
			if (Log.IsInfoEnabled)
			{
				Log.InfoFormat("[{0}] Reset()", name);
			}

			using (IReaderContext context = ReaderContextFactory.Default.Create(name))
			{
				// Short-circuits, so later steps run only after earlier ones succeed; true means
				// the card was disconnected with a reset.
				return context.Establish()
					&& context.Connect()
					&& context.Disconnect(SCardReaderDisposition.Reset);
			}
		}

		public byte[] GetAtr(String name)
		{
			if (Log.IsInfoEnabled)
			{
				Log.InfoFormat("[{0}] GetAtr()", name);
			}

			using (IReaderContext context = ReaderContextFactory.Default.Create(name))
			{
				// Reconnecting with Reset resets the card before the ATR is read; a null ATR
				// becomes the empty array.
				if (	!context.Establish()
					||	!context.Connect()
					||	!context.Reconnect(SCardReaderDisposition.Reset) ) 
					return ArrayEx.Empty<byte>();
				var atr = context.GetAtr();
				if (atr == null) atr = ArrayEx.Empty<byte>();
				context.Disconnect(SCardReaderDisposition.Leave);
				return atr;
			}
		}

		public byte[] Transmit(String name, byte[] apdu)
		{
			using (IReaderContext context = ReaderContextFactory.Default.Create(name))
			{
				// The presence check comes before connecting. A null reply returns the empty array
				// without an explicit disconnect, leaving that to Dispose.
				if (    !context.Establish()
					||  !context.IsCardInserted()
					||  !context.Connect() )
					return ArrayEx.Empty<byte>();
				byte[] result = context.Transmit(apdu);
				if (result == null) return ArrayEx.Empty<byte>();
				context.Disconnect(SCardReaderDisposition.Leave);
				return result;
			}
		}

		public byte[] ReadCardId(String name)
		{
			using (IReaderContext context = ReaderContextFactory.Default.Create(name))
			{
				if (!context.Establish() || !context.IsCardInserted() || !context.Connect())
					return null;
				// Both files are read even if the first one failed. The result is the first file's
				// bytes followed by the second's, and the card is disconnected with Reset whether
				// or not both reads succeeded.
				byte[] icc = ReadIcc(context);
				byte[] ic = ReadIc(context);
				if (icc == null || ic == null)
				{
					context.Disconnect(SCardReaderDisposition.Reset);
					return null;
				}
				var result = new byte[icc.Length + ic.Length];
				if (icc.Length > 0)
				{
					Buffer.BlockCopy(icc, 0, result, 0, icc.Length);
				}

				if (ic.Length > 0)
				{
					Buffer.BlockCopy(ic, 0, result, icc.Length, ic.Length);
				}

				if (Log.IsErrorEnabled)
				{
					Log.ErrorFormat("Identifier ID : {0}", result.ToHexString());
				}

				context.Disconnect(SCardReaderDisposition.Reset);
				return result;
			}
		}

		private static byte[] ReadFile(IReaderContext context, byte[] select, byte[] read)
		{
			// Both replies must end in 90 00, and a null reply has no status, so it fails the
			// check. The status bytes are cut off, so ten bytes ending 90 00 give eight data
			// bytes.
			if (context.Transmit(select).GetResponseStatus() != 0x9000) return null;
			var result = context.Transmit(read);
			if (result.GetResponseStatus() != 0x9000) return null;
			Array.Resize(ref result, result.Length - 2);
			return result;
		}

		private static byte[] ReadIcc(IReaderContext context)
		{
			var result = ReadFile(context, SelectIccFile, ReadIccFile);
			if (Log.IsInfoEnabled)
			{
				Log.InfoFormat("ICC: {0}", result.ToHexString());
			}

			return result;
		}

		private static byte[] ReadIc(IReaderContext context)
		{
			var result = ReadFile(context, SelectIcFile, ReadIcFile);
			if (Log.IsInfoEnabled)
			{
				Log.InfoFormat("IC: {0}", result.ToHexString());
			}

			return result;
		}
	}
}
