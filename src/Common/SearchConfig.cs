using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.FullTextSearch.Common
{
    /// <summary>
    /// The module's settings, read from search.settings.json beside the assembly. An empty NLP host
    /// turns semantic search off.
    /// </summary>
    public static class SearchConfig
    {
        internal static readonly JObject Settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "search.settings.json")));

        public static int FastResultLimit { get; set; } = (int)Settings["FastResultLimit"];
        public static string NLPHost { get; set; } = (string)Settings["NLPHost"];
        public static string WordSegmentUrl { get; set; } = (string)Settings["WordSegmentUrl"];
        public static string IntentClassifyUrl { get; set; } = (string)Settings["IntentClassifyUrl"];
        public static string NL2SqlUrl { get; set; } = (string)Settings["NL2SqlUrl"];
    }
}
