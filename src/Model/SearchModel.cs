/*
 * The search protocol's shapes: scopes with their alias names, the action names the executor
 * dispatches on, the client request, the keyed response, and result items with their typed
 * summaries. Requests arrive as JSON and results leave as JSON, so the property names here are the
 * wire names. DeepClone also goes through JSON to copy an item.
 */
using System.Collections.Generic;
using Kingdee.BOS.JSON;
using Newtonsoft.Json;

namespace Kingdee.BOS.FullTextSearch.Model
{
    /// <summary>
    /// Search scopes. An entity scope is one value under all of its names: RECORD, BillForm and
    /// billService are BizBillData; BASICDATA and Basedata are BasicData.
    /// </summary>
    public enum SearchTypeEnum
    {
        All = 0,
        Knowledge = 1,
        BizBillData = 2,
        BasicData = 3,
        More = 4,
        AppMenu = 5,
        Help = 6,
        SocialCommunity = 7,
        Menu = 8,
        PageRecord = 9,
        /// <summary>
        /// Each alias shares its target's value, so parsing "RECORD" or "BillForm" yields
        /// BizBillData. ToString or a string enum converter may print any of the shared names, so
        /// comparing values works for every name.
        /// </summary>
        RECORD = BizBillData,
        BillForm = BizBillData,
        billService = BizBillData,
        BASICDATA = BasicData,
        Basedata = BasicData
    }

    public static class SearchTypeEnumDesc
    {
        /// <summary>
        /// Aliases need no cases of their own because they are the same values. The default case
        /// covers BasicData, its aliases and any undefined number, so (SearchTypeEnum)42 gets the
        /// basic-data caption.
        /// </summary>
        public static string GetDesc(SearchTypeEnum type)
        {
            switch (type)
            {
                case SearchTypeEnum.All: return "全部";
                case SearchTypeEnum.Knowledge: return "云知识";
                case SearchTypeEnum.More: return "更多";
                case SearchTypeEnum.AppMenu: return "应用菜单";
                case SearchTypeEnum.Help: return "帮助";
                case SearchTypeEnum.SocialCommunity: return "云社区";
                case SearchTypeEnum.Menu: return "菜单";
                case SearchTypeEnum.PageRecord: return "页面记录";
                case SearchTypeEnum.BizBillData: return "业务单据";
                default: return "基础资料";
            }
        }
    }

    public class SearchType
    {
        public SearchType(string id, string caption, SearchTypeEnum typeEnum)
        {
            this.Id = id;
            this.Caption = caption;
            this.TypeEnum = typeEnum;
        }

        public string Id { get; set; }
        public string Caption { get; set; }
        public SearchTypeEnum TypeEnum { get; set; }
    }

    public static class SearchTypeExtensions
    {
        /// <summary>True for All and the two entity kinds; false for a missing type.</summary>
        public static bool IsAllOrFormType(this SearchType searchType)
        {
            // RECORD, BillForm, billService, BASICDATA and Basedata also pass, because they equal
            // the two entity kinds.
            return searchType != null && (searchType.TypeEnum == SearchTypeEnum.All
                || searchType.TypeEnum == SearchTypeEnum.BizBillData || searchType.TypeEnum == SearchTypeEnum.BasicData);
        }
    }

    /// <summary>
    /// Client actions; the executor runs the method whose name matches the member's name.
    /// </summary>
    public enum SearchActionEnum
    {
        /// <summary>
        /// Names arrive from the client as text, and the host parses them ignoring case, so
        /// "openmenu" reaches OpenMenu.
        /// </summary>
        OpenSemanticSearch,
        ShowBillFormListInContainer,
        OpenMenu,
        OpenHelpLink,
        OpenHelpAllResult,
        OpenApp,
        FavouriteApp,
        OpenHelp,
        OpenBill,
        SearchAgainBySematics,
        FastResult,
        GetAIESResult,
        nlpSearch,
        aiRec,
        GetAIResult,
        ShowHelpList,
        OpenUrl,
        OpenKnowledgeLink,
        ShowAppMenuList,
        ShowAiSearchList,
        ShowBillList,
        ShowBillForm
    }

