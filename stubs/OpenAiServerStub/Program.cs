// Stand-in for the OpenAI-compatible model host (a provider profile's BaseUrl) that 005's
// OpenAiCompatibleClient calls, which can't be had. It listens on 127.0.0.1 at the port given first
// on its command line (OpenAiServerStub.exe <port> <model>[,<model>...] [apiKey]) under any base
// path, and answers GET .../models with the listed models, POST .../chat/completions (streamed as
// server-sent events or not) with a reply computed from the last user message (when the request
// asks for JSON, a JSON object: the system prompt's inline schema filled from that message), and
// POST .../embeddings with a hashed bag of the text's words (256 dimensions, unit length). A model not listed gets 404; with an apiKey given, a request
// without "Authorization: Bearer <apiKey>" gets 401.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace OpenAiServerStub
{
    public static class Program
    {
        private const int Dimensions = 256;
        private static string[] _models;
        private static string _apiKey;

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            _models = args[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            _apiKey = args.Length > 2 ? args[2] : null;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("OpenAI-compatible stand-in serving " + string.Join(", ", _models) + " on 127.0.0.1:" + port);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                // A client gone mid-answer must not bring the process down.
                ThreadPool.QueueUserWorkItem(_ => { try { Handle(ctx); } catch (Exception) { ctx.Response.Abort(); } });
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                if (_apiKey != null && ctx.Request.Headers["Authorization"] != "Bearer " + _apiKey)
                {
                    Error(ctx, 401, "Incorrect or missing API key.");
                    return;
                }
                if (path.EndsWith("/models") && ctx.Request.HttpMethod == "GET")
                {
                    Send(ctx, new JObject { ["object"] = "list", ["data"] = new JArray(_models.Select(m => new JObject { ["id"] = m, ["object"] = "model", ["owned_by"] = "stub" })) });
                    return;
                }
                JObject request;
                using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    request = JObject.Parse(reader.ReadToEnd());
                string model = (string)request["model"];
                if (!_models.Contains(model))
                    Error(ctx, 404, "The model '" + model + "' does not exist.");
                else if (path.EndsWith("/chat/completions"))
                    Chat(ctx, request, model);
                else if (path.EndsWith("/embeddings"))
                    Embeddings(ctx, request, model);
                else
                    Error(ctx, 404, "Unknown path " + path);
            }
            catch (Exception ex)
            {
                Error(ctx, 400, ex.Message);
            }
        }

        private static void Chat(HttpListenerContext ctx, JObject request, string model)
        {
            JArray messages = (JArray)request["messages"];
            JToken lastUser = messages.LastOrDefault(m => (string)m["role"] == "user");
            string question = lastUser == null ? "" : (string)lastUser["content"] ?? "";
            string[] words = Words(question);
            string summary = "You asked: \"" + (question.Length <= 300 ? question : question.Substring(0, 300) + "...") + "\" (words: " + words.Length + ", messages in the conversation: "
                + messages.Count + (words.Length > 0 ? "; key words: " + string.Join(", ", words.Distinct().OrderByDescending(w => w.Length).Take(5)) : "") + ").";
            string system = string.Join("\n", messages.Where(m => (string)m["role"] == "system").Select(m => (string)m["content"] ?? ""));
            string format = (string)request.SelectToken("response_format.type");
            bool wantsJson = (format != null && format.StartsWith("json")) || Regex.IsMatch(system, @"\b(Return|return|Output|output)\b[^.]{0,40}\bJSON\b");
            string content = !wantsJson ? summary
                : (JsonFromSchema(system, question) ?? new JObject { ["answer"] = summary, ["question"] = question, ["words"] = new JArray(words.Distinct()), ["messageCount"] = messages.Count }).ToString(Formatting.None);
            string id = "chatcmpl-" + Guid.NewGuid().ToString("N");
            long created = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            if ((bool?)request["stream"] != true)
            {
                int promptTokens = messages.Sum(m => Words((string)m["content"] ?? "").Length), completionTokens = Words(content).Length;
                Send(ctx, new JObject
                {
                    ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                    ["choices"] = new JArray(new JObject { ["index"] = 0, ["message"] = new JObject { ["role"] = "assistant", ["content"] = content }, ["finish_reason"] = "stop" }),
                    ["usage"] = new JObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens }
                });
                return;
            }
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.SendChunked = true;
            // One frame per piece of up to 16 characters, then a stop frame and [DONE].
            for (int i = 0; i <= content.Length + 15; i += 16)
            {
                bool last = i >= content.Length;
                JObject delta = last ? new JObject() : new JObject { ["role"] = "assistant", ["content"] = content.Substring(i, Math.Min(16, content.Length - i)) };
                JObject frame = new JObject
                {
                    ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
                    ["choices"] = new JArray(new JObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = last ? "stop" : null })
                };
                Write(ctx, "data: " + frame.ToString(Formatting.None) + "\n\n");
                if (last) break;
            }
            Write(ctx, "data: [DONE]\n\n");
            ctx.Response.Close();
        }

        /// <summary>
        /// Fills the first inline schema of the system prompt ({"Key":type,...}): a string takes the
        /// first of its "Allowed Key values: a, b" named in the question, else null when the type
        /// allows it, else the question; booleans are false, numbers 0, arrays and objects empty.
        /// </summary>
        private static JObject JsonFromSchema(string system, string question)
        {
            Match schema = Regex.Match(system, @"\{\s*""\w+""\s*:\s*[\w\[\]|]+(\s*,\s*""\w+""\s*:\s*[\w\[\]|]+)*\s*\}");
            if (!schema.Success) return null;
            JObject result = new JObject();
            foreach (Match field in Regex.Matches(schema.Value, @"""(\w+)""\s*:\s*([\w\[\]|]+)"))
            {
                string key = field.Groups[1].Value, type = field.Groups[2].Value;
                if (type.EndsWith("[]")) result[key] = new JArray();
                else if (type.StartsWith("bool")) result[key] = false;
                else if (type.StartsWith("number") || type.StartsWith("int")) result[key] = 0;
                else if (type.StartsWith("object")) result[key] = new JObject();
                else
                {
                    Match allowed = Regex.Match(system, @"Allowed [\w ]*\b" + key + @"\b[\w ]* values: ([^.]+)\.");
                    string named = allowed.Success ? allowed.Groups[1].Value.Split(',').Select(v => v.Trim()).FirstOrDefault(v => v != "null" && question.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0) : null;
                    result[key] = named ?? (type.Contains("null") ? null : question);
                }
            }
            return result;
        }

        private static void Embeddings(HttpListenerContext ctx, JObject request, string model)
        {
            JToken input = request["input"];
            string[] texts = input.Type == JTokenType.Array ? input.Select(x => (string)x).ToArray() : new[] { (string)input };
            JArray data = new JArray();
            int tokens = 0;
            for (int i = 0; i < texts.Length; i++)
            {
                string[] words = Words(texts[i] ?? "");
                tokens += words.Length;
                double[] vector = new double[Dimensions];
                foreach (string word in words)
                {
                    // FNV-1a of the word picks its slot, so one word always lands in the same place.
                    uint hash = 2166136261;
                    foreach (byte b in Encoding.UTF8.GetBytes(word)) hash = (hash ^ b) * 16777619;
                    vector[hash % Dimensions] += 1;
                }
                double norm = Math.Sqrt(vector.Sum(v => v * v));
                data.Add(new JObject { ["object"] = "embedding", ["index"] = i, ["embedding"] = new JArray(vector.Select(v => norm == 0 ? 0 : v / norm)) });
            }
            Send(ctx, new JObject { ["object"] = "list", ["data"] = data, ["model"] = model, ["usage"] = new JObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens } });
        }

        private static string[] Words(string text)
        {
            return Regex.Matches(text.ToLowerInvariant(), @"\w+").Cast<Match>().Select(m => m.Value).ToArray();
        }

        private static void Error(HttpListenerContext ctx, int status, string message)
        {
            ctx.Response.StatusCode = status;
            Send(ctx, new JObject { ["error"] = new JObject { ["message"] = message, ["type"] = "invalid_request_error", ["code"] = status } });
        }

        private static void Send(HttpListenerContext ctx, JObject body)
        {
            ctx.Response.ContentType = "application/json";
            Write(ctx, body.ToString(Formatting.None));
            ctx.Response.Close();
        }

        private static void Write(HttpListenerContext ctx, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Flush();
        }
    }
}
