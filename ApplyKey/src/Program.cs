using System;
using ApplyKey.Configuration;

namespace ApplyKey
{
    internal static class Program
    {
        // Main entry point for the ApplyKey command line tool
        // Contacts a web service to acquire a license file
        // Updates the config files:
        // Writes the port number to all config files
        // Writes the id to the service config file
        // Writes key to watchdog monitor config file and service config file
        
        private static int Main(string[] args)
        {
            // Arguments and appsettings.json are both required. Argument errors are reported
            // before settings errors.
            var settings = SettingsProvider.CreateLaunchSettings(args, out var result);

            if (result != ResultCode.Ok)
            {
                return (int) result;
            }

            // The ResultCode becomes the process exit code, so every failure is a negative number.
            return (int)Run(settings);
        }

        private static ResultCode Run(LaunchSettings settings)
        {
            var keyBuffer = AcquireKeyBuffer(settings.KeyRequestUrl);

            // A null or empty download is treated as a failed acquisition before any parsing
            // happens.
            if (keyBuffer == null || keyBuffer.Length == 0)
            {
                return ResultCode.AcquireKeyFailed;
            }

            var key = ParseKey(keyBuffer, settings.PublicKey);

            if (key == null)
            {
                return ResultCode.KeyNotValid;
            }

            // Configuration files are only written after the signature has been verified.
            return UpdateKey(settings.MonitorConfigFile, settings.ServiceConfigFile, key);
        }

        private static Span<byte> AcquireKeyBuffer(string requestUrl)
        {
            var keyGenerator = new KeyGeneratorService(requestUrl);

            return keyGenerator.AcquireKey();
        }

        private static KeyModel ParseKey(Span<byte> keyBuffer, string publicKey)
        {
            var keyValidator = new KeyValidator(publicKey);
            
            return keyValidator.Parse(keyBuffer);
        }

        private static ResultCode UpdateKey(string monitorConfigFile, string serviceConfigFile, KeyModel key)
        {
            var applyKey = new ApplyKeyService(monitorConfigFile, serviceConfigFile);

            return applyKey.Save(key);
        }
    }
}
