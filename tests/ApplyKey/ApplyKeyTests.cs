/*
 * Runs ApplyKey against temporary Monitor and Service appsettings.json files. The first test goes
 * through the program's entry point while a local licence server refuses it, and expects the
 * AcquireKeyFailed exit code with both files untouched. The second test calls ApplyKeyService.Save
 * directly and checks which settings land in which file, and that other settings survive.
 */
using System;
using System.IO;
using ApplyKey;
using LicenceServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ApplyKeyTests
    {
        /// <summary>
        /// Builds directory/name/appsettings.json and creates the folder first, so that two calls
        /// with different names give separate files under one temporary directory.
        /// </summary>
        private static string WriteConfig(string directory, string name, string json)
        {
            var path = Path.Combine(directory, name, "appsettings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json);
            return path;
        }

        [Fact]
        public void ProgramEndsWithAcquireKeyFailedAndLeavesBothFilesWhenTheLicenceServerRefuses()
        {
            var directory = Directory.CreateTempSubdirectory().FullName;
            const string json = "{ \"ServicePort\": \"\" }";
            var monitor = WriteConfig(directory, "Monitor", json);
            var service = WriteConfig(directory, "Service", json);
            // The shipped appsettings.json beside ApplyKey.dll names the licence server.
            var program = typeof(ResultCode).Assembly;
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(program.Location), "appsettings.json")));
            var url = new Uri((string)settings["keyRequestUrl"]);

            Assert.True(url.IsLoopback);
            using (new RefusingLicenceServer(url.GetLeftPart(UriPartial.Authority) + "/"))
            {
                // The entry point gets a single string[] argument holding the Monitor path, then
                // the Service path. Its int result comes back boxed as object.
                var exitCode = program.EntryPoint.Invoke(null, new object[] { new[] { monitor, service } });

                Assert.Equal((int)ResultCode.AcquireKeyFailed, exitCode);
            }
            // Comparing against the original text confirms that neither file was rewritten when
            // the key could not be acquired.
            Assert.Equal(json, File.ReadAllText(monitor));
            Assert.Equal(json, File.ReadAllText(service));
        }

        [Fact]
        public void SaveWritesPortAndKeyIntoTheMonitorFileAndPortIdentityAndKeyIntoTheServiceFile()
        {
            var directory = Directory.CreateTempSubdirectory().FullName;
            var monitor = WriteConfig(directory, "Monitor", "{ \"Other\": \"kept\" }");
            var service = WriteConfig(directory, "Service", "{ \"Key\": \"old\" }");
            var identity = Guid.NewGuid();
            var key = new byte[] { 1, 2, 3, 250 };

            // Save allocates a port and writes it to both files; the test only fixes its range.
            Assert.Equal(ResultCode.Ok, new ApplyKeyService(monitor, service).Save(new KeyModel(identity, key)));

            var monitorJson = JObject.Parse(File.ReadAllText(monitor));
            var serviceJson = JObject.Parse(File.ReadAllText(service));
            var port = int.Parse((string)monitorJson["ServicePort"]);
            Assert.InRange(port, 30000, 30999);
            // The key bytes 1, 2, 3, 250 encode in Base64 as "AQID+g==". The Monitor file stores
            // the key as ServiceKey and keeps its unrelated "Other" setting.
            Assert.Equal("AQID+g==", (string)monitorJson["ServiceKey"]);
            Assert.Equal("kept", (string)monitorJson["Other"]);
            Assert.Equal(port.ToString(), (string)serviceJson["ServicePort"]);
            // The Service file gets the identity in "D" form, with hyphens, and its old Key value
            // is replaced. No ServiceKey entry is added to it.
            Assert.Equal(identity.ToString("D"), (string)serviceJson["Identity"]);
            Assert.Equal("AQID+g==", (string)serviceJson["Key"]);
            Assert.Null(serviceJson["ServiceKey"]);
        }
    }
}
