/*
 * Builds LaunchSettings from the command line and from the appsettings.json file beside the
 * running assembly. Each of the two parse steps stores its result in a static field, and
 * CreateLaunchSettings combines them. These fields are only meaningful once both steps report Ok.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace ApplyKey.Configuration
{
    public class SettingsProvider
    {
        private static Arguments _arguments;
        private static ApplicationSettings _applicationSettings;
        
        public static LaunchSettings CreateLaunchSettings(string[] args, out ResultCode result)
        {
            result = ResultCode.Ok;

            // Both steps run before either result is checked, so when both fail, the argument
            // error is the one reported.
            var argumentsParseResult = ParseAndValidateArguments(args);
            var configurationParseResult = GetConfigParameters();

            if (argumentsParseResult != ResultCode.Ok)
            {
                result = argumentsParseResult;
                
                return null;
            }
            
            if (configurationParseResult != ResultCode.Ok)
            {
                result = configurationParseResult;
                
                return null;
            }

            return new LaunchSettings(_arguments, _applicationSettings);
        }

        private static ResultCode ParseAndValidateArguments(IReadOnlyCollection<string> arguments)
        {
            try
            {
                // Takes the first argument that contains "Monitor" as a case-sensitive substring,
                // e.g. "cfg/Monitor.json". When none matches, or args is null, the exception
                // becomes InvalidArguments.
                var monitorConfigFile = arguments.First(item => item.Contains("Monitor"));
                
                if (!File.Exists(monitorConfigFile))
                {
                    return ResultCode.MissingMonitorConfigFile;
                }

                // Chosen the same way using "Service", so an argument containing both words would
                // be picked for both roles.
                var serviceConfigFile = arguments.First(item => item.Contains("Service"));

                if (!File.Exists(serviceConfigFile))
                {
                    return ResultCode.MissingServiceConfigFile;
                }

                _arguments = new Arguments(monitorConfigFile, serviceConfigFile);

                return ResultCode.Ok;
            }
            catch (Exception)
            {
                return ResultCode.InvalidArguments;
            }
        }

        private static ResultCode GetConfigParameters()
        {
            var location = Assembly.GetExecutingAssembly().Location;
            var directory = Path.GetDirectoryName(location);
            // The path is resolved against the assembly's own directory, not the current working
            // directory.
            var file = Path.Combine(directory, "appsettings.json");

            var configuration = JObject.Parse(File.ReadAllText(file));

            var publicKey = (string)configuration["publicKey"];
            var keyRequestUrl = (string)configuration["keyRequestUrl"];
            
            // Both values must be present and non-empty; a missing property casts to null and
            // fails this check.
            if (string.IsNullOrEmpty(publicKey) || string.IsNullOrEmpty(keyRequestUrl))
            {
                return ResultCode.InvalidConfigFile;
            }

            _applicationSettings = new ApplicationSettings(keyRequestUrl, publicKey);

            return ResultCode.Ok;
        }
    }
}
