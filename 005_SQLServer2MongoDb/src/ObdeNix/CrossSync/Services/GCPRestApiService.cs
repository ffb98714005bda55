/*
 * Talks to the Google Cloud Storage JSON API over plain HTTP using a service-account key supplied
 * as a JSON string: uploads and downloads objects in the current bucket, lists its objects by name
 * or with metadata, and lists the key's project buckets. Every public call first gets a fresh
 * OAuth access token from the key and sends it as a Bearer header through one shared HttpClient.
 * The bucket name is mutable state read when each URL is built. Upload creates the bucket and
 * retries once after a 404; other failures throw an Exception carrying the status and response
 * body, while bucket creation only logs and returns false.
 */
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using static ObdeNix.CrossSync.Services.GCPRestApiService;

namespace ObdeNix.CrossSync.Services
{
    public class GCPRestApiService
    {
        private string _bucketName;
        private string _gcpKeyJsonString;

        /// <summary>
        /// Static, so every instance shares one client; the 10-minute timeout covers a whole
        /// request, including large file bodies.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10),
        };

        /// <summary>
        /// Every metadata field is nullable, so an object missing timeCreated, updated or size
        /// still lists, with null there.
        /// </summary>
        public class GcpFileInfo
        {
            public string Name { get; set; }
            public DateTime? TimeCreated { get; set; }
            public DateTime? Updated { get; set; }
            public long? Size { get; set; }
        }

        /// <summary>
        /// The key JSON is not checked here; it is parsed on each token request and again whenever
        /// project_id is needed.
        /// </summary>
        public GCPRestApiService(string bucketName, string gcpKeyJsonString)
        {
            _bucketName = bucketName;
            _gcpKeyJsonString = gcpKeyJsonString;
        }

        /// <summary>
        /// Later calls on this instance build their URLs with the new name; the access token does
        /// not depend on the bucket.
        /// </summary>
        public void SetBucketName(string bucketName) => _bucketName = bucketName;

        /// <summary>
        /// The credential is rebuilt from the JSON on every call and nothing is cached, so each
        /// public operation asks for its own token with read/write storage scope.
        /// </summary>
        private async Task<string> GetAccessTokenAsync()
        {
            string[] scopes = { "https://www.googleapis.com/auth/devstorage.read_write" };
            var credential = GoogleCredential.FromJson(_gcpKeyJsonString).CreateScoped(scopes);

            string accessToken = await credential.UnderlyingCredential.GetAccessTokenForRequestAsync();
            return accessToken;
        }

