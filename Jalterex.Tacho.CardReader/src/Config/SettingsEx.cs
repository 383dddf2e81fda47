using System;
using System.Collections.Specialized;
using System.Globalization;

namespace Jalterex.Tacho.CardReader.Config
{
    public static class SettingsEx
    {
        public static string GetString(this NameValueCollection settings, string key)
        {
            var x = settings[key];
            // Blank or whitespace-only values count as missing, so every getter below returns null
            // for them.
            return string.IsNullOrWhiteSpace(x) ? null : x;
        }

        public static Guid? GetGuid(this NameValueCollection settings, string key)
        {
            var x = settings.GetString(key);

            if (x == null)
            {
                return null;
            }

            return Guid.TryParse(x, out var guid) ? guid : (Guid?)null;
        }

        public static TimeSpan? GetTimeSpan(this NameValueCollection settings, string key)
        {
            var x = settings.GetString(key);

            if (x == null)
            {
                return null;
            }

            // A plain integer such as "90000" is read as milliseconds, giving 90 seconds; other
            // forms like "00:02:00" are parsed below in invariant culture.
            if (int.TryParse(x, out var milliseconds))
            {
                return TimeSpan.FromMilliseconds(milliseconds);
            }

            if (TimeSpan.TryParse(x, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            return null;
        }

        public static byte[] GetBytesBase64(this NameValueCollection settings, string key)
        {
            var x = settings.GetString(key);

            if (x == null)
            {
                return null;
            }

            // Malformed Base64 returns null instead of throwing, so callers treat it the same as a
            // missing setting.
            try
            {
                return Convert.FromBase64String(x);
            }
            catch
            {
                return null;
            }
        }
    }
}
