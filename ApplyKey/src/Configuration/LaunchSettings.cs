/*
 * Read-only bundle of what a run needs: the two config paths and the public key and request URL.
 * The values are copied in the constructor, so later changes to the source objects do not reach
 * it.
 */
namespace ApplyKey.Configuration
{
    public class LaunchSettings
    {
        public LaunchSettings(Arguments arguments, ApplicationSettings applicationSettings)
        {
            MonitorConfigFile = arguments.MonitorConfigFile;
            ServiceConfigFile = arguments.ServiceConfigFile;
            PublicKey = applicationSettings.PublicKey;
            KeyRequestUrl = applicationSettings.KeyRequestUrl;
        }

        public string MonitorConfigFile { get; }
        public string ServiceConfigFile { get; }
        public string PublicKey { get; }
        public string KeyRequestUrl { get; }
    }
}
