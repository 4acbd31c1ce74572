using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.AIS.Core;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.FullTextSearch.Common;
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.FullTextSearch.ServiceHelper;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FullTextSearch.Core
{
    public class FastResultSearcher
    {

        public SearchResponse Search(string type, string text, List<SearchType> availableSearchTypes, IDynamicFormView view)
        {
            SearchResponse searchResponse = new SearchResponse();
            searchResponse.Key = AreaEnum.FastResult.ToString();
            searchResponse.Data = DoSearch(type, text, availableSearchTypes, view);
            return searchResponse;
        }


        private List<SearchThumbnail> DoSearch(string type, string text, List<SearchType> availableSearchTypes, IDynamicFormView view)
        {
            List<SearchThumbnail> list = new List<SearchThumbnail>();
            int fastResultLimit = SearchConfig.FastResultLimit;
            int num = fastResultLimit;
            SearchType searchType = availableSearchTypes.FirstOrDefault((SearchType p) => StringUtils.EqualsIgnoreCase(p.Id, type));
            if (searchType != null)
            {
                // Menus are searched first and take their share of the limit. Every later source
                // only gets what remains, computed as fastResultLimit minus the items already
                // collected.
                if (num > 0 && this.CanSearch(type, availableSearchTypes, SearchTypeEnum.AppMenu))
                {
                    this.AddAll<SearchThumbnail>(list, this.SearchAppMenu(view.Context, text, num));
                    num = fastResultLimit - list.Count;
                }
                // Document search is attempted only when more than three search types are
                // available. In every other branch SESSION_BILLFORMRESULT is reset to an empty
                // list, so the result of an earlier query is never shown.
                if (availableSearchTypes.Count > 3)
                {
                    if (num > 0 && searchType.IsAllOrFormType())
                    {
                        // The session holds the current list object, not a snapshot. Help results
                        // appended later in this method go into the same list, so a reader of
                        // SESSION_FASTRESULT sees them as well.
                        view.Session["SESSION_FASTRESULT"] = list;
                        // The full-text document search runs on a worker thread, so this method
                        // returns without waiting for it. The client event fired below asks for
                        // SESSION_BILLFORMRESULT afterwards. The worker always writes an empty
                        // list on null or on any exception, so a later read never finds a missing
                        // value from this search. It writes only while SESSION_FASTRESULT still
                        // holds this search's list, so a later search never reads its result.
                        MainWorker.QuequeTask(view.Context, delegate()
                        {
                            object current;
                            try
                            {
                                // num is captured by the closure. It is read when the task runs,
                                // so it holds the menu-adjusted remainder. Example: a limit of 10
                                // with 3 menu hits passes 7.
                                IList<SearchThumbnail> fastFormResult = this.SearchBillForm(type, text, num, view);
                                bool flag = fastFormResult == null;
                                if (flag)
                                {
                                    fastFormResult = new List<SearchThumbnail>();
                                }
                                if (view.Session.TryGetValue("SESSION_FASTRESULT", out current) && current == list)
                                {
                                    view.Session["SESSION_BILLFORMRESULT"] = fastFormResult;
                                }
                            }
                            catch
                            {
                                if (view.Session.TryGetValue("SESSION_FASTRESULT", out current) && current == list)
                                {
                                    view.Session["SESSION_BILLFORMRESULT"] = new List<SearchThumbnail>();
                                }
                            }
                        }, delegate(AsynResult callback)
                        {
                        });
                        // The argument 1000 is passed along with the client event that collects
                        // the background result.
                        ViewUtils.FireClientCustomEvents(view, "FNLPSEARCHRESULTPANEL", "GetAIESResult", 1000, new JSONObject());
                    }
                    else
                    {
                        view.Session["SESSION_BILLFORMRESULT"] = new List<SearchThumbnail>();
                    }
                }
                else
                {
                    view.Session["SESSION_BILLFORMRESULT"] = new List<SearchThumbnail>();
                }
            }
            // This block runs even when the requested type is not among the available types. In
            // that case only the "help" type can still return results.
            bool flag2 = num > 0;
            if (flag2)
            {
                bool flag3 = StringUtils.EqualsIgnoreCase(type, "help");
                if (flag3)
                {
                    this.AddAll<SearchThumbnail>(list, this.SearchHelp(view, text, num));
                    num = fastResultLimit - list.Count;
                }
            }
            return list;
        }

        private void AddAll<T>(IList<T> list, IList<T> piece)
        {
            bool flag = piece == null;
            if (!flag)
            {
                // This assumes the target is a List<T>. Every caller here passes one. A null piece
                // is ignored, so searchers may return null to mean no results.
                List<T> list2 = list as List<T>;
                list2.AddRange(piece);
            }
        }

        private bool CanSearch(string selectType, List<SearchType> availableSearchTypes, SearchTypeEnum toSearchType)
        {
            return new SearchTypeManager().canSearch(selectType, availableSearchTypes, toSearchType);
        }

        private List<SearchThumbnail> SearchAppMenu(Context ctx, string keyword, int limit)
        {
            AppSearcher appSearcher = new AppSearcher();
            bool containsParentAppName = true;
            bool containsDomainName = true;
            List<IDictionary<string, object>> list = appSearcher.SearchMenu(ctx, keyword, limit, containsParentAppName, containsDomainName);
            List<SearchThumbnail> list2 = new List<SearchThumbnail>(list.Count);
            foreach (IDictionary<string, object> dictionary in list)
            {
                string icon = dictionary["icon"].GetString();
                string id = dictionary["id"].GetString();
                string name = dictionary["name"].GetString();
                string appId = dictionary["appId"].GetString();
                string appName = dictionary["appName"].GetString();
                string cloudName = dictionary["cloudName"].GetString();
                string summaryName = dictionary["summaryName"].GetString();
                // The keys are read with the dictionary indexer, so each one must be present in
                // every menu row.
                string subfuncNumber = dictionary["fsubfuncnumber"].GetString();
                string domainName = dictionary["domainname"].GetString();
                SearchThumbnail searchThumbnail = new SearchThumbnail();
                searchThumbnail.TypeId = SearchTypeEnum.AppMenu.ToString();
                searchThumbnail.TypeName = string.Format("{0} - {1}", subfuncNumber, cloudName);
                searchThumbnail.Title = name;
                searchThumbnail.SubTitle = appName;
                searchThumbnail.Icon = icon;
                searchThumbnail.DomainName = domainName;
                searchThumbnail.SubfuncNumber = subfuncNumber;
                SearchBillFormSummary searchBillFormSummary = new SearchBillFormSummary();
                searchBillFormSummary.Title = summaryName;
                searchBillFormSummary.Icon = icon;
                List<Entry<string, string>> list3 = new List<Entry<string, string>>();
                list3.Add(new Entry<string, string>(ResManager.LoadKDString("所属子系统", "00221619030031938", SubSystemType.BOS, new object[0]), cloudName));
                list3.Add(new Entry<string, string>(ResManager.LoadKDString("所属领域", "00221619030031939", SubSystemType.BOS, new object[0]), appName));
                searchBillFormSummary.Fields = list3;
                SearchAction searchAction = new SearchAction();
                searchAction.Key = SearchActionEnum.OpenApp.ToString();
                searchAction.Caption = ResManager.LoadKDString("打开菜单", "00221619030031940", SubSystemType.BOS, new object[0]);
                searchAction.Args = SearchAction.createArgs(new object[] { appId, id });
                searchThumbnail.Action = searchAction;
                SearchAction searchAction2 = new SearchAction();
                searchAction2.Key = SearchActionEnum.FavouriteApp.ToString();
                searchAction2.Caption = ResManager.LoadKDString("收藏菜单", "00221619030032749", SubSystemType.BOS, new object[0]);
                searchAction2.Args = SearchAction.createArgs(new object[] { appId, id });
                // Favouriting keeps the panel open. Opening the menu does not.
                searchAction2.IsKeepOpen = true;
                // The first action is the default one: it is also set as the thumbnail's own
                // action.
                searchBillFormSummary.Action = new SearchAction[] { searchAction, searchAction2 };
                searchThumbnail.Summary = searchBillFormSummary;
                list2.Add(searchThumbnail);
            }
            return list2;
        }

        private List<SearchThumbnail> SearchHelp(IDynamicFormView view, string text, int limit)
        {
            List<Dictionary<string, string>> list = HelpSearcher.SearchKnowledge(view, text, limit);
            bool flag = list == null;
            List<SearchThumbnail> list2;
            if (flag)
            {
                list2 = null;
            }
            else
            {
                List<SearchThumbnail> list3 = new List<SearchThumbnail>(list.Count);
                foreach (IDictionary<string, string> dictionary in list)
                {
                    // Every help record is expected to carry all of these keys. The dictionary
                    // indexer throws when a key is missing.
                    string title = dictionary["title"];
                    string desc = dictionary["desc"];
                    string url = dictionary["url"];
                    SearchThumbnail searchThumbnail = new SearchThumbnail();
                    searchThumbnail.TypeId = SearchTypeEnum.Help.ToString();
                    searchThumbnail.TypeName = SearchTypeEnumDesc.GetDesc(SearchTypeEnum.Help);
                    searchThumbnail.Title = title;
                    searchThumbnail.Icon = "../images/nlp/help.png";
                    SearchHelpSummary searchHelpSummary = new SearchHelpSummary();
                    searchHelpSummary.Title = title;
                    // The description is cut to 270 characters, with "..." added when it is
                    // truncated.
                    searchHelpSummary.Desc = StringUtils.SubStr(desc, 0, 270, "...");
                    searchHelpSummary.Url = url;
                    searchHelpSummary.UpdateTime = dictionary["updateTime"];
                    searchHelpSummary.ViewCount = this.ParseViewCount(dictionary["viewCount"]);
                    searchHelpSummary.HelpType = dictionary["helpType"];
                    SearchAction searchAction = new SearchAction();
                    searchAction.Key = SearchActionEnum.OpenHelp.ToString();
                    searchAction.Caption = ResManager.LoadKDString("查看帮助", "00221619030031941", SubSystemType.BOS, new object[0]);
                    searchAction.Args = SearchAction.createArgs(new object[] { url, text });
                    searchThumbnail.Action = searchAction;
                    searchHelpSummary.Action = new SearchAction[] { searchAction };
                    searchThumbnail.Summary = searchHelpSummary;
                    list3.Add(searchThumbnail);
                }
                list2 = list3;
            }
            return list2;
        }

        /// <summary>
        /// A blank or non-numeric count shows as 0. A value too large for an int throws
        /// OverflowException, which is not caught here.
        /// </summary>
        private int ParseViewCount(string v)
        {
            bool flag = ObjectUtils.IsNullOrEmptyOrWhiteSpace(v);
            int num;
            if (flag)
            {
                num = 0;
            }
            else
            {
                try
                {
                    num = int.Parse(v);
                }
                catch (FormatException)
                {
                    num = 0;
                }
            }
            return num;
        }

        private IList<SearchThumbnail> SearchBillForm(string type, string text, int limit, IDynamicFormView view)
        {
            bool flag = limit < 1;
            IList<SearchThumbnail> list;
            if (flag)
            {
                list = null;
            }
            else
            {
                // Up to 1000 index hits are fetched across all forms. Each form's loaded result is
                // then capped separately by limit, so the combined list can hold more than limit
                // items when several forms match.
                int num = 1000;
                List<SearchType> searchType = new SearchTypeManager().GetSearchType(view);
                IList<SearchThumbnail> list2 = new List<SearchThumbnail>();
                // The result is keyed by form id. Each value holds that form's index documents,
                // and each document carries a "pkid".
                IDictionary<object, IList<IDictionary<string, object>>> dictionary = BillFormSearcher.Instance.FastResultSearch(view.Context, type, searchType, text, 0, num);
                bool flag2 = dictionary == null || dictionary.Count == 0;
                if (flag2)
                {
                    list = null;
                }
                else
                {
                    foreach (KeyValuePair<object, IList<IDictionary<string, object>>> keyValuePair in dictionary)
                    {
                        // Forms with no search configuration come back as null and are skipped.
                        // The other forms are not affected.
                        FastResultSearcher.BillFormSearchParam billFormSearchParam = this.BuildBillFormSearchParam(view.Context, keyValuePair.Key.ToString(), keyValuePair.Value, limit);
                        bool flag3 = billFormSearchParam == null;
                        if (!flag3)
                        {
                            this.AddAll<SearchThumbnail>(list2, this.SearchBillFormMethod(view.Context, searchType, billFormSearchParam));
                        }
                    }
                    list = list2;
                }
            }
            return list;
        }

        private FastResultSearcher.BillFormSearchParam BuildBillFormSearchParam(Context ctx, string formId, IList<IDictionary<string, object>> esDataList, int limit)
        {
            FastResultSearcher.BillFormSearchParam billFormSearchParam = new FastResultSearcher.BillFormSearchParam();
            billFormSearchParam.SubTitleField = new FastResultSearcher.Value(string.Empty, null);
            billFormSearchParam.ThumbnailTitleField = new FastResultSearcher.Value(string.Empty, null);
            billFormSearchParam.SummaryTitleField = new FastResultSearcher.Value(string.Empty, null);
            string text = string.Empty;
            List<string> list = new List<string>();
            List<string> list2 = new List<string>();
            List<string> list3 = new List<string>();
            DynamicObject esEntitySearchCfg = ESEntityConfigServiceHelper.GetEsEntitySearchCfg(ctx, formId);
            bool flag = esEntitySearchCfg == null;
            FastResultSearcher.BillFormSearchParam billFormSearchParam2;
            if (flag)
            {
                billFormSearchParam2 = null;
            }
            else
            {
                List<Tuple<int, Field>> list4 = new List<Tuple<int, Field>>();
                FormMetadata cachedFormMetaData = FormMetaDataCache.GetCachedFormMetaData(ctx, formId);
                DynamicObjectCollection dynamicObjectCollection = esEntitySearchCfg["ESEntityCfgEntry"] as DynamicObjectCollection;
                bool flag2 = false;
                // Only the fields marked IsSummary that also exist in the form metadata become
                // summary lines. They are sorted by OrderNum further below. A field marked
                // IsSubTitle is loaded even if it is not a summary field, and when several are
                // marked, the last one wins as the subtitle.
                foreach (DynamicObject dynamicObject in dynamicObjectCollection)
                {
                    flag2 = Convert.ToBoolean(dynamicObject["IsSummary"]);
                    string text2 = dynamicObject["FieldKey"].ToString();
                    bool flag3 = flag2;
                    if (flag3)
                    {
                        Field field = cachedFormMetaData.BusinessInfo.GetField(text2);
                        bool flag4 = field == null;
                        if (flag4)
                        {
                            continue;
                        }
                        list4.Add(new Tuple<int, Field>(Convert.ToInt32(dynamicObject["OrderNum"]), field));
                    }
                    bool flag5 = Convert.ToBoolean(dynamicObject["IsSubTitle"]);
                    if (flag5)
                    {
                        billFormSearchParam.SubTitleField = new FastResultSearcher.Value(text2, null);
                        list.Add(text2);
                    }
                }
                // Element type 400 is treated as base data: its name field supplies both titles.
                // Any other form falls back to the bill number field, and when that is absent both
                // titles stay empty.
                bool flag6 = cachedFormMetaData.BusinessInfo.GetForm().ElementType == 400;
                if (flag6)
                {
                    string nameFieldKey = cachedFormMetaData.BusinessInfo.GetForm().NameFieldKey;
                    list.Add(nameFieldKey);
                    billFormSearchParam.ThumbnailTitleField = new FastResultSearcher.Value(nameFieldKey, null);
                    billFormSearchParam.SummaryTitleField = new FastResultSearcher.Value(nameFieldKey, null);
                }
                else
                {
                    Field billNoField = cachedFormMetaData.BusinessInfo.GetBillNoField();
                    bool flag7 = billNoField != null;
                    if (flag7)
                    {
                        list.Add(billNoField.Key);
                        billFormSearchParam.ThumbnailTitleField = new FastResultSearcher.Value(billNoField.Key, null);
                        billFormSearchParam.SummaryTitleField = new FastResultSearcher.Value(billNoField.Key, null);
                    }
                }
                // The summary keys and their display names come from the same ordered list, so the
                // index j refers to the same field in both lists.
                List<Field> list5 = list4.OrderBy((Tuple<int, Field> f) => f.Item1).Select((Tuple<int, Field> f) => f.Item2).ToList<Field>();
                list3 = list5.Select((Field a) => a.Key).ToList<string>();
                list2 = list5.Select((Field a) => a.Name.ToString()).ToList<string>();
                // The icon key is still the empty string here, so an empty entry is added to the
                // field list. GetValue returns "" for any blank key, so the icon is always empty
                // for bill forms and the per-form icon fallback below always applies.
                list.Add(text);
                list.AddRange(list3);
                billFormSearchParam.formId = formId;
                billFormSearchParam.EsDataList = esDataList;
                billFormSearchParam.EspkidKey = DtsUtil.ESPkidKey;
                billFormSearchParam.IconField = new FastResultSearcher.Value(text, null);
                billFormSearchParam.DbFields = list;
                billFormSearchParam.SummaryFields = list3;
                billFormSearchParam.SummaryFieldNames = list2;
                billFormSearchParam.Limit = limit;
                billFormSearchParam2 = billFormSearchParam;
            }
            return billFormSearchParam2;
        }

        /// <summary>
        /// This returns the keys the current user may not read on this form, checked in the current
        /// organization. When the form has an organization field, that field is added so the check
        /// is scoped to the current organization. An empty list means every field is readable.
        /// </summary>
        private List<string> GetNotAllowFieldKeyList(Context ctx, BusinessInfo businessInfo)
        {
            bool flag = businessInfo == null;
            List<string> list;
            if (flag)
            {
                list = new List<string>();
            }
            else
            {
                string id = businessInfo.GetForm().Id;
                string orgFieldKey = this.GetOrgFieldKey(businessInfo);
                List<BusinessObject> list2 = new List<BusinessObject>();
                BusinessObject businessObject = new BusinessObject(ctx.CurrentOrganizationInfo.ID)
                {
                    Id = id,
                    pkId = id,
                    UserId = ctx.UserId
                };
                bool flag2 = !orgFieldKey.IsNullOrEmptyOrWhiteSpace();
                if (flag2)
                {
                    businessObject.OrgFieldAndValue.Add(orgFieldKey, ctx.CurrentOrganizationInfo.ID);
                }
                list2.Add(businessObject);
                Dictionary<string, List<string>> notAllowFieldList = PermissionServiceHelper.GetNotAllowFieldList(ctx, list2, FieldInv.Read);
                bool flag3 = !notAllowFieldList.IsEmpty<KeyValuePair<string, List<string>>>();
                if (flag3)
                {
                    List<string> list3 = null;
                    bool flag4 = notAllowFieldList.TryGetValue(id, out list3) && !list3.IsEmpty<string>();
                    if (flag4)
                    {
                        // The same key can be reported more than once, so duplicates are removed
                        // before filtering.
                        return list3.Distinct<string>().ToList<string>();
                    }
                }
                list = new List<string>();
            }
            return list;
        }

        /// <summary>
        /// For element type 400 the use-organization field is returned. For element type 100 the
        /// main organization field is returned. Any other type, or a type 100 form without a main
        /// organization field, gives an empty string.
        /// </summary>
        private string GetOrgFieldKey(BusinessInfo businessInfo)
        {
            string text = string.Empty;
            bool flag = businessInfo.GetForm().ElementType == 400;
            if (flag)
            {
                text = businessInfo.GetForm().UseOrgFieldKey;
            }
            else
            {
                bool flag2 = businessInfo.GetForm().ElementType == 100 && businessInfo.MainOrgField != null;
                if (flag2)
                {
                    text = businessInfo.MainOrgField.Key;
                }
            }
            return text;
        }

        private IList<SearchThumbnail> SearchBillFormMethod(Context ctx, List<SearchType> searchTypes, FastResultSearcher.BillFormSearchParam param)
        {
            IList<IDictionary<string, object>> esDataList = param.EsDataList;
            bool flag = esDataList == null || esDataList.Count == 0;
            IList<SearchThumbnail> list;
            if (flag)
            {
                list = null;
            }
            else
            {
                IList<string> dbFields = param.DbFields;
                IList<string> summaryFields = param.SummaryFields;
                IList<string> summaryFieldNames = param.SummaryFieldNames;
                // Vouchers are titled from year, period and voucher group/number rather than a
                // single field, so those four columns are forced into the load. The summary title
                // is then blanked.
                bool flag2 = StringUtils.EqualsIgnoreCase(param.FormId, "GL_VOUCHER");
                if (flag2)
                {
                    string[] array = new string[] { "FYEAR", "FPERIOD", "FVOUCHERGROUPID", "FVOUCHERGROUPNO" };
                    foreach (string text in array)
                    {
                        bool flag3 = !dbFields.Contains(text, StringComparer.OrdinalIgnoreCase);
                        if (flag3)
                        {
                            dbFields.Add(text);
                        }
                    }
                    param.summaryTitleField = new FastResultSearcher.Value(string.Empty, null);
                }
                IList<SearchThumbnail> list2 = new List<SearchThumbnail>(esDataList.Count);
                FormMetadata cachedFormMetaData = FormMetaDataCache.GetCachedFormMetaData(ctx, param.FormId);
                List<string> notAllowFieldKeyList = this.GetNotAllowFieldKeyList(ctx, cachedFormMetaData.BusinessInfo);
                // Fields the user may not read are removed before loading. If nothing is left, the
                // form yields no items at all instead of cards with hidden values.
                dbFields = (from a in dbFields
                    where !notAllowFieldKeyList.Contains(a)
                    select a).ToList<string>();
                bool flag4 = dbFields.Count == 0;
                if (flag4)
                {
                    list = null;
                }
                else
                {
                    List<string> list3 = new List<string>();
                    foreach (string text2 in dbFields)
                    {
                        // A dotted key such as "F.Name" refers to a property of a base data field.
                        // Only the part before the dot, "F", is needed to build the sub business
                        // object.
                        string[] array3 = text2.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        bool flag5 = array3.Length >= 2;
                        if (flag5)
                        {
                            list3.Add(array3[0]);
                        }
                        else
                        {
                            list3.Add(text2);
                        }
                    }
                    BusinessInfo subBusinessInfo = cachedFormMetaData.BusinessInfo.GetSubBusinessInfo(list3.ToList<string>());
                    // Single quotes are doubled because the ids are spliced into the IN clause as
                    // string literals. Example: O'B becomes 'O''B'.
                    IEnumerable<string> enumerable = esDataList.Select((IDictionary<string, object> a) => a["pkid"].ToString().Replace("'", "''"));
                    List<Organization> userOrg = PermissionServiceHelper.GetUserOrg(ctx);
                    // Data permission and the user's organizations are applied on load. Index hits
                    // the user may not see drop out here and produce no item.
                    QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter
                    {
                        FormId = param.FormId,
                        FilterClauseWihtKey = string.Format(" {0} in ('{1}')", cachedFormMetaData.BusinessInfo.GetForm().PkFieldName, string.Join("','", enumerable)),
                        Limit = param.Limit,
                        RequiresDataPermission = true,
                        IsolationOrgList = userOrg.Select((Organization a) => a.Id).ToList<long>()
                    };
                    DynamicObject[] array4 = BusinessDataServiceHelper.Load(ctx, subBusinessInfo.GetDynamicObjectType(), queryBuilderParemeter);
                    bool flag6 = array4 == null || array4.Length == 0;
                    if (flag6)
                    {
                        list = null;
                    }
                    else
                    {
                        // Items follow the order of the index hits, not the order in which the
                        // database returns rows. Hits with no loaded row are skipped.
                        foreach (IDictionary<string, object> dictionary in esDataList)
                        {
                            string pkid = dictionary["pkid"].ToString();
                            DynamicObject dynamicObject = array4.FirstOrDefault((DynamicObject a) => a["Id"].ToString() == pkid);
                            bool flag7 = dynamicObject != null;
                            if (flag7)
                            {
                                SearchThumbnail searchThumbnail = new SearchThumbnail();
                                searchThumbnail.TypeId = param.FormId;
                                searchThumbnail.TypeName = cachedFormMetaData.BusinessInfo.GetForm().Name.ToString();
                                bool flag8 = StringUtils.EqualsIgnoreCase(param.FormId, "GL_VOUCHER");
                                if (flag8)
                                {
                                    string text3 = "";
                                    // Each part is added only if it survived the permission
                                    // filter. Example: year 2024 and period 3 give "2024年 3期 "
                                    // followed by the group and number.
                                    bool flag9 = dbFields.Contains("FYEAR", StringComparer.OrdinalIgnoreCase);
                                    if (flag9)
                                    {
                                        text3 = text3 + this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, "FYEAR") + ResManager.LoadKDString("年 ", "00221619030031942", SubSystemType.BOS, new object[0]);
                                    }
                                    bool flag10 = dbFields.Contains("FPERIOD", StringComparer.OrdinalIgnoreCase);
                                    if (flag10)
                                    {
                                        text3 = text3 + this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, "FPERIOD") + ResManager.LoadKDString("期 ", "00221619030031943", SubSystemType.BOS, new object[0]);
                                    }
                                    bool flag11 = dbFields.Contains("FVOUCHERGROUPID", StringComparer.OrdinalIgnoreCase);
                                    if (flag11)
                                    {
                                        text3 += this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, "FVOUCHERGROUPID");
                                    }
                                    bool flag12 = dbFields.Contains("FVOUCHERGROUPNO", StringComparer.OrdinalIgnoreCase);
                                    if (flag12)
                                    {
                                        text3 += this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, "FVOUCHERGROUPNO");
                                    }
                                    searchThumbnail.Title = text3;
                                }
                                else
                                {
                                    searchThumbnail.Title = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, param.thumbnailTitleField.key);
                                }
                                searchThumbnail.SubTitle = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, param.SubTitleField.key);
                                searchThumbnail.Icon = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, param.IconField.key);
                                SearchBillFormSummary searchBillFormSummary = new SearchBillFormSummary();
                                searchBillFormSummary.Title = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, param.summaryTitleField.key);
                                searchBillFormSummary.Icon = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, param.IconField.key);
                                // When no icon was found, a fixed image is used for a few known
                                // forms. Other forms keep an empty icon.
                                bool flag13 = searchThumbnail.Icon.IsNullOrEmpty();
                                if (flag13)
                                {
                                    switch (param.FormId.ToUpper())
                                    {
                                        case "ER_EXPREIMBURSEMENT":
                                            searchThumbnail.Icon = "../images/nlp/er_expreimbursement.png";
                                            searchBillFormSummary.Icon = "../images/nlp/er_expreimbursement.png";
                                            break;
                                        case "GL_VOUCHER":
                                            searchThumbnail.Icon = "../images/nlp/gl_voucher.png";
                                            searchBillFormSummary.Icon = "../images/nlp/gl_voucher.png";
                                            break;
                                        case "BD_CURRENCY":
                                            searchThumbnail.Icon = "../images/nlp/bd_currency.png";
                                            searchBillFormSummary.Icon = "../images/nlp/bd_currency.png";
                                            break;
                                        case "ORG_ORGANIZATIONS":
                                            searchThumbnail.Icon = "../images/nlp/org_organizations.png";
                                            searchBillFormSummary.Icon = "../images/nlp/org_organizations.png";
                                            break;
                                        case "SEC_USER":
                                            searchThumbnail.Icon = "../images/nlp/sec_user.png";
                                            searchBillFormSummary.Icon = "../images/nlp/sec_user.png";
                                            break;
                                        case "BD_EMPINFO":
                                            searchThumbnail.Icon = "../images/nlp/bd_empinfo.png";
                                            searchBillFormSummary.Icon = "../images/nlp/bd_empinfo.png";
                                            break;
                                        case "PUR_PURCHASEORDER":
                                            searchThumbnail.Icon = "../images/nlp/pur_purchaseorder.png";
                                            searchBillFormSummary.Icon = "../images/nlp/pur_purchaseorder.png";
                                            break;
                                        case "SAL_SALEORDER":
                                            searchThumbnail.Icon = "../images/nlp/sal_saleorder.png";
                                            searchBillFormSummary.Icon = "../images/nlp/sal_saleorder.png";
                                            break;
                                    }
                                }
                                List<Entry<string, string>> list4 = new List<Entry<string, string>>(summaryFields.Count);
                                for (int j = 0; j < summaryFields.Count; j++)
                                {
                                    // A summary field the user may not read was not loaded, so it
                                    // gets no line.
                                    if (!dbFields.Contains(summaryFields[j]))
                                    {
                                        continue;
                                    }
                                    string value = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, summaryFields[j]);
                                    list4.Add(new Entry<string, string>(summaryFieldNames[j], value));
                                }
                                searchBillFormSummary.Fields = list4;
                                SearchAction searchAction = this.CreateBillFormAction(searchTypes, param.FormId, pkid);
                                searchThumbnail.Action = searchAction;
                                searchBillFormSummary.Action = new SearchAction[] { searchAction };
                                searchThumbnail.Summary = searchBillFormSummary;
                                list2.Add(searchThumbnail);
                            }
                        }
                        list = list2;
                    }
                }
            }
            return list;
        }

        private SearchAction CreateBillFormAction(List<SearchType> searchTypes, string billFormId, object pkid)
        {
            SearchAction searchAction = new SearchAction();
            searchAction.Key = SearchActionEnum.OpenBill.ToString();
            string text = ResManager.LoadKDString("查看详情", "00221619030031944", SubSystemType.BOS, new object[0]);
            SearchType searchType = searchTypes.FirstOrDefault((SearchType p) => StringUtils.EqualsIgnoreCase(p.Id, billFormId));
            // Types marked billService are captioned "open bill". All others keep "view details".
            // The arguments are the same either way.
            bool flag = searchType != null && searchType.TypeEnum == SearchTypeEnum.billService;
            if (flag)
            {
                text = ResManager.LoadKDString("打开单据", "00221619030031945", SubSystemType.BOS, new object[0]);
            }
            searchAction.Caption = text;
            searchAction.Args = SearchAction.createArgs(new object[] { billFormId, pkid });
            return searchAction;
        }

        /// <summary>
        /// This returns display text and never null for blank keys, missing fields or missing
        /// references. Base data fields show their name property. Combo, bill status and
        /// multi-combo fields show item names instead of stored codes. A dotted key reads the named
        /// property of the referenced base data.
        /// </summary>
        private string GetValue(BusinessInfo businessInfo, DynamicObject dyn, string key)
        {
            bool flag = key.IsNullOrEmptyOrWhiteSpace();
            string text;
            if (flag)
            {
                text = "";
            }
            else
            {
                string[] array = key.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                bool flag2 = array.Length >= 2;
                if (flag2)
                {
                    Field field = businessInfo.GetField(array[0]);
                    BaseDataField baseDataField = field as BaseDataField;
                    bool flag3 = baseDataField == null;
                    if (flag3)
                    {
                        text = "";
                    }
                    else
                    {
                        DynamicObject dynamicObject = field.GetFieldValue(dyn) as DynamicObject;
                        // This branch has no null guard on the referenced object, unlike the
                        // undotted branch below.
                        text = baseDataField.GetRefPropertyValue2(dynamicObject, array[1]).ToString();
                    }
                }
                else
                {
                    Field field2 = businessInfo.GetField(key);
                    bool flag4 = field2 == null;
                    if (flag4)
                    {
                        text = "";
                    }
                    else
                    {
                        bool flag5 = field2 is BaseDataField;
                        if (flag5)
                        {
                            BaseDataField baseDataField2 = field2 as BaseDataField;
                            DynamicObject dynamicObject2 = field2.GetFieldValue(dyn) as DynamicObject;
                            bool flag6 = dynamicObject2 == null;
                            if (flag6)
                            {
                                text = "";
                            }
                            else
                            {
                                text = baseDataField2.GetRefPropertyValue(dynamicObject2, baseDataField2.NameProperty.Key).ToString();
                            }
                        }
                        else
                        {
                            bool flag7 = field2 is ComboField;
                            if (flag7)
                            {
                                string text2 = dyn[field2.PropertyName].ToString();
                                bool flag8 = field2 is BillStatusField;
                                if (flag8)
                                {
                                    text = (field2 as BillStatusField).GetStatusName(text2);
                                }
                                else
                                {
                                    bool flag9 = field2 is MulComboField;
                                    if (flag9)
                                    {
                                        text = (field2 as MulComboField).GetMulEnumItemName(text2);
                                    }
                                    else
                                    {
                                        text = (field2 as ComboField).GetEnumItemName(text2);
                                    }
                                }
                            }
                            else
                            {
                                text = field2.GetFieldValue(dyn).GetString();
                            }
                        }
                    }
                }
            }
            return text;
        }


        /// <summary>
        /// This returns one entry that repeats the search with SemanticSearch set to true, carrying
        /// the parsed NLU text and filters. The caption comes from the matching search type, or is
        /// empty when there is none.
        /// </summary>
        public List<SearchThumbnail> SemanticSearch(string type, List<SearchType> searchTypes, BillSearchParam billSearchParam, string text, int limit)
        {
            string billFormId = billSearchParam.BillFormId;
            SearchType searchType = searchTypes.FirstOrDefault((SearchType p) => StringUtils.EqualsIgnoreCase(p.Id, billFormId));
            List<SearchThumbnail> list = new List<SearchThumbnail>();
            SearchThumbnail searchThumbnail = new SearchThumbnail();
            searchThumbnail.TypeId = "SemanticSearch";
            searchThumbnail.TypeName = ((searchType == null) ? "" : searchType.Caption);
            searchThumbnail.Title = text;
            SemanticSearchSummary semanticSearchSummary = new SemanticSearchSummary();
            semanticSearchSummary.Title = text;
            SearchRequest searchRequest = new SearchRequest();
            searchRequest.Text = text;
            searchRequest.Type = type;
            searchRequest.BillFormId = billFormId;
            searchRequest.SemanticSearch = new bool?(true);
            searchRequest.NluText = billSearchParam.Text;
            searchRequest.Filters = billSearchParam.Filters;
            SearchAction searchAction = new SearchAction();
            searchAction.Key = SearchActionEnum.SearchAgainBySematics.ToString();
            searchAction.Args = searchRequest;
            searchThumbnail.Action = searchAction;
            semanticSearchSummary.Action = new SearchAction[] { searchAction };
            searchThumbnail.Summary = semanticSearchSummary;
            list.Add(searchThumbnail);
            return list;
        }

        /// <summary>
        /// This builds the same single entry, but with SemanticSearch set to false. The type name
        /// comes from the fixed All, Help and AppMenu types first, then from the bill form's search
        /// type. SingleOrDefault throws if two types share the id.
        /// </summary>
        public List<SearchThumbnail> CreateSemanticSearch(IDynamicFormView view, string type, BillSearchParam billSearchParam)
        {
            string billFormId = billSearchParam.BillFormId;
            string text = billSearchParam.Text;
            List<SearchThumbnail> list = new List<SearchThumbnail>();
            SearchThumbnail searchThumbnail = new SearchThumbnail();
            searchThumbnail.TypeId = "SemanticSearch";
            bool flag = StringUtils.EqualsIgnoreCase(type, SearchTypeEnum.All.ToString());
            if (flag)
            {
                searchThumbnail.TypeName = SearchTypeEnumDesc.GetDesc(SearchTypeEnum.All);
            }
            else
            {
                bool flag2 = StringUtils.EqualsIgnoreCase(type, SearchTypeEnum.Help.ToString());
                if (flag2)
                {
                    searchThumbnail.TypeName = SearchTypeEnumDesc.GetDesc(SearchTypeEnum.Help);
                }
                else
                {
                    bool flag3 = StringUtils.EqualsIgnoreCase(type, SearchTypeEnum.AppMenu.ToString());
                    if (flag3)
                    {
                        searchThumbnail.TypeName = SearchTypeEnumDesc.GetDesc(SearchTypeEnum.AppMenu);
                    }
                    else
                    {
                        List<SearchType> list2 = new SearchTypeManager().GetSearchType(view);
                        SearchType searchType = list2.SingleOrDefault((SearchType p) => StringUtils.EqualsIgnoreCase(p.Id, billFormId));
                        bool flag4 = searchType != null;
                        if (flag4)
                        {
                            searchThumbnail.TypeName = searchType.Caption;
                        }
                    }
                }
            }
            searchThumbnail.Title = text;
            SemanticSearchSummary semanticSearchSummary = new SemanticSearchSummary();
            semanticSearchSummary.Title = text;
            SearchRequest searchRequest = new SearchRequest();
            searchRequest.Text = text;
            searchRequest.Type = type;
            searchRequest.BillFormId = billFormId;
            searchRequest.SemanticSearch = new bool?(false);
            searchRequest.NluText = billSearchParam.Text;
            searchRequest.Filters = billSearchParam.Filters;
            SearchAction searchAction = new SearchAction();
            searchAction.Key = SearchActionEnum.SearchAgainBySematics.ToString();
            searchAction.Args = searchRequest;
            searchThumbnail.Action = searchAction;
            semanticSearchSummary.Action = new SearchAction[] { searchAction };
            searchThumbnail.Summary = semanticSearchSummary;
            list.Add(searchThumbnail);
            return list;
        }

        /// <summary>
        /// This pairs a field key with a default value. Only the key is read in this class.
        /// </summary>
        protected internal class Value
        {
            public Value(string key, string defaultValue)
            {
                this.key = key;
                this.defaultValue = defaultValue;
            }

            public override string ToString()
            {
                return "{key=" + this.key + ", defaultValue=" + this.defaultValue + "}";
            }

            public string Key
            {
                get
                {
                    return this.key;
                }
                set
                {
                    this.key = value;
                }
            }

            public string DefaultValue
            {
                get
                {
                    return this.defaultValue;
                }
                set
                {
                    this.defaultValue = value;
                }
            }

            internal string key;
            internal string defaultValue;
        }

        /// <summary>
        /// This carries one form's per-request load settings, built by BuildBillFormSearchParam.
        /// SearchBillFormMethod reads the backing fields and the properties interchangeably.
        /// </summary>
        protected internal class BillFormSearchParam
        {
            public string FormId
            {
                get
                {
                    return this.formId;
                }
                set
                {
                    this.formId = value;
                }
            }

            public IList<IDictionary<string, object>> EsDataList
            {
                get
                {
                    return this.esDataList;
                }
                set
                {
                    this.esDataList = value;
                }
            }

            public string EspkidKey
            {
                get
                {
                    return this.espkidKey;
                }
                set
                {
                    this.espkidKey = value;
                }
            }

            public FastResultSearcher.Value ThumbnailTitleField
            {
                get
                {
                    return this.thumbnailTitleField;
                }
                set
                {
                    this.thumbnailTitleField = value;
                }
            }

            public FastResultSearcher.Value SubTitleField
            {
                get
                {
                    return this.subTitleField;
                }
                set
                {
                    this.subTitleField = value;
                }
            }

            public FastResultSearcher.Value SummaryTitleField
            {
                get
                {
                    return this.summaryTitleField;
                }
                set
                {
                    this.summaryTitleField = value;
                }
            }

            public FastResultSearcher.Value IconField
            {
                get
                {
                    return this.iconField;
                }
                set
                {
                    this.iconField = value;
                }
            }

            public IList<string> DbFields
            {
                get
                {
                    return this.dbFields;
                }
                set
                {
                    this.dbFields = value;
                }
            }

            public IList<string> SummaryFields
            {
                get
                {
                    return this.summaryFields;
                }
                set
                {
                    this.summaryFields = value;
                }
            }

            public IList<string> SummaryFieldNames
            {
                get
                {
                    return this.summaryFieldNames;
                }
                set
                {
                    this.summaryFieldNames = value;
                }
            }

            public int Limit
            {
                get
                {
                    return this.limit;
                }
                set
                {
                    this.limit = value;
                }
            }

            public IDynamicFormView FormView
            {
                get
                {
                    return this.formView;
                }
                set
                {
                    this.formView = value;
                }
            }

            internal string formId;
            internal IList<IDictionary<string, object>> esDataList;
            internal string espkidKey;
            internal FastResultSearcher.Value thumbnailTitleField;
            internal FastResultSearcher.Value subTitleField;
            internal FastResultSearcher.Value summaryTitleField;
            internal FastResultSearcher.Value iconField;
            internal IList<string> dbFields;
            internal IList<string> summaryFields;
            internal IList<string> summaryFieldNames;
            internal int limit;
            internal IDynamicFormView formView;
        }
    }
}
