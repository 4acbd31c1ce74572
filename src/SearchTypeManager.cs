/*
 * Builds the list of search scopes a user may pick, and checks a chosen scope against such a list.
 * Each list starts with All and Knowledge, then adds one entry per configured search entity that
 * also appears in the menu data, and ends with More. The view overload keeps that list in the
 * view's session under one key and returns the stored list on later calls; the context overload
 * builds a fresh list every time. canSearch and isCanUse match scope ids against such a list,
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.FullTextSearch.ServiceHelper;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FullTextSearch.Core
{
    public class SearchTypeManager
    {
        public List<SearchType> GetSearchType(IDynamicFormView view)
        {
            string key = "portal.so.type";
            if (view.Session.ContainsKey(key))
            {
                // The stored value is returned without rebuilding, so entity or menu changes are
                // not picked up while this key holds a list; anything other than a
                // List<SearchType> under the key gives null.
                return view.Session[key] as List<SearchType>;
            }
            List<SearchType> dataSources = new List<SearchType>();
            //增加支持的查询范围，类型为【全部-0、云知识-1】
            dataSources.Add(new SearchType(SearchTypeEnum.All.ToString(), SearchTypeEnumDesc.GetDesc(SearchTypeEnum.All), SearchTypeEnum.All));
            dataSources.Add(new SearchType(SearchTypeEnum.Knowledge.ToString(), SearchTypeEnumDesc.GetDesc(SearchTypeEnum.Knowledge), SearchTypeEnum.Knowledge));
            List<SearchType> searchTypeList = GetUsableEntities(view.Context);
            //增加当前人有查询权限的业务对象
            if ((searchTypeList != null) && (searchTypeList.Count > 0))
            {
                dataSources.AddRange(searchTypeList);
            }
            //增加支持的查询范围，类型为【更多-4】
            dataSources.Add(new SearchType(SearchTypeEnum.More.ToString(), SearchTypeEnumDesc.GetDesc(SearchTypeEnum.More), SearchTypeEnum.More));
            view.Session[key] = dataSources;
            return dataSources;
        }

        private List<SearchType> GetUsableEntities(Context ctx)
        {
            List<SearchType> searchTypeList = new List<SearchType>();
            // With no menu entries nothing can match, so an empty list is returned before the
            // entity configuration is read.
            JSONArray rootMenu = MenuArrayCacheHelper.GetMenuData(ctx, true, true);
            if (!rootMenu.Any())
            {
                return searchTypeList;
            }

            DynamicObjectCollection entityList = ESEntityConfigServiceHelper.GetEntityCfgListWithModelType(ctx);
            if (entityList == null) { return searchTypeList; }
            SearchType searchType = null;
            string name;
            foreach (var item in entityList)
            {
                // An entity is kept only when some menu node's fobjectid equals its object type
                // id, which ties the scopes to the menu data read above.
                if (rootMenu.Any(i => ((JSONObject)i)["fobjectid"].Equals(item["FOBJECTTYPEID"].GetString())))
                {
                    // A non-empty configured rename wins over the entity's own name.
                    name = (item["CFGRENAME"]) == null || item["CFGRENAME"].GetString() == "" ? item["FNAME"].ToString() : item["CFGRENAME"].ToString();
                    // Model type 100 marks base data; every other model type is treated as a
                    // business bill.
                    const int basedata = 100;
                    searchType = new SearchType(
                        ObjectUtils.GetString(item["FOBJECTTYPEID"]),
                        name,
                        Convert.ToInt16((item["FMODELTYPEID"])) == basedata ? SearchTypeEnum.BasicData : SearchTypeEnum.BizBillData);
                    searchTypeList.Add(searchType);
                }
            }

            return searchTypeList;
        }

        public bool canSearch(string selectType, List<SearchType> availableSearchTypes, SearchTypeEnum toSearchType)
        {
            // Example: selectType all with toSearchType Knowledge passes the first test through
            // All, then the second because the lists from GetSearchType hold an entry whose id is
            // Knowledge.
            return (selectType.EqualsIgnoreCase(toSearchType.ToString())
                                || selectType.EqualsIgnoreCase(SearchTypeEnum.All.ToString()))
                && isCanUse(availableSearchTypes, toSearchType.ToString());
        }

        public bool isCanUse(List<SearchType> availableSearchTypes, String type)
        {
            // Linear scan with ordinal case-insensitive comparison; an empty list gives false.
            foreach (SearchType searchType in availableSearchTypes)
            {
                if (type.Equals(searchType.Id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public List<SearchType> GetSearchType(Context ctx) {
            List<SearchType> dataSources = new List<SearchType>();

            //增加支持的查询范围，类型为【全部-0、云知识-1】
            dataSources.Add(new SearchType(SearchTypeEnum.All.ToString(), SearchTypeEnumDesc.GetDesc(SearchTypeEnum.All), SearchTypeEnum.All));
            dataSources.Add(new SearchType(SearchTypeEnum.Knowledge.ToString(), SearchTypeEnumDesc.GetDesc(SearchTypeEnum.Knowledge), SearchTypeEnum.Knowledge));
            
            List<SearchType> searchTypeList = GetUsableEntities(ctx);
            
            //增加当前人有查询权限的业务对象
            if ((searchTypeList != null) && (searchTypeList.Count > 0))
            {
                dataSources.AddRange(searchTypeList);
            }

            //增加支持的查询范围，类型为【更多-4】
            dataSources.Add(new SearchType(SearchTypeEnum.More.ToString(), SearchTypeEnumDesc.GetDesc(SearchTypeEnum.More), SearchTypeEnum.More));
            return dataSources;
        }
    }
}
