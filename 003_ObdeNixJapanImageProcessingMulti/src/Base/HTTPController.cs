/*
 * Sends HTTP GET and POST requests with HttpWebRequest and returns the outcome as an FQResult
 * instead of throwing. The public Send methods choose the method, content type and text encoding
 * and all call DoWebRequest. DoWebRequest applies the proxy from ProxySetting, the bearer headers,
 * the body, the timeout and the cache bypass, then reads the whole response as text. POST bodies
 * are built from the object's public properties as JSON, URL-encoded pairs or multipart text, and
 * GET parameters are added to the address by BuildHttpQueryString. A failure becomes RS_EXCEPTION,
 * RS_TIMEOUT or RS_FAIL, with a message in Data.
 */
using Newtonsoft.Json;
using ObdeNix.Common.Base;
using ObdeNix.Japan.ImageProcessing.MultiServerManager.Setting;
using ObdeNix.Japan.ImageProcessing.UserControls.Setting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Net.Cache;

namespace ObdeNix.Japan.ImageProcessing.MultiServerManager.Base
{
    public class HTTPController
    {
        /// <summary>
        /// Performs one synchronous request and catches every exception. The caller checks
        /// result.Result rather than using try/catch. requestTimeout is in milliseconds, and enc is
        /// used both to encode the request body and to decode the response body.
        /// </summary>
        static FQResult DoWebRequest(string address, string method, HTTP_CONTENT_TYPE contentType,
            HTTP_CONTENT_ENCODING contentEncoding, object body = null, string authHeader = null,
            int requestTimeout = 10000, bool addUserAgent = false)
        {
            FQResult result = new FQResult();
            System.Text.Encoding enc = null;
            switch (contentEncoding)
            {
                case HTTP_CONTENT_ENCODING.UTF8:
                    enc = System.Text.Encoding.UTF8;
                    break;
                case HTTP_CONTENT_ENCODING.ASCII:
                    enc = System.Text.Encoding.ASCII;
                    break;
                case HTTP_CONTENT_ENCODING.SHIFT_JIS:
                    enc = System.Text.Encoding.GetEncoding("shift-jis");
                    break;
            }

            string bodyData = string.Empty;
            try
            {
                var request = (HttpWebRequest)HttpWebRequest.Create(address);
                if (addUserAgent)
                {
                    request.UserAgent =
                        "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:104.0;) Gecko/20100101 Firefox/104.0";
                }

                request.Method = method;
                request.Credentials = System.Net.CredentialCache.DefaultCredentials;

                // A null proxy leaves the request's default proxy unchanged. Only a configured
                // proxy replaces it.
                WebProxy proxy = ProxySetting.Instance.CreateProxy();
                if (proxy != null)
                {
                    request.Proxy = proxy;
                }

                // This sets a process-wide static on ServicePointManager, so it affects every
                // HTTPS connection in the process, not only this request. The callback accepts a
                // server certificate only when validation reported no policy errors.
                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                (object sender, X509Certificate certificate, X509Chain chain,
                    System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
                {
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                };

                // The same token goes out twice, as "Bearer <token>" under both X-Authorization
                // and Authorization, so servers that read either header will find it.
                if (authHeader != null)
                {
                    request.Headers.Add("X-Authorization", "Bearer " + authHeader);
                    request.Headers.Add("Authorization", "Bearer " + authHeader);
                }

                // Only POST ever writes a body. GET calls pass JSON as the content type, but it is
                // never used because body is null for them.
                if (method == "POST")
                {
                    if (body != null)
                    {
                        switch (contentType)
                        {
                            case HTTP_CONTENT_TYPE.JSON:
                                {
                                    var bytes = enc.GetBytes(JsonConvert.SerializeObject(body));
                                    // ContentLength is the byte count in the chosen encoding, not
                                    // the character count, and it must be set before
                                    // GetRequestStream opens the stream.
                                    request.ContentLength = bytes.Length;
                                    request.ContentType = "application/json";
                                    using (var newStream = request.GetRequestStream())
                                    {
                                        newStream.Write(bytes, 0, bytes.Length);
                                    }
                                }
                                break;
                            case HTTP_CONTENT_TYPE.FORM_URLENCODED:
                                {
                                    var bytes = enc.GetBytes(GetFormDataBody(body));
                                    request.ContentLength = bytes.Length;
                                    request.ContentType = "application/x-www-form-urlencoded";
                                    using (var newStream = request.GetRequestStream())
                                    {
                                        newStream.Write(bytes, 0, bytes.Length);
                                    }
                                }
                                break;
                            case HTTP_CONTENT_TYPE.FORM_DATA:
                                {
                                    // The boundary is "----" followed by a new GUID as 32 hex
                                    // digits, so it is unlikely to appear inside any field value.
                                    // The same string has to go both into the body and into the
                                    // Content-Type header.
                                    string boundary = "----" + Guid.NewGuid().ToString("N");
                                    var bytes = enc.GetBytes(GetMultipartFormDataBody(body, boundary));
                                    request.ContentLength = bytes.Length;
                                    request.ContentType = "multipart/form-data; boundary=" + boundary;
                                    using (var newStream = request.GetRequestStream())
                                    {
                                        newStream.Write(bytes, 0, bytes.Length);
                                    }
                                }
                                break;
                            // Any other content type sends no body and sets no Content-Length,
                            // even though a body was given.
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // A POST with no body still declares Content-Length 0, so the request is
                        // sent with an explicitly empty body.
                        request.ContentLength = 0;
                    }
                }

                request.Timeout = requestTimeout;
                // BypassCache makes every call go to the server, so a repeated GET never returns a
                // locally cached response.
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);

                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader stream = new StreamReader(response.GetResponseStream(), enc))
                    {
                        bodyData = stream.ReadToEnd();
                    }
                }

                result.Result = RESULT_ENUM.RS_OK;
                result.Data = bodyData;
            }
            catch (WebException webEx)
            {
                // ProtocolError means the server did reply, with an error status such as 404 or
                // 500. Its response body is read so that the server's error text reaches the
                // caller. Other failures, such as DNS or connection errors, have no response, so
                // only the message is used.
                if (webEx.Status == WebExceptionStatus.ProtocolError)
                {
                    using (StreamReader stream = new StreamReader(webEx.Response.GetResponseStream(), enc))
                    {
                        bodyData = stream.ReadToEnd();
                    }
                }
                else
                {
                    bodyData = webEx.Message;
                }

                result.Status = webEx.Status;
                result.Result = RESULT_ENUM.RS_EXCEPTION;
                // For a protocol error, Data holds the server's body followed by a space and the
                // exception message. For other WebExceptions the message appears twice, because
                // bodyData is already that message.
                result.Data = bodyData + " " + webEx.Message;
            }
            catch (TimeoutException timeoutEx)
            {
                result.Status = WebExceptionStatus.Timeout;
                result.Result = RESULT_ENUM.RS_TIMEOUT;
                result.Data = timeoutEx.Message;
            }
            catch (Exception e)
            {
                // Status is left at its default here. Errors raised before the request is sent,
                // such as a null property value while building a form body, land in this branch.
                result.Result = RESULT_ENUM.RS_FAIL;
                result.Data = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Joins the object's public properties as name=value pairs separated by "&amp;". For
        /// example, new { a = 1, b = "x" } gives "a=1&amp;b=x". Names and values are written as
        /// they are, without escaping.
        /// </summary>
        static string GetFormDataBody(object body)
        {
            StringBuilder sb = new StringBuilder();

            foreach (PropertyInfo prop in body.GetType().GetProperties())
            {
                if (sb.Length > 0)
                {
                    sb.Append("&");
                }

                sb.Append(prop.Name);
                sb.Append("=");
                sb.Append(prop.GetValue(body).ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes every public property as one multipart/form-data text part under boundary, e.g.
        /// --boundary, Content-Disposition: form-data; name="a", a blank line and 1, then closes
        /// with --boundary--.
        /// </summary>
        static string GetMultipartFormDataBody(object body, string boundary)
        {
            StringBuilder sb = new StringBuilder();

            // Each property becomes its own part, and all values are sent as text through
            // ToString. Like the URL-encoded form, a null property value throws here.
            foreach (PropertyInfo prop in body.GetType().GetProperties())
            {
                sb.Append("--" + boundary + "\r\n");
                sb.Append("Content-Disposition: form-data; name=\"" + prop.Name + "\"\r\n\r\n");
                sb.Append(prop.GetValue(body).ToString() + "\r\n");
            }

            sb.Append("--" + boundary + "--\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// This is the usual JSON call: the body is serialized with Json.NET and sent as UTF-8.
        /// </summary>
        public static FQResult SendPostRequest(string address, object body = null, string authHeader = null, int requestTimeout = 10000, bool addUserAgent = false)
        {
            return DoWebRequest(address, "POST", HTTP_CONTENT_TYPE.JSON, HTTP_CONTENT_ENCODING.UTF8, body, authHeader, requestTimeout, addUserAgent);
        }

        public static FQResult SendPostRequestWithContentType(string address, HTTP_CONTENT_TYPE contentType, HTTP_CONTENT_ENCODING encoding, object body = null, string authHeader = null, int requestTimeout = 10000)
        {
            return DoWebRequest(address, "POST", contentType, encoding, body, authHeader, requestTimeout);
        }

        /// <summary>
        /// The query string is added to address before the request, and the response is decoded as
        /// UTF-8.
        /// </summary>
        public static FQResult SendGetRequest(string address, Dictionary<string, string> queryStrings = null, string authHeader = null, int requestTimeout = 10000)
        {
            if (queryStrings != null)
            {
                address += BuildHttpQueryString(address, queryStrings);
            }

            return DoWebRequest(address, "GET", HTTP_CONTENT_TYPE.JSON, HTTP_CONTENT_ENCODING.UTF8, null, authHeader, requestTimeout);
        }

        public static FQResult SendGetRequest(string address, HTTP_CONTENT_ENCODING encoding, Dictionary<string, string> queryStrings = null, string authHeader = null, int requestTimeout = 10000)
        {
            if (queryStrings != null)
            {
                address += BuildHttpQueryString(address, queryStrings);
            }

            return DoWebRequest(address, "GET", HTTP_CONTENT_TYPE.JSON, encoding, null, authHeader, requestTimeout);
        }

        /// <summary>
        /// Runs the blocking SendGetRequest on a thread-pool task. The request itself is still
        /// synchronous, but the caller's thread is not held up.
        /// </summary>
        public static Task<FQResult> SendGetRequestAsync(string address, Dictionary<string, string> queryStrings = null, string authHeader = null, int requestTimeout = 10000)
        {
            return Task.Factory.StartNew<FQResult>(() =>
            {
                return SendGetRequest(address, queryStrings, authHeader, requestTimeout);
            });
        }

        private static string BuildHttpQueryString(string url, Dictionary<string, string> queryStrings)
        {
            if (queryStrings == null || queryStrings.Count == 0)
            {
                return string.Empty;
            }

            bool hasQueryStr = url.Contains("?");
            var sb = new StringBuilder();
            foreach (var q in queryStrings)
            {
                sb.Append(((!hasQueryStr) && sb.Length == 0) ? "?" : "&");
                sb.Append(q.Key);
                sb.Append("=");
                sb.Append(q.Value);
            }

            return sb.ToString();
        }
    }
}
