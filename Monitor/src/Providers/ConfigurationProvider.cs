/*
 * Reads appsettings.json into the service endpoint settings: IP, port and key.
 */
using Microsoft.Extensions.Configuration;
using Monitor.Configuration;

namespace Monitor.Providers
{
    public class ConfigurationProvider
    {
        public IServiceConfiguration Create()
        {
            var config = new ConfigurationBuilder()
                         .AddJsonFile("appsettings.json")
                         .Build();

            // A missing ServiceIp or ServiceKey leaves null, but ServicePort must be present and
            // fit 0–65535: "5000" gives 5000, while "70000" throws OverflowException.
            return new ServiceConfiguration
                   {
                       Ip = config.GetSection("ServiceIp").Value,
                       Port = ushort.Parse(config.GetSection("ServicePort").Value),
                       Key = config.GetSection("ServiceKey").Value
                   };
        }
    }
}
