// Replaces the knowledge site: GET /product/{id}/search over the articles of a data file.
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ReplacementServices
{
    public class KnowledgeServer
    {
        private readonly JArray articles;

        public KnowledgeServer(JArray articles)
        {
            this.articles = articles;
        }

        /// <summary>The articles whose title or content holds the text, page by page (pages count from 1).</summary>
        public Reply Handle(HttpListenerRequest request, string body)
        {
            if (!Regex.IsMatch(request.Url.AbsolutePath, "^/product/[0-9]+/search$"))
                return new Reply { Status = 404, Body = new JObject { { "errcode", 404 }, { "description", "not found" } } };
            var text = request.QueryString["text"] ?? "";
            var page = int.TryParse(request.QueryString["page"], out var p) && p > 0 ? p : 1;
            var pageSize = int.TryParse(request.QueryString["pageSize"], out var s) && s > 0 ? s : 10;
            var found = this.articles.Where(a => ((string)a["title"] + " " + (string)a["content"]).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .Skip((page - 1) * pageSize).Take(pageSize);
            return new Reply { Body = new JObject { { "content", new JArray(found) } } };
        }
    }
}
