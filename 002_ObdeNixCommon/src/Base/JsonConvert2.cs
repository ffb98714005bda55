/*
 * Wraps Newtonsoft.Json conversion in numbered variants that differ only in how they handle null
 * or blank input and exceptions. The unsuffixed pair returns empty or default on such input and
 * lets errors escape. The "2" pair swallows errors. "SerializeObject3" and "DeserializeObject4"
 * pass straight through to the library.
 */
using Newtonsoft.Json;
using System;

namespace ObdeNix.Common.Base
{
    public class JsonConvert2
    {
        /// <summary>
        /// Null gives an empty string instead of Json.NET's "null" text. Serialization errors reach
        /// the caller.
        /// </summary>
        public static string SerializeObject(object value)
        {
            try
            {
                if (value == null)
                {
                    return string.Empty;
                }

                return JsonConvert.SerializeObject(value);
            }
            catch (Exception exx)
            {
                throw exx;
            }
        }

        /// <summary>
        /// Any exception also yields an empty string, so callers cannot tell failure from null
        /// input.
        /// </summary>
        public static string SerializeObject2(object value)
        {
            try
            {
                if (value == null)
                {
                    return string.Empty;
                }

                return JsonConvert.SerializeObject(value);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// There is no null check or catch, so null serializes as "null".
        /// </summary>
        public static string SerializeObject3(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Null, empty or whitespace input gives default(T), such as null for classes or 0 for int.
        /// Malformed JSON throws.
        /// </summary>
        public static T DeserializeObject<T>(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return default(T);
                }

                return JsonConvert.DeserializeObject<T>(value);
            }
            catch (Exception exx)
            {
                throw exx;
            }
        }

        /// <summary>
        /// Returns default(T) for blank input and for parse failures alike.
        /// </summary>
        public static T DeserializeObject2<T>(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return default(T);
                }

                return JsonConvert.DeserializeObject<T>(value);
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// The untyped parse returns a Json.NET token for objects and arrays. It returns null on
        /// blank input or failure.
        /// </summary>
        public static object DeserializeObject3(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Input goes straight to Json.NET, so blank-input handling is the library's and errors are
        /// not caught.
        /// </summary>
        public static T DeserializeObject4<T>(string value)
        {

            return JsonConvert.DeserializeObject<T>(value);

        }
    }
}
