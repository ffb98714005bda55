/*
 * Calls OpenAI-compatible HTTP endpoints to test a profile, list its models, stream a chat reply
 * and fetch embeddings. Every call goes through one shared HttpClient. CreateRequest builds the
 * URL from BaseUrl plus a relative path and adds a bearer key, and EnsureSuccessAsync turns a
 * non-success status into an AiProviderException. For chat, each streamed line is read under a
 * 90-second inactivity limit and its content is taken from either a delta or a full message.
 * OpenAiStreamContentAccumulator reduces that content to new text only and enforces size and
 * repetition limits before onDelta sees it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeNix.CrossSync.AI.Providers
{
    internal sealed class OpenAiStreamContentAccumulator
    {
        private const int MaxResponseCharacters = 100000;
        private const int RepeatedCharacterLimit = 128;
        private const int RepeatedPatternLimit = 256;
        private readonly StringBuilder _content = new StringBuilder();
        internal string Content { get { return _content.ToString(); } }

        /// <summary>
        /// Returns only the text not yet held. A cumulative snapshot must extend the held text:
        /// with "Hel" held, "Hello" yields "lo". A snapshot that is a prefix of the held text
        /// yields "" and changes nothing, and any other snapshot throws 502. The first snapshot,
        /// with nothing held, is taken whole.
        /// </summary>
        internal string Append(string value, bool cumulativeSnapshot)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var delta = value;
            if (cumulativeSnapshot && _content.Length > 0)
            {
                var current = _content.ToString();
                if (value.StartsWith(current, StringComparison.Ordinal)) delta = value.Substring(current.Length);
                else if (current.StartsWith(value, StringComparison.Ordinal)) return "";
                else throw new AiProviderException(502, "AI provider returned an inconsistent cumulative content frame.");
            }
            // Checked before appending, so the held text never exceeds 100,000 characters.
            if (_content.Length + delta.Length > MaxResponseCharacters) throw new AiProviderException(502, "AI provider response exceeded the maximum safe response size.");
            _content.Append(delta);
            // Checked on the whole held text after each append, so the stream stops as soon as its
            // tail becomes repetitive.
            if (HasPathologicalRepetition(_content)) throw new AiProviderException(502, "AI provider returned repetitive content.");
            return delta;
        }

        /// <summary>
        /// Looks only at the end of the text for two things: a run of one character 128 or more
        /// long, or a block of 2 to 64 characters repeated back to back enough times.
        /// </summary>
        private static bool HasPathologicalRepetition(StringBuilder value)
        {
            if (value.Length < RepeatedCharacterLimit) return false;
            var last = value[value.Length - 1]; var run = 1;
            for (var index = value.Length - 2; index >= 0 && value[index] == last; index--) { run++; if (run >= RepeatedCharacterLimit) return true; }
            for (var patternLength = 2; patternLength <= 64; patternLength++)
            {
                // This is the ceiling of 256 divided by the length, but at least 8. Length 2 needs
                // 128 repeats (256 characters), length 40 needs 7 raised to 8 (320 characters),
                // and length 64 needs 8 (512 characters).
                var requiredRepeats = Math.Max(8, (RepeatedPatternLimit + patternLength - 1) / patternLength);
                if (value.Length < patternLength * requiredRepeats) continue;
                var matches = true;
                var segmentStart = value.Length - patternLength;
                for (var repeat = 1; repeat < requiredRepeats && matches; repeat++)
                {
                    // Compares the final block with each earlier block of the same length,
                    // stepping back one block at a time.
                    var previousStart = segmentStart - patternLength * repeat;
                    for (var offset = 0; offset < patternLength; offset++) { if (value[segmentStart + offset] != value[previousStart + offset]) { matches = false; break; } }
                }
                if (matches) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// StatusCode is the provider's HTTP status, or 502 for bad stream content and 408 for an idle
    /// stream.
    /// </summary>
    public sealed class AiProviderException : Exception
    {
        public int StatusCode { get; private set; }
        public AiProviderException(int statusCode, string message) : base(message) { StatusCode = statusCode; }
    }

    /// <summary>
    /// The JsonProperty names make JArray.FromObject write lowercase role and content keys.
    /// </summary>
    public class AiChatRequestMessage
    {
        [JsonProperty("role")] public string Role { get; set; }
        [JsonProperty("content")] public string Content { get; set; }
    }

    public sealed class OpenAiCompatibleClient : IChatModelClient, IEmbeddingModelClient, IAiProviderTester
    {
        /// <summary>
        /// One client serves every call, and its 2-minute timeout bounds each SendAsync. ChatAsync
        /// adds its own per-line inactivity limit while reading the body.
        /// </summary>
        private static readonly HttpClient Client = CreateClient();

        private static HttpClient CreateClient()
        {
            return new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        }

        /// <summary>
        /// Succeeds when GET models returns a success status; the body is not read.
        /// </summary>
        public async Task TestAsync(AiProviderProfileModel profile, string apiKey, CancellationToken cancellationToken)
        {
            using (var request = CreateRequest(HttpMethod.Get, profile, "models", apiKey))
            using (var response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                await EnsureSuccessAsync(response).ConfigureAwait(false);
            }
        }

        public async Task<List<string>> GetModelsAsync(AiProviderProfileModel profile, string apiKey, CancellationToken cancellationToken)
        {
            using (var request = CreateRequest(HttpMethod.Get, profile, "models", apiKey))
            using (var response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                await EnsureSuccessAsync(response).ConfigureAwait(false);
                var result = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                var data = result["data"] as JArray;
                if (data == null)
                    return new List<string>();
                // Takes each entry's id, or its name when id is absent, and drops blanks and
                // duplicates. A response without a data array gives an empty list.
                return data.Select(x => (string)(x["id"] ?? x["name"])).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
            }
        }

        /// <summary>
        /// Sends a streaming completion request and calls onDelta with each non-empty piece of new
        /// text. Returns when the stream ends or sends [DONE], and throws on HTTP errors, timeouts
        /// or accumulator limits.
        /// </summary>
        public async Task ChatAsync(AiProviderProfileModel profile, string apiKey, IList<AiChatRequestMessage> messages, Action<string> onDelta, CancellationToken cancellationToken)
        {
            var payload = new JObject
            {
                ["model"] = profile.ModelName,
                ["stream"] = true,
                ["messages"] = JArray.FromObject(messages)
            };
            using (var request = CreateRequest(HttpMethod.Post, profile, "chat/completions", apiKey))
            {
                request.Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");
                // ResponseHeadersRead returns once the headers arrive, so the body can be read
                // line by line as it streams.
                using (var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    await EnsureSuccessAsync(response).ConfigureAwait(false);
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        var content = new OpenAiStreamContentAccumulator();
                        while (true)
                        {
                            var line = await ReadLineWithTimeoutAsync(reader, StreamInactivityTimeout, cancellationToken).ConfigureAwait(false);
                            if (line == null) break;
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            var frame = "";
                            // Server-sent-event lines lose their data: prefix, and [DONE] ends the
                            // read. Bare JSON lines are taken as frames too, and any other line,
                            // such as an event: line, is skipped.
                            if (line.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) { frame = line.Substring(5).Trim(); if (frame == "[DONE]") break; }
                            else if (line.TrimStart().StartsWith("{", StringComparison.Ordinal)) frame = line.Trim();
                            else continue;
                            JObject part;
                            // Unparseable frames are skipped rather than ending the stream.
                            try { part = JObject.Parse(frame); } catch (JsonException) { continue; }
                            var delta = part.SelectToken("choices[0].delta.content");
                            // Without a non-null delta.content, the frame is read as a full
                            // snapshot from choices[0].message.content. A frame with neither, such
                            // as one carrying only a role, is skipped.
                            var cumulativeSnapshot = delta == null || delta.Type == JTokenType.Null;
                            if (cumulativeSnapshot) delta = part.SelectToken("choices[0].message.content");
                            if (delta == null || delta.Type == JTokenType.Null) continue;
                            var normalizedDelta = content.Append(delta.ToString(), cumulativeSnapshot);
                            if (normalizedDelta.Length > 0 && onDelta != null) onDelta(normalizedDelta);
                        }
                    }
                }
            }
        }

        private static readonly TimeSpan StreamInactivityTimeout = TimeSpan.FromSeconds(90);

        /// <summary>
        /// Races the line read against a delay on a token linked to the caller's, and cancels the
        /// delay when the read wins. If the caller cancels, the delay ends early and the caller's
        /// cancellation is rethrown instead of the 408.
        /// </summary>
        private static async Task<string> ReadLineWithTimeoutAsync(System.IO.StreamReader reader, TimeSpan timeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var readTask = reader.ReadLineAsync();
                var timeoutTask = Task.Delay(timeout, readTimeout.Token);
                var completed = await Task.WhenAny(readTask, timeoutTask).ConfigureAwait(false);
                if (completed == readTask)
                {
                    readTimeout.Cancel();
                    return await readTask.ConfigureAwait(false);
                }
                cancellationToken.ThrowIfCancellationRequested();
                throw new AiProviderException(408, "AI provider stream returned no data for " + ((int)timeout.TotalSeconds) + " seconds.");
            }
        }

        /// <summary>
        /// Returns one vector per entry in data, ordered by its index field, with a missing index
        /// sorted as 0.
        /// </summary>
        public async Task<List<float[]>> EmbedAsync(AiProviderProfileModel profile, string apiKey, IList<string> inputs, CancellationToken cancellationToken)
        {
            var payload = new JObject { ["model"] = profile.ModelName, ["input"] = JArray.FromObject(inputs) };
            using (var request = CreateRequest(HttpMethod.Post, profile, "embeddings", apiKey))
            {
                request.Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (var response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    await EnsureSuccessAsync(response).ConfigureAwait(false);
                    var result = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    return ((JArray)result["data"]).OrderBy(x => x["index"] == null ? 0 : (int)x["index"]).Select(x => x["embedding"].Values<float>().ToArray()).ToList();
                }
            }
        }

        /// <summary>
        /// Trailing slashes are trimmed, so a base ending in "/v1/" plus "models" gives
        /// ".../v1/models". The Authorization header is sent only for a non-blank key.
        /// </summary>
        private static HttpRequestMessage CreateRequest(HttpMethod method, AiProviderProfileModel profile, string relativePath, string apiKey)
        {
            var root = (profile.BaseUrl ?? "").TrimEnd('/');
            var request = new HttpRequestMessage(method, root + "/" + relativePath);
            if (!string.IsNullOrWhiteSpace(apiKey)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            // The two extra headers are added only when Provider is exactly OpenRouter.
            if (profile.Provider == "OpenRouter")
            {
                request.Headers.TryAddWithoutValidation("HTTP-Referer", "https://crosssync.example");
                request.Headers.TryAddWithoutValidation("X-Title", "ObdeNix CrossSync");
            }
            return request;
        }

        private static async Task EnsureSuccessAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode) return;
            var detail = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The response body is cut to 1,000 characters before it goes into the exception
            // message.
            if (detail.Length > 1000) detail = detail.Substring(0, 1000);
            throw new AiProviderException((int)response.StatusCode, "AI provider returned HTTP " + (int)response.StatusCode + ": " + detail);
        }
    }
}
