using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeNix.Common.Base;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Plain HTTP for API sources, API destinations and API triggers. An API source keeps its
    /// request settings in the connection's general fields: ServerName is the URL, ServiceName the
    /// body, SortFileBy the method (HttpMethodEnum, 0 GET), FileEncoding the content encoding and
    /// Delimiter the content type (002's HTTP_CONTENT_ENCODING / HTTP_CONTENT_TYPE, 0 UTF-8 JSON),
    /// DatabaseName the JSON path of the records in the reply (empty: the reply itself, an array
    /// or one object). With a token address the user name and password are posted there first as
    /// {userNameField: userName, passwordField: password}; the token that comes back (the reply
    /// text, or its accessToken/access_token/token field, also under data) replaces [apiToken] in
    /// the URL, body and custom headers and goes as "Authorization: Bearer" unless a custom header
    /// sets Authorization. Custom headers are sent as given. A stop (IsRunning false) cancels the
    /// request.
    /// </summary>
    public static class ApiHelper
    {
        public delegate T Func_APIToItem<T>(Dictionary<string, object> dict, int rowIndex, ColumnDataManager columnDataManager);

        /// <summary>
        /// Reads the records of the API and turns each into T through parse (its fields as .NET
        /// values, nested objects as dictionaries). A format function (C# Format(string
        /// responseData)) rewrites the reply text first. With a callback the records go to it as
        /// the database readers do and the list stays empty. The URL and token are put in the
        /// trigger data. Errors throw; isShowMsgBox is taken for the same call shape as ReadFields.
        /// </summary>
        public static List<T> GetData<T>(QueryServiceInfomation queryService, ColumnDataManager columnDataManager, MemoryOptimizationCallback callback,
            string url, string tokenAddress, IEnumerable<CustomApiHeaderModel> customHeaders, string body, string userName, string password,
            string userNameField, string passwordField, int method, int contentEncoding, int contentType, string dataPath, string formatFunction,
            Func_APIToItem<T> parse, Action<string, LogTypeEnum> log, bool isShowMsgBox = false, ExecTriggerData triggerData = null)
        {
            var records = GetRecords(queryService, url, tokenAddress, customHeaders, body, userName, password, userNameField, passwordField,
                method, contentEncoding, contentType, dataPath, formatFunction, log, triggerData);
            var result = new List<T>();
            int rowIndex = 0;
            foreach (var record in records)
            {
                if (queryService != null && !queryService.IsRunning)
                    break;
                if (rowIndex == 0 && callback != null && !callback.beforeSync(true, true))
                    break;
                rowIndex++;
                var dict = record.Properties().ToDictionary(p => p.Name, p => JsonHelper.ConvertJTokenToDotNet(p.Value));
                var item = parse(dict, rowIndex, columnDataManager);
                if (callback == null)
                {
                    result.Add(item);
                }
                else if (item is QueryServiceInfomation.RowInfo rowInfo)
                {
                    callback.syncItem(rowInfo);
                    callback.releaseItem(rowInfo);
                }
            }
            if (callback != null)
            {
                if (rowIndex == 0)
                    callback.beforeSync(false, false);
                callback.afterSync(rowIndex);
            }
            return result;
        }

        /// <summary>
        /// The fields of the first record, as JsonHelper.ReadFields lists those of a JSON file.
        /// A failure shows a message box, or throws when isShowMsgBox is false.
        /// </summary>
        public static DataTable ReadFields(QueryServiceInfomation queryService, string url, string tokenAddress, IEnumerable<CustomApiHeaderModel> customHeaders, string body,
            string userName, string password, string userNameField, string passwordField, int method, int contentEncoding, int contentType,
            string dataPath, string formatFunction, bool isShowMsgBox)
        {
            DataTable table = new DataTable();
            table.Columns.Add("INDEX", typeof(string));
            table.Columns.Add("COLUMN_NAME", typeof(string));
            table.Columns.Add("DATA_TYPE", typeof(string));
            table.Columns.Add("IS_NULLABLE", typeof(string));
            table.Columns.Add("ALLOW_CHANGE_NAME", typeof(string));
            try
            {
                var first = GetRecords(queryService, url, tokenAddress, customHeaders, body, userName, password, userNameField, passwordField,
                    method, contentEncoding, contentType, dataPath, formatFunction, (msg, type) => { }, null).FirstOrDefault();
                if (first == null)
                    throw new Exception("API return empty");
                foreach (var property in first.Properties())
                {
                    DataRow row = table.NewRow();
                    row["INDEX"] = (table.Rows.Count + 1).ToString();
                    row["COLUMN_NAME"] = property.Name;
                    row["DATA_TYPE"] = JsonHelper.DetectType(property.Value);
                    row["IS_NULLABLE"] = true.ToString();
                    table.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                if (!isShowMsgBox)
                    throw;
                MessageBox.Show(url + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return table;
        }

        /// <summary>
        /// Posts one destination row (serialized to JSON unless it is already text). authentication
        /// 0 sends no token. Returns false, with the error logged, when the call fails.
        /// </summary>
        public static bool Send(string url, string tokenAddress, IEnumerable<CustomApiHeaderModel> customHeaders, object body, string userName, string password,
            string userNameField, string passwordField, int authentication, int contentEncoding, int contentType, Action<string, LogTypeEnum> log)
        {
            try
            {
                string text = body as string ?? JsonConvert.SerializeObject(body);
                Request(null, url, authentication == 0 ? null : tokenAddress, customHeaders, text, userName, password, userNameField, passwordField,
                    (int)HttpMethodEnum.POST, contentEncoding, contentType, null);
                return true;
            }
            catch (Exception ex)
            {
                log("Send API " + url + " failed: " + ex.Message, LogTypeEnum.Error);
                return false;
            }
        }

        /// <summary>
        /// The call of an API trigger. With a send-status script (Handle(dynamic data, bool status,
        /// string errorMessage), as for mails) it is run after the call with the first prepared
        /// data, the outcome and the error; a failed call then throws, for the trigger's
        /// stop-if-error rule.
        /// </summary>
        public static void Execute(Guid triggerId, QueryServiceInfomation queryService, string url, string tokenAddress, IEnumerable<CustomApiHeaderModel> customHeaders,
            string body, string userName, string password, string userNameField, string passwordField, byte contentType, byte contentEncoding, byte method,
            Action<string, LogTypeEnum> log, object[] prepoDatas, string sendStatus)
        {
            string error = null;
            try
            {
                string response = Request(queryService, url, tokenAddress, customHeaders, body, userName, password, userNameField, passwordField,
                    method, contentEncoding, contentType, null);
                log("Execute API " + url + ": " + response, LogTypeEnum.Success);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                log("Execute API " + url + " failed: " + error, LogTypeEnum.Error);
            }
            if (sendStatus != null && prepoDatas != null)
            {
                CSharpScriptEngine.ExecuteMailStatus(triggerId.ToString() + "_apistatus", sendStatus, queryService, new object[] { prepoDatas[0], error == null, error ?? "" });
            }
            if (error != null)
                throw new Exception("Execute API " + url + " failed: " + error);
        }

        /// <summary>
        /// A field of a record: its own key, else a dotted path into nested objects (a.b).
        /// </summary>
        public static object GetFieldValue(Dictionary<string, object> dict, string fieldName)
        {
            TryGetField(dict, fieldName, out object value);
            return value;
        }

        public static bool ContainsField(Dictionary<string, object> dict, string fieldName)
        {
            return TryGetField(dict, fieldName, out _);
        }

        private static bool TryGetField(Dictionary<string, object> dict, string fieldName, out object value)
        {
            value = null;
            if (dict == null || fieldName == null)
                return false;
            if (dict.TryGetValue(fieldName, out value))
                return true;
            int dot = fieldName.IndexOf('.');
            return dot > 0 && dict.TryGetValue(fieldName.Substring(0, dot), out object child)
                && TryGetField(child as Dictionary<string, object>, fieldName.Substring(dot + 1), out value);
        }

        private static List<JObject> GetRecords(QueryServiceInfomation queryService, string url, string tokenAddress, IEnumerable<CustomApiHeaderModel> customHeaders, string body,
            string userName, string password, string userNameField, string passwordField, int method, int contentEncoding, int contentType,
            string dataPath, string formatFunction, Action<string, LogTypeEnum> log, ExecTriggerData triggerData)
        {
            log("Call API: " + url, LogTypeEnum.Info);
            string text = Request(queryService, url, tokenAddress, customHeaders, body, userName, password, userNameField, passwordField,
                method, contentEncoding, contentType, triggerData);
            if (!string.IsNullOrWhiteSpace(formatFunction))
            {
                text = CSharpScriptEngine.ExecuteFormatString(formatFunction, text, queryService)?.ToString();
            }
            JToken token;
            using (var reader = new JsonTextReader(new StringReader(text ?? "")) { DateParseHandling = DateParseHandling.None })
            {
                token = JToken.ReadFrom(reader);
            }
            if (!string.IsNullOrWhiteSpace(dataPath))
            {
                token = token.SelectToken(dataPath);
            }
            var records = (token is JArray array ? array.OfType<JObject>() : new[] { token as JObject }.Where(x => x != null)).ToList();
            log(string.Format("Get successful {0} items", records.Count), LogTypeEnum.Info);
            return records;
        }

        /// <summary>
        /// One HTTP call; returns the reply text and throws on a failed status, with the reply.
        /// </summary>
        private static string Request(QueryServiceInfomation queryService, string url, string tokenAddress, IEnumerable<CustomApiHeaderModel> customHeaders, string body,
            string userName, string password, string userNameField, string passwordField, int method, int contentEncoding, int contentType, ExecTriggerData triggerData)
        {
            Encoding encoding = contentEncoding == (int)HTTP_CONTENT_ENCODING.ASCII ? Encoding.ASCII
                : contentEncoding == (int)HTTP_CONTENT_ENCODING.SHIFT_JIS ? Encoding.GetEncoding("shift-jis") : Encoding.UTF8;
            var headers = (customHeaders ?? Enumerable.Empty<CustomApiHeaderModel>()).Where(h => !string.IsNullOrWhiteSpace(h.Key)).ToDictionary(h => h.Key.Trim(), h => h.Value ?? "");
            string token = null;
            if (!string.IsNullOrWhiteSpace(tokenAddress))
            {
                var login = new JObject { [string.IsNullOrEmpty(userNameField) ? "username" : userNameField] = userName ?? "", [string.IsNullOrEmpty(passwordField) ? "password" : passwordField] = password ?? "" };
                token = ReadToken(Call(queryService, tokenAddress, HttpMethod.Post, login.ToString(Formatting.None), (int)HTTP_CONTENT_TYPE.JSON, encoding, new Dictionary<string, string>()));
                url = url.Replace("[apiToken]", token);
                body = body?.Replace("[apiToken]", token);
                foreach (var key in headers.Keys.ToList())
                    headers[key] = headers[key].Replace("[apiToken]", token);
                if (!headers.Keys.Any(k => k.Equals("Authorization", StringComparison.OrdinalIgnoreCase)))
                    headers.Add("Authorization", "Bearer " + token);
            }
            if (triggerData != null)
            {
                triggerData.Url = url;
                triggerData.Token = token;
            }
            var httpMethod = new HttpMethod(((HttpMethodEnum)method).ToString());
            return Call(queryService, url, httpMethod, httpMethod == HttpMethod.Get ? null : body, contentType, encoding, headers);
        }

        private static string Call(QueryServiceInfomation queryService, string url, HttpMethod method, string body, int contentType, Encoding encoding, Dictionary<string, string> headers)
        {
            using (var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            using (var request = new HttpRequestMessage(method, url))
            using (var cancel = new CancellationTokenSource())
            {
                foreach (var header in headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                if (!string.IsNullOrEmpty(body))
                {
                    request.Content = GetContent(body, contentType, encoding);
                }
                var task = client.SendAsync(request, cancel.Token);
                while (!task.Wait(200))
                {
                    if (queryService != null && !queryService.IsRunning)
                    {
                        cancel.Cancel();
                        throw new Exception("Query stopped");
                    }
                }
                using (var response = task.Result)
                {
                    string text = encoding.GetString(response.Content.ReadAsByteArrayAsync().Result);
                    if (!response.IsSuccessStatusCode)
                        throw new Exception((int)response.StatusCode + " " + response.ReasonPhrase + ": " + text);
                    return text;
                }
            }
        }

        /// <summary>
        /// JSON goes as it is. For a form (data or url-encoded) the body is a JSON object whose
        /// fields become the form fields; other text is sent url-encoded as given.
        /// </summary>
        private static HttpContent GetContent(string body, int contentType, Encoding encoding)
        {
            if (contentType == (int)HTTP_CONTENT_TYPE.JSON)
                return new StringContent(body, encoding, "application/json");
            JObject fields = null;
            try { fields = JObject.Parse(body); } catch { }
            if (fields == null)
                return new StringContent(body, encoding, "application/x-www-form-urlencoded");
            var values = fields.Properties().Select(p => new KeyValuePair<string, string>(p.Name, p.Value.Type == JTokenType.String ? p.Value.ToString() : p.Value.ToString(Formatting.None)));
            if (contentType == (int)HTTP_CONTENT_TYPE.FORM_URLENCODED)
                return new FormUrlEncodedContent(values);
            var form = new MultipartFormDataContent();
            foreach (var value in values)
                form.Add(new StringContent(value.Value, encoding), value.Key);
            return form;
        }

        private static string ReadToken(string reply)
        {
            JToken token = null;
            try { token = JToken.Parse(reply); } catch { }
            if (token is JObject obj)
            {
                foreach (var holder in new[] { obj, obj["data"] as JObject }.Where(x => x != null))
                {
                    var field = holder.Properties().FirstOrDefault(p => new[] { "accesstoken", "access_token", "token" }.Contains(p.Name.ToLower()));
                    if (field != null)
                        return field.Value.ToString();
                }
            }
            return token != null && token.Type == JTokenType.String ? token.ToString() : reply.Trim();
        }
    }
}
