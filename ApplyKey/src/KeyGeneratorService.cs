using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace ApplyKey
{
    /// <summary>
    /// Downloads the raw licence bytes from the configured URL.
    /// </summary>
    public class KeyGeneratorService
    {
        private readonly string _requestUrl;

        public KeyGeneratorService(string requestUrl)
        {
            _requestUrl = requestUrl;
        }

        /// <summary>
        /// Returns the whole response body. An empty body gives an empty span, which Run reports as
        /// AcquireKeyFailed. Network errors are thrown to the caller.
        /// </summary>
        public Span<byte> AcquireKey()
        {
            // dotnet prevents default User Agent strings from being transmitted to the outside world
            // this lets dotnet programs behave as if they were "browser", effectively blocking out traffic
            // which we intentionally want to avoid

            var webRequest = (HttpWebRequest) WebRequest.Create(_requestUrl);
            // Sends a user agent built as assembly name, slash, version.
            webRequest.UserAgent = GetUserAgent();

            var webResponse = webRequest.GetResponse();
            var responseStream = webResponse.GetResponseStream();
            
            var memoryStream = new MemoryStream();
            
            responseStream?.CopyTo(memoryStream);
            
            var localBuffer = memoryStream.ToArray();

            memoryStream.Dispose();
            responseStream?.Dispose();
            
            webResponse.Close();

            return localBuffer;
        }

        private static string GetUserAgent()
        {
            var assemblyInfo = Assembly.GetExecutingAssembly().GetName();

            return assemblyInfo.Name + "/" + assemblyInfo.Version;
        }
    }
}
