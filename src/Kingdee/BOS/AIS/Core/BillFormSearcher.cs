/*
 * Runs a full-text query against the ES data server for one search type and groups the hits by
 * entity name. FastResultSearch and FullResultSearch both delegate to GetResultSearch.
 * GetResultSearch checks that a data server URL is configured, finds the requested type in the
 * caller's list and builds the set of indexed fields to query. It then queries NLPEsAccess through
 * Search and hands the rows to Group. A single shared instance is exposed through Instance.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.FullTextSearch.Common;
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.FullTextSearch.Core;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.FullTextSearch.ServiceHelper;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.QueryElement;
namespace Kingdee.BOS.AIS.Core
{
    [HotUpdate]
    public class BillFormSearcher
    {
        /// <summary>
        /// A shared instance for callers; the class keeps no other state.
        /// </summary>
        public static BillFormSearcher Instance = new BillFormSearcher();

        /// <summary>
        /// 分页获取数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="entityTypeId"></param>
        /// <param name="searchTypes"></param>
        /// <param name="text"></param>
        /// <param name="from"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public IDictionary<object, IList<IDictionary<string, object>>> FastResultSearch(Context ctx, string entityTypeId,List<SearchType> searchTypes, string text, int from, int size)
        {
            return GetResultSearch(ctx, entityTypeId, searchTypes, text, from, size);
        }

        /// <summary>
        /// 获取全量数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="entityTypeId"></param>
        /// <param name="searchTypes"></param>
        /// <param name="text"></param>
        /// <param name="from"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public virtual IDictionary<object, IList<IDictionary<string, object>>> FullResultSearch(Context ctx, string entityTypeId, List<SearchType> searchTypes, string text, int from, int size)
        {
            // Virtual so a subclass can supply a different full search; the base version behaves
            // exactly like FastResultSearch.
            return GetResultSearch(ctx, entityTypeId, searchTypes, text, from, size);
        }
        public IDictionary<object, IList<IDictionary<string, object>>> GetResultSearch(Context ctx, string entityTypeId, List<SearchType> searchTypes, string text, int from, int size)
        {
            // Each early exit returns null rather than an empty dictionary: no server URL, no
            // matching type, no ES configuration, no configuration rows, or no hits.
            if (!CheckEsServer(ctx))
            {
                return null;
            }
            // With zh_cn this gives name_zh_cn_string; these three default fields are queried for
            // every type.
            var fieldName = string.Format("name_{0}_string", "zh_cn");
            var fieldNumber = "number_string";
            var entityTypeKey = DtsUtil.EntityNameKey;
            string[] fields = new string[] { fieldName, fieldNumber,"billno_string.keyword" };
            // The requested type must appear in the caller's list, matched by Id without regard to
            // case.
            var searchType = searchTypes.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.Id, entityTypeId));
            if (searchType == null)
            {
                return null;
            }
            // Bill forms and base data also query each configured field flagged IsSyn, lower-cased
            // with a _string suffix and placed before the defaults, so FieldKey FBillNo becomes
            // fbillno_string.
            if (searchType.TypeEnum == SearchTypeEnum.BillForm || searchType.TypeEnum == SearchTypeEnum.Basedata)
            {
                var esEntitySearchCfg = ESEntityConfigServiceHelper.GetEsEntitySearchCfg(ctx, entityTypeId);
                if (esEntitySearchCfg == null)
                {
                    return null;
                }
                var esEntityCfgCollection = esEntitySearchCfg["ESEntityCfgEntry"] as DynamicObjectCollection;
                if (esEntityCfgCollection == null)
                {
                    return null;
                }
                List<string> searchFields = new List<string>();
                foreach (var item in esEntityCfgCollection)
                {
                    // 同步
                    var isSyn = Convert.ToBoolean(item["IsSyn"]);
                    if (isSyn )
                    {
                        searchFields.Add(item["FieldKey"].ToString().ToLower() + "_string");
                    }
                }
                searchFields.AddRange(fields);
                fields = searchFields.ToArray();
            }
            var resultList = Search(ctx, entityTypeId, fields, text, from, size);
            if (resultList == null|| resultList.Count==0)
            {
                return null;
            }
            return Group(resultList, entityTypeKey);
        }

        /// <summary>
        /// Any exception while reading the server URL counts as no server, so the search returns
        /// null instead of throwing.
        /// </summary>
        private bool CheckEsServer(Context ctx)
        {
            try
            {
                var resultServer = DtsUtil.GetEsDataServerUrl(ctx);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(resultServer))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public IList<IDictionary<string, object>> Search(Context ctx, string entityTypeId, string[] fields, string keyword, int from, int size)
        {
            // A new NLPEsAccess is built for every query, and from and size are passed through
            // unchanged for paging.
            return new NLPEsAccess(ctx, "").Query(ctx, entityTypeId, keyword, fields, from, size);
        }

        public IDictionary<object, IList<IDictionary<string, object>>> Group(IList<IDictionary<string, object>> dataList, string groupKey)
        {
            var gridList = new Dictionary<object, IList<IDictionary<string, object>>>();
            if (dataList != null)
            {
                // Rows keep their input order within each group, and a null list gives an empty
                // dictionary rather than null.
                foreach (var item in dataList)
                {
                    var parentKey = item[groupKey];
                    IList<IDictionary<string, object>> list;
                    if (!gridList.TryGetValue(parentKey, out list))
                    {
                        list = new List<IDictionary<string, object>>();
                        gridList[parentKey] = list;
                    }
                    list.Add(item);
                }
            }
            return gridList;
        }
    }
}
