/*
 * Holds the key request URL and the Base64 public key read from appsettings.json; SettingsProvider
 * fills it and LaunchSettings copies it.
 */
namespace ApplyKey.Configuration
{
    public class ApplicationSettings
    {
        public ApplicationSettings(string keyRequestUrl, string publicKey)
        {
            KeyRequestUrl = keyRequestUrl;
            PublicKey = publicKey;
        }

        public string KeyRequestUrl { get; set; }
        public string PublicKey { get; set; }
    }
}
