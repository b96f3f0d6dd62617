/*
 * Wraps the launcher's form-encoded POST API: each request sends one "type" field to the
 * configured endpoint through a single shared HttpClient. The response body comes back as a JSON
 * string, which the nested model classes turn into objects using the shared Converter settings.
 * Every call goes through PostApi, which retries once after a transport failure, but only for the
 * configured https endpoint. GetFilesListJson passes HTTP and network errors on to its caller,
 * while the JSONTool helpers swallow them.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;
using System.Net;


namespace Drasavex.Classes
{
    public class JSONLib
    {
        /// <summary>
        /// Read once, when the class is first used. PostApi compares request URLs to this value by
        /// exact string equality to decide whether a retry is allowed.
        /// </summary>
        public static string LauncherAPIUrl = Properties.Settings.Default.LauncherApiEndpoint;

        /// <summary>
        /// Sent as the "type" field by GetFilesListJson, and printed to the console before each of
        /// those requests.
        /// </summary>
        public static string api_type_key = BuildTarget.FileListApiType;

        // When the configured endpoint fails over https, retry it once, still over https.
        // All other endpoints keep a hard failure instead.
        private static async Task<HttpResponseMessage> PostApi(string url, Dictionary<string, string> values)
        {
            // Other exceptions, and failures against any other URL, are not caught and reach the
            // caller. Only the matching case falls out of the empty catch into the retry below. A
            // non-success status code does not throw from PostAsync, so it is never retried.
            try
            {
                using (var content = new FormUrlEncodedContent(values))
                    return await _httpClient.PostAsync(url, content);
            }
            catch (HttpRequestException)
                when (url == LauncherAPIUrl
                      && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
            }

            Console.WriteLine("API https failed, retrying " + url);

            // A fresh FormUrlEncodedContent is needed because the using above already disposed the
            // first one. A second failure propagates to the caller.
            using (var content = new FormUrlEncodedContent(values))
                return await _httpClient.PostAsync(url, content);
        }

        public static async Task<string> GetArticlesListJson()
        {
            var values = new Dictionary<string, string>
            {
                { "type", "articles_list" },
            };
            // A failed request comes back as an empty string, not an exception, so callers must
            // handle "" before parsing.
            return await JSONTool.GetStringFromPOST(LauncherAPIUrl, values);
        }
        public static async Task<string> GetFilesListJson()
        {
            Console.WriteLine("api_type_key: " + api_type_key);

            var values = new Dictionary<string, string>
            {
                { "type", api_type_key },
            };

            using (var response = await PostApi(LauncherAPIUrl, values))
            {
                // Unlike the JSONTool helpers, a non-success status throws HttpRequestException
                // here. A network failure that persists after the retry also reaches the caller.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        public static async Task<string> GetServerLiveStatus(string serverType = "server_live_status")
        {
            var values = new Dictionary<string, string>
            {
                { "type", serverType },
            };

            return await JSONTool.GetStringFromPOST(LauncherAPIUrl, values);
        }

        public static async Task<string> GetServerPlayersOnline(string serverType = "server_live_status")
        {
            // The suffix is appended to the type, so the default serverType asks for
            // "server_live_status_online".
            var values = new Dictionary<string, string>
            {
                { "type", serverType + "_online" },
            };

            return await JSONTool.GetStringFromPOST(LauncherAPIUrl, values);
        }


        // Responses may come gzip/deflate compressed. One shared client keeps the
        // connection pool alive across the launcher's many small requests.
        private static readonly HttpClient _httpClient = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        });

        /// <summary>
        /// One article row; the API returns a JSON array of these. The date string is turned into a
        /// DateTimeOffset by the IsoDateTimeConverter in Converter.Settings.
        /// </summary>
        public class ArticlesList
        {
            [JsonProperty("id")]
            public long Id { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("img_url")]
            public string ImgUrl { get; set; }

            [JsonProperty("date")]
            public DateTimeOffset Date { get; set; }

            public static List<ArticlesList> FromJson(string json) => JsonConvert.DeserializeObject<List<ArticlesList>>(json, Converter.Settings);
        }

        public class FilesList
        {
            [JsonProperty("filePath")]
            public string FilePath { get; set; }

            [JsonProperty("fileSize")]
            public long FileSize { get; set; }

            [JsonProperty("modifiedTime")]
            public long ModifiedTime { get; set; }

            // Content hash of the file; empty for files that are not patch-tracked.
            [JsonProperty("hash")]
            public string Hash { get; set; }

            /// <summary>
            /// The file list is a JSON array of arrays, so the result is a list of groups of
            /// entries rather than one flat list.
            /// </summary>
            public static List<List<FilesList>> FromJson(string json) => JsonConvert.DeserializeObject<List<List<FilesList>>>(json, Converter.Settings);
        }

        public class ServerStatus
        {
            /// <summary>
            /// Reads the API's generic success/response pair; here "response" is taken as a boolean
            /// GM-only flag.
            /// </summary>
            [JsonProperty("success")]
            public bool Online { get; set; }

            [JsonProperty("response")]
            public bool IsGmOnly { get; set; }
        
            public static ServerStatus FromJson(string json) => JsonConvert.DeserializeObject<ServerStatus>(json, Converter.Settings);
        }

        public class ServerOnlineStatus
        {
            [JsonProperty("success")]
            public bool Online { get; set; }

            /// <summary>
            /// Same success/response shape as ServerStatus, but "response" holds the player count
            /// as an integer.
            /// </summary>
            [JsonProperty("response")]
            public int PlayersOnline { get; set; }

            public static ServerOnlineStatus FromJson(string json) => JsonConvert.DeserializeObject<ServerOnlineStatus>(json, Converter.Settings);
        }

        public class JSONTool
        {
            /// <summary>
            /// Any failure, whether network, retry or reading the body, yields an empty string. The
            /// status code is not checked, so the body of an error response is returned as if it
            /// were data.
            /// </summary>
            public static async Task<string> GetStringFromPOST(string URL, Dictionary<string, string> values)
            {
                try
                {
                    using (var response = await PostApi(URL, values))
                    {
                        return await response.Content.ReadAsStringAsync();
                    }
                }
                catch
                {
                    return string.Empty;
                }
            }

            public static async Task SendJsonPOST(string URL, Dictionary<string, string> values)
            {
                try
                {
                    // The response is disposed unread and all errors are swallowed, so the caller
                    // can't tell whether the post arrived.
                    using (await PostApi(URL, values))
                    {
                    }
                }
                catch
                {
                }
            }
        }
    }
}
