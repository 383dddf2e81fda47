/*
 * Writes a validated key into two JSON config files that share one local port. Save first looks
 * for a free loopback TCP port, then updates the monitor file and after it the service file, both
 * through one ConfigurationManager. That manager holds only the document from its latest Load and
 * clears it on Write, so the two updates must run one after the other. If no port is free, neither
 * file is touched.
 */
using static System.Convert;
using System.Net;
using System.Net.Sockets;
using ApplyKey.Configuration;

namespace ApplyKey
{
    public class ApplyKeyService
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly string _monitorConfigPath;
        private readonly string _serviceConfigPath;

        public ApplyKeyService(string monitorConfigPath, string serviceConfigPath)
        {
            _serviceConfigPath = serviceConfigPath;
            _monitorConfigPath = monitorConfigPath;
            _configurationManager = new ConfigurationManager();
        }

        public ResultCode Save(KeyModel keyModel)
        {
            var port = FindOpenPort();

            if (port < 0)
            {
                return ResultCode.FreePortNotFound;
            }
            
            UpdateMonitorConfig(_monitorConfigPath, port, keyModel);
            UpdateServiceConfig(_serviceConfigPath, port, keyModel);

            return ResultCode.Ok;
        }

        private void UpdateMonitorConfig(string monitorConfigPath, int port, KeyModel keyModel)
        {
            _configurationManager.Load(monitorConfigPath);

            // The same port goes to both files so the monitor and the service agree on it. The key
            // is stored as Base64 text.
            _configurationManager["ServicePort"] = port.ToString();
            _configurationManager["ServiceKey"] = ToBase64String(keyModel.Key);

            _configurationManager.Write(monitorConfigPath);
        }

        private void UpdateServiceConfig(string serviceConfigPath, int port, KeyModel keyModel)
        {
            _configurationManager.Load(serviceConfigPath);

            _configurationManager["ServicePort"] = port.ToString();
            // Format "D" gives 32 hex digits in hyphen-separated groups, without braces.
            _configurationManager["Identity"] = keyModel.Identity.ToString("D");
            _configurationManager["Key"] = ToBase64String(keyModel.Key);

            _configurationManager.Write(serviceConfigPath);
        }

        private static int FindOpenPort()
        {
            // Tries ports 30000 to 30999 and returns the first one that a loopback TCP bind
            // accepts. A failed bind moves on to the next port, and -1 comes back when all
            // thousand fail.
            for (var i = 30000;  i < 31000; ++i)
            {
                try 
                {
                    //Try to Bind to the IPEndPoint
                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.Bind(new IPEndPoint(IPAddress.Loopback, i));
                    
                    return i;
                }
                catch
                {
                    //Port is in use, try next
                }
            }

            //No port found
            return -1;
        }
    }
}
