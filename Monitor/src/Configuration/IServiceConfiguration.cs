namespace Monitor.Configuration
{
    /// <summary>
    /// Where the Tacho service's hub listens (ServiceIp and ServicePort in appsettings.json), and
    /// the ServiceKey that ApplyKey writes there.
    /// </summary>
    public interface IServiceConfiguration
    {
        string Ip { get; }

        ushort Port { get; }

        string Key { get; }
    }
}
