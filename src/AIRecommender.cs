/*
 * Answers a recommendation search by turning the user's text into structured filters with
 * NLUInvoker and, when parsing yields filters, running a semantic search with FastResultSearcher.
 * Both public Search overloads wrap the resulting thumbnails in a SearchResponse keyed as the
 * bill-form area. Only the form-view overload first screens out the menu and page-record types.
 */
using Kingdee.BOS.AIS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.FullTextSearch.Common;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System.Collections.Generic;

namespace Kingdee.BOS.FullTextSearch.Core
{
    /// <summary>
    /// 推荐模式获取数据类
    /// </summary>
    public class AIRecommender
    {
        /// <summary>
        /// 查询数据
        /// </summary>
        /// <param name="formView"></param>
        /// <param name="type"></param>
        /// <param name="text"></param>
        /// <param name="availableSearchTypes"></param>
        /// <returns></returns>
        public SearchResponse Search(string type, string text, List<SearchType> availableSearchTypes, IDynamicFormView formView)
        {
            var result = new SearchResponse();
            result.Key = AreaEnum.BillForm.ToString();
            // A blank type, or the Menu or PageRecord type compared without case, yields a
            // response whose Key is set but whose Data is never assigned.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(type)
                 || StringUtils.EqualsIgnoreCase(type, SearchTypeEnum.Menu.ToString())
                || StringUtils.EqualsIgnoreCase(type, SearchTypeEnum.PageRecord.ToString()))
            {
                return result;
            }
            result.Data = DoSearch(type, text, availableSearchTypes, formView.Context);
            return result;
        }

        private IList<SearchThumbnail> DoSearch(string type, string text, List<SearchType> availableSearchTypes,Context ctx)
        {
            var result = new List<SearchThumbnail>();
            int allLimit = SearchConfig.FastResultLimit;
            // 最大返回结果
            var limit = allLimit;
            var nluInvoker = new NLUInvoker();
            // When RouteAndParseFilter returns null no search runs and an empty list comes back;
            // otherwise at most SearchConfig.FastResultLimit thumbnails are requested.
            var filterDict = nluInvoker.RouteAndParseFilter(ctx,type, availableSearchTypes, text);
            if (filterDict != null)
            {
                var fastSearcher = new FastResultSearcher();
                result.AddRange(fastSearcher.SemanticSearch(type, availableSearchTypes, filterDict, text, limit));
                limit = allLimit - result.Count;
            }
            return result;
        }


        /// <summary>
        /// Unlike the form-view overload, this one does no type screening, so a blank, Menu or
        /// PageRecord type still goes to DoSearch.
        /// </summary>
        public SearchResponse Search(string type, string text, List<SearchType> availableSearchTypes, Context ctx)
        {
            var result = new SearchResponse();
            result.Key = AreaEnum.BillForm.ToString();
            result.Data= DoSearch(type, text, availableSearchTypes, ctx);
            return result;
        }
    }
}
