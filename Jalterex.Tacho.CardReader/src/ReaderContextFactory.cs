/*
 * Builds IReaderContext objects whose T0/T1 choice comes from the "scard-protocol" app setting,
 * read once when the factory is constructed. Each Create gives a new wrapper that owns its own
 * ReaderContext, and every wrapper call forwards straight to it.
 */
using System;
using System.Configuration;
using PCSC;

namespace Jalterex.Tacho.CardReader
{
	internal sealed class ReaderContextFactory : IReaderContextFactory
	{
		private static ReaderContextFactory _default;
		private readonly SCardProtocol _protocol;

		/// <summary>
		/// Created on first access and reused afterwards.
		/// </summary>
		public static ReaderContextFactory Default => _default ??= new ReaderContextFactory();

		public ReaderContextFactory()
		{
			// Parsed ignoring case, so "t1" gives T1; a missing or unparsable value falls back to
			// Any, which makes connects try T0 and then T1.
			if (!Enum.TryParse(ConfigurationManager.AppSettings["scard-protocol"], true, out SCardProtocol protocol))
			{
				protocol = SCardProtocol.Any;
			}

			_protocol = protocol;
		}

		public IReaderContext Create(String name)
		{
			return new ReaderContextWrapper(name, _protocol);
		}

		private sealed class ReaderContextWrapper : IReaderContext
		{
			private readonly ReaderContext _context;

			public ReaderContextWrapper(String name, SCardProtocol protocol)
			{
				// A null name throws here, at creation, rather than at the first reader call.
				if (name == null)
				{
					throw new ArgumentNullException(nameof(name));
				}

				_context = new ReaderContext(name, protocol);
			}

			public SCardProtocol ActiveProtocol => _context.ActiveProtocol;

			public Boolean Establish(SCardScope scope = SCardScope.System) => _context.Establish(scope);

			public Boolean Connect() => _context.Connect();

			public Boolean Reconnect(SCardReaderDisposition disposition) => _context.Reconnect(disposition);

			public Boolean Disconnect(SCardReaderDisposition disposition = SCardReaderDisposition.Leave) => _context.Disconnect(disposition);

			public byte[] GetAtr() => _context.GetAtr();

			public Boolean IsCardInserted() => _context.IsCardInserted();

			public byte[] Transmit(byte[] apdu) => _context.Transmit(apdu);

			public void Dispose()
			{
				_context.Dispose();
			}
		}
	}
}
