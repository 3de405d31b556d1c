/*
 * Provides a case-insensitive whole-string wildcard match for backslash-separated paths and a
 * string array to JSON array conversion.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StringUtilities
{
    internal static class StringExtensions
    {
        public static bool MatchesWildcard(
            this string value, string pattern)
        {
            // After escaping, * matches any run of non-backslash characters, so C:\Temp\*.exe
            // matches c:\temp\a.exe but not C:\Temp\sub\a.exe.
            var regexPattern =
                @"^" +
                Regex.Escape(pattern)
                    .Replace(
                        @"\\\\",
                        @"[\\\\\\\\]{2}")
                    .Replace(
                        @"\*",
                        @"[^\\\\]*") +
                @"$";
            return Regex.IsMatch(value, regexPattern, RegexOptions.IgnoreCase);
        }
        public static JArray ToJArray(
            this string[] values)
        {
            // Null and empty input both return a new empty JArray.
            if (values == null ||
                values.Length == 0)
            {
                return new JArray();
            }

            var array =
                new JArray();

            foreach (var item in values)
            {
                array.Add(item);
            }

            return array;
        }
    }
}
