/*
 * Shared helpers of the search module. Region server entries, index-name prefixes and the data
 * server URL are read from the settings that SearchConfig loads. Alongside them sit a blocking
 * HTTP wrapper, a Unix-millisecond clock and Json.NET shortcuts. Every region lookup reads
 * SearchConfig.Settings again on each call, so no value is cached here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Kingdee.BOS.FullTextSearch.Common;
using Kingdee.BOS.FullTextSearch.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.FullTextSearch.Common.Utils
{
    /// <summary>The search index servers of each region, from the module's settings.</summary>
    public static class DtsUtil
    {
        /// <summary>
        /// Read from the settings on each access; a missing key gives null.
        /// </summary>
        public static string DefaultRegion => (string)SearchConfig.Settings["DefaultRegion"];
        public static string ESDataType => (string)SearchConfig.Settings["ESDataType"];
        public static string EntityNameKey => "entityname";
        public static string ESPkidKey => "pkid";

        /// <summary>A copy of the region's server entry (ip, port, httpport, username, password).</summary>
        public static Dictionary<string, object> GetServerConfig(string region)
        {
            // A region absent from Regions makes the indexer return null, and the ToObject call
            // then throws.
            return SearchConfig.Settings["Regions"][region].ToObject<Dictionary<string, object>>();
        }

        public static string GetIndexNamePrefix(Context ctx, string region)
        {
            // With an indexPrefix of "Kd" and a DBId of "Db01", this gives "kd_db01".
            return ((string)SearchConfig.Settings["Regions"][region]["indexPrefix"] + "_" + ctx.DBId).ToLowerInvariant();
        }

        /// <summary>http://{ip}:{port}/{data index} of the default region.</summary>
        public static string GetEsDataServerUrl(Context ctx)
        {
            // The ip, port and index come from the entry that NLPEsAccess.GetEsInfo returns for
            // the default region.
            var info = new NLPEsAccess(ctx, DefaultRegion).GetEsInfo(ctx);
            return string.Format("http://{0}:{1}/{2}", info["ip"], info["port"], info["index"]);
        }
    }

    public class HttpUtil
    {
        /// <summary>
        /// One static client serves all HttpUtil instances; a call that takes longer than 30
        /// seconds fails with a cancellation exception.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public string Get(string url)
        {
            // Blocks until the body arrives; a non-success status throws HttpRequestException.
            return Client.GetStringAsync(url).GetAwaiter().GetResult();
        }

        public string PostByFormUrlEncoded(string url, Dictionary<string, string> parameters)
        {
            var response = Client.PostAsync(url, new FormUrlEncodedContent(parameters)).GetAwaiter().GetResult();
            // A non-success status throws before the body is read.
            return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }

    public static class DateTimeHelper
    {
        public static long CurrentUnixTimeMillis()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    public static class SerializationUtils
    {
        public static T ConvertStringToJson<T>(string json)
        {
            // The JSON text null gives default(T).
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string ConvertToJsonString(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
