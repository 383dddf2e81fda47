/*
 * Acts on packets decoded from the server by dispatching on their runtime type to the card
 * registry and the command observer. Connect and Transmit are forwarded to the observer, Connect
 * only when the registry accepts its company and IMEI. Release and UpdateCardCompany change the
 * registry directly, and any other packet is only logged.
 */
using System;
using DotNetty.Transport.Channels;
using NLog;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Remoting.Protocol;

namespace Tacho.CardReader.Client
{
    public class MessageHandler : SimpleChannelInboundHandler<Packet>
    {
        private readonly CardRegistry _cardRegistry;
        private readonly CommandObserver _commandObserver;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public MessageHandler(CardRegistry cardRegistry, CommandObserver commandObserver)
        {
            _cardRegistry = cardRegistry;
            _commandObserver = commandObserver;
        }

        protected override void ChannelRead0(IChannelHandlerContext ctx, Packet packet)
        {
            _logger.Info(packet.ToString());
            switch (packet)
            {
                case Connect connect:
                    OnConnect(ctx, connect);
                    break;
                case Transmit transmit:
                    OnTransmit(ctx, transmit);
                    break;
                case Release release:
                    OnRelease(ctx, release);
                    break;
                case UpdateCardCompany updateCardCompany:
                    OnUpdateCompany(ctx, updateCardCompany);
                    break;
            }
        }

        private void OnUpdateCompany(IChannelHandlerContext ctx, UpdateCardCompany updateCardCompany)
        {
            // Each identifier byte array becomes uppercase hex with the dashes from
            // BitConverter.ToString removed. For example, {0x0A, 0xFF} gives "0A-FF" and then
            // "0AFF".
            foreach (var item in updateCardCompany.Items)
                _cardRegistry.SetCompanyId(BitConverter.ToString(item.Identifier).Replace("-", ""), item.CompanyId);
        }

        private void OnRelease(IChannelHandlerContext ctx, Release release)
        {
            _cardRegistry.ReleaseImei(release.CompanyId, release.Imei);
        }

        private void OnTransmit(IChannelHandlerContext ctx, Transmit transmit)
        {
            // Transmit packets are handed to the observer unchanged as TransferData commands.
            _commandObserver.Notify(ReaderCommand.TransferData, transmit);
        }

        private void OnConnect(IChannelHandlerContext ctx, Connect connect)
        {
            if (!_cardRegistry.TryConnect(connect.CompanyId, connect.Imei))
            {
                // A failed TryConnect is answered with NoCard, echoing the company and IMEI,
                // and the observer is not notified.
                ctx.WriteAndFlushAsync(new Connected
                {
                    Error = ConnectError.NoCard,
                    CompanyId = connect.CompanyId,
                    Imei = connect.Imei
                });
                return;
            }

            // The observer receives the original Connect packet together with the Connected
            // command.
            _commandObserver.Notify(ReaderCommand.Connected, connect);
        }

        /// <summary>
        /// Exceptions are only logged here; the channel is not closed.
        /// </summary>
        public override void ExceptionCaught(IChannelHandlerContext context, System.Exception exception)
        {
            _logger.Error(exception, $"Channel[{context.Channel.Id}] {exception.Message}");
        }
    }
}
