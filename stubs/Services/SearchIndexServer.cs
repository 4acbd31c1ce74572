// Replaces the full-text search index server: POST /{index}/_search over the index documents of a data file.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace ReplacementServices
{
    public class SearchIndexServer
    {
        private readonly JObject indices;

        /// <param name="indices">{"index name": [documents]}</param>
        public SearchIndexServer(JObject indices)
        {
            this.indices = indices;
        }

        /// <summary>
        /// A document is a hit when one of the listed fields holds the phrase, or every term of the
        /// keyword, and its entityname is one of the filter's terms when there are any.
        /// </summary>
        public Reply Handle(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (request.HttpMethod != "POST" || path.Length != 2 || path[1] != "_search" || this.indices[path[0]] == null)
                return new Reply { Status = 404, Body = new JObject { { "error", "no such index or endpoint" } } };
            var query = JObject.Parse(body);
            var should = query["query"]["bool"]["should"];
            var multiMatch = should.First(s => s["multi_match"] != null)["multi_match"];
            var phrase = (string)multiMatch["query"];
            var terms = ((string)should.First(s => s["query_string"] != null)["query_string"]["query"]).Trim('*')
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var fields = multiMatch["fields"].Values<string>().Select(f => f.EndsWith(".keyword") ? f.Substring(0, f.Length - 8) : f).ToList();
            var entities = query["query"]["bool"]["filter"]["bool"]["should"].Select(t => (string)t["term"]["entityname"]).ToList();
            var source = query["_source"].Values<string>().ToList();
            var hits = this.indices[path[0]].Cast<JObject>()
                .Where(doc => entities.Count == 0 || entities.Contains((string)doc["entityname"]))
                .Where(doc => fields.Select(f => (string)doc.GetValue(f, StringComparison.OrdinalIgnoreCase)).Any(value => value != null
                    && (Contains(value, phrase) || terms.All(term => Contains(value, term)))))
                .Skip((int)query["from"]).Take((int)query["size"])
                .Select(doc => new JObject { { "_source", new JObject(source.Where(f => doc[f] != null).Select(f => new JProperty(f, doc[f]))) } });
            return new Reply { Body = new JObject { { "hits", new JObject { { "hits", new JArray(hits) } } } } };
        }

        private static bool Contains(string value, string part)
        {
            return value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
