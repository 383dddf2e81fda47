/*
 * Typed readers for application settings. Each one first turns a missing, empty or whitespace-only
 * value into null through GetString and then parses it. When parsing fails it returns null rather
 * than throwing, so the caller decides whether the setting is required or gets a default.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;

namespace Jalterex.Tacho.CardReader.Config
{
    public static class SettingsEx
    {
        /// <summary>
        /// The indexer returns null for an absent key, and whitespace-only text is mapped to null
        /// too, so every parser treats both as unset.
        /// </summary>
        public static string GetString(this NameValueCollection settings, string key)
        {
            var text = settings[key];
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        public static Guid? GetGuid(this NameValueCollection settings, string key)
        {
            var text = settings.GetString(key);

            if (text == null)
            {
                return null;
            }

            // Text that is not a valid GUID also yields null, so it looks the same to the caller
            // as an absent setting.
            return Guid.TryParse(text, out var guid) ? guid : (Guid?)null;
        }

        public static TimeSpan? GetTimeSpan(this NameValueCollection settings, string key)
        {
            var text = settings.GetString(key);

            if (text == null)
            {
                return null;
            }

            // A plain integer such as "90000" is read as milliseconds, giving 90 seconds; other
            // forms like "00:02:00" are parsed below in invariant culture.
            if (int.TryParse(text, out var milliseconds))
            {
                return TimeSpan.FromMilliseconds(milliseconds);
            }

            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            return null;
        }

        public static byte[] GetBytesBase64(this NameValueCollection settings, string key)
        {
            var text = settings.GetString(key);

            if (text == null)
            {
                return null;
            }

            // Malformed base64 throws FormatException, which the catch turns into null, so a
            // corrupt key reads the same as a missing one.
            try
            {
                return Convert.FromBase64String(text);
            }
            catch
            {
                return null;
            }
        }
    }
}
