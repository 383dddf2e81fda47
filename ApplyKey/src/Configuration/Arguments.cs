/*
 * Holds the monitor and service config file paths taken from the command line, after
 * SettingsProvider has checked that both files exist.
 */
namespace ApplyKey.Configuration
{
    public class Arguments
    {
        public Arguments(string monitorConfigFile, string serviceConfigFile)
        {
            MonitorConfigFile = monitorConfigFile;
            ServiceConfigFile = serviceConfigFile;
        }
        
        public string MonitorConfigFile { get; set; }
        public string ServiceConfigFile { get; set; }
    }
}
