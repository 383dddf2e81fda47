/*
 * Yields the text inside the last parentheses of each WMI Plug and Play device whose ID starts
 * with one of the given prefixes. The iterator is lazy, so queries run only on enumeration, one
 * disposed searcher per prefix.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using NLog;

namespace Tacho.CardReader.Lisle
{
    public class PnpDeviceFinder
    {
        public IEnumerable<string> FindPnpDevices(IEnumerable<string> deviceIds)
        {
            foreach (var deviceId in deviceIds)
            {
                // Escaping single quotes keeps the ID from closing the WQL string literal early.
                var safeDeviceId = deviceId?.Replace("'", "\\'");
                var query = $"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '{safeDeviceId}%'";
                using (var serialPortSearcher = new ManagementObjectSearcher(@"root\CIMV2", query))
                {
                    foreach (var device in serialPortSearcher.Get().Cast<ManagementObject>())
                    {
                        var caption = device["Caption"].ToString();
                        var startIndex = caption.LastIndexOf('(');
                        var endIndex = caption.LastIndexOf(')');

                        // Captions lacking either parenthesis are skipped; "USB Serial Port
                        // (COM3)" gives start 16, end 21, yielding "COM3".
                        if (startIndex >= 0 && endIndex >= 0 && endIndex >= startIndex)
                        {
                            yield return caption.Substring(startIndex + 1, endIndex - startIndex - 1);
                        }
                    }
                }
            }
            
            yield break;
        }
    }
}
