using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Tacho.CardReader.Client;
using Tacho.CardReader.Remoting.Protocol;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Shared.Interfaces;

namespace Tacho.CardReader.Service
{
    /// <summary>
    /// Answers the reader commands that MessageHandler hands on, through TachoClient: Connected with the ATR
    /// of the card that the company and IMEI hold, TransferData with the card's answer to the APDU. Without
    /// such a card on an open reader, or without an answer, the reply carries an error.
    /// </summary>
    public class ReaderPacketObserver
    {
        private readonly CardReader _cardReader;
        private readonly CardRegistry _cardRegistry;
        private readonly ILogger<ReaderPacketObserver> _logger;
        private readonly TachoClient _tachoClient;

        public ReaderPacketObserver(CommandObserver commandObserver, CardRegistry cardRegistry, CardReader cardReader,
            TachoClient tachoClient, ILogger<ReaderPacketObserver> logger)
        {
            _cardRegistry = cardRegistry;
            _cardReader = cardReader;
            _tachoClient = tachoClient;
            _logger = logger;
            commandObserver.OnCommand += CommandObserver_OnCommand;
        }

        /// <summary>
        /// async void: it runs on the channel's thread until the reader is asked, so every exception is caught here.
        /// </summary>
        private async void CommandObserver_OnCommand(ReaderCommand command, Packet packet)
        {
            try
            {
                switch (packet)
                {
                    case Connect connect when command == ReaderCommand.Connected:
                        var atr = await Read(connect.CompanyId, connect.Imei, (context, address) => context.GetAttribute(address));
                        await _tachoClient.SendAsync(new Connected
                        {
                            CompanyId = connect.CompanyId,
                            Imei = connect.Imei,
                            Atr = atr,
                            Error = atr == null ? ConnectError.NoCard : atr.Length == 0 ? ConnectError.Unknown : ConnectError.Success
                        });
                        break;
                    case Transmit transmit when command == ReaderCommand.TransferData:
                        var response = await Read(transmit.CompanyId, transmit.Imei, (context, address) => context.Transmit(address, transmit.Apdu));
                        await _tachoClient.SendAsync(new TransmitResponse
                        {
                            CompanyId = transmit.CompanyId,
                            Imei = transmit.Imei,
                            Request = transmit.Apdu,
                            Response = response,
                            Error = response == null || response.Length == 0 ? TransmitError.Unknown : TransmitError.Success
                        });
                        break;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
            }
        }

        /// <summary>
        /// Null when the company and IMEI hold no card on an open reader; empty when the reader fails.
        /// </summary>
        private async Task<byte[]> Read(int companyId, ulong imei, Func<IReaderContext, byte, Task<byte[]>> read)
        {
            var container = _cardRegistry.GetConnectedCard(companyId, imei);
            var context = container == null ? null : _cardReader.GetReaderContext(container.ConnectionId);
            if (context == null)
                return null;
            try
            {
                return await read(context, container.Card.Address) ?? Array.Empty<byte>();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"[{context.ConnectionId}] {e.Message}");
                return Array.Empty<byte>();
            }
        }
    }
}
