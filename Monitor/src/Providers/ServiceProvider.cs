using Microsoft.AspNetCore.SignalR.Client;
using Monitor.Configuration;

namespace Monitor.Providers
{
    public class ServiceProvider
    {
        private readonly IServiceConfiguration _configuration;

        public ServiceProvider(IServiceConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// The connection to the Tacho service's card report hub; CardReaderService starts it.
        /// </summary>
        public HubConnection Create()
        {
            return new HubConnectionBuilder()
                   .WithUrl($"http://{_configuration.Ip}:{_configuration.Port}/cardReport")
                   .Build();
        }
    }
}
