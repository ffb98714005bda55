// Stand-in for the vendor's configuration server that 005's LoginApiWindow, SaveConfigWindow and
// GetConfigWindow talk to, which can't be had. It listens on 127.0.0.1 at the port given first on
// its command line (ConfigServerStub.exe <port> <user> <password>), issues a bearer token to that
// user on POST /getToken and refuses a wrong password (401), and keeps the configurations saved
// through POST /app/sync/config in memory, listing them (GET /app/sync/sconfig) and returning one
// (GET /app/sync/getConfigById?id=) to a holder of a token. Those routes answer HTTP 200 with the
// status in the body ({statusCode, data, message}), which is what ApiResponse.Parse reads; the
// config text is kept HTML-encoded, as GetConfigWindow decodes it.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ConfigServerStub
{
    public static class Program
    {
        private static string _user, _password;
        private static readonly HashSet<string> Tokens = new HashSet<string>();
        private static readonly List<JObject> Configs = new List<JObject>();
        private static readonly object Sync = new object();

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            _user = args[1];
            _password = args[2];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Configuration server stand-in for user " + _user + " on 127.0.0.1:" + port);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                // A client gone mid-answer must not bring the process down.
                ThreadPool.QueueUserWorkItem(_ => { try { Handle(ctx); } catch (Exception) { ctx.Response.Abort(); } });
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            JObject reply;
            try
            {
                string body;
                using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                string path = ctx.Request.Url.AbsolutePath;
                lock (Sync)
                {
                    if (path == "/getToken" && ctx.Request.HttpMethod == "POST")
                        reply = GetToken(JObject.Parse(body), ref status);
                    else if (!path.StartsWith("/app/sync/"))
                    {
                        status = 404;
                        reply = Envelope(404, null, "Not found: " + path);
                    }
                    else if (!Tokens.Contains(BearerToken(ctx.Request)))
                        reply = Envelope(401, null, "Unauthorized");
                    else if (path == "/app/sync/config" && ctx.Request.HttpMethod == "POST")
                        reply = SaveConfig(JObject.Parse(body));
                    else if (path == "/app/sync/sconfig")
                        reply = Envelope(200, new JArray(Configs.Select(c => new JObject(c.Properties().Where(p => p.Name != "config")))), "OK");
                    else if (path == "/app/sync/getConfigById")
                    {
                        JObject config = Configs.FirstOrDefault(c => (string)c["id"] == ctx.Request.QueryString["id"]);
                        reply = config == null ? Envelope(404, null, "Config not found: " + ctx.Request.QueryString["id"]) : Envelope(200, config, "OK");
                    }
                    else
                        reply = Envelope(404, null, "Not found: " + path);
                }
            }
            catch (Exception ex)
            {
                status = 400;
                reply = Envelope(400, null, ex.Message);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static JObject GetToken(JObject login, ref int status)
        {
            if ((string)login["UserName"] != _user || (string)login["Password"] != _password)
            {
                status = 401;
                return new JObject { ["success"] = false, ["message"] = "Wrong user name or password", ["token"] = null };
            }
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            Tokens.Add(token);
            return new JObject { ["success"] = true, ["message"] = "OK", ["token"] = token };
        }

        private static JObject SaveConfig(JObject body)
        {
            string name = (string)body["name"], configData = (string)body["configData"];
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(configData))
                return Envelope(400, null, "name and configData are required");
            string id = (Configs.Count + 1).ToString();
            Configs.Add(new JObject
            {
                ["id"] = id,
                ["name"] = name,
                ["type"] = (int?)body["type"] ?? 1,
                ["num_config"] = (int?)body["totalMainQuery"] ?? 0,
                ["created_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["config"] = WebUtility.HtmlEncode(configData)
            });
            return Envelope(200, "Saved \"" + name + "\" as id " + id, "OK");
        }

        private static string BearerToken(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ") ? header.Substring(7) : null;
        }

        private static JObject Envelope(int statusCode, JToken data, string message)
        {
            return new JObject { ["statusCode"] = statusCode, ["data"] = data, ["message"] = message };
        }
    }
}
