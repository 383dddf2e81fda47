/*
 * Hosted service that keeps the client connected and reports the cards in the registry to the
 * server as Status packets. A 30-second timer reconnects when needed and sends the full card list.
 * Each registry state change sends the changed containers at once and restarts that timer.
 * ExecuteAsync does no work, so everything runs from these two callbacks, and on shutdown an empty
 * Status is sent.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Shared.Extensions;
using Tacho.CardReader.Remoting.Protocol;
using Timer = System.Timers.Timer;

namespace Tacho.CardReader.Client
{
    public class TachoClientService : BackgroundService
    {
        private readonly CardRegistry _cardRegistry;
        private readonly IConfiguration _configuration;
        private readonly ILogger<TachoClientService> _logger;
        private readonly TachoClient _tachoClient;
        private readonly Timer _timer;

        public TachoClientService(
            IConfiguration configuration,
            ILogger<TachoClientService> logger,
            TachoClient tachoClient,
            CardRegistry cardRegistry)
        {
            _configuration = configuration;
            _logger = logger;
            _tachoClient = tachoClient;
            _cardRegistry = cardRegistry;
            _cardRegistry.OnStateChanged += CardRegistry_OnStateChanged;
            // The timer is enabled on creation, so ticks can begin before StartAsync runs.
            _timer = new Timer(30 * 1000)
            {
                AutoReset = true,
                Enabled = true
            };
            _timer.Elapsed += Timer_Elapsed;
        }

        private async void CardRegistry_OnStateChanged(object sender, System.Collections.Generic.IEnumerable<CardContainer> e)
        {
            try
            {
                var status = GetStatus(e);
                // This path checks only IsOpen, while the periodic path also requires IsWritable.
                if (_tachoClient.IsOpen)
                    await _tachoClient.SendAsync(status);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }
            finally
            {
                // Reset timer
                _timer.Stop();
                // Stopping and then starting restarts the 30 s interval, so the next periodic send
                // comes 30 s after the last change-driven one.
                _timer.Start();
            }
        }

        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                await OpenConnection();
                var status = GetStatus(_cardRegistry.GetCardListWithId());
                if (_tachoClient.IsOpen && _tachoClient.IsWritable)
                    await _tachoClient.SendAsync(status);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }
        }

        private Packet GetStatus(System.Collections.Generic.IEnumerable<CardContainer> cardContainers)
        {
            // Containers whose card has no Id are left out. For example, three containers with one
            // empty Id give two entries.
            var entries = cardContainers
                .Where(c => !string.IsNullOrEmpty(c.Card.Id))
                .Select(c => c.GetCardEntry());
            return new Status {Entries = entries.ToArray(), Version = GetType().Assembly.GetName().Version.ToString()};
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            // The host waits on this task, so startup lasts until the first connection attempt
            // finishes. Its errors are logged, not rethrown.
            return Task.Run(async () =>
            {
                try
                {
                    await OpenConnection();
                    _timer.Start();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, e.Message);
                }
            }, cancellationToken);
        }

        private async Task OpenConnection()
        {
            if (_tachoClient.IsOpen) return;
            var address = await GetIpAddress();
            // The port is parsed before the address is checked, so a missing or non-numeric
            // ServerPort throws before the host error. Callers log either one.
            var port = int.Parse(_configuration.GetSection("ServerPort").Value);
            if (address == null) throw new UriFormatException("Server host address is not valid");
            await _tachoClient.ConnectAsync(address, port);
        }

        private async Task<IPAddress> GetIpAddress()
        {
            var host = _configuration.GetSection("ServerHost").Value;
            var type = Uri.CheckHostName(host);
            // A DNS name resolves to the first address returned and an IPv4 literal is parsed
            // directly. Any other form, including an IPv6 literal, gives null.
            switch (type)
            {
                case UriHostNameType.Dns:
                    return (await Dns.GetHostEntryAsync(host)).AddressList.First();
                case UriHostNameType.IPv4:
                    return IPAddress.Parse(host);
                default:
                    return null;
            }
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            return Task.CompletedTask;
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Unsubscribing and stopping the timer first keeps new callbacks from sending a
                // full status after the empty one.
                _cardRegistry.OnStateChanged -= CardRegistry_OnStateChanged;
                _timer.Stop();
                // Sends a Status with no entries as the last report before base.StopAsync runs.
                await _tachoClient.SendAsync(new Status {Entries = new Status.Entry[0], Version = GetType().Assembly.GetName().Version.ToString()});
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error appeared on stopping");
            }
            finally
            {
                await base.StopAsync(cancellationToken);
            }
        }
    }
}
