/*
 * Sends HTTP GET and POST requests and wraps each outcome in an FQResult, whose Result code tells
 * success, server error, timeout or other failure, and whose Data holds the response text or an
 * error message. Every public overload ends in DoWebRequest. It picks a text encoding and sets
 * headers. For POST it writes a body built from the body object's public properties as JSON,
 * URL-encoded form or multipart form, and it then reads the whole response as one string. GET
 * overloads first append a query string built from a dictionary, and owner-first overloads resolve
 * a relative path against the static BaseAddress shared by all callers.
 */
using ObdeNix.Common.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace ObdeNix.Common.Controllers
{
    public class HttpController
    {
        /// <summary>
        /// Failures come back as result codes, so callers check Result instead of catching. The
        /// same encoding is used to encode the request body and to decode both normal and error
        /// responses.
        /// </summary>
        private static FQResult DoWebRequest(string address, string method, HTTP_CONTENT_TYPE contentType, HTTP_CONTENT_ENCODING contentEncoding, object body = null, string authHeader = null, int requestTimeout = 10000, bool addUserAgent = false)
        {
            FQResult result = new FQResult();
            Encoding encoding = null;
            // Maps the enum to a .NET Encoding; shift-jis is looked up by its registered name.
            switch (contentEncoding)
            {
                case HTTP_CONTENT_ENCODING.UTF8:
                    encoding = Encoding.UTF8;
                    break;
                case HTTP_CONTENT_ENCODING.ASCII:
                    encoding = Encoding.ASCII;
                    break;
                case HTTP_CONTENT_ENCODING.SHIFT_JIS:
                    encoding = Encoding.GetEncoding("shift-jis");
                    break;
            }

            string rspStr = string.Empty;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(address);

                if (addUserAgent == true)
                {
                    // A fixed browser-style string tagged with the app name, sent only when
                    // addUserAgent is true.
                    req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:104.0; obdenix-vms-app) Gecko/20100101 Firefox/104.0";
                }

                req.Method = method;
                // Sends the process's default credentials if the server challenges for
                // authentication.
                req.Credentials = CredentialCache.DefaultCredentials;
                // ServicePointManager is static, so this callback applies to every HTTPS
                // connection the process makes afterwards, not just this request. It accepts a
                // server certificate only when there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback = (sender, httpCertificate, httpChain, httpSslPolicyErrors) => httpSslPolicyErrors == SslPolicyErrors.None;

                // authHeader is the bare token; the same Bearer value is sent under both header
                // names.
                if (authHeader != null)
                {
                    req.Headers.Add("X-Authorization", "Bearer " + authHeader);
                    req.Headers.Add("Authorization", "Bearer " + authHeader);
                }


                // Only POST gets a body; GET and any other method send none.
                if (method == "POST")
                {
                    if (body != null)
                    {
                        switch (contentType)
                        {
                            case HTTP_CONTENT_TYPE.JSON:
                                {
                                    // ContentLength is set before GetRequestStream because the
                                    // length goes out in the headers; the using block closes the
                                    // stream so the body is complete before GetResponse.
                                    byte[] bytes = encoding.GetBytes(JsonConvert2.SerializeObject(body));
                                    req.ContentLength = bytes.Length;
                                    req.ContentType = "application/json";
                                    using (Stream requestStream = req.GetRequestStream())
                                    {
                                        requestStream.Write(bytes, 0, bytes.Length);
                                    }
                                }
                                break;
                            case HTTP_CONTENT_TYPE.FORM_URLENCODED:
                                {
                                    byte[] bytes = encoding.GetBytes(GetFormDataBody(body));
                                    req.ContentLength = bytes.Length;
                                    req.ContentType = "application/x-www-form-urlencoded";
                                    using (Stream requestStream = req.GetRequestStream())
                                    {
                                        requestStream.Write(bytes, 0, bytes.Length);
                                    }
                                }
                                break;
                            case HTTP_CONTENT_TYPE.FORM_DATA:
                                {
                                    // The GUID in "N" format is 32 hex digits, so the boundary is
                                    // four dashes plus 32 hex characters, unlikely to occur inside
                                    // a field value.
                                    string boundary = "----" + Guid.NewGuid().ToString("N");
                                    byte[] bytes = encoding.GetBytes(GetMultipartFormDataBody(body, boundary));
                                    req.ContentLength = bytes.Length;
                                    req.ContentType = "multipart/form-data; boundary=" + boundary;
                                    using (Stream requestStream = req.GetRequestStream())
                                    {
                                        requestStream.Write(bytes, 0, bytes.Length);
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        // A POST with no body still declares a length of zero explicitly.
                        req.ContentLength = 0;
                    }
                }

                // Milliseconds; the default of 10000 is ten seconds.
                req.Timeout = requestTimeout;

                // Bypasses any cache so that each call reaches the server.
                req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);

                using (WebResponse res = req.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(res.GetResponseStream(), encoding))
                    {
                        // The whole response is read into memory as a single string.
                        rspStr = reader.ReadToEnd();
                    }
                }

                result.Result = RESULT_ENUM.RS_OK;
                result.Data = rspStr;
            }
            catch (WebException webEx)
            {
                // ProtocolError means the server answered with an error status, so its response
                // body exists and is read for the caller.
                if (webEx.Status == WebExceptionStatus.ProtocolError)
                {
                    using (StreamReader reader = new StreamReader(webEx.Response.GetResponseStream(), encoding))
                    {
                        rspStr = reader.ReadToEnd();
                    }
                }
                else
                {
                    rspStr = webEx.Message;
                }

                result.Result = RESULT_ENUM.RS_EXCEPTION;
                // Data joins the response or error text and the exception message with a space, so
                // for non-protocol errors the message appears twice.
                result.Data = rspStr + " " + webEx.Message;
            }
            catch (TimeoutException timeoutEx)
            {
                // Network connection has been lost...
                result.Result = RESULT_ENUM.RS_TIMEOUT;
                result.Data = timeoutEx.Message;
            }
            catch (Exception ex)
            {
                result.Result = RESULT_ENUM.RS_FAIL;
                result.Data = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Builds one name=value pair per public property, in reflection order, joined by &amp; and
        /// with values taken from ToString; for example new { a = 1, b = "x" } gives a=1&amp;b=x.
        /// </summary>
        private static string GetFormDataBody(object body)
        {
            PropertyInfo[] props = body.GetType().GetProperties();

            StringBuilder m_StrDProps = new StringBuilder();

            foreach (PropertyInfo prop in props)
            {
                if (m_StrDProps.Length > 0)
                {
                    m_StrDProps.Append("&");
                }

                m_StrDProps.Append(prop.Name);
                m_StrDProps.Append("=");
                m_StrDProps.Append(prop.GetValue(body).ToString());
            }

            return m_StrDProps.ToString();
        }

        /// <summary>
        /// Writes one part per public property: the boundary line, a Content-Disposition line
        /// naming the property, a blank line and then the value. The closing boundary with a
        /// trailing -- follows. Every value is sent as text.
        /// </summary>
        private static string GetMultipartFormDataBody(object body, string boundary)
        {
            StringBuilder multipart = new StringBuilder();

            foreach (PropertyInfo prop in body.GetType().GetProperties())
            {
                multipart.Append("--" + boundary + "\r\n");
                multipart.Append("Content-Disposition: form-data; name=\"" + prop.Name + "\"\r\n\r\n");
                multipart.Append(prop.GetValue(body).ToString() + "\r\n");
            }

            multipart.Append("--" + boundary + "--\r\n");
            return multipart.ToString();
        }

        /// <summary>
        /// The JSON, UTF-8 POST, and the only public overload that passes addUserAgent through.
        /// </summary>
        public static FQResult SendPostRequest(string address, object body = null, string authHeader = null, int requestTimeout = 10000, bool addUserAgent = false)
        {
            return HttpController.DoWebRequest(address, "POST", HTTP_CONTENT_TYPE.JSON, HTTP_CONTENT_ENCODING.UTF8, body, authHeader, requestTimeout, addUserAgent);
        }
        /// <summary>
        /// Lets the caller choose body format and encoding; the user agent is never added on this
        /// path.
        /// </summary>
        public static FQResult SendPostRequestWithContentType(string address, HTTP_CONTENT_TYPE contentType, HTTP_CONTENT_ENCODING encoding, object body = null, string authHeader = null, int requestTimeout = 10000)
        {
            return HttpController.DoWebRequest(address, "POST", contentType, encoding, body, authHeader, requestTimeout);
        }

        /// <summary>
        /// What a relative path given to the owner-first overloads below is resolved against (005
        /// keeps it equal to its configuration-server setting). An absolute address is used as given.
        /// </summary>
        public static string BaseAddress { get; set; } = "";

        private static string ResolveAddress(string path)
        {
            return Uri.IsWellFormedUriString(path, UriKind.Absolute) ? path : (BaseAddress ?? "").TrimEnd('/') + "/" + (path ?? "").TrimStart('/');
        }

        /// <summary>
        /// The form 005 calls: the sync service asking (null from the windows) comes first, then a
        /// path relative to BaseAddress, the body, the bearer token and the timeout.
        /// </summary>
        public static FQResult SendPostRequest(object queryService, string path, object body, string authHeader, int requestTimeout)
        {
            // Goes through the JSON, UTF-8 overload with the resolved address.
            return SendPostRequest(ResolveAddress(path), body, authHeader, requestTimeout);
        }

        public static FQResult SendGetRequest(object queryService, string path, Dictionary<string, string> queryStrings, string authHeader, int requestTimeout)
        {
            return SendGetRequest(ResolveAddress(path), queryStrings, authHeader, requestTimeout);
        }

        public static FQResult SendGetRequest(string address, Dictionary<string, string> queryStrings = null, string authHeader = null, int requestTimeout = 10000)
        {
            // The query string is appended to the address before the request, and
            // BuildHttpQueryString checks whether the address already has a query.
            if (queryStrings != null)
            {
                address += BuildHttpQueryString(address, queryStrings);
            }

            return HttpController.DoWebRequest(address, "GET", HTTP_CONTENT_TYPE.JSON, HTTP_CONTENT_ENCODING.UTF8, null, authHeader, requestTimeout);
        }

        /// <summary>
        /// Same as the previous GET, but the response is decoded with the chosen encoding.
        /// </summary>
        public static FQResult SendGetRequest(string address, HTTP_CONTENT_ENCODING encoding, Dictionary<string, string> queryStrings = null, string authHeader = null, int requestTimeout = 10000)
        {
            if (queryStrings != null)
            {
                address += BuildHttpQueryString(address, queryStrings);
            }

            return HttpController.DoWebRequest(address, "GET", HTTP_CONTENT_TYPE.JSON, encoding, null, authHeader, requestTimeout);
        }

        public static Task<FQResult> SendGetRequestAsync(string address, Dictionary<string, string> queryStrings = null, string authHeader = null, int requestTimeout = 10000)
        {
            // Runs the synchronous GET inside a task started with Task.Factory.StartNew; the
            // request still blocks the thread that task runs on.
            return Task.Factory.StartNew(() => SendGetRequest(address, queryStrings, authHeader, requestTimeout));
        }

        private static string BuildHttpQueryString(string url, Dictionary<string, string> queryStrings)
        {
            if (queryStrings == null || queryStrings.Count == 0)
            {
                return string.Empty;
            }

            bool urlHasAQuestionMark = url.Contains("?");

            StringBuilder queryStringBuilder = new StringBuilder();

            foreach (KeyValuePair<string, string> item in queryStrings)
            {
                queryStringBuilder.Append(!urlHasAQuestionMark && queryStringBuilder.Length == 0 ? "?" : "&");
                queryStringBuilder.Append(item.Key);
                queryStringBuilder.Append("=");
                queryStringBuilder.Append(item.Value);
            }

            return queryStringBuilder.ToString();
        }
    }

}
