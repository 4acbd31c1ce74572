// Stand-in of the host platform's utilities: conversions, an in-memory cache, resources, logging, HTTP and worker threads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Kingdee.BOS.Util
{
    public static class ObjectUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(this object value)
        {
            return value == null || string.IsNullOrWhiteSpace(value.ToString());
        }

        public static string Object2String(this object value)
        {
            return value == null ? null : value.ToString();
        }

        public static string GetString(this object value)
        {
            return value == null ? "" : value.ToString();
        }

        public static int Object2Int(object value, int defaultValue)
        {
            return int.TryParse(Convert.ToString(value), out var number) ? number : defaultValue;
        }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }

        /// <summary>Cuts the text to length characters from start, adding the suffix when something was cut.</summary>
        public static string SubStr(string value, int start, int length, string suffix)
        {
            if (value == null || value.Length <= start) return value == null ? null : "";
            return value.Length - start > length ? value.Substring(start, length) + suffix : value.Substring(start);
        }
    }

    public static class DictionaryUtils
    {
        public static T GetValue<T>(IDictionary<string, object> dictionary, string key)
        {
            return dictionary != null && dictionary.TryGetValue(key, out var value) && value is T typed ? typed : default(T);
        }
    }

    public static class CacheUtil
    {
        private static readonly ConcurrentDictionary<string, object> Cache = new ConcurrentDictionary<string, object>();

        public static object GetCache(string area, string region, string key)
        {
            return Cache.TryGetValue(area + "|" + region + "|" + key, out var value) ? value : null;
        }

        public static void SetCache(string area, string region, string key, object value)
        {
            Cache[area + "|" + region + "|" + key] = value;
        }
    }

    public static class WebConfigHelper
    {
        /// <summary>
        /// This stub returns a fixed site id rather than reading it from the site's configuration.
        /// </summary>
        public static string CurrentSiteId => "default";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class HotUpdateAttribute : Attribute
    {
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType
    {
        BOS,
        SERVICES,
        XZS
    }

    public static class ResManager
    {
        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args)
        {
            // The id, subsystem and arguments are ignored and the given text comes back as it is,
            // so there is no resource lookup and no formatting as on the platform.
            return text;
        }
    }
}

namespace Kingdee.BOS.Log
{
    public static class Logger
    {
        public static void Info(string category, string message)
        {
            // This stub drops the category and writes the line to standard error, not to the
            // platform log.
            Console.Error.WriteLine("INFO  " + message);
        }

        public static void Error(string category, string message, Exception e)
        {
            Console.Error.WriteLine("ERROR " + message + " " + e?.Message);
        }
    }

    public static class LoggerWithContext
    {
        public static void Info(Context ctx, string category, string message)
        {
            Logger.Info(category, message);
        }

        public static void Error(Context ctx, string category, string message, Exception e)
        {
            Logger.Error(category, message, e);
        }
    }
}

namespace Kingdee.BOS.KDHttpUtility
{
    public static class RequestUtility
    {
        public static string HttpGet(string url, int timeout)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) })
            {
                return client.GetStringAsync(url).GetAwaiter().GetResult();
            }
        }
    }
}

namespace Kingdee.BOS.KDThread
{
    public class AsynResult
    {
    }

    public static class MainWorker
    {
        /// <summary>Runs the task on the thread pool, then the callback.</summary>
        public static void QuequeTask(Context ctx, Action task, Action<AsynResult> callback)
        {
            Task.Run(() =>
            {
                try { task(); }
                finally { callback(new AsynResult()); }
            });
        }
    }
}

namespace Kingdee.BOS.ProductModel
{
    public class KDProduct
    {
        public string GetProductInstanceID(string userName)
        {
            // This stub gives an empty id for every user rather than the user's product instance
            // id.
            return "";
        }
    }

    public class ProductModelContainer
    {
        /// <summary>No product instance is registered in the stand-in.</summary>
        public KDProduct KDProduct => null;
    }

    public static class ProductModelContainerFactory
    {
        public static ProductModelContainer TryGetCurrent(Context ctx)
        {
            return new ProductModelContainer();
        }
    }
}
