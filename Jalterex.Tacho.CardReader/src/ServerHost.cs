/*
 * Hosts the card reader service: Start and Stop log before and after they call the matching
 * service method. Both report true, so a failure reaches the caller only as an exception thrown by
 * the service.
 */
namespace Jalterex.Tacho.CardReader
{
    using Logging;

    public class ServerHost : IServerHost
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ServerHost));

        private readonly ICardReaderService _cardReaderService;

        public ServerHost(ICardReaderService cardReaderService)
        {
            _cardReaderService = cardReaderService;
        }

        public bool Start()
        {
            // The level check skips building and writing the message when info logging is turned
            // off.
            if (Log.IsInfoEnabled)
            {
                Log.Info("Identifier Reader Server starting ...");
            }

            _cardReaderService.Start();

            if (Log.IsInfoEnabled)
            {
                Log.Info("Identifier Reader Server started");
            }

            // Returning true here does not confirm the service state; any failure has already been
            // thrown from Start.
            return true;
        }

        public bool Stop()
        {
            if (Log.IsInfoEnabled)
            {
                Log.Info("Identifier Reader Server stopping ...");
            }

            _cardReaderService.Stop();

            if (Log.IsInfoEnabled)
            {
                Log.Info("Identifier Reader Server stopped");
            }

            return true;
        }
    }
}
