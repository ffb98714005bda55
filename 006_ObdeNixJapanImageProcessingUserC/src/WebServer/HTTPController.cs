namespace ObdeNix.Japan.ImageProcessing.UserControls.WebServer
{
    using System.Threading.Tasks;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using System.Net;
    using System.Net.Security;

    /// <summary>
    /// Web API Controller
    /// Implement gửi request và nhận request từ/đến máy chủ thông qua API. Sử dụng method post
    /// </summary>
    public class HTTPController
    {
        private static FQResult DoWebRequest(string address, string method, HTTP_CONTENT_TYPE contentType, HTTP_CONTENT_ENCODING contentEncoding, object body = null, string authHeader = null, int requestTimeout = 10000, bool addUserAgent = false)
        {
            /* Biến lưu trữ kết quả trả về */
            FQResult result = new FQResult();

            /* Charset trả về */
            Encoding encoding = null;
            switch (contentEncoding)
            {
                case HTTP_CONTENT_ENCODING.UTF8: encoding = Encoding.UTF8; break;
                case HTTP_CONTENT_ENCODING.ASCII: encoding = Encoding.ASCII; break;
                case HTTP_CONTENT_ENCODING.SHIFT_JIS: encoding = Encoding.GetEncoding("shift-jis"); break;
                default: break;
            }

            /* Thông tin nhận về */
            string data = string.Empty;

            /* Xử lý truyền nhận data qua HTTP */
            try
            {
                /* Tạo HTTPRequest chỉ định Method và Content-Type */
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(address);

                /* Header User Agent */
                if (addUserAgent == true)
                {
                    req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:104.0; obdenix-vms-app) Gecko/20100101 Firefox/104.0";
                }

                /* Method */
                req.Method = method;

                /* Đính kèm credentials */
                req.Credentials = CredentialCache.DefaultCredentials;

                /* Kiểm tra chứng chỉ SSL */
                ServicePointManager.ServerCertificateValidationCallback = (sender, httpCertificate, httpChain, httpSslPolicyErrors) => httpSslPolicyErrors == SslPolicyErrors.None;

                /* Nếu có auth token */
                if (authHeader != null)
                {
                    req.Headers.Add("X-Authorization", "Bearer " + authHeader);
                    req.Headers.Add("Authorization", "Bearer " + authHeader);
                }

                /* Thiết lập Content */
                if (method == "POST")
                {
                    if (body != null)
                    {
                        switch (contentType)
                        {
                            case HTTP_CONTENT_TYPE.JSON:

                                /* Build data cho body HTTP */
                                byte[] jsonData = encoding.GetBytes(JsonConvert2.SerializeObject(body));

                                /* Content-Length và Content-Type */
                                req.ContentLength = jsonData.Length;
                                req.ContentType = "application/json";
                                using (Stream jsonReqStream = req.GetRequestStream())
                                {
                                    jsonReqStream.Write(jsonData, 0, jsonData.Length);
                                }
                                break;
                            case HTTP_CONTENT_TYPE.FORM_URLENCODED:
                                byte[] formData = encoding.GetBytes(GetFormDataBody(body));
                                req.ContentLength = formData.Length;
                                req.ContentType = "application/x-www-form-urlencoded";
                                using (Stream formReqStream = req.GetRequestStream())
                                {
                                    formReqStream.Write(formData, 0, formData.Length);
                                }
                                break;
                            case HTTP_CONTENT_TYPE.FORM_DATA:
                            case HTTP_CONTENT_TYPE.FILE_FORM_DATA:
                                string boundary = "----" + Guid.NewGuid().ToString("N");
                                byte[] multipartData = GetMultipartFormDataBody(body, boundary, encoding);
                                req.ContentLength = multipartData.Length;
                                req.ContentType = "multipart/form-data; boundary=" + boundary;
                                using (Stream multipartReqStream = req.GetRequestStream())
                                {
                                    multipartReqStream.Write(multipartData, 0, multipartData.Length);
                                }
                                break;
                        }
                    }
                    else
                    {
                        req.ContentLength = 0;
                    }
                }

                /* Chỉ định thời gian timeout của request nếu quá thời gian trả về TimeoutException */
                req.Timeout = requestTimeout;

                /* Disable cache */
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);

                /* Khởi tạo response */
                using (WebResponse resp = req.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), encoding))
                    {
                        data = sr.ReadToEnd();
                    }
                }

                result.Result = RESULT_ENUM.RS_OK;
                result.Data = data;
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream(), encoding))
                    {
                        data = sr.ReadToEnd();
                    }
                }
                else
                {
                    data = ex.Message;
                }

                result.Result = RESULT_ENUM.RS_EXCEPTION;
                result.Data = data + " " + ex.Message;
            }
            catch (TimeoutException ex)
            {
                result.Result = RESULT_ENUM.RS_TIMEOUT;
                result.Data = ex.Message;
            }
            catch (Exception ex)
            {
                result.Result = RESULT_ENUM.RS_FAIL;
                result.Data = ex.Message;
            }

            return result;
        }

        #region Utility Methods

        /// <summary>
        /// Chuyển object thành chuỗi form data
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        private static string GetFormDataBody(object body)
        {
            StringBuilder builder = new StringBuilder();
            foreach (var prop in body.GetType().GetProperties())
            {
                if (builder.Length > 0)
                {
                    builder.Append("&");
                }
                builder.Append(prop.Name);
                builder.Append("=");
                builder.Append(prop.GetValue(body).ToString());
            }
            return builder.ToString();
        }

        /// <summary>
        /// Turns the object into a multipart/form-data body, one part per property (a byte[] goes as a file)
        /// </summary>
        /// <param name="body"></param>
        /// <param name="boundary"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        private static byte[] GetMultipartFormDataBody(object body, string boundary, Encoding encoding)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                foreach (var prop in body.GetType().GetProperties())
                {
                    object value = prop.GetValue(body);
                    byte[] file = value as byte[];
                    byte[] header = encoding.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + prop.Name + "\""
                        + (file != null ? "; filename=\"" + prop.Name + "\"\r\nContent-Type: application/octet-stream" : "") + "\r\n\r\n");
                    byte[] content = file ?? encoding.GetBytes(value.ToString());
                    byte[] newLine = encoding.GetBytes("\r\n");
                    stream.Write(header, 0, header.Length);
                    stream.Write(content, 0, content.Length);
                    stream.Write(newLine, 0, newLine.Length);
                }
                byte[] footer = encoding.GetBytes("--" + boundary + "--\r\n");
                stream.Write(footer, 0, footer.Length);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Gửi POST request
        /// </summary>
        /// <param name="address">Địa chỉ rest api</param>
        /// <param name="body">Dữ liệu gửi lên Server (object)</param>
        /// <param name="authHeader">Nội dung Auth</param>
        /// <param name="requestTimeout">Thời gian timeout tính theo đơn vị ms</param>
        /// <param name="addUserAgent">Có thêm userAgent vào header hay không</param>
        /// <returns></returns>
        public static FQResult SendPostRequest(string address, object body = null, string authHeader = null, int requestTimeout = 10000, bool addUserAgent = false)
        {
            return DoWebRequest(address, "POST", HTTP_CONTENT_TYPE.JSON, HTTP_CONTENT_ENCODING.UTF8, body, authHeader, requestTimeout, addUserAgent);
        }

        /// <summary>
        /// Gửi POST request với thông tin gửi lên là form data
        /// </summary>
        /// <param name="address">Địa chỉ rest api</param>
        /// <param name="body">Dữ liệu gửi lên Server (object)</param>
        /// <param name="authHeader">Nội dung Auth</param>
        /// <param name="requestTimeout">Thời gian timeout tính theo đơn vị ms</param>
        /// <returns></returns>
        public static FQResult SendPostRequestWithContentType(string address, HTTP_CONTENT_TYPE contentType, HTTP_CONTENT_ENCODING encoding, object body = null, string authHeader = null, int requestTimeout = 10000)
        {
            return DoWebRequest(address, "POST", contentType, encoding, body, authHeader, requestTimeout, false);
        }

        /// <summary>
        /// Gửi GET request
        /// </summary>
        /// <param name="address">Địa chỉ rest api</param>
        /// <param name="authHeader">Nội dung Auth</param>
        /// <param name="requestTimeout">Thời gian timeout tính theo đơn vị ms</param>
        /// <returns></returns>
        public static FQResult SendGetRequest(string address, Dictionary<string, string> queryStrings = null, string authHeader = null, int requestTimeout = 10000)
        {
            if (queryStrings != null)
            {
                address = address + BuildHttpQueryString(address, queryStrings);
            }
            return DoWebRequest(address, "GET", HTTP_CONTENT_TYPE.JSON, HTTP_CONTENT_ENCODING.UTF8, null, authHeader, requestTimeout);
        }

        /// <summary>
        /// Gửi GET request
        /// </summary>
        /// <param name="address">Địa chỉ rest api</param>
        /// <param name="authHeader">Nội dung Auth</param>
        /// <param name="requestTimeout">Thời gian timeout tính theo đơn vị ms</param>
        /// <returns></returns>
        public static FQResult SendGetRequest(string address, HTTP_CONTENT_ENCODING encoding, Dictionary<string, string> queryStrings = null, string authHeader = null, int requestTimeout = 10000)
        {
            if (queryStrings != null)
            {
                address = address + BuildHttpQueryString(address, queryStrings);
            }
            return DoWebRequest(address, "GET", HTTP_CONTENT_TYPE.JSON, encoding, null, authHeader, requestTimeout);
        }

        /// <summary>
        /// Gửi Async Get request
        /// </summary>
        /// <param name="address">Địa chỉ rest api</param>
        /// <param name="authHeader">Nội dung Auth</param>
        /// <param name="requestTimeout">Thời gian timeout tính theo đơn vị ms</param>
        /// <returns></returns>
        public static Task<FQResult> SendGetRequestAsync(string address, Dictionary<string, string> queryStrings = null, string authHeader = null, int requestTimeout = 10000)
        {
            return Task.Factory.StartNew<FQResult>(
                () => SendGetRequest(address, queryStrings, authHeader, requestTimeout)
            );
        }

        private static string BuildHttpQueryString(string url, Dictionary<string, string> queryStrings)
        {
            if (queryStrings == null || queryStrings.Count == 0) return string.Empty;
            bool containValue = url.Contains("?");
            StringBuilder sb = new StringBuilder();
            foreach (var pair in queryStrings)
            {
                sb.Append(!containValue && sb.Length == 0 ? "?" : "&");
                sb.Append(pair.Key);
                sb.Append("=");
                sb.Append(pair.Value);
            }
            return sb.ToString();
        }

        #endregion
    }
}
