/*
 * Builds the main-area response for a portal search box by running several separate searches and
 * merging their result items. Search first lets prepare fill in semantic-search fields from the
 * session. Depending on the request type and the available search types, it may then add a
 * semantic-search item, an app-menu item, one item per bill form that still has loadable rows, and
 * a help-knowledge item. Every item passes through addItem, so items with a nonzero Count are
 * listed before items whose Count is zero. Each request's type is written into the form view's
 * session under a fixed key, and the next request's prepare reads it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Kingdee.BOS.AIS.Core;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.CommunityIntegration;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.YunZhiJia;
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ProductModel;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FullTextSearch.Core
{
    public class FullResultSearcher
    {
        /// <summary>
        /// Acts only when SemanticSearch is exactly true and BillFormId is still null. It needs a
        /// previous search type in the session and a search type whose Id matches the request Type.
        /// It then moves that Id into BillFormId, replaces Type with the session's last type and
        /// copies Text into NluText; in every other case the request is left untouched.
        /// </summary>
        private void prepare(SearchRequest searchRequest, List<SearchType> availableSearchTypes, IDynamicFormView formView)
        {
            // 起用语义搜索的前提是：搜索类型指定了单据类型，
            // 且启用了语义搜索模式，但是还未解析
            if (searchRequest.SemanticSearch != true)
            {
                return;
            }

            if (searchRequest.BillFormId == null)
            {
                // 来自会话中的搜索类型
                // 是在上次搜索的时候，系统缓存的最后一次搜索类型
                var lastSearchType = this.getLastSearchType(formView);
                if (lastSearchType == null)
                {
                    return;
                }

                // 判断是否允许起用语义搜索
                // 判断是否包含单据类型
                var allowSemanticSearchType = availableSearchTypes.FirstOrDefault(p => p.Id.EqualsIgnoreCase(searchRequest.Type));
                if (allowSemanticSearchType == null) return;
                searchRequest.BillFormId = allowSemanticSearchType.Id;
                searchRequest.Type = lastSearchType; // 将搜索类型定位为最后一次搜索类型
                searchRequest.NluText = searchRequest.Text;
            }
        }

        /// <summary>
        /// The request object is changed along the way by prepare and HasSemanticSearch, so later
        /// steps read the updated Type, BillFormId, NluText and Filters rather than what the caller
        /// sent.
        /// </summary>
        public SearchResponse Search(SearchRequest searchRequest, List<SearchType> availableSearchTypes, IDynamicFormView formView)
        {
            // 在环节搜索前的准备
            this.prepare(searchRequest, availableSearchTypes, formView);

            // Type and Text are read after prepare, so Type may already be the session's last
            // search type.
            var type = searchRequest.Type;
            var text = searchRequest.Text;

            var searchResult = new SearchResponse();
            searchResult.Key = SearchResultAreaEnum.Main.ToString();

            var result = new List<Object>();
            var selectedSearchType = availableSearchTypes.FirstOrDefault(p => p.Id.EqualsIgnoreCase(type));
            var emptyItemData = new List<Object>();
            var notEmptyItemData = new List<Object>();

            // 当搜索为全部，或单据类型时，做语义搜索
            if (availableSearchTypes.Count > 3 && HasSemanticSearch(searchRequest, availableSearchTypes, formView))
            {
                var item = SemanticSearch(searchRequest.BillFormId, searchRequest.NluText, searchRequest.Filters, formView);
                addItem(item, emptyItemData, notEmptyItemData);
            }

            // The app-menu and bill-form searches need Type to match one of the available search
            // types, while the help search below only compares the type string.
            if (selectedSearchType != null)
            {
                //选择应用菜单时
                if (canSearch(type, availableSearchTypes, SearchTypeEnum.AppMenu))
                {
                    var item = SearchAppMenu(formView.Context, text);
                    addItem(item, emptyItemData, notEmptyItemData);
                }

                // 选择单据类型或者全部数据时
                if (selectedSearchType.IsAllOrFormType())
                {
                    var items = SearchBillForm(searchRequest, availableSearchTypes, formView);
                    addItem(items, emptyItemData, notEmptyItemData);
                }
            }

            // 以上两种数据类型，都没有做特殊处理，可以从Kingdee.BOS.AIS.Core.BillFormSearcher中搜索到所需的所有数据
            // 以下是特殊数据类型需要处理

            if (type.EqualsIgnoreCase("help"))
            {
                // A type of "help" in any letter case runs the knowledge search, whether or not it
                // is among the available search types.
                var item = SearchHelp(formView, text);
                addItem(item, emptyItemData, notEmptyItemData);
            }

            // 数量为0的数据放在后面
            if (notEmptyItemData.Count > 0)
            {
                // Example: items added with counts 3, 0 and 7 come out ordered 3, 7, 0; within
                // each group the insertion order is kept.
                result.AddRange(notEmptyItemData);
            }

            if (emptyItemData.Count > 0)
            {
                result.AddRange(emptyItemData);
            }

            searchResult.Data = result;
            // Storing the type after every search lets the next prepare call use it as the last
            // search type.
            this.setLastSearchType(formView, searchRequest.Type);

            return searchResult;
        }

        /// <summary>
        /// When SemanticSearch is already true, the stored flag is returned unchanged. When it is
        /// null or false, the request is evaluated again: a type that is not all-or-form gets
        /// false. Otherwise NLUInvoker routes and parses the text, and a non-null result fills
        /// BillFormId, NluText and Filters and sets the flag true. Each branch leaves
        /// SemanticSearch non-null before the final cast.
        /// </summary>
        private bool HasSemanticSearch(SearchRequest searchRequest, List<SearchType> searchTypes, IDynamicFormView formView)
        {
            var text = searchRequest.Text;
            var type = searchRequest.Type;
            // 如果传递了是否是语义搜索的参数，则直接处理
            if (searchRequest.SemanticSearch == null || !(bool)searchRequest.SemanticSearch)
            {
                // 判断是否允许起用语义搜索
                // 判断是否包含单据类型
                var availableSearchType = searchTypes.FirstOrDefault(p => p.Id.EqualsIgnoreCase(type));
                if (!availableSearchType.IsAllOrFormType())
                {
                    searchRequest.SemanticSearch = false;
                    return false;
                }

                // 判断搜索字符串，是否可以做语义解析
                var parseResult = new NLUInvoker().RouteAndParseFilter(formView.Context, type, searchTypes, text);
                if (parseResult != null && availableSearchType.IsAllOrFormType())
                {
                    searchRequest.BillFormId = parseResult.BillFormId;
                    searchRequest.NluText = parseResult.Text;
                    searchRequest.Filters = parseResult.Filters;
                    searchRequest.SemanticSearch = true;
                }
                else
                {
                    searchRequest.SemanticSearch = false;
                }
            }

            return (bool)searchRequest.SemanticSearch;
        }

        private bool canSearch(String selectType, List<SearchType> availableSearchTypes, SearchTypeEnum toSearchType)
        {
            return new SearchTypeManager().canSearch(selectType, availableSearchTypes, toSearchType);
        }

        private SearchResultItem createEmptyItemForBillList(string name, string type, string billFormId)
        {
            return new SearchResultItem()
            {
                Count = 0,
                Name = name,
                Type = type
            };
        }

        private SearchAction CreateSemanticSearchAction(string billFormId, string text, IList<Filter> filters)
        {
            var searchAction = new SearchAction();
            searchAction.Key = SearchActionEnum.OpenSemanticSearch.ToString();
            searchAction.Args = SearchAction.createArgs(billFormId, text, filters);
            return searchAction;
        }

        /// <summary>
        /// Returns null when no ids remain, and SetAction then leaves the item's Action unset, so a
        /// form with no visible rows offers no list action.
        /// </summary>
        private SearchAction CreateShowListAction(string billFormId, string domId, object[] ids)
        {
            if (ids == null || ids.Length == 0)
            {
                return null;
            }

            var searchAction = new SearchAction();
            searchAction.Key = SearchActionEnum.ShowBillFormListInContainer.ToString();
            var args = SearchAction.createArgs(domId, billFormId, ids);
            // The domId is written under the "domId" argument key as well as being passed to
            // createArgs.
            args["domId"] = domId;
            searchAction.Args = args;
            return searchAction;
        }

        /// <summary>
        /// A null list is ignored, so a search that returns no item list adds nothing.
        /// </summary>
        private void addItem(IList<SearchResultItem> items, IList<Object> emptyItemData, IList<Object> notEmptyItemData)
        {
            if (items == null)
                return;

            foreach (var result in items)
            {
                addItem(result, emptyItemData, notEmptyItemData);
            }
        }
        /// <summary>
        /// Items are split only on Count == 0; any other value, including a negative one, goes to
        /// the non-empty group.
        /// </summary>
        private void addItem(SearchResultItem item, IList<Object> emptyItemData, IList<Object> notEmptyItemData)
        {
            if (item.Count == 0)
            {
                emptyItemData.Add(item);
                return;
            }

            notEmptyItemData.Add(item);
        }

        /// <summary>
        /// Limit passed to the menu and help searches as the number of entries to return.
        /// </summary>
        private int EachLimit { get { return 100; } }
        private SearchResultItem SearchAppMenu(Context ctx, string keyword)
        {
            var searcher = new AppSearcher();

            var result = new SearchResultItem();
            result.Name = ResManager.LoadKDString("应用菜单", "00221619030031946", SubSystemType.BOS);

            var filterHidedMenu = true;
            var filterNoPermMenu = true;
            // Hidden menus and menus without permission are asked to be filtered out, with at most
            // EachLimit entries.
            var menus = searcher.SearchMenu(ctx, keyword, EachLimit, filterHidedMenu, filterNoPermMenu);

            // Count comes from the returned menus, so a search with no matches puts this item in
            // the empty group in Search.
            result.Count = menus.Count;
            result.Name = SearchTypeEnumDesc.GetDesc(SearchTypeEnum.AppMenu);
            result.Type = SearchTypeEnum.AppMenu.ToString();

            // 打开应用菜单
            var action = new SearchAction();
            action.Key = SearchActionEnum.OpenMenu.ToString();
            // The found menus are carried in the action arguments for the client to open.
            action.Args = SearchAction.createArgs(menus);

            result.Action = new Object[] { action };
            return result;
        }

        private SearchResultItem SearchHelp(IDynamicFormView view, string text)
        {
            // SearchKnowledge returns null when its remote call fails; an empty list replaces it,
            // so the item is still produced with Count 0.
            List<Dictionary<string, string>> dics = HelpSearcher.SearchKnowledge(view, text, EachLimit);
            if (dics == null)
            {
                dics = new List<Dictionary<string, string>>();
            }

            var result = new SearchResultItem();
            IList<SearchSummary> content = new List<SearchSummary>(dics.Count);
            foreach (var item in dics)
            {
                // Indexing by key relies on SearchKnowledge setting these keys for each entry it
                // returns.
                string title = item["title"];
                string desc = item["desc"];
                string url = item["url"];
                string updatetime = item["updateTime"];
                // A timestamp string longer than ten characters is cut to its first ten
                // characters.
                if (updatetime != null && updatetime.Length > 10)
                {
                    updatetime = updatetime.Substring(0, 10);
                }

                var summary = new SearchHelpSummary();
                summary.Title = title;
                summary.Desc = desc;
                // The link is not stored on the summary; it reaches the client only through the
                // OpenHelpLink action arguments, together with the search text.
                summary.Url = "";
                summary.UpdateTime = updatetime;
                summary.ViewCount = this.parseViewCount(item["viewCount"]);

                summary.HelpType = item["helpType"];

                var action = new SearchAction();
                action.Key = SearchActionEnum.OpenHelpLink.ToString();
                action.Caption = ResManager.LoadKDString("查看帮助", "00221619030031941", SubSystemType.BOS);
                action.Args = SearchAction.createArgs(url, text);
                summary.Action = new SearchAction[] { action };

                content.Add(summary);
            }

            result.Content = content;
            result.Count = content.Count;
            result.Name = SearchTypeEnumDesc.GetDesc(SearchTypeEnum.SocialCommunity);
            result.Type = SearchTypeEnum.SocialCommunity.ToString();
            var allResultAction = new SearchAction();
            allResultAction.Key = SearchActionEnum.OpenHelpAllResult.ToString();
            result.Action = new Object[] { allResultAction };
            // 将原始数据传过去
            allResultAction.Args = SearchAction.createArgs(result.DeepClone());
            return result;
        }

        /// <summary>
        /// Empty, whitespace or non-numeric text gives 0; for example "42" gives 42 and "abc" gives
        /// 0.
        /// </summary>
        private int parseViewCount(string v)
        {
            if (v.IsNullOrEmptyOrWhiteSpace()) return 0;
            try
            {
                return int.Parse(v);
            }
            catch (FormatException)
            {
                return 0;
            }
        }

        // 查找所有数据
        private IList<SearchResultItem> SearchBillForm(SearchRequest searchRequest, List<SearchType> availableSearchTypes, IDynamicFormView formView)
        {
            // The full-text index returns up to pageSize matching documents, grouped by bill form
            // id. Each form is then checked again against the database, and only forms with at
            // least one loadable row are kept.
            var type = searchRequest.Type;
            var text = searchRequest.Text;
            // Fixed upper bound of index hits, requested from offset 0.
            var pageSize = 5000;

            var result = new List<SearchResultItem>();

            // 先搜索出满足搜索条件的单据类型对应的单据列表id列表
            var billFormDataIdList = BillFormSearcher.Instance.FullResultSearch(formView.Context, type, availableSearchTypes, text, 0, pageSize);

            if (billFormDataIdList == null || billFormDataIdList.Count == 0) return result;
            foreach (var billFormDataId in billFormDataIdList)
            {
                // 先搜索出满足条件的列表对应的id列表
                var item = SearchBillFormMethod(billFormDataId.Key.ToString(), billFormDataId.Value, formView);
                // Dropping zero-count items here means bill forms never reach the empty group in
                // Search.
                if (item != null && item.Count > 0)
                {
                    result.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the pkid of each index hit and reloads those rows through
        /// BusinessDataServiceHelper with data permission and the user's organizations applied.
        /// Only the rows that come back are counted, so Count can be lower than the number of index
        /// hits.
        /// </summary>
        private SearchResultItem SearchBillFormMethod(string formId, IList<IDictionary<string, Object>> esDataList, IDynamicFormView formView)
        {
            var result = new SearchResultItem();

            var formMetaData = FormMetaDataCache.GetCachedFormMetaData(formView.Context, formId);
            // Each hit dictionary has to contain a "pkid" entry for this projection to succeed.
            var pkList = esDataList.Select(a => a["pkid"].ToString()).ToList();

            // 再重新按照当前用户权限过滤一次？
            var businessInfo = formMetaData.BusinessInfo.GetSubBusinessInfo(new List<String>());

            var userOrgList = PermissionServiceHelper.GetUserOrg(formView.Context);
            // Single quotes in each key are doubled before the keys are joined into the IN list;
            // for example, keys 1 and a'b produce pk in ('1','a''b').
            var queryParam = new QueryBuilderParemeter()
            {
                FormId = formId,
                FilterClauseWihtKey = String.Format(" {0} in ('{1}')", formMetaData.BusinessInfo.GetForm().PkFieldName, String.Join("','", pkList.Select(pk => pk.Replace("'", "''")))),
                RequiresDataPermission = true, // 添加单据权限过滤
                IsolationOrgList = userOrgList.Select(a => a.Id).ToList() // 需要的话，加上基础资料的隔离组织
            };

            // 按id重新搜索下，保证安全，
            var dyObjs = BusinessDataServiceHelper.Load(formView.Context, businessInfo.GetDynamicObjectType(), queryParam);
            // The key list is replaced with ids from the loaded objects, so the list action opens
            // only rows that passed the permission-filtered load.
            pkList = (from dyObj in dyObjs
                      select dyObj["Id"].ToString()).ToList();

            result.Name = formMetaData.Name;
            result.Type = "BillForm";
            result.Count = pkList.Count();
            result.SemanticSearch = false;

            // 打开单据列表
            var domId = getDomId(formId);
            var showListAction = CreateShowListAction(formId, domId, pkList.ToArray());
            this.SetAction(result, showListAction);

            return result;
        }

        /// <summary>
        /// Runs no query itself; it builds an item whose only action carries the form id, parsed
        /// text and filters for the client to open a semantic search.
        /// </summary>
        private SearchResultItem SemanticSearch(string formId, string text, IList<Filter> filters, IDynamicFormView formView)
        {
            var searchResult = new SearchResultItem();
            searchResult.Type = "SemanticSearch";
            searchResult.Name = ResManager.LoadKDString("语义搜索", "00221619030031947", SubSystemType.BOS);
            searchResult.SemanticSearch = true;
            searchResult.Entity = "";

            var action = CreateSemanticSearchAction(formId, text, filters);
            this.SetAction(searchResult, action);
            return searchResult;
        }

        private void SetAction(SearchResultItem result, object action)
        {
            if (action != null)
            {
                result.Action = new Object[] { action };
            }
        }

        private string getDomId(string id)
        {
            return "portal_so_" + id;
        }

        // 会话中，最近一次的搜索类型，在第一次点开搜索框的时候，自动将上次的搜索类型展现出来
        // 而且，如果有对应的搜索结果，也一并展现
        // 如果用户主动点击‘全部’，则弹出的Popup不显示对应的结果
        // 这样，用户可以在场景间切换的时候，保留以前的搜索类型
        // 当然，搜索类型是通过化了key之后保存起来的
        private string KeyOfSearchType
        {
            // One fixed key per session, so only the most recent search type is kept.
            get
            {
                // 搜索类型的key前缀
                return "portal.so.type.last";
            }
        }

        /// <summary>
        /// The session value is read with TryGetValue and turned into a string with Object2String.
        /// </summary>
        private String getLastSearchType(IDynamicFormView formView)
        {
            formView.Session.TryGetValue(KeyOfSearchType, out var type);
            return type.Object2String();
        }

        private void setLastSearchType(IDynamicFormView formView, string type)
        {
            // Overwrites any earlier value, so the session holds only the type of the latest
            // Search call.
            formView.Session[KeyOfSearchType] = type;
        }
    }
}
