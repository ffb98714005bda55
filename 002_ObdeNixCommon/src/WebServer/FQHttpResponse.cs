/*
 * Carries an HTTP reply as plain data for a web server layer to write out: status, optional reason
 * text, body bytes, content type, Last-Modified text, Accept-Ranges value and a file name. The
 * static factories build the common cases. They turn a string, or an object serialized with
 * Newtonsoft.Json, into UTF-8 bytes. The error factories wrap a numeric code and a message in a
 * small JSON object. All properties stay settable, so a factory result can still be adjusted
 * before it is sent. The video factory leaves Data null and refers to the file only through
 * FileName.
 */
using global::Newtonsoft.Json;
using System;
using System.Net;
using System.Text;

namespace ObdeNix.Common.WebServer
{
    public class FQHttpResponse
    {
        /// <summary>
        /// Body bytes; null when no data is given, as with Ok() or VideoMP4.
        /// </summary>
        public byte[] Data { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string StatusDesc { get; set; }

        public string ContentType { get; set; }

        /// <summary>
        /// Holds timestamp text produced with the "r" format, the RFC 1123 pattern used by HTTP
        /// date headers; only the image and video factories set it.
        /// </summary>
        public string LastModifier { get; set; }

        /// <summary>
        /// Set to "bytes" only by VideoMP4, which tells clients they may request byte ranges.
        /// </summary>
        public string AcceptRanges { get; set; }

        /// <summary>
        /// Names a file to send in place of Data; only VideoMP4 sets it.
        /// </summary>
        public string FileName { get; set; }

        public FQHttpResponse(HttpStatusCode statusCode, string statusDesc, string contentType, byte[] data)
        {
            Data = data;
            StatusCode = statusCode;
            StatusDesc = statusDesc;
            ContentType = contentType;
        }

        /// <summary>
        /// Same effect as the (statusCode, data, contentType) overload below with the parameters in
        /// another order; StatusDesc stays null.
        /// </summary>
        public FQHttpResponse(HttpStatusCode statusCode, string contentType, byte[] data)
        {
            Data = data;
            StatusCode = statusCode;
            ContentType = contentType;
        }

        public FQHttpResponse(HttpStatusCode statusCode, string statusDesc)
        {
            StatusCode = statusCode;
            StatusDesc = statusDesc;
        }

        public FQHttpResponse(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }

        public FQHttpResponse(HttpStatusCode statusCode, byte[] data, string contentType)
        {
            Data = data;
            StatusCode = statusCode;
            ContentType = contentType;
        }

        public FQHttpResponse(HttpStatusCode statusCode, byte[] data)
        {
            Data = data;
            StatusCode = statusCode;
        }

        public FQHttpResponse()
        {
        }

        public static FQHttpResponse Ok()
        {
            return new FQHttpResponse(HttpStatusCode.OK);
        }

        /// <summary>
        /// The string is sent as UTF-8 bytes with no content type set, unlike Json(string), which
        /// marks it application/json.
        /// </summary>
        public static FQHttpResponse Ok(string data)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            return new FQHttpResponse(HttpStatusCode.OK, buffer);

        }

        /// <summary>
        /// Uses default JsonConvert settings, so property names keep their C# casing; e.g. new { Id
        /// = 1 } becomes {"Id":1}. Content type is left null.
        /// </summary>
        public static FQHttpResponse Ok(object objData)
        {
            var data = JsonConvert.SerializeObject(objData);
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            return new FQHttpResponse(HttpStatusCode.OK, buffer);

        }

        /// <summary>
        /// Takes text already in JSON form; it is only encoded as UTF-8, not parsed or checked.
        /// </summary>
        public static FQHttpResponse Json(string data)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            return new FQHttpResponse(HttpStatusCode.OK, buffer, "application/json");
        }

        public static FQHttpResponse Json(object objData)
        {
            var data = JsonConvert.SerializeObject(objData);
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            return new FQHttpResponse(HttpStatusCode.OK, buffer, "application/json");

        }

        /// <summary>
        /// Body is {"Code":404,"Message":"404 Page Not Found"}, the same shape the other error
        /// factories produce.
        /// </summary>
        public static FQHttpResponse NotFound()
        {
            var msg = new { Code = 404, Message = "404 Page Not Found" };
            var data = JsonConvert.SerializeObject(msg);
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            return new FQHttpResponse(HttpStatusCode.NotFound, buffer, "application/json");

        }

        public static FQHttpResponse BadRequest(string message)
        {
            // The serializer escapes quotes and newlines in message, so any text keeps the body
            // valid JSON.
            var msg = new { Code = 400, Message = message };
            var data = JsonConvert.SerializeObject(msg);
            byte[] buffer = Encoding.UTF8.GetBytes(data);

            return new FQHttpResponse(HttpStatusCode.BadRequest, buffer, "application/json");
        }

        public static FQHttpResponse MethodNotAllowed()
        {
            var msg = new { Code = 405, Message = "405 Method Not Allowed" };
            var data = JsonConvert.SerializeObject(msg);
            byte[] buffer = Encoding.UTF8.GetBytes(data);

            return new FQHttpResponse(HttpStatusCode.MethodNotAllowed, buffer, "application/json");
        }

        public static FQHttpResponse Unauthorized(string message)
        {
            var msg = new { Code = 401, Message = message };
            var data = JsonConvert.SerializeObject(msg);
            byte[] buffer = Encoding.UTF8.GetBytes(data);

            return new FQHttpResponse(HttpStatusCode.Unauthorized, buffer, "application/json");
        }

        public static FQHttpResponse ServerError(string message)
        {
            var msg = new { Code = 500, Message = message };
            var data = JsonConvert.SerializeObject(msg);
            byte[] buffer = Encoding.UTF8.GetBytes(data);

            return new FQHttpResponse(HttpStatusCode.InternalServerError, buffer, "application/json");
        }

        public static FQHttpResponse ImageJPG(byte[] imageData, DateTime lastModifier)
        {
            var response = new FQHttpResponse(HttpStatusCode.OK, imageData, "image/jpeg");
            // The "r" format writes the fields of lastModifier as given followed by "GMT", without
            // any time zone conversion.
            response.LastModifier = lastModifier.ToString("r");
            return response;
        }

        public static FQHttpResponse VideoMP4(string videoFileName, DateTime lastModifier)
        {
            // No body is attached here; the status-only constructor leaves Data null.
            var response = new FQHttpResponse(HttpStatusCode.OK);
            response.FileName = videoFileName;
            response.ContentType = "video/mp4";
            response.AcceptRanges = "bytes";
            response.LastModifier = lastModifier.ToString("r");
            return response;
        }
    }
}
