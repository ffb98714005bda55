/*
 * Small validation and parsing helpers: URL and email checks, exact-format date parsing in the
 * invariant culture, and integer parsing with a fallback value.
 */
using ObdeNix.Common.Base;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
namespace ObdeNix.Common.Helpers {
    public static class Utils
    {
        /// <summary>
        /// Validate url string
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool IsUrl(string url)
        {
            // Relative strings such as "abc" also pass, so this accepts far more than web
            // addresses.
            return Uri.IsWellFormedUriString(url, UriKind.RelativeOrAbsolute);
        }

        /// <summary>
        /// Check string is a valid email
        /// </summary>
        /// <param name="email">email string</param>
        /// <returns></returns>
        public static bool IsEmail(string email)
        {
            // Empty or whitespace input counts as valid, so an optional email field passes.
            if (string.IsNullOrWhiteSpace(email)) return true;
            try
            {
                var m = new MailAddress(email);
                return m.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parse ddt string to datetime
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static DateTime ConvertStringToDateTime(string dateTime)
        {
            // Requires four-digit year, two-digit fields and 24-hour time. Throws FormatException
            // on any other layout and ArgumentNullException on null.
            return DateTime.ParseExact(dateTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Parse ddt string to datetime
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static bool ConvertStringToDateTime(string dateTime, out DateTime val)
        {
            // Uses the same format but returns false and DateTime.MinValue instead of throwing.
            return DateTime.TryParseExact(dateTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out val);
        }
        /// <summary>
        /// Parse ddt string to datetime
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static bool ConvertStringToDateTime(string dateTime, string format, out DateTime val)
        {
            return DateTime.TryParseExact(dateTime, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out val);
        }

        /// <summary>
        /// Parse integer number from string
        /// </summary>
        /// <param name="val">String value</param>
        /// <param name="defaultVal">Default value</param>
        /// <returns></returns>
        public static int ParseInt(string val, int defaultVal = -1)
        {
            if (string.IsNullOrEmpty(val))
            {
                return defaultVal;
            }

            // Trims before parsing, so " 42 " gives 42. Overflow and non-numbers return defaultVal
            // (-1 unless given), which cannot be told apart from a parsed -1.
            if (int.TryParse(val.Trim(), out int numVal))
            {
                return numVal;
            }

            return defaultVal;
        }
    }
}
