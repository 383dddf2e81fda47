/*
 * Lazily builds and owns a PC/SC context and a reader bound to it, for derived classes that drive
 * one named reader in shared mode. A creation failure is logged and gives null, and because the
 * null is not stored, the next property access tries again. Dispose releases both objects.
 */
using System;
using System.Threading;
using Jalterex.Logging;
using PCSC;

namespace Jalterex.Tacho.CardReader
{
	internal abstract class BaseReaderContext : IDisposable
	{
		private ISCardContext _context;
		private ISCardReader _reader;
		private ILog _log;

		protected BaseReaderContext(string name, SCardProtocol protocol)
		{
			Name = name;
			Protocol = protocol;
		}

		protected string Name { get; }

		protected SCardShareMode Mode => SCardShareMode.Shared;

		protected SCardProtocol Protocol { get; }

		protected ILog Log => _log ??= LogManager.GetLogger(GetType());

		protected ISCardContext Context => _context ??= CreateContext();

		/// <summary>
		/// The first access to Reader also creates Context, since CreateReader builds on it; a null
		/// context makes the reader null too.
		/// </summary>
		protected ISCardReader Reader => _reader ??= CreateReader();

		/// <summary>
		/// Reads the field rather than Reader, so it never creates a reader; before one exists it
		/// gives the default protocol value.
		/// </summary>
		public SCardProtocol ActiveProtocol => _reader?.ActiveProtocol ?? default;

		private ISCardContext CreateContext()
		{
			try
			{
				return new SCardContext();
			}
			catch (Exception ex)
			{
				if (Log.IsErrorEnabled)
				{
					Log.Error(nameof(CreateContext) + "()", ex);
				}

				return null;
			}
		}

		private ISCardReader CreateReader()
		{
			ISCardContext context = Context;
			if (context == null)
			{
				if (Log.IsWarnEnabled)
				{
					Log.Warn("Context has not been created.");
				}

				return null;
			}

			try
			{
				return new SCardReader(context);
			}
			catch (Exception ex)
			{
				if (Log.IsErrorEnabled)
				{
					Log.Error(nameof(CreateReader) + "()", ex);
				}

				return null;
			}
		}

		public void Dispose()
		{
			// Each field is swapped to null before disposal, so a second Dispose finds nothing to
			// release. The reader goes first, then the context it was built on, and errors from
			// either are logged, not thrown.
			ISCardReader reader = Interlocked.Exchange(ref _reader, null);
			ISCardContext context = Interlocked.Exchange(ref _context, null);

			if (reader != null)
			{
				try
				{
					reader.Dispose();
				}
				catch (Exception reader_ex)
				{
					if (Log.IsErrorEnabled)
					{
						Log.Error("While disposing reader: ", reader_ex);
					}
				}
			}

			if (context != null)
			{
				try
				{
					context.Dispose();
				}
				catch (Exception context_ex)
				{
					if (Log.IsErrorEnabled)
					{
						Log.Error("While disposing context: ", context_ex);
					}
				}
			}
		}
	}
}
