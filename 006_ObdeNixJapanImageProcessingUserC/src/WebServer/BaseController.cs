/*
 * Turns an HttpListener request into name-to-value maps. GetRequestData merges a POSTed JSON
 * object or multipart form with the query string, and reaches multipart fields by calling
 * GetFilesData itself. GetFilesData copies the whole body into memory and splits it into raw byte
 * parts, using the private byte search to find each boundary. Both methods read the input stream
 * to its end, so a handler may use only one of them per request. Where the body and the query
 * string share a key, the body's value wins.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ObdeNix.Japan.ImageProcessing.UserControls.WebServer
{
    /// <summary>
    /// Reads what a request carries. The body can be read once, so a handler calls one of the two.
    /// </summary>
    public class BaseController
    {
        /// <summary>
        /// The JSON body's fields or the multipart form's parts (as UTF-8 text), then the query
        /// string's values for keys the body does not have.
        /// </summary>
        public Dictionary<string, string> GetRequestData(HttpListenerContext context)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            HttpListenerRequest request = context.Request;
            if (request.HttpMethod == "POST" && request.ContentType != null)
            {
                if (request.ContentType.StartsWith("multipart/form-data"))
                {
                    foreach (KeyValuePair<string, byte[]> part in GetFilesData(context))
                    {
                        // Every multipart part is decoded as UTF-8 text, so the bytes of a binary
                        // file field come out garbled here; read those parts through GetFilesData
                        // instead.
                        result[part.Key] = Encoding.UTF8.GetString(part.Value);
                    }
                }
                else if (request.ContentType.StartsWith("application/json"))
                {
                    string text;
                    using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        text = reader.ReadToEnd();
                    }
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // The body must be a single JSON object whose values can be read as
                        // strings; a nested object or array makes Newtonsoft throw.
                        foreach (KeyValuePair<string, string> item in JsonConvert.DeserializeObject<Dictionary<string, string>>(text))
                        {
                            result[item.Key] = item.Value;
                        }
                    }
                }
            }

            foreach (string key in request.QueryString.AllKeys)
            {
                // A query item without "=", such as "?flag", is listed under a null key, so it is
                // skipped; keys the body already filled are not overwritten.
                if (key != null && !result.ContainsKey(key))
                {
                    result.Add(key, request.QueryString[key]);
                }
            }
            return result;
        }

        /// <summary>
        /// The parts of a POSTed multipart/form-data body by field name; empty for any other request.
        /// </summary>
        public Dictionary<string, byte[]> GetFilesData(HttpListenerContext context)
        {
            Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
            string contentType = context.Request.ContentType;
            int at = contentType == null ? -1 : contentType.IndexOf("boundary=");
            if (at < 0 || context.Request.HttpMethod != "POST" || !contentType.StartsWith("multipart/form-data"))
            {
                return result;
            }

            // Nine characters are skipped, the length of "boundary="; for example, boundary="abc";
            // charset=x gives the search bytes "--abc".
            byte[] boundary = Encoding.ASCII.GetBytes("--" + contentType.Substring(at + 9).Split(';')[0].Trim().Trim('"'));
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }

            int start = IndexOf(body, boundary, 0);
            while (start >= 0)
            {
                // The +2 steps over the CRLF that follows the boundary line.
                int partStart = start + boundary.Length + 2;
                // The closing "--abc--" has no boundary after it, so the loop ends there without
                // reading a part.
                int next = IndexOf(body, boundary, partStart);
                if (next < 0)
                {
                    break;
                }
                int headersLength = IndexOf(body, headerEnd, partStart) - partStart;
                // When no blank line ends the headers, headersLength is negative and the part is
                // skipped; the leading ';' or space keeps "filename=" from matching as the field
                // name.
                Match name = headersLength < 0 ? Match.Empty : Regex.Match(Encoding.UTF8.GetString(body, partStart, headersLength), "[; ]name=\"([^\"]*)\"");
                if (name.Success && partStart + headersLength < next)
                {
                    // The part's data ends with the CRLF before the next boundary.
                    int dataStart = partStart + headersLength + 4;
                    // The data runs from just after the CRLFCRLF to the CRLF before the next
                    // boundary; with dataStart 90 and next 100 that is 8 bytes, and Max keeps a
                    // malformed part at zero.
                    byte[] data = new byte[Math.Max(0, next - 2 - dataStart)];
                    Array.Copy(body, dataStart, data, 0, data.Length);
                    // When two parts share a name, the later one replaces the earlier.
                    result[name.Groups[1].Value] = data;
                }
                start = next;
            }
            return result;
        }

        private static int IndexOf(byte[] data, byte[] search, int startIndex)
        {
            // This is a plain byte-by-byte search. It returns -1 when the pattern is longer than
            // what remains after startIndex.
            for (int i = startIndex; i <= data.Length - search.Length; i++)
            {
                int j = 0;
                while (j < search.Length && data[i + j] == search[j])
                {
                    j++;
                }
                if (j == search.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
