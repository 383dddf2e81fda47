using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace Tacho.CardReader.Service
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        /// <summary>
        /// Settings come from appsettings.json beside the exe, then the environment and the command line.
        /// Kestrel serves Startup's hub on ServicePort of this machine.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureWebHostDefaults(web => web
                    .UseStartup<Startup>()
                    .ConfigureKestrel((context, kestrel) => kestrel.ListenLocalhost(int.Parse(context.Configuration["ServicePort"]))));
        }
    }
}
