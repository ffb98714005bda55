/*
 * Routes HttpListener requests to handlers by URL path prefix and returns an FQHttpResponse for
 * each. Login checks posted credentials against the general settings and issues a random bearer
 * token. Tokens live in a static, lock-guarded table, which ExecuteQuery checks before it runs a
 * read query on SQL Server, Oracle or MySQL. RunQuery passes a named query and an optional filter
 * to the layout view model, either waiting for the result or not. The upload route lists drives
 * and folders or writes an uploaded file, while GetRequestData merges multipart parts, a JSON body
 * and query-string values into the single dictionary that every handler reads.
 */
using ObdeNix.Common.WebServer;
using ObdeNix.CrossSync.Models;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Settings;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace SQLServer2MongoDb.WebServer
{
    public class Route
    {
        /// <summary>
        /// Maps each issued token to its issue time, shared by all request threads; entries older
        /// than the expiry window are removed only when a later login runs, and ValidToken checks
        /// presence, not age.
        /// </summary>
        static Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();
        /// <summary>
        /// Guards every read and write of _tokens, since the listener may call Process on several
        /// threads at once.
        /// </summary>
        static object _lock = new object();
        /// <summary>
        /// Age in hours past which Login prunes a token; a token issued 13 hours before the latest
        /// login gives TotalHours 13 &gt; 12 and is removed.
        /// </summary>
        private const int _tokenExpiredHour = 12;

        /// <summary>
        /// Accepts only POST and needs both username and password keys; a missing key or a mismatch
        /// with the settings returns BadRequest before any token is made.
        /// </summary>
        private static FQHttpResponse Login(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return FQHttpResponse.MethodNotAllowed();
            }
            var requestData = GetRequestData(context);
            if (!requestData.ContainsKey("username"))
            {
                return FQHttpResponse.BadRequest("username is required");
            }
            if (!requestData.ContainsKey("password"))
            {
                return FQHttpResponse.BadRequest("password is required");
            }
            // Values are compared as exact, case-sensitive strings; ToString on a multipart value
            // decodes its bytes as UTF-8.
            if (GeneralSetting.Instance.SettingData.ApiUsername != requestData["username"].ToString() || GeneralSetting.Instance.SettingData.ApiPassword != requestData["password"].ToString())
            {
                return FQHttpResponse.BadRequest("Username or password incorrect");
            }
            // The new token is returned in the JSON body and must come back as "Bearer <token>" in
            // the Authorization header for ExecuteQuery.
            var token = GenerateToken();
            var now = DateTime.Now;
            lock (_lock)
            {
                // Add throws on a duplicate key, which would need two generated tokens to collide.
                _tokens.Add(token, now);
                // Keys are collected first and removed afterwards, because removing from a
                // Dictionary while enumerating it throws.
                var lstRemove = new List<string>();
                foreach (var item in _tokens)
                {
                    // The token just added has age zero, so it always survives this pass.
                    if ((now - item.Value).TotalHours > _tokenExpiredHour)
                    {
                        lstRemove.Add(item.Key);
                    }
                }
                foreach (var item in lstRemove)
                {
                    _tokens.Remove(item);
                }
            }
            return FQHttpResponse.Json(new
            {
                accessToken = token,
                tokenType = "Bearer",
                issuedAt = now,
                requestState = "login successfully",
                requestStatus = 200,
            });
        }

        /// <summary>
        /// POST reads name, customQuery, customBody, callerID and sync from the merged request
        /// data; GET reads only name, sync and callerID from the query string, so custom query and
        /// body can be sent only by POST.
        /// </summary>
        private static FQHttpResponse RunQuery(HttpListenerContext context)
        {
            string name = null;
            string customQuery = null;
            string customBody = null;
            string callerId = null;
            bool isSync = false;
            if (context.Request.HttpMethod == "POST")
            {
                var requestData = GetRequestData(context);
                if (requestData.ContainsKey("name"))
                {
                    name = requestData["name"].ToString();
                }
                if (requestData.ContainsKey("customQuery"))
                {
                    customQuery = requestData["customQuery"].ToString();
                }
                if (requestData.ContainsKey("customBody"))
                {
                    customBody = requestData["customBody"].ToString();
                }
                if (requestData.ContainsKey("callerID"))
                {
                    callerId = requestData["callerID"].ToString();
                }
                // Only the presence of the key counts, so sync=false still selects the waiting
                // path.
                isSync = requestData.ContainsKey("sync");
            }
            else if (context.Request.HttpMethod == "GET")
            {
                name = context.Request.QueryString["name"];
                // As with POST, any sync value, even an empty one, makes the call synchronous,
                // because only a missing key yields null.
                isSync = context.Request.QueryString["sync"] != null;
                if (context.Request.QueryString["callerID"] != null)
                {
                    callerId = context.Request.QueryString["callerID"];
                }
            }
            else
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            // A GET without a name parameter gives null here and is rejected with BadRequest.
            if (string.IsNullOrEmpty(name))
            {
                return FQHttpResponse.BadRequest("query name is required");
            }


            // The filter stays null unless at least one of the three values has non-blank text;
            // blank ones are stored as null, so a request with only callerID=" x " gives a filter
            // with just CallerId set.
            CustomQueryFilter filter = null;
            if (!string.IsNullOrWhiteSpace(customQuery) || !string.IsNullOrWhiteSpace(customBody) || !string.IsNullOrWhiteSpace(callerId))
            {
                filter = new CustomQueryFilter
                {
                    CustomQuery = string.IsNullOrWhiteSpace(customQuery) ? null : customQuery,
                    CustomBody = string.IsNullOrWhiteSpace(customBody) ? null : customBody,
                    CallerId = string.IsNullOrWhiteSpace(callerId) ? null : callerId,
                };
            }

            // The synchronous path returns the query result and turns any exception into
            // BadRequest with its message; the other path gets back an error string, where null
            // means the run was accepted.
            if (isSync)
            {
                try
                {
                    var result = Global.LayoutViewModel.RunQueryByApiSync(name, filter);
                    return FQHttpResponse.Json(new
                    {
                        requestState = "Run query " + name + " successful",
                        requestStatus = 200,
                        requestResult = result
                    });
                }
                catch (Exception ex)
                {
                    return FQHttpResponse.BadRequest(ex.Message);
                }
            }
            else
            {
                var error = Global.LayoutViewModel.RunQueryByApi(name, filter);
                if (error != null)
                {
                    return FQHttpResponse.BadRequest(error);
                }
                else
                {
                    return FQHttpResponse.Json(new
                    {
                        requestState = "Run query " + name + " successful",
                        requestStatus = 200,
                    });
                }
            }
        }

        /// <summary>
        /// Checks the method first, then the bearer token, then the query and type fields, so an
        /// unauthenticated request never has its body parsed.
        /// </summary>
        private static FQHttpResponse ExecuteQuery(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return FQHttpResponse.MethodNotAllowed();
            }
            // ValidToken returns null on success and a ready Unauthorized response otherwise.
            var validateToken = ValidToken(context);
            if (validateToken != null)
            {
                return validateToken;
            }
            var requestData = GetRequestData(context);
            if (!requestData.ContainsKey("query"))
            {
                return FQHttpResponse.BadRequest("query is required");
            }
            if (!requestData.ContainsKey("type"))
            {
                return FQHttpResponse.BadRequest("type is required");
            }
            List<Dictionary<string, object>> sqlResult = null;
            try
            {
                var query = requestData["query"].ToString();
                // Each check looks at the lowercased text for keyword pairs or phrases; for
                // example "SELECT note FROM t WHERE note = 'delete from x'" contains both "delete
                // " and "from " and is rejected, even though it only reads.
                if (query.ToLower().Contains("insert ") && query.ToLower().Contains("values"))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }
                if (query.ToLower().Contains("update ") && query.ToLower().Contains("set"))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }
                if (query.ToLower().Contains("delete ") && query.ToLower().Contains("from "))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }
                if (query.ToLower().Contains("drop table "))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }
                if (query.ToLower().Contains("truncate table "))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }
                if (query.ToLower().Contains("alter table "))
                {
                    return FQHttpResponse.BadRequest("Query not support");
                }
                // A missing connectionName is passed to the helpers as an empty string.
                var connectionName = requestData.ContainsKey("connectionName") ? requestData["connectionName"].ToString() : string.Empty;
                // The type match is exact and case-sensitive, so "SQL" falls through to "Server
                // type not support".
                if (requestData["type"].ToString() == "sql")
                {
                    sqlResult = SQLServerHelper.GetDataTableString(GeneralSetting.Instance.SettingData, query, connectionName);
                }
                else if (requestData["type"].ToString() == "oracle")
                {
                    sqlResult = OracleServerHelper.GetDataTableString(GeneralSetting.Instance.SettingData, query, connectionName);
                }
                else if (requestData["type"].ToString() == "mysql")
                {
                    sqlResult = MySQLHelper.GetDataTableString(GeneralSetting.Instance.SettingData, query, connectionName);
                }
                else
                {
                    return FQHttpResponse.BadRequest("Server type not support");
                }
                // Rows come back as a list of column-to-value dictionaries built by the matching
                // helper.
                return FQHttpResponse.Json(new
                {
                    requestState = "execute query success",
                    requestResult = sqlResult,
                    requestStatus = 200
                });
            }
            catch (Exception ex)
            {
                return FQHttpResponse.BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Credentials are checked only when both ApiUsername and ApiPassword are set in the
        /// settings; if either is blank, every action runs without them.
        /// </summary>
        private static FQHttpResponse UploadFile(HttpListenerContext context)
        {
            try
            {
                if (context.Request.HttpMethod != "POST")
                {
                    return FQHttpResponse.MethodNotAllowed();
                }
                var requestData = GetRequestData(context);
                if (!requestData.ContainsKey("action"))
                {
                    return FQHttpResponse.BadRequest("Error");
                }
                if (!string.IsNullOrWhiteSpace(GeneralSetting.Instance.SettingData.ApiUsername) && !string.IsNullOrWhiteSpace(GeneralSetting.Instance.SettingData.ApiPassword))
                {
                    if (!requestData.ContainsKey("username") || !requestData.ContainsKey("password"))
                    {
                        return FQHttpResponse.Unauthorized("username and password is required");
                    }
                    var username = requestData["username"].ToString();
                    var password = requestData["password"].ToString();
                    if (username != GeneralSetting.Instance.SettingData.ApiUsername || password != GeneralSetting.Instance.SettingData.ApiPassword)
                    {
                        return FQHttpResponse.Unauthorized("username or password is incorrect");
                    }
                }

                // Action names match exactly; any other value falls through to "Action not
                // support".
                switch (requestData["action"].ToString())
                {
                    case "GET_ROOT":
                        return GetDirRoot();
                    case "GET_DIR":
                        // A request with no path key throws KeyNotFoundException here, which the
                        // catch below turns into a JSON error.
                        return GetAllDir(requestData["path"].ToString());
                    case "UPLOAD":
                        return UploadFileProc(requestData, context);
                }

                return FQHttpResponse.BadRequest("Action not support");
            }
            catch (Exception ex)
            {
                return FQHttpResponse.Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Needs the outputFolder, fileName and file keys; file must be a multipart part so that
        /// its Data is a byte array, because a JSON string value gives null from the byte-array
        /// cast at the write.
        /// </summary>
        private static FQHttpResponse UploadFileProc(Dictionary<string, RequestDataContent> requestData, HttpListenerContext context)
        {
            if (!requestData.ContainsKey("outputFolder"))
            {
                return FQHttpResponse.BadRequest("outputFolder is required");
            }
            if (!requestData.ContainsKey("fileName"))
            {
                return FQHttpResponse.BadRequest("fileName is required");
            }
            if (!requestData.ContainsKey("file"))
            {
                return FQHttpResponse.BadRequest("file is required");
            }
            var now = DateTime.Now;
            var path = requestData["outputFolder"].ToString();
            // The token "--~-~--~" lets a client write a separator without a literal slash, and it
            // is replaced before the time placeholders.
            path = path.Replace("--~-~--~", System.IO.Path.DirectorySeparatorChar.ToString());
            // The placeholders take the same clock reading; for example, on day 5 at 09:03:07.042,
            // "out/[DD]/[HH][mm]" becomes "out/05/0903".
            path = path.Replace("[DD]", now.Day.ToString().PadLeft(2, '0'));
            path = path.Replace("[MM]", now.Month.ToString().PadLeft(2, '0'));
            // Replace is case-sensitive, so [MM] (month) and [mm] (minute) stay distinct.
            path = path.Replace("[YYYY]", now.Year.ToString().PadLeft(4, '0'));
            path = path.Replace("[HH]", now.Hour.ToString().PadLeft(2, '0'));
            path = path.Replace("[mm]", now.Minute.ToString().PadLeft(2, '0'));
            path = path.Replace("[ss]", now.Second.ToString().PadLeft(2, '0'));
            // Milliseconds are padded to four digits, so 42 becomes "0042".
            path = path.Replace("[fff]", now.Millisecond.ToString().PadLeft(4, '0'));
            // Both slash kinds are normalised to the platform separator so that the split below
            // sees every level.
            path = path.Replace("/", System.IO.Path.DirectorySeparatorChar.ToString());
            path = path.Replace("\\", System.IO.Path.DirectorySeparatorChar.ToString());
            var strCheckPath = "";
            // Builds the path one level at a time, each with a trailing separator, and creates
            // each missing level; "C:\a\b" checks "C:\", "C:\a\" and "C:\a\b\".
            foreach (var item in path.Split(System.IO.Path.DirectorySeparatorChar))
            {
                strCheckPath = strCheckPath + item + System.IO.Path.DirectorySeparatorChar;
                if (!System.IO.Directory.Exists(strCheckPath))
                {
                    System.IO.Directory.CreateDirectory(strCheckPath);
                }
            }
            // The file stays in the output folder: any folder part of its name is dropped.
            var fileName = GetExportFileName(System.IO.Path.GetFileName(requestData["fileName"].ToString()));
            var fileExt = requestData.ContainsKey("fileExt") ? requestData["fileExt"].ToString() : "csv";
            // strCheckPath ends with a separator; the extension is passed as a pattern such as
            // "*.csv", with csv used when fileExt is absent.
            var filePath = CSVHelper.GetExportFilePath(strCheckPath, fileName, "*."+ fileExt);
            File.WriteAllBytes(filePath, requestData["file"].Data as byte[]);
            // The response body is the full path that was written.
            return FQHttpResponse.Json(filePath);
        }

        /// <summary>
        /// Applies the same time placeholders as the folder path but takes its own clock reading;
        /// blank input returns an empty string.
        /// </summary>
        private static string GetExportFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }
            var now = DateTime.Now;
            fileName = fileName.Replace("[DD]", now.Day.ToString().PadLeft(2, '0'));
            fileName = fileName.Replace("[MM]", now.Month.ToString().PadLeft(2, '0'));
            fileName = fileName.Replace("[YYYY]", now.Year.ToString().PadLeft(4, '0'));
            fileName = fileName.Replace("[HH]", now.Hour.ToString().PadLeft(2, '0'));
            fileName = fileName.Replace("[mm]", now.Minute.ToString().PadLeft(2, '0'));
            fileName = fileName.Replace("[ss]", now.Second.ToString().PadLeft(2, '0'));
            fileName = fileName.Replace("[fff]", now.Millisecond.ToString().PadLeft(4, '0'));
            return fileName;
        }

        /// <summary>
        /// Lists removable, fixed and RAM drives only, each as its name joined to its volume label
        /// by "~~--~-", for example "C:\~~--~-System".
        /// </summary>
        private static FQHttpResponse GetDirRoot()
        {
            List<string> rootFolders = new List<string>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Ram)
                {
                    // A null label is shown as "-".
                    var volumnName = (drive.VolumeLabel != null ? drive.VolumeLabel : "-");
                    rootFolders.Add(drive.Name + "~~--~-" + volumnName);
                }
            }
            return FQHttpResponse.Json(rootFolders);
        }

        /// <summary>
        /// Returns the direct subdirectories of the given path; a missing path throws, and
        /// UploadFile's catch reports it.
        /// </summary>
        private static FQHttpResponse GetAllDir(string fullPath)
        {
            return FQHttpResponse.Json(Directory.GetDirectories(fullPath));
        }

        /// <summary>
        /// Returns null when the token is known, otherwise an Unauthorized response for the caller
        /// to return unchanged.
        /// </summary>
        private static FQHttpResponse ValidToken(HttpListenerContext context)
        {
            if (!context.Request.Headers.AllKeys.Contains("Authorization"))
            {
                return FQHttpResponse.Unauthorized("Token invalid");
            }
            var token = context.Request.Headers.Get("Authorization");
            // The length check guarantees that Substring(7) below cannot run past the end of the
            // header.
            if (string.IsNullOrEmpty(token) || token.Length < 20)
            {
                return FQHttpResponse.Unauthorized("Token invalid");
            }
            // Drops the first seven characters, which is the length of the "Bearer " prefix that
            // Login tells clients to use.
            token = token.Substring(7);
            lock (_lock)
            {
                if (_tokens.ContainsKey(token))
                {
                    return null;
                }
                else
                {
                    return FQHttpResponse.Unauthorized("Token mismatch");
                }
            }
        }



        /// <summary>
        /// Builds three dot-joined parts from base64-encoded random GUIDs with '=', '+' and '/'
        /// stripped; each GUID gives at most 22 characters, so the parts hold up to 25, 68 and 44
        /// characters.
        /// </summary>
        private static string GenerateToken()
        {
            var p1 = "eyJ" + Convert.ToBase64String(Guid.NewGuid().ToByteArray())
                                    .Replace("=", "").Replace("+", "").Replace("/", "");
            var p2 = "ey" + Convert.ToBase64String(Guid.NewGuid().ToByteArray())
                                   .Replace("=", "").Replace("+", "").Replace("/", "") +
            Convert.ToBase64String(Guid.NewGuid().ToByteArray())
                                   .Replace("=", "").Replace("+", "").Replace("/", "") +
            Convert.ToBase64String(Guid.NewGuid().ToByteArray())
                                   .Replace("=", "").Replace("+", "").Replace("/", "");
            var p3 = Convert.ToBase64String(Guid.NewGuid().ToByteArray())
                                   .Replace("=", "").Replace("+", "").Replace("/", "") +
            Convert.ToBase64String(Guid.NewGuid().ToByteArray())
                                   .Replace("=", "").Replace("+", "").Replace("/", "");
            return p1 + "." + p2 + "." + p3;
        }

        /// <summary>
        /// Prefixes are tested in order and match as prefixes, so "/uploads" also reaches
        /// UploadFile; NotFound is returned only for a path that does not begin with "/".
        /// </summary>
        public static FQHttpResponse Process(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path.StartsWith("/api/auth"))
            {
                return Login(context);
            }
            else if (path.StartsWith("/api/query/run"))
            {
                return RunQuery(context);
            }
            else if (path.StartsWith("/api/exec"))
            {
                return ExecuteQuery(context);
            }
            else if (path.StartsWith("/upload"))
            {
                return UploadFile(context);
            }
            else if (path.StartsWith("/"))
            {
                return FQHttpResponse.Ok("Welcome to https://www.vendor.example");
            }
            return FQHttpResponse.NotFound();
        }

        /// <summary>
        /// Multipart parts are added first, then JSON body keys, then query-string keys that are
        /// not yet present; a JSON key that repeats a part name makes Add throw, while the query
        /// string never overrides.
        /// </summary>
        private static Dictionary<string, RequestDataContent> GetRequestData(HttpListenerContext context)
        {
            var result = new Dictionary<string, RequestDataContent>();
            // For multipart requests this reads the whole input stream, so the body read below
            // then gets no text.
            var resFile = GetFilesData(context);
            foreach (var item in resFile)
            {
                result.Add(item.Key, item.Value);
            }
            resFile.Clear();
            if (context.Request.HttpMethod == "POST")
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    text = reader.ReadToEnd();
                }
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Only a JSON body is parsed, and it must be a flat object of string values;
                    // other content types contribute nothing from the body.
                    if (context.Request.ContentType != null && context.Request.ContentType.ToLower().StartsWith("application/json"))
                    {
                        foreach (var item in JsonConvert.DeserializeObject<Dictionary<string, string>>(text))
                        {
                            result.Add(item.Key, new RequestDataContent(item.Value));
                        }
                    }
                }
            }

            foreach (var item in context.Request.QueryString.AllKeys)
            {
                if (!result.ContainsKey(item))
                {
                    result.Add(item, new RequestDataContent(context.Request.QueryString[item]));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns an empty dictionary unless the request is a POST whose content type starts with
        /// multipart/form-data.
        /// </summary>
        public static Dictionary<string, RequestDataContent> GetFilesData(HttpListenerContext context)
        {
            var queryParams = new Dictionary<string, RequestDataContent>();
            if (context.Request.HttpMethod == "POST" && context.Request.ContentType != null && context.Request.ContentType.StartsWith("multipart/form-data"))
            {
                ParseFiles(context, queryParams);
            }
            return queryParams;
        }


        /// <summary>
        /// Reads the whole body into memory, then walks from one boundary to the next, storing each
        /// part's bytes after its header block under the part's field name.
        /// </summary>
        private static void ParseFiles(HttpListenerContext _ctx, Dictionary<string, RequestDataContent> queryParams)
        {
            var boundary = GetBoundaryFromContentType(_ctx.Request.ContentType);
            if (boundary == null)
            {
                return;
            }
            // The boundary is searched without its leading "--", so each found index points just
            // past those two hyphens.
            byte[] boundaryBytes = Encoding.UTF8.GetBytes(boundary);
            // The end marker includes the CRLF before the next delimiter, so that CRLF is kept out
            // of the part's data.
            byte[] endBoundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary);
            // Not disposed: GetRequestData reads the body again after the files (Mono throws on a disposed request stream).
            Stream inputStream = _ctx.Request.InputStream;
            {
                // Read data from the input stream into a memory buffer
                byte[] buffer = new byte[4096];
                int bytesRead;
                MemoryStream requestData = new MemoryStream();
                while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    requestData.Write(buffer, 0, bytesRead);
                }
                // Use the buffer for parsing...
                var requestBuffer = requestData.ToArray();
                var startIndex = IndexOf(requestBuffer, boundaryBytes);
                while (startIndex >= 0)
                {
                    // A part with no later delimiter ends parsing, so anything after the last
                    // complete part is ignored.
                    var endIndex = IndexOf(requestBuffer, endBoundaryBytes, startIndex + boundaryBytes.Length);
                    if (endIndex < 0)
                    {
                        return;
                    }
                    // Extract the section
                    var section = new byte[endIndex - startIndex - boundaryBytes.Length];
                    Buffer.BlockCopy(requestBuffer, startIndex + boundaryBytes.Length, section, 0, section.Length);


                    // Extract field name
                    int valueEnd = 2;
                    string fieldName = GetFieldNameFromSection(section, ref valueEnd);

                    // Extract file data
                    byte[] fileData = GetFileDataFromSection(section, valueEnd, section.Length - valueEnd);
                    // A repeated field name makes Add throw, so each part needs its own name.
                    queryParams.Add(fieldName, new RequestDataContent(fileData));
                    // Move to the next part
                    startIndex = IndexOf(requestBuffer, boundaryBytes, endIndex);
                }
            }
        }

        /// <summary>
        /// https://stackoverflow.com/questions/7755806/how-to-parse-multipart-form-data-in-net
        /// </summary>
        private static string GetBoundaryFromContentType(string contentType)
        {
            if (contentType == null)
            {
                return null;
            }

            var boundarySplit = contentType.Split(';');
            foreach (var item in boundarySplit)
            {
                if (item.Trim().StartsWith("boundary="))
                {
                    return item.Substring("boundary=".Length + 1).Trim();
                }
            }
            return null;

        }

        /// <summary>
        /// Plain byte search for the first full match at or after startIndex; returns -1 when there
        /// is none, and also when searchArray is longer than the rest of inputArray, because the
        /// loop then never runs.
        /// </summary>
        public static int IndexOf(byte[] inputArray, byte[] searchArray, int startIndex = 0)
        {
            for (int i = startIndex; i < inputArray.Length - searchArray.Length + 1; i++)
            {
                bool match = true;
                for (int j = 0; j < searchArray.Length; j++)
                {
                    if (inputArray[i + j] != searchArray[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same search as IndexOf but returns the index just past the match; finding {3,4} in
        /// {1,2,3,4} gives 4.
        /// </summary>
        public static int EndIndexOf(byte[] inputArray, byte[] searchArray, int startIndex = 0)
        {
            for (int i = startIndex; i < inputArray.Length - searchArray.Length + 1; i++)
            {
                bool match = true;
                for (int j = 0; j < searchArray.Length; j++)
                {
                    if (inputArray[i + j] != searchArray[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    return i + searchArray.Length;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads the text between name=" and the next quote, and sets lastIndex to the byte offset
        /// just after the blank line that ends the headers, or to 3 if there is none; without a
        /// name it returns null and leaves lastIndex unchanged.
        /// </summary>
        public static string GetFieldNameFromSection(byte[] section, ref int lastIndex)
        {
            string fieldName = null;
            string headers = Encoding.UTF8.GetString(section);
            var idx = headers.IndexOf("name=\"");
            if (idx >= 0)
            {
                idx += "name=\"".Length;
                var idx2 = headers.IndexOf("\"", idx);
                if (idx2 > idx)
                {
                    var headerEnd = headers.IndexOf("\r\n\r\n", idx2);
                    // The byte count is taken from UTF-8 again because a multi-byte character in
                    // the headers makes a char offset differ from the byte offset.
                    lastIndex = headerEnd < 0 ? 3 : Encoding.UTF8.GetByteCount(headers.Substring(0, headerEnd)) + 4;
                    fieldName = headers.Substring(idx, idx2 - idx);
                }
            }
            return fieldName;
        }

        /// <summary>
        /// Same name extraction as the overload above, without working out where the data starts.
        /// </summary>
        public static string GetFieldNameFromSection(byte[] section)
        {
            string fieldName = null;
            string headers = Encoding.UTF8.GetString(section);
            int idx = headers.IndexOf("name=\"");
            if (idx >= 0)
            {
                idx += "name=\"".Length;
                int idxEnd = headers.IndexOf("\"", idx);
                if (idxEnd > idx)
                {
                    fieldName = headers.Substring(idx, idxEnd - idx);
                }
            }
            return fieldName;
        }

        /// <summary>
        /// Unlike GetBoundaryFromContentType, the helper used here throws when no boundary is
        /// present.
        /// </summary>
        private static byte[] GetBoundaryBytes(string contentType)
        {
            string boundaryText = GetBoundaryFromContentType2(contentType);
            return Encoding.UTF8.GetBytes(boundaryText);
        }

        private static string GetBoundaryFromContentType2(string contentType)
        {
            var temp = contentType.Split(';')
            .FirstOrDefault(x => x.Trim()
            .StartsWith("boundary="));
            if (temp == null)
            {
                throw new ArgumentException("The specified content type does not contain a boundary.");
            }
            // Strips surrounding double quotes instead of skipping a fixed character.
            return temp.Substring("boundary=".Length).Trim(new char[] { '\"' });
        }

        /// <summary>
        /// Copies length bytes starting at start; a range past the end of section throws.
        /// </summary>
        public static byte[] GetFileDataFromSection(byte[] section, int start, int length)
        {
            var result = new byte[length];
            Buffer.BlockCopy(section, start, result, 0, length);
            return result;
        }

        private static readonly byte[] _twoHyphens = Encoding.UTF8.GetBytes("--");
        /// <summary>
        /// Holds one request value, either a string from JSON or the query string or a byte array
        /// from a multipart part, so handlers can read both kinds through ToString.
        /// </summary>
        public class RequestDataContent
        {
            public object Data { get; set; }

            public RequestDataContent(object data)
            {
                Data = data;
            }

            /// <summary>
            /// Byte data is decoded as UTF-8, so a multipart text field compares as the same string
            /// as a JSON field.
            /// </summary>
            public override string ToString()
            {
                if (Data == null)
                {
                    return null;
                }
                else if (Data is byte[])
                {
                    return Encoding.UTF8.GetString(Data as byte[]);
                }
                return Data.ToString();
            }
        }

    }
}
