/*
 * Converts between DateTime and the compact yyyyMMddTHHmmss text the service stores, using the
 * invariant culture so the machine's locale never changes the result.
 */
using System;
using System.Globalization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class TimeUtils
    {
        public static string FormatDateTime(DateTime dateTime)
        {
            return dateTime.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture);
        }

        public static DateTime ParseDateTime(string value, string[] formats)
        {
            // Surrounding spaces are trimmed; text that matches none of the formats throws
            // FormatException.
            return DateTime.ParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        /// <summary>Milliseconds since the Unix epoch, UTC.</summary>
        public static long UtcNowTimestamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
