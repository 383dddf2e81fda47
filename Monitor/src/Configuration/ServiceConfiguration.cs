/*
 * Plain settable implementation of IServiceConfiguration's address, port and key.
 */
namespace Monitor.Configuration
{
    public class ServiceConfiguration : IServiceConfiguration
    {
        public string Ip { get; set; }

        public ushort Port { get; set; }

        public string Key { get; set; }
    }
}