        /// <summary>
        /// Creates the bucket through a POST whose body names only the bucket; any non-success
        /// status or exception is logged and turned into false, so callers never see a throw from
        /// here.
        /// </summary>
        private async Task<bool> CreateBucketInternalAsync(string accessToken, string projectId)
        {
            try
            {
                string url = $"https://storage.googleapis.com/storage/v1/b?project={Uri.EscapeDataString(projectId)}";

                var bucketBody = new JObject { { "name", _bucketName } };

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    request.Content = new StringContent(bucketBody.ToString(), Encoding.UTF8, "application/json");

                    var response = await _httpClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        Console.WriteLine($"[Create Bucket] Thành công khởi tạo bucket: {_bucketName}");
                        return true;
                    }

                    var error = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"[Create Bucket Lỗi]: {response.StatusCode} - {error}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Create Bucket Exception]: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends the whole file as the body of a single media upload. On the first 404 it creates
        /// the bucket and calls itself once with isRetry set; a second 404, a failed creation, or
        /// any other error status ends in the throw below.
        /// </summary>
        public async Task<bool> UploadFileAsync(string filePath, string destFileName, bool isRetry = false)
        {
            string accessToken = await GetAccessTokenAsync();

            // Only the object name is escaped, so a name such as "backup/a.bak" is sent as one
            // query value and keeps its slash inside the stored name.
            string url = $"https://storage.googleapis.com/upload/storage/v1/b/{_bucketName}/o?uploadType=media&name={Uri.EscapeDataString(destFileName)}";

            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                // The stream stays open until the response arrives and is disposed after it; the
                // recursive retry opens the file again while this read-only stream is still open,
                // which works because this constructor shares the file for reading.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    request.Content = new StreamContent(fileStream);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    var response = await _httpClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        Console.WriteLine($"[Upload] Thành công: {destFileName}");
                        return true;
                    }

                    var error = await response.Content.ReadAsStringAsync();

                    // A 404 on the first attempt is taken to mean the bucket is missing.
                    if (response.StatusCode == HttpStatusCode.NotFound && !isRetry)
                    {
                        Console.WriteLine($"[Upload Cảnh báo]: Bucket '{_bucketName}' có thể chưa tồn tại. Đang tiến hành tạo mới...");

                        // The project to create the bucket in comes from the key's project_id
                        // field.
                        string projectId = JObject.Parse(_gcpKeyJsonString)["project_id"]?.ToString();
                        if (string.IsNullOrEmpty(projectId))
                        {
                            Console.WriteLine("[Upload Lỗi]: Không lấy được project_id để tạo Bucket.");
                            return false;
                        }

                        bool isCreated = await CreateBucketInternalAsync(accessToken, projectId);

                        // When creation fails, control falls through to the throw with the
                        // original 404 status and body.
                        if (isCreated)
                        {
                            Console.WriteLine($"[Upload] Đang tiến hành upload lại file {destFileName}...");
                            return await UploadFileAsync(filePath, destFileName, isRetry: true);
                        }
                    }

                    // If it still fails (insufficient rights, network error ...), Throw an exception 
                    throw new Exception($"{response.StatusCode} - {error}");
                }
            }
        }

        /// <summary>
        /// Removes any existing local file and creates its folder before requesting, so on a failed
        /// download the old file is already gone; localDestPath must have a directory part, because
        /// a null from GetDirectoryName makes CreateDirectory throw.
        /// </summary>
        public async Task<bool> DownloadFileAsync(string fileNameOnCloud, string localDestPath)
        {
            if (File.Exists(localDestPath))
                File.Delete(localDestPath);

            Directory.CreateDirectory(Path.GetDirectoryName(localDestPath));

            string accessToken = await GetAccessTokenAsync();
            // The object name goes into the path escaped, so "folder/file.bak" becomes a single
            // segment with %2F and is not read as extra path parts.
            string url = $"https://storage.googleapis.com/storage/v1/b/{_bucketName}/o/{Uri.EscapeDataString(fileNameOnCloud)}?alt=media";

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // ResponseHeadersRead returns once the headers arrive, so the body is copied to
                // disk as it streams instead of being buffered in memory first.
                var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

                if (response.IsSuccessStatusCode)
                {
                    using (var fs = new FileStream(localDestPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fs);
                    }
                    Console.WriteLine($"[Download] Thành công: {localDestPath}");
                    return true;
                }

                var error = await response.Content.ReadAsStringAsync();
                // Final exception handling
                throw new Exception($"{response.StatusCode} - {error}");
            }
        }
        /// <summary>
        /// Inserts "(number)" before the extension and keeps the folder: "C:\data\report.csv" with
        /// 2 gives "C:\data\report(2).csv", "a.txt" with 1 gives "a(1).txt", and "log" with 3 gives
        /// "log(3)".
        /// </summary>
        public string AddNumberToFileName(string filePath, int number)
        {
            string directory = Path.GetDirectoryName(filePath);
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);

            // Build new file name with (number)
            string newFileName = $"{fileNameWithoutExt}({number}){extension}";

            // If there is a folder path, combine to a new full path.
            if (!string.IsNullOrEmpty(directory))
            {
                return Path.Combine(directory, newFileName);
            }

            // If there is no folder path (only file name)
            return newFileName;
        }
        /// <summary>
        /// Collects every object name in the bucket, optionally under a prefix, across all result
        /// pages. An item whose name equals the prefix itself is skipped, so with prefix "backup/"
        /// the result holds "backup/a.bak" but not a "backup/" placeholder.
        /// </summary>
        public async Task<List<string>> ListFilesAsync(string prefixFolder = null)
        {
            List<string> fileNames = new List<string>();

            // Get AccessToken
            string accessToken = await GetAccessTokenAsync();

            string baseUrl = $"https://storage.googleapis.com/storage/v1/b/{_bucketName}/o";

            if (!string.IsNullOrEmpty(prefixFolder))
            {
                baseUrl += $"?prefix={Uri.EscapeDataString(prefixFolder)}";
            }

            // The first request carries no token; each response may carry nextPageToken, and the
            // loop runs until a response has none.
            string nextPageToken = null;

            do
            {
                string currentUrl = baseUrl;
                if (!string.IsNullOrEmpty(nextPageToken))
                {
                    // The separator depends on whether a prefix already added "?": with a prefix
                    // the URL ends "?prefix=x&pageToken=t", without one "o?pageToken=t".
                    currentUrl += (baseUrl.Contains("?") ? "&" : "?") + $"pageToken={Uri.EscapeDataString(nextPageToken)}";
                }

                using (var request = new HttpRequestMessage(HttpMethod.Get, currentUrl))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    var response = await _httpClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        string jsonString = await response.Content.ReadAsStringAsync();
                        JObject resultObj = JObject.Parse(jsonString);

                        // Get details from the Items array
                        JToken items = resultObj["items"];
                        if (items != null)
                        {
                            foreach (var item in items)
                            {
                                string name = item["name"]?.ToString();
                                if (!string.IsNullOrEmpty(name) && name != prefixFolder)
                                {
                                    fileNames.Add(name);
                                }
                            }
                        }

                        // Check to see if there is a page to continue loading
                        nextPageToken = resultObj["nextPageToken"]?.ToString();
                    }
                    else
                    {
                        string error = await response.Content.ReadAsStringAsync();
                        throw new Exception($"{response.StatusCode} - {error}");
                    }
                }
            } while (!string.IsNullOrEmpty(nextPageToken)); // Loop until no pages to load

            Console.WriteLine($"[List] Lấy thành công tổng cộng {fileNames.Count} files.");
            return fileNames;
        }
        /// <summary>
        /// Same paging and prefix filtering as ListFilesAsync, but each kept item becomes a
        /// GcpFileInfo carrying its creation time, update time and size.
        /// </summary>
        public async Task<List<GcpFileInfo>> ListFileInfosAsync(string prefixFolder = null)
        {
            List<GcpFileInfo> files = new List<GcpFileInfo>();

            string accessToken = await GetAccessTokenAsync();
            string baseUrl = $"https://storage.googleapis.com/storage/v1/b/{_bucketName}/o";

            if (!string.IsNullOrEmpty(prefixFolder))
            {
                baseUrl += $"?prefix={Uri.EscapeDataString(prefixFolder)}";
            }

            string nextPageToken = null;

            do
            {
                string currentUrl = baseUrl;
                if (!string.IsNullOrEmpty(nextPageToken))
                {
                    currentUrl += (baseUrl.Contains("?") ? "&" : "?") + $"pageToken={Uri.EscapeDataString(nextPageToken)}";
                }

                using (var request = new HttpRequestMessage(HttpMethod.Get, currentUrl))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    var response = await _httpClient.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        string jsonString = await response.Content.ReadAsStringAsync();
                        JObject resultObj = JObject.Parse(jsonString);
                        JToken items = resultObj["items"];

                        if (items != null)
                        {
                            foreach (var item in items)
                            {
                                string name = item["name"]?.ToString();
                                if (!string.IsNullOrEmpty(name) && (name != prefixFolder))
                                {
                                    // The fields are read as nullable values, so one missing from
                                    // an item's JSON leaves that property null.
                                    var fileInfo = new GcpFileInfo
                                    {
                                        Name = name,
                                        TimeCreated = item.Value<DateTime?>("timeCreated"),
                                        Updated = item.Value<DateTime?>("updated"),
                                        Size = item.Value<long?>("size")
                                    };
                                    files.Add(fileInfo);
                                }
                            }
                        }
                        nextPageToken = resultObj["nextPageToken"]?.ToString();
                    }
                    else
                    {
                        string error = await response.Content.ReadAsStringAsync();
                        throw new Exception($"{response.StatusCode} - {error}");
                    }
                }
            } while (!string.IsNullOrEmpty(nextPageToken));

            Console.WriteLine($"[List] Lấy thành công tổng cộng {files.Count} files.");
            return files;
        }
        /// <summary>
        /// Lists the bucket names of the project named in the key, reading only the items of this
        /// one response; it does not request further pages.
        /// </summary>
        public async Task<List<string>> ListBucketsAsync()
        {
            List<string> bucketNames = new List<string>();

            string accessToken = await GetAccessTokenAsync();

            // Parse project_id from JSON key
            JObject keyObj = JObject.Parse(_gcpKeyJsonString);
            // No project_id means there is nothing to query, so the call fails before sending any
            // request.
            string projectId = keyObj["project_id"]?.ToString();
            if (string.IsNullOrEmpty(projectId))
                throw new Exception("project_id not found in GCP key.");

            string url = $"https://storage.googleapis.com/storage/v1/b?project={Uri.EscapeDataString(projectId)}";

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                var response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    string jsonString = await response.Content.ReadAsStringAsync();
                    JObject resultObj = JObject.Parse(jsonString);

                    JToken items = resultObj["items"];
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            string name = item["name"]?.ToString();
                            if (!string.IsNullOrEmpty(name))
                            {
                                bucketNames.Add(name);
                            }
                        }
                    }

                    Console.WriteLine($"[List Buckets] Lấy thành công {bucketNames.Count} buckets từ project '{projectId}'.");
                    return bucketNames;
                }
                else
                {
                    string error = await response.Content.ReadAsStringAsync();
                    throw new Exception($"[ERROR]: {response.StatusCode} - {error}");
                }
            }
        }

    }
}
