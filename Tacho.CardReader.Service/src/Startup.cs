using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Tacho.CardReader.Client;
using Tacho.CardReader.Lisle;
using Tacho.CardReader.Pcsc;
using Tacho.CardReader.Service.Hubs;
using Tacho.CardReader.Shared;
using Tacho.CardReader.Shared.Interfaces;

namespace Tacho.CardReader.Service
{
    public class Startup
    {
        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSignalR();
            // Singletons share one instance for the app's lifetime, so every consumer sees the
            // same reader and card state.
            services.AddSingleton<CardReader>();
            services.AddSingleton<TachoClientService>();
            services.AddSingleton<TachoClient>();
            services.AddSingleton<CardRegistry>();
            services.AddSingleton<ReaderPacketObserver>();
            services.AddSingleton<CommandObserver>();
            services.AddSingleton<PnpDeviceFinder>();
            // The client and the reader discovery run for the host's lifetime.
            services.AddHostedService(provider => provider.GetRequiredService<TachoClientService>());
            services.AddHostedService(provider => provider.GetRequiredService<CardReader>());
            // Both factories stay registered: injecting IEnumerable<IReaderContextFactory> yields
            // each, while a single IReaderContextFactory resolves only the last one registered.
            services.AddTransient<IReaderContextFactory, PcscReaderContextFactory>();
            services.AddTransient<IReaderContextFactory, LisleReaderContextFactory>();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // UseRouting must run before UseEndpoints so the hub route can be matched.
            app.UseRouting();
            // Created here, so it listens to the server's reader commands from the start.
            app.ApplicationServices.GetRequiredService<ReaderPacketObserver>();

            app.UseEndpoints(routes =>
            {
                // Clients connect to this path for card events.
                routes.MapHub<CardReportHub>("/cardReport");
            });
        }
    }
}
