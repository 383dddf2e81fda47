using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Tacho.CardReader.Service.Hubs;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Shared.Interfaces;

namespace Tacho.CardReader.Service
{
    /// <summary>
    /// Finds readers through every IReaderContextFactory and keeps a connected context for each. A reader
    /// whose context fails to connect, or has closed, is tried again on the next round; empty names and a
    /// factory whose discovery throws are skipped. It also tells the monitors (CardReportHub) of every card
    /// that changes or goes.
    /// </summary>
    public class CardReader : BackgroundService
    {
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);

        private readonly ConcurrentDictionary<string, IReaderContext> _contexts = new ConcurrentDictionary<string, IReaderContext>();
        private readonly ConcurrentDictionary<string, IReaderContext> _unconnected = new ConcurrentDictionary<string, IReaderContext>();
        private readonly CardRegistry _cardRegistry;
        private readonly IEnumerable<IReaderContextFactory> _factories;
        private readonly IHubContext<CardReportHub> _hubContext;
        private readonly ILogger<CardReader> _logger;
        private readonly Dictionary<Guid, CardStateModel> _reported = new Dictionary<Guid, CardStateModel>();

        public CardReader(IEnumerable<IReaderContextFactory> factories, CardRegistry cardRegistry,
            IHubContext<CardReportHub> hubContext, ILogger<CardReader> logger)
        {
            _factories = factories;
            _hubContext = hubContext;
            _logger = logger;
            _cardRegistry = cardRegistry;
            cardRegistry.OnStateChanged += CardRegistry_OnStateChanged;
        }

        /// <summary>
        /// The open context that registered its cards under this connection id, or null.
        /// </summary>
        public IReaderContext GetReaderContext(Guid connectionId)
        {
            return _contexts.Values.FirstOrDefault(c => c.ConnectionId == connectionId && c.IsOpen);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                foreach (var factory in _factories)
                    foreach (var reader in FindReaders(factory))
                        await ConnectReader(factory, reader, stoppingToken);
                await Task.Delay(RetryInterval, stoppingToken);
            }
        }

        private IEnumerable<string> FindReaders(IReaderContextFactory factory)
        {
            try
            {
                return factory.GetReaders().Where(r => !string.IsNullOrEmpty(r)).ToList();
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, $"{factory.GetType().Name} found no readers: {e.Message}");
                return Enumerable.Empty<string>();
            }
        }

        private async Task ConnectReader(IReaderContextFactory factory, string reader, CancellationToken stoppingToken)
        {
            if (_contexts.TryGetValue(reader, out var context) && context.IsOpen)
                return;
            try
            {
                if (context != null)
                {
                    // A context that has closed gives up its cards before a new one takes the reader.
                    _contexts.TryRemove(reader, out _);
                    context.Disconnect();
                    context.Dispose();
                }

                // A context whose connect failed is tried again, not replaced by a new one each round.
                if (!_unconnected.TryRemove(reader, out context))
                    context = factory.GetReaderContext(reader);
                if (await context.Connect(stoppingToken) == Guid.Empty)
                {
                    _unconnected[reader] = context;
                    return;
                }

                _contexts[reader] = context;
                _logger.LogInformation($"Reader {reader} connected ({context.ConnectionId})");
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Reader {reader}: {e.Message}");
            }
        }

        /// <summary>
        /// Cards are the slots that have an id: one that has changed since it was last reported goes out as
        /// OnCardStateChanged, one that has lost its id or its slot as OnCardRemoved.
        /// </summary>
        private void CardRegistry_OnStateChanged(object sender, IEnumerable<CardContainer> cards)
        {
            lock (_reported)
            {
                // The registry's cards now, not the event's list: events from several threads may come out of order.
                var current = _cardRegistry.GetCardListWithId().Select(c => CardReportHub.ToStateModel(c.Card)).ToList();
                foreach (var removed in _reported.Values.Where(r => current.All(c => c.Guid != r.Guid)).ToList())
                {
                    _reported.Remove(removed.Guid);
                    _hubContext.Clients.All.SendAsync("OnCardRemoved", removed);
                }

                foreach (var card in current.Where(c => !_reported.TryGetValue(c.Guid, out var r) || r.ModifiedAt != c.ModifiedAt))
                {
                    _reported[card.Guid] = card;
                    _hubContext.Clients.All.SendAsync("OnCardStateChanged", card);
                }
            }
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            await base.StopAsync(cancellationToken);
            foreach (var context in _contexts.Values)
            {
                context.Disconnect();
                context.Dispose();
            }
            _contexts.Clear();
            foreach (var context in _unconnected.Values)
                context.Dispose();
        }
    }
}
