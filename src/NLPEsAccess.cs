/*
 * Builds and runs Elasticsearch searches for the NLP search feature and supplies connection
 * details for the NLP service. A region picks the server configuration; an empty region falls back
 * to the default one. GetEsInfo gathers host, port, credentials and index name for other callers,
 * while Query turns a keyword and field list into a JSON search body via BuildQueryString and
 * posts it. Instances are cached per region in a static dictionary, and only those built with a
 * Context can expand an "all" entity type into the configured entity list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web;
using Kingdee.BOS;
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.FullTextSearch.ServiceHelper;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FullTextSearch.Core
{
    public class NLPEsAccess
    {
        /// <summary>
        /// Region key used to look up server configuration and index prefix; never left empty
        /// because the constructor substitutes the default region.
        /// </summary>
        private String region;
        private String type;

        /// <summary>
        /// Per-region cache filled by GetInstance; shared across threads, hence the concurrent
        /// dictionary.
        /// </summary>
        private static ConcurrentDictionary<string, NLPEsAccess> instances
            = new ConcurrentDictionary<string, NLPEsAccess>();

        /// <summary>
        /// Set only by the two-argument constructor; BuildQueryString reads it to list entity
        /// configurations when no single entity type is given.
        /// </summary>
        private Context Context;

        public NLPEsAccess(String region)
        {
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(region))
            {
                region = DtsUtil.DefaultRegion;
            }
            this.region = region;
            this.type = DtsUtil.ESDataType;
        }

        public NLPEsAccess(Context ctx, String region) : this(region)
        {
            this.Context = ctx;
        }

        /// <summary>
        /// Picks the port to report: "httpport" wins unless it is missing, blank or begins with
        /// "{{", in which case "port" is kept. Example: httpport "9200" gives port "9200"; httpport
        /// "{{x}}" keeps the existing "port" value. The result is written back into the returned
        /// dictionary.
        /// </summary>
        private Dictionary<string, Object> GetServerConfig(string region)
        {
            Dictionary<string, Object> serverConfig = DtsUtil.GetServerConfig(region);
            string httpPort = string.Empty;
            if (serverConfig.ContainsKey("httpport"))
            {
                httpPort = ObjectUtils.Object2String(serverConfig["httpport"]);
            }

            var port = (ObjectUtils.IsNullOrEmptyOrWhiteSpace(httpPort) || httpPort.StartsWith("{{", StringComparison.Ordinal)) ? ObjectUtils.Object2String(serverConfig["port"]) : httpPort;
                serverConfig["port"] = port;
                return serverConfig;
        }

        /// <summary>
        /// Flattens the region's configuration into string values, adding the data index name and
        /// data type; a null port becomes an empty string.
        /// </summary>
        public Dictionary<String, String> GetEsInfo(Context ctx)
        {
            Dictionary<String, Object> serverConfig = GetServerConfig(this.region);
            Dictionary<String, String> esInfo = new Dictionary<String, String>();
            esInfo["ip"] = ObjectUtils.Object2String(serverConfig["ip"]);
            var port = ObjectUtils.Object2String(serverConfig["port"]);
            esInfo["port"] = dealNull(port);
            esInfo["username"] = ObjectUtils.Object2String(serverConfig["username"]);
            esInfo["password"] = ObjectUtils.Object2String(serverConfig["password"]);
            esInfo["index"] = ObjectUtils.Object2String(GetDataIndexName(ctx, this.region));
            esInfo["data_type"] = ObjectUtils.Object2String(DtsUtil.ESDataType);
            return esInfo;
        }

        private string dealNull(string s)
        {
            if (s == null)
            {
                return "";
            }

            return s;

        }

        private String EntityNameEsField => "entityname";

        /// <summary>
        /// Index name is the region's prefix followed by "_data".
        /// </summary>
        public String GetDataIndexName(Context ctx, String region)
        {
            return DtsUtil.GetIndexNamePrefix(ctx, region) + "_data";
        }

        /// <summary>
        /// Throws when no search fields are given; any later failure (network, parse) is logged and
        /// the hits gathered so far are returned, so callers get an empty list rather than an
        /// exception. Each result is the "_source" of one hit, holding only entityname and pkid.
        /// </summary>
        public virtual IList<IDictionary<string, object>> Query(Context ctx, String entityTypeId, String keyword,
            string[] searchFields, int from, int size)
        {
            List<IDictionary<string, object>> results = new List<IDictionary<string, object>>();
            if (searchFields == null || searchFields.Length == 0)
            {
                throw new KDException("NLPEsAccess", "Search Fields Can't be Empty");
            }

            using WebClient wc = new WebClient();
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            wc.Encoding = Encoding.UTF8;
            String queryString = BuildQueryString(entityTypeId, keyword, searchFields, from, size);
            try
            {
                // Posts to the context's data server URL, not one derived from this instance's
                // region.
                String result = wc.UploadString(DtsUtil.GetEsDataServerUrl(ctx) + "/_search", "POST", queryString);
                JSONObject resultObj = JSONObject.Parse(result);
                JSONArray hits = DictionaryUtils.GetValue<JSONArray>(DictionaryUtils.GetValue<JSONObject>(resultObj, "hits"), "hits");
                foreach (object hit in hits)
                {
                    JSONObject hitObj = hit as JSONObject;
                    results.Add(DictionaryUtils.GetValue<JSONObject>(hitObj, "_source"));
                }
            }
            catch (Exception e)
            {
                LoggerWithContext.Error(ctx, "NLPEsAccess", "Query Error", e);
            }

            return results;
        }

        /// <summary>
        /// Assembles the search body by string formatting, so the doubled braces in the templates
        /// are literal JSON braces. Should-clauses combine a phrase multi_match and a wildcard
        /// query_string on the same fields; the filter limits hits to entity names. Example: fields
        /// ["a","b"] join to a","b, which the surrounding quotes turn into ["a","b"].
        /// </summary>
        private String BuildQueryString(String entityTypeId, String keyword, String[] searchFields, int from, int size)
        {
            var queryTemplate = "{{\"_source\":[\"entityname\",\"pkid\"],\"query\": {{\"bool\": {{\"should\": [{0}]," +
                              "\"filter\": {{\"bool\": {{\"should\": [{1}]}}}},\"minimum_should_match\":1}}}},\"from\": {2},\"size\": {3}}}";
            var joinedFields = string.Join("\",\"", Array.ConvertAll(searchFields, f => HttpUtility.JavaScriptStringEncode(f)));
            var escapedKeyword = HttpUtility.JavaScriptStringEncode(keyword);
            var multiMatch = string.Format("{{\"multi_match\": {{\"query\": \"{0}\",\"fields\": [\"{1}\"],\"type\":\"phrase\"}}}}", escapedKeyword, joinedFields);
            // The keyword is wrapped in asterisks so query_string matches it anywhere inside a
            // term.
            var queryStringQuery = string.Format("{{\"query_string\": {{\"fields\": [\"{0}\"],\"query\": \"*{1}*\",\"default_operator\": \"AND\"}}}}", joinedFields, escapedKeyword);

            var entityNameQuery = "";
            // A specific entity type yields one lowercased term filter; "all" or blank falls
            // through to the configured entity list.
            if (!StringUtils.EqualsIgnoreCase(entityTypeId, "all") &&
                !ObjectUtils.IsNullOrEmptyOrWhiteSpace(entityTypeId))
            {
                entityNameQuery = string.Format("{{\"term\": {{\"entityname\": \"{0}\"}}}}", HttpUtility.JavaScriptStringEncode(entityTypeId.ToLower()));
            }
            else if (this.Context != null)
            {
                DynamicObjectCollection modeTypeEntityCfgs = ESEntityConfigServiceHelper.GetEntityCfgListWithModelType(this.Context);
                if (modeTypeEntityCfgs != null)
                {
                    foreach (DynamicObject modeTypeEntityCfg in modeTypeEntityCfgs)
                    {
                        entityNameQuery += string.Format("{{\"term\": {{\"entityname\": \"{0}\"}}}},", HttpUtility.JavaScriptStringEncode(ObjectUtils.GetString(modeTypeEntityCfg["FOBJECTTYPEID"]).ToLower()));
                    }
                    // Drops the trailing comma left by the loop; with no configurations the filter
                    // list stays empty.
                    entityNameQuery = entityNameQuery.TrimEnd(',');
                }
            }

            return string.Format(queryTemplate, multiMatch + "," + queryStringQuery, entityNameQuery, from, size);
        }

        /// <summary>
        /// AddOrUpdate replaces any cached entry with a new instance, so every call returns a fresh
        /// object without a Context.
        /// </summary>
        public static NLPEsAccess GetInstance(string region)
        {
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(region))
            {
                region = DtsUtil.DefaultRegion;
            }
            return instances.AddOrUpdate(region, new NLPEsAccess(region), (k, v) => new NLPEsAccess(region));
        }
    }
}