    public enum AreaEnum
    {
        BillForm,
        FastResult,
        ConditionResult,
        AIESResult
    }

    public enum SearchResultAreaEnum
    {
        Main,
        CorrectResult
    }

    public class SearchAction
    {
        public string Key { get; set; }
        public string Caption { get; set; }
        public object Args { get; set; }
        public bool IsKeepOpen { get; set; }

        /// <summary>The arguments as the executor spreads them: {"methodParam":[...]}.</summary>
        public static JSONObject createArgs(params object[] args)
        {
            // createArgs("a", 1) gives {"methodParam":["a",1]}, and no arguments give an empty
            // array. A single object[] passed alone is spread as the params array itself. A lone
            // null argument makes args null, which the JSONArray constructor rejects.
            return new JSONObject { { "methodParam", new JSONArray(args) } };
        }
    }

    public class SearchRequest
    {
        public string Text { get; set; }
        public string Type { get; set; }
        public string BillFormId { get; set; }
        public string NluText { get; set; }
        /// <summary>
        /// Nullable, so a request that omits the flag can be told apart from one that sets it to
        /// false.
        /// </summary>
        public bool? SemanticSearch { get; set; }
        public IList<Filter> Filters { get; set; }
    }

    public class SearchResponse
    {
        public SearchResponse()
        {
        }

        public SearchResponse(string key, object data)
        {
            this.Key = key;
            this.Data = data;
        }

        public string Key { get; set; }
        public object Data { get; set; }
    }

    public class SearchThumbnail
    {
        public string TypeId { get; set; }
        public string TypeName { get; set; }
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string Icon { get; set; }
        public string DomainName { get; set; }
        public string SubfuncNumber { get; set; }
        public SearchAction Action { get; set; }
        public object Summary { get; set; }
    }

    public class SearchResultItem
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Entity { get; set; }
        public int Count { get; set; }
        public object Action { get; set; }
        public IList<SearchSummary> Content { get; set; }
        public bool SemanticSearch { get; set; }

        /// <summary>A copy that shares nothing with this item, summaries keeping their own kind.</summary>
        public SearchResultItem DeepClone()
        {
            // Auto writes a $type only where the runtime type differs from the declared one, such
            // as a SearchHelpSummary in Content or any object in Action. The copy therefore gets
            // those types back instead of plain SearchSummary objects or JSON tokens.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            return JsonConvert.DeserializeObject<SearchResultItem>(JsonConvert.SerializeObject(this, settings), settings);
        }
    }

    /// <summary>
    /// Only subclasses can sit in SearchResultItem.Content; SearchHelpSummary is one, but
    /// SearchBillFormSummary and SemanticSearchSummary are not.
    /// </summary>
    public class SearchSummary
    {
    }

    public class SearchHelpSummary : SearchSummary
    {
        public string Title { get; set; }
        public string Desc { get; set; }
        public string Url { get; set; }
        public string UpdateTime { get; set; }
        public string HelpType { get; set; }
        public int ViewCount { get; set; }
        public SearchAction[] Action { get; set; }
    }

    public class SearchBillFormSummary
    {
        public string Title { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// A list of pairs keeps the fields in order and allows a repeated key, which a dictionary
        /// would not.
        /// </summary>
        public List<Entry<string, string>> Fields { get; set; }
        public SearchAction[] Action { get; set; }
    }

    public class SemanticSearchSummary
    {
        public string Title { get; set; }
        public SearchAction[] Action { get; set; }
    }

    public class Entry<K, V>
    {
        public Entry(K key, V value)
        {
            this.Key = key;
            this.Value = value;
        }

        /// <summary>
        /// Read-only, so Json.NET fills these through the constructor, matching its parameter names
        /// key and value.
        /// </summary>
        public K Key { get; }
        public V Value { get; }
    }
}
