// Replaces the NLP service: word segmentation (jieba.NET), intent classification and NL-to-filter, by plain rules on each request.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using JiebaNet.Segmenter;
using Newtonsoft.Json.Linq;

namespace ReplacementServices
{
    public class NlpServer
    {
        private static readonly Lazy<JiebaSegmenter> Segmenter = new Lazy<JiebaSegmenter>(() => new JiebaSegmenter());

        public Reply Handle(HttpListenerRequest request, string body)
        {
            var form = HttpUtility.ParseQueryString(body);
            switch (request.Url.AbsolutePath)
            {
                case "/segment":
                    lock (Segmenter) return Answer(new JObject { { "data", new JObject { { "result", new JArray(Segmenter.Value.Cut(request.QueryString["text"] ?? "")) } } } });
                case "/intent":
                    return Intent(form);
                case "/nl2sql":
                    return Nl2Sql(form);
                default:
                    return new Reply { Status = 404, Body = new JObject { { "errcode", 404 }, { "description", "not found" } } };
            }
        }

        private static Reply Answer(JObject data)
        {
            return new Reply { Body = new JObject { { "errcode", 0 }, { "data", data } } };
        }

        private static Reply Error(int code, string description)
        {
            return new Reply { Body = new JObject { { "errcode", code }, { "description", description } } };
        }

        /// <summary>
        /// Routes to the given type when it is one of the lists, else to the type whose name occurs
        /// in the question (the longest such name); the question comes back without that name.
        /// </summary>
        private static Reply Intent(NameValueCollection form)
        {
            var types = JArray.Parse(form["record"] ?? "[]").Concat(JArray.Parse(form["basicdata"] ?? "[]")).ToList();
            var question = form["question"] ?? "";
            var target = types.FirstOrDefault(t => string.Equals((string)t["number"], form["type"], StringComparison.OrdinalIgnoreCase))
                ?? types.Where(t => question.Contains((string)t["name"])).OrderByDescending(t => ((string)t["name"]).Length).FirstOrDefault();
            if (target == null) return Error(1, "no form is named in the question");
            return Answer(new JObject { { "tnumber", target["number"] }, { "question", question.Replace((string)target["name"], " ").Trim() } });
        }

        /// <summary>
        /// One filter per field of the entity whose name occurs in the text, with the word that
        /// follows it: like for text, = with the item number for enum items, = for numbers and dates.
        /// </summary>
        private static Reply Nl2Sql(NameValueCollection form)
        {
            var text = form["text"];
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(form["entityMeta"])) return Error(2, "text and entityMeta are required");
            var meta = JObject.Parse(form["entityMeta"]);
            var filters = new JArray();
            foreach (var field in meta["Field"] ?? new JArray())
            {
                var at = text.IndexOf((string)field["Name"], StringComparison.Ordinal);
                var value = at < 0 ? null : Regex.Match(text.Substring(at + ((string)field["Name"]).Length), "^[\\s:：=是为]*([^\\s,，。;；]+)");
                if (value == null || !value.Success) continue;
                var type = (string)field["Type"];
                var word = value.Groups[1].Value;
                if (type == "enum")
                {
                    var item = (field["ComboItems"] ?? new JArray()).FirstOrDefault(i => word.Contains((string)i["Name"]));
                    if (item == null) continue;
                    word = (string)item["Number"];
                }
                var cp = type == "enum" || type == "number" || type == "date" ? "=" : "like";
                filters.Add(new JObject { { "field", field["Number"] }, { "cp", cp }, { "value", new JArray(word) } });
            }
            return Answer(new JObject { { "billFormId", meta["Number"] }, { "filter", filters } });
        }
    }
}
