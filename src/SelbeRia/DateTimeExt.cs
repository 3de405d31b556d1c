using System;
using System.Globalization;

namespace SelbeRia
{
    public static class DateTimeExt
    {
        /// <summary>
        /// Formats a UTC time as yyyy-MM-ddTHH:mm:ss.fffZ, which DateTime.Parse and a JToken cast
        /// read back.
        /// </summary>
        public static string ToJSONTime(DateTime time)
        {
            return time.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
