/*
 * Wraps a server reply as status code, payload and message. Parse reads any object's text as JSON
 * in that shape, and reports failures as status 400.
 */
using Newtonsoft.Json;
using System;

namespace SQLServer2MongoDb.Windows
{
    public class ApiResponse
    {
        public int statusCode { get; set; }
        public object data { get; set; }
        public string message { get; set; }

        public static ApiResponse Parse(object data)
        {
            try
            {
                ApiResponse ret = JsonConvert.DeserializeObject<ApiResponse>(data.ToString());
                if (ret != null)
                    return ret;
                // Deserializing the JSON literal null yields null, so the raw text is returned as
                // the message instead.
                return new ApiResponse() { message = data.ToString(), statusCode = 400};
            }
            catch (Exception e)
            {
                return new ApiResponse() { message = e.Message, statusCode = 400 };
            }
        }
    }
}
