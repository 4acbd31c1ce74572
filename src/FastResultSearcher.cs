/*
 * Builds the quick-result panel of a search: menu hits and help articles come back in the
 * response, while document hits from the full-text index are produced on a background worker and
 * handed over through the view session. DoSearch keeps a running limit, so menu hits shrink what
 * is left for document and help results. The document path takes index hits grouped by form and
 * builds a BillFormSearchParam per form from that form's index search configuration. It then loads
 * the matching rows with data and field permissions applied, and GetValue turns each row into
 * thumbnail text. The two semantic methods each build a single thumbnail whose action re-submits
 * the query.
 */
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
    /// <summary>
    /// Has no instance fields of its own; every method works from its arguments and the helper
    /// objects it creates during the call.
    /// </summary>
    public class FastResultSearcher
    {

        /// <summary>
        /// Data holds only what DoSearch gathers on the calling thread. Document hits for the same
        /// query never appear here; they reach the client later under the session key
        /// SESSION_BILLFORMRESULT.
        /// </summary>
        public SearchResponse Search(string type, string text, List<SearchType> availableSearchTypes, IDynamicFormView view)
        {
            SearchResponse searchResponse = new SearchResponse();
            searchResponse.Key = AreaEnum.FastResult.ToString();
            searchResponse.Data = DoSearch(type, text, availableSearchTypes, view);
            return searchResponse;
        }


        /// <summary>
        /// The menu and document steps run only when type matches, ignoring case, the Id of an
        /// entry in availableSearchTypes. With no match, only the help step can add results, and
        /// neither session key is written.
        /// </summary>
        private List<SearchThumbnail> DoSearch(string type, string text, List<SearchType> availableSearchTypes, IDynamicFormView view)
        {
            List<SearchThumbnail> list = new List<SearchThumbnail>();
            // The configured total cap. limit tracks what remains and is recomputed from the cap
            // after each step. Example: a cap of 10 and 4 menu hits leave 6 for the later steps.
            int fastResultLimit = SearchConfig.FastResultLimit;
            int limit = fastResultLimit;
            SearchType searchType = availableSearchTypes.FirstOrDefault((SearchType p) => StringUtils.EqualsIgnoreCase(p.Id, type));
            if (searchType != null)
            {
                // A cap of zero or below skips the menu search entirely; CanSearch decides whether
                // the selected type covers menus at all.
                if (limit > 0 && this.CanSearch(type, availableSearchTypes, SearchTypeEnum.AppMenu))
                {
                    this.AddAll<SearchThumbnail>(list, this.SearchAppMenu(view.Context, text, limit));
                    // Derived from the cap and the list size rather than decremented, so it stays
                    // right whatever number of items AddAll appended, including none when the menu
                    // search returned null.
                    limit = fastResultLimit - list.Count;
                }
                // The document search is queued only when more than three search types are
                // available, the limit is not used up, and IsAllOrFormType holds. Every other path
                // writes an empty document result instead, so the session never keeps a stale one.
                if (availableSearchTypes.Count > 3)
                {
                    if (limit > 0 && searchType.IsAllOrFormType())
                    {
                        // The list stored here is the same instance this method returns. The
                        // worker's reference comparison against this object is what ties its late
                        // result to this search.
                        view.Session["SESSION_FASTRESULT"] = list;
                        // The full-text document search runs on a worker thread, so this method
                        // returns without waiting for it. The client event fired below asks for
                        // SESSION_BILLFORMRESULT afterwards. The worker always writes an empty
                        // list on null or on any exception, so a later read never finds a missing
                        // value from this search. It writes only while SESSION_FASTRESULT still
                        // holds this search's list, so a later search never reads its result.
                        MainWorker.QuequeTask(view.Context, delegate()
                        {
                            // Shared by the try and catch branches, which both read the session
                            // before writing.
                            object current;
                            try
                            {
                                // limit is captured by the closure. It is read when the task runs,
                                // so it holds the menu-adjusted remainder. Example: a limit of 10
                                // with 3 menu hits passes 7.
                                IList<SearchThumbnail> fastFormResult = this.SearchBillForm(type, text, limit, view);
                                // SearchBillForm returns null when the limit is below 1, there are
                                // no index hits, or no form yields rows. The null becomes an empty
                                // list, so the client always receives a list.
                                if (fastFormResult == null)
                                {
                                    fastFormResult = new List<SearchThumbnail>();
                                }
                                // Both operands are typed object here, so == compares references;
                                // a different list with the same items from another search does
                                // not match.
                                if (view.Session.TryGetValue("SESSION_FASTRESULT", out current) && current == list)
                                {
                                    view.Session["SESSION_BILLFORMRESULT"] = fastFormResult;
                                }
                            }
                            catch
                            {
                                // Any exception from the document search or from building
                                // thumbnails is swallowed here; the client then gets an empty list
                                // rather than an error.
                                if (view.Session.TryGetValue("SESSION_FASTRESULT", out current) && current == list)
                                {
                                    view.Session["SESSION_BILLFORMRESULT"] = new List<SearchThumbnail>();
                                }
                            }
                        }, delegate(AsynResult callback)
                        {
                        });
                        // Fired on the calling thread as soon as the task is queued, so it can
                        // reach the client before the worker has written its result. The 1000 and
                        // the empty JSON object are passed through unchanged.
                        ViewUtils.FireClientCustomEvents(view, "FNLPSEARCHRESULTPANEL", "GetAIESResult", 1000, new JSONObject());
                    }
                    else
                    {
                        // Overwrites any document result an earlier search left in the session, so
                        // a reader sees an empty list for this query.
                        view.Session["SESSION_BILLFORMRESULT"] = new List<SearchThumbnail>();
                    }
                }
                else
                {
                    // Same reset as above, for the case of three or fewer available search types.
                    view.Session["SESSION_BILLFORMRESULT"] = new List<SearchThumbnail>();
                }
            }
            // The help step does not depend on searchType; it runs for the type "help" in any
            // case, and only while menu hits have not used up the cap. Example: a cap of 10 with
            // 10 menu hits leaves 0, so help is not searched.
            if (limit > 0)
            {
                if (StringUtils.EqualsIgnoreCase(type, "help"))
                {
                    this.AddAll<SearchThumbnail>(list, this.SearchHelp(view, text, limit));
                    limit = fastResultLimit - list.Count;
                }
            }
            return list;
        }

        /// <summary>
        /// A null piece is skipped. list must really be a List&lt;T&gt;, because AddRange is
        /// reached through that cast; each caller in this class passes a list it created as
        /// List&lt;T&gt;.
        /// </summary>
        private void AddAll<T>(IList<T> list, IList<T> piece)
        {
            if (piece != null)
            {
                (list as List<T>).AddRange(piece);
            }
        }

        /// <summary>
        /// A fresh SearchTypeManager answers each check; no state carries over between calls.
        /// </summary>
        private bool CanSearch(string selectType, List<SearchType> availableSearchTypes, SearchTypeEnum toSearchType)
        {
            return new SearchTypeManager().canSearch(selectType, availableSearchTypes, toSearchType);
        }

        /// <summary>
        /// Asks AppSearcher for menus matching the keyword, passing limit and asking it to filter
        /// hidden menus and menus without permission. Each returned dictionary is mapped to one
        /// thumbnail, so the output keeps AppSearcher's order and count.
        /// </summary>
        private List<SearchThumbnail> SearchAppMenu(Context ctx, string keyword, int limit)
        {
            AppSearcher appSearcher = new AppSearcher();
            bool filterHidedMenu = true;
            bool filterNoPermMenu = true;
            List<IDictionary<string, object>> menus = appSearcher.SearchMenu(ctx, keyword, limit, filterHidedMenu, filterNoPermMenu);
            // Sized to the returned count, since each menu produces exactly one thumbnail.
            List<SearchThumbnail> result = new List<SearchThumbnail>(menus.Count);
            foreach (IDictionary<string, object> dictionary in menus)
            {
                // Each dictionary must carry all nine keys read below. A missing key makes the
                // indexer throw, which ends the menu step and propagates out of DoSearch.
                string icon = dictionary["icon"].GetString();
                string id = dictionary["id"].GetString();
                string name = dictionary["name"].GetString();
                string appId = dictionary["appId"].GetString();
                string appName = dictionary["appName"].GetString();
                string cloudName = dictionary["cloudName"].GetString();
                string summaryName = dictionary["summaryName"].GetString();
                string subfuncNumber = dictionary["fsubfuncnumber"].GetString();
                string domainName = dictionary["domainname"].GetString();
                SearchThumbnail searchThumbnail = new SearchThumbnail();
                searchThumbnail.TypeId = SearchTypeEnum.AppMenu.ToString();
                // The type line joins the sub-function number and the cloud name. Example: "F01"
                // and "Finance" give "F01 - Finance".
                searchThumbnail.TypeName = string.Format("{0} - {1}", subfuncNumber, cloudName);
                searchThumbnail.Title = name;
                searchThumbnail.SubTitle = appName;
                searchThumbnail.Icon = icon;
                searchThumbnail.DomainName = domainName;
                searchThumbnail.SubfuncNumber = subfuncNumber;
                SearchBillFormSummary searchBillFormSummary = new SearchBillFormSummary();
                searchBillFormSummary.Title = summaryName;
                searchBillFormSummary.Icon = icon;
                List<Entry<string, string>> fields = new List<Entry<string, string>>();
                // The summary shows two label-value rows with labels loaded through ResManager:
                // the first pairs with cloudName, the second with appName.
                fields.Add(new Entry<string, string>(ResManager.LoadKDString("所属子系统", "00221619030031938", SubSystemType.BOS, new object[0]), cloudName));
                fields.Add(new Entry<string, string>(ResManager.LoadKDString("所属领域", "00221619030031939", SubSystemType.BOS, new object[0]), appName));
                searchBillFormSummary.Fields = fields;
                SearchAction searchAction = new SearchAction();
                searchAction.Key = SearchActionEnum.OpenApp.ToString();
                searchAction.Caption = ResManager.LoadKDString("打开菜单", "00221619030031940", SubSystemType.BOS, new object[0]);
                // Both the open action and the favourite action carry the same argument pair,
                // appId then id.
                searchAction.Args = SearchAction.createArgs(new object[] { appId, id });
                searchThumbnail.Action = searchAction;
                SearchAction favouriteAction = new SearchAction();
                favouriteAction.Key = SearchActionEnum.FavouriteApp.ToString();
                favouriteAction.Caption = ResManager.LoadKDString("收藏菜单", "00221619030032749", SubSystemType.BOS, new object[0]);
                favouriteAction.Args = SearchAction.createArgs(new object[] { appId, id });
                // Only the favourite action sets IsKeepOpen; the open action leaves it at its
                // default.
                favouriteAction.IsKeepOpen = true;
                searchBillFormSummary.Action = new SearchAction[] { searchAction, favouriteAction };
                searchThumbnail.Summary = searchBillFormSummary;
                result.Add(searchThumbnail);
            }
            return result;
        }

        /// <summary>
        /// Returns null when HelpSearcher returns null. AddAll then skips it, so DoSearch's list is
        /// unchanged.
        /// </summary>
        private List<SearchThumbnail> SearchHelp(IDynamicFormView view, string text, int limit)
        {
            List<Dictionary<string, string>> helpItems = HelpSearcher.SearchKnowledge(view, text, limit);
            List<SearchThumbnail> result;
            if (helpItems == null)
            {
                result = null;
            }
            else
            {
                result = new List<SearchThumbnail>(helpItems.Count);
                foreach (IDictionary<string, string> dictionary in helpItems)
                {
                    // Each help dictionary must provide title, desc, url, updateTime, viewCount
                    // and helpType; a missing key makes the indexer throw.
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
                    // The description passes through StringUtils.SubStr with a start of 0, a
                    // length of 270 and a "..." suffix before it reaches the summary.
                    searchHelpSummary.Desc = StringUtils.SubStr(desc, 0, 270, "...");
                    searchHelpSummary.Url = url;
                    searchHelpSummary.UpdateTime = dictionary["updateTime"];
                    // A blank or non-numeric count becomes 0 rather than failing the whole help
                    // step.
                    searchHelpSummary.ViewCount = this.ParseViewCount(dictionary["viewCount"]);
                    searchHelpSummary.HelpType = dictionary["helpType"];
                    SearchAction searchAction = new SearchAction();
                    searchAction.Key = SearchActionEnum.OpenHelp.ToString();
                    searchAction.Caption = ResManager.LoadKDString("查看帮助", "00221619030031941", SubSystemType.BOS, new object[0]);
                    // The action carries the article url and the original search text, in that
                    // order.
                    searchAction.Args = SearchAction.createArgs(new object[] { url, text });
                    searchThumbnail.Action = searchAction;
                    searchHelpSummary.Action = new SearchAction[] { searchAction };
                    searchThumbnail.Summary = searchHelpSummary;
                    result.Add(searchThumbnail);
                }
            }
            return result;
        }

        /// <summary>
        /// Converts the view-count text to an int. Blank or whitespace gives 0 without parsing,
        /// "42" gives 42, and "4x" gives 0 through the caught FormatException; only FormatException
        /// is caught.
        /// </summary>
        private int ParseViewCount(string v)
        {
            int count;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(v))
            {
                count = 0;
            }
            else
            {
                try
                {
                    count = int.Parse(v);
                }
                catch (FormatException)
                {
                    count = 0;
                }
            }
            return count;
        }

        /// <summary>
        /// Queries the full-text index for the text, then turns each hit form's results into
        /// thumbnails through BuildBillFormSearchParam and SearchBillFormMethod. Runs on the worker
        /// thread queued by DoSearch.
        /// </summary>
        private IList<SearchThumbnail> SearchBillForm(string type, string text, int limit, IDynamicFormView view)
        {
            IList<SearchThumbnail> list;
            // A limit of zero or below returns null without touching the index.
            if (limit < 1)
            {
                list = null;
            }
            else
            {
                // Hits are requested from offset 0 with a page size of 1000. The result limit is
                // applied later, per form, when rows are loaded.
                int pageSize = 1000;
                // The search types are reloaded for this view rather than taken from the caller.
                // The same list later picks each form's action caption.
                List<SearchType> searchTypes = new SearchTypeManager().GetSearchType(view);
                IList<SearchThumbnail> thumbnails = new List<SearchThumbnail>();
                // Hits come grouped: each key is a form id, read through ToString, and each value
                // holds that form's hit dictionaries, each carrying a pkid entry.
                IDictionary<object, IList<IDictionary<string, object>>> formHits = BillFormSearcher.Instance.FastResultSearch(view.Context, type, searchTypes, text, 0, pageSize);
                if (formHits == null || formHits.Count == 0)
                {
                    list = null;
                }
                else
                {
                    foreach (KeyValuePair<object, IList<IDictionary<string, object>>> keyValuePair in formHits)
                    {
                        // A form without index search configuration yields null and is skipped.
                        // Each form receives the same limit, so the limit is not shared across
                        // forms.
                        FastResultSearcher.BillFormSearchParam billFormSearchParam = this.BuildBillFormSearchParam(view.Context, keyValuePair.Key.ToString(), keyValuePair.Value, limit);
                        if (billFormSearchParam != null)
                        {
                            this.AddAll<SearchThumbnail>(thumbnails, this.SearchBillFormMethod(view.Context, searchTypes, billFormSearchParam));
                        }
                    }
                    // When every form was skipped or loaded nothing, this is an empty list rather
                    // than null.
                    list = thumbnails;
                }
            }
            return list;
        }

        /// <summary>
        /// Reads the form's index search configuration and metadata to decide which fields to load
        /// and which of them feed the title, subtitle and summary. Returns null when the form has
        /// no configuration, which makes SearchBillForm skip the form.
        /// </summary>
        private FastResultSearcher.BillFormSearchParam BuildBillFormSearchParam(Context ctx, string formId, IList<IDictionary<string, object>> esDataList, int limit)
        {
            FastResultSearcher.BillFormSearchParam billFormSearchParam = new FastResultSearcher.BillFormSearchParam();
            // Starts every title slot with an empty key. GetValue returns "" for an empty key, so
            // a slot nothing below sets shows blank.
            billFormSearchParam.SubTitleField = new FastResultSearcher.Value(string.Empty, null);
            billFormSearchParam.ThumbnailTitleField = new FastResultSearcher.Value(string.Empty, null);
            billFormSearchParam.SummaryTitleField = new FastResultSearcher.Value(string.Empty, null);
            // iconKey keeps its empty value throughout this method. IconField therefore always
            // resolves to "", and the fixed per-form icons in SearchBillFormMethod supply the
            // picture.
            string iconKey = string.Empty;
            List<string> dbFields = new List<string>();
            List<string> summaryFieldNames = new List<string>();
            List<string> summaryFields = new List<string>();
            DynamicObject esEntitySearchCfg = ESEntityConfigServiceHelper.GetEsEntitySearchCfg(ctx, formId);
            FastResultSearcher.BillFormSearchParam result;
            if (esEntitySearchCfg == null)
            {
                result = null;
            }
            else
            {
                List<Tuple<int, Field>> summaryFieldsWithOrder = new List<Tuple<int, Field>>();
                FormMetadata cachedFormMetaData = FormMetaDataCache.GetCachedFormMetaData(ctx, formId);
                // Each configuration entry names a field key with flags for summary, subtitle and
                // order.
                DynamicObjectCollection cfgEntries = esEntitySearchCfg["ESEntityCfgEntry"] as DynamicObjectCollection;
                foreach (DynamicObject cfgEntry in cfgEntries)
                {
                    bool isSummary = Convert.ToBoolean(cfgEntry["IsSummary"]);
                    string fieldKey = cfgEntry["FieldKey"].ToString();
                    if (isSummary)
                    {
                        Field field = cachedFormMetaData.BusinessInfo.GetField(fieldKey);
                        if (field == null)
                        {
                            // continue also skips the subtitle check below, so a summary entry
                            // whose field is missing from the metadata never becomes the subtitle,
                            // even when it is flagged.
                            continue;
                        }
                        // The OrderNum is kept alongside the field so the summary can be sorted
                        // after the loop.
                        summaryFieldsWithOrder.Add(new Tuple<int, Field>(Convert.ToInt32(cfgEntry["OrderNum"]), field));
                    }
                    if (Convert.ToBoolean(cfgEntry["IsSubTitle"]))
                    {
                        // Every flagged entry adds its key to dbFields, but a later flagged entry
                        // replaces SubTitleField, so the last one wins.
                        billFormSearchParam.SubTitleField = new FastResultSearcher.Value(fieldKey, null);
                        dbFields.Add(fieldKey);
                    }
                }
                // Element type 400 is treated as base data: its name field supplies both titles.
                // Any other form falls back to the bill number field, and when that is absent both
                // titles stay empty.
                if (cachedFormMetaData.BusinessInfo.GetForm().ElementType == 400)
                {
                    string nameFieldKey = cachedFormMetaData.BusinessInfo.GetForm().NameFieldKey;
                    dbFields.Add(nameFieldKey);
                    billFormSearchParam.ThumbnailTitleField = new FastResultSearcher.Value(nameFieldKey, null);
                    billFormSearchParam.SummaryTitleField = new FastResultSearcher.Value(nameFieldKey, null);
                }
                else
                {
                    // Not element type 400: the title comes from the bill number field when the
                    // form has one.
                    Field billNoField = cachedFormMetaData.BusinessInfo.GetBillNoField();
                    if (billNoField != null)
                    {
                        dbFields.Add(billNoField.Key);
                        billFormSearchParam.ThumbnailTitleField = new FastResultSearcher.Value(billNoField.Key, null);
                        billFormSearchParam.SummaryTitleField = new FastResultSearcher.Value(billNoField.Key, null);
                    }
                }
                // OrderBy is stable, so entries with equal OrderNum keep their configuration
                // order. Example: A with 3, B with 1 and C with 1 sort to B, C, A.
                List<Field> orderedSummaryFields = summaryFieldsWithOrder.OrderBy((Tuple<int, Field> f) => f.Item1).Select((Tuple<int, Field> f) => f.Item2).ToList<Field>();
                // summaryFields and summaryFieldNames are built from the same ordered list, so
                // index j in one matches index j in the other; SearchBillFormMethod relies on this
                // pairing.
                summaryFields = orderedSummaryFields.Select((Field a) => a.Key).ToList<string>();
                summaryFieldNames = orderedSummaryFields.Select((Field a) => a.Name.ToString()).ToList<string>();
                // dbFields ends up holding subtitle keys, the title key, the icon key, then
                // summary keys. A key can appear twice when a field is both subtitle and summary.
                dbFields.Add(iconKey);
                dbFields.AddRange(summaryFields);
                billFormSearchParam.FormId = formId;
                billFormSearchParam.EsDataList = esDataList;
                billFormSearchParam.EspkidKey = DtsUtil.ESPkidKey;
                billFormSearchParam.IconField = new FastResultSearcher.Value(iconKey, null);
                billFormSearchParam.DbFields = dbFields;
                billFormSearchParam.SummaryFields = summaryFields;
                billFormSearchParam.SummaryFieldNames = summaryFieldNames;
                // The limit becomes the row cap of this form's load query.
                billFormSearchParam.Limit = limit;
                result = billFormSearchParam;
            }
            return result;
        }

        /// <summary>
        /// Returns the keys of this form's fields that the current user may not read, in the
        /// current organization. A null businessInfo, or no entry for the form, gives an empty
        /// list.
        /// </summary>
        private List<string> GetNotAllowFieldKeyList(Context ctx, BusinessInfo businessInfo)
        {
            List<string> list;
            if (businessInfo == null)
            {
                list = new List<string>();
            }
            else
            {
                string id = businessInfo.GetForm().Id;
                string orgFieldKey = this.GetOrgFieldKey(businessInfo);
                List<BusinessObject> businessObjects = new List<BusinessObject>();
                // The permission check is made against a single business object: the form id
                // serves as both Id and pkId, together with the current user and organization.
                BusinessObject businessObject = new BusinessObject(ctx.CurrentOrganizationInfo.ID)
                {
                    Id = id,
                    pkId = id,
                    UserId = ctx.UserId
                };
                // The organization field mapping is added only when GetOrgFieldKey found one, so
                // forms without an organization field are checked without it.
                if (!orgFieldKey.IsNullOrEmptyOrWhiteSpace())
                {
                    businessObject.OrgFieldAndValue.Add(orgFieldKey, ctx.CurrentOrganizationInfo.ID);
                }
                businessObjects.Add(businessObject);
                // Only Read denials are requested; the result is keyed by form id.
                Dictionary<string, List<string>> notAllowFieldList = PermissionServiceHelper.GetNotAllowFieldList(ctx, businessObjects, FieldInv.Read);
                if (!notAllowFieldList.IsEmpty<KeyValuePair<string, List<string>>>())
                {
                    List<string> formFieldKeys = null;
                    if (notAllowFieldList.TryGetValue(id, out formFieldKeys) && !formFieldKeys.IsEmpty<string>())
                    {
                        // Duplicates are removed. Example: a denial list of F1, F2, F1 returns F1,
                        // F2.
                        return formFieldKeys.Distinct<string>().ToList<string>();
                    }
                }
                list = new List<string>();
            }
            return list;
        }

        /// <summary>
        /// Picks the field that ties the form to an organization. Element type 400 uses
        /// UseOrgFieldKey; element type 100 uses the main organization field when there is one; any
        /// other case returns "".
        /// </summary>
        private string GetOrgFieldKey(BusinessInfo businessInfo)
        {
            string orgFieldKey = string.Empty;
            if (businessInfo.GetForm().ElementType == 400)
            {
                orgFieldKey = businessInfo.GetForm().UseOrgFieldKey;
            }
            else
            {
                if (businessInfo.GetForm().ElementType == 100 && businessInfo.MainOrgField != null)
                {
                    orgFieldKey = businessInfo.MainOrgField.Key;
                }
            }
            return orgFieldKey;
        }

        /// <summary>
        /// Loads the rows behind one form's index hits, applying field denials and data permission,
        /// and builds one thumbnail per hit whose row was loaded. Returns null when there are no
        /// hits, no readable fields or no rows.
        /// </summary>
        private IList<SearchThumbnail> SearchBillFormMethod(Context ctx, List<SearchType> searchTypes, FastResultSearcher.BillFormSearchParam param)
        {
            IList<IDictionary<string, object>> esDataList = param.EsDataList;
            IList<SearchThumbnail> list;
            if (esDataList == null || esDataList.Count == 0)
            {
                list = null;
            }
            else
            {
                IList<string> dbFields = param.DbFields;
                IList<string> summaryFields = param.SummaryFields;
                IList<string> summaryFieldNames = param.SummaryFieldNames;
                // The voucher form gets a title built from four parts instead of a single title
                // field.
                if (StringUtils.EqualsIgnoreCase(param.FormId, "GL_VOUCHER"))
                {
                    string[] voucherTitleFields = new string[] { "FYEAR", "FPERIOD", "FVOUCHERGROUPID", "FVOUCHERGROUPNO" };
                    foreach (string voucherTitleField in voucherTitleFields)
                    {
                        // The case-insensitive check keeps a key that is already configured in
                        // another case from being added a second time. dbFields is param's own
                        // list, so the additions stay in param.
                        if (!dbFields.Contains(voucherTitleField, StringComparer.OrdinalIgnoreCase))
                        {
                            dbFields.Add(voucherTitleField);
                        }
                    }
                    // The voucher's summary title is cleared, so only the thumbnail shows the
                    // four-part title.
                    param.SummaryTitleField = new FastResultSearcher.Value(string.Empty, null);
                }
                IList<SearchThumbnail> thumbnails = new List<SearchThumbnail>(esDataList.Count);
                FormMetadata cachedFormMetaData = FormMetaDataCache.GetCachedFormMetaData(ctx, param.FormId);
                // Field denials come from the full form metadata, not from the reduced set loaded
                // below.
                List<string> notAllowFieldKeyList = this.GetNotAllowFieldKeyList(ctx, cachedFormMetaData.BusinessInfo);
                // ToList builds a new list, so later reads in this method see only fields the user
                // may read. Matching is exact, with the list's default string comparison.
                dbFields = (from a in dbFields
                    where !notAllowFieldKeyList.Contains(a)
                    select a).ToList<string>();
                // If every wanted field is denied, the form contributes nothing.
                if (dbFields.Count == 0)
                {
                    list = null;
                }
                else
                {
                    List<string> loadFieldKeys = new List<string>();
                    foreach (string dbField in dbFields)
                    {
                        // A dotted key loads only its first part, the base data field. Example:
                        // "F1.Name" loads "F1", and GetValue later reads Name from it.
                        string[] keyParts = dbField.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        if (keyParts.Length >= 2)
                        {
                            loadFieldKeys.Add(keyParts[0]);
                        }
                        else
                        {
                            loadFieldKeys.Add(dbField);
                        }
                    }
                    // Restricting the metadata to these fields keeps the load to the columns the
                    // thumbnails need.
                    BusinessInfo subBusinessInfo = cachedFormMetaData.BusinessInfo.GetSubBusinessInfo(loadFieldKeys.ToList<string>());
                    // Single quotes inside an id are doubled so each id stays inside its quoted
                    // literal. Example: O'B becomes O''B.
                    IEnumerable<string> pkids = esDataList.Select((IDictionary<string, object> a) => a["pkid"].ToString().Replace("'", "''"));
                    List<Organization> userOrg = PermissionServiceHelper.GetUserOrg(ctx);
                    // The filter lists every hit id against the form's primary key field. Example:
                    // ids 1001 and 1002 give " <PkFieldName> in ('1001','1002')". Data permission
                    // is required and isolation is limited to the user's organizations.
                    QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter
                    {
                        FormId = param.FormId,
                        FilterClauseWihtKey = string.Format(" {0} in ('{1}')", cachedFormMetaData.BusinessInfo.GetForm().PkFieldName, string.Join("','", pkids)),
                        Limit = param.Limit,
                        RequiresDataPermission = true,
                        IsolationOrgList = userOrg.Select((Organization a) => a.Id).ToList<long>()
                    };
                    DynamicObject[] rows = BusinessDataServiceHelper.Load(ctx, subBusinessInfo.GetDynamicObjectType(), queryBuilderParemeter);
                    // If permissions or the limit remove every row, the form contributes nothing.
                    if (rows == null || rows.Length == 0)
                    {
                        list = null;
                    }
                    else
                    {
                        // The output follows the index hit order, not the row order. A hit whose
                        // row was not loaded is dropped silently.
                        foreach (IDictionary<string, object> esData in esDataList)
                        {
                            string pkid = esData["pkid"].ToString();
                            // Rows are matched by comparing the row's Id text with the unescaped
                            // pkid text, with a linear scan for each hit.
                            DynamicObject dynamicObject = rows.FirstOrDefault((DynamicObject a) => a["Id"].ToString() == pkid);
                            if (dynamicObject != null)
                            {
                                SearchThumbnail searchThumbnail = new SearchThumbnail();
                                searchThumbnail.TypeId = param.FormId;
                                searchThumbnail.TypeName = cachedFormMetaData.BusinessInfo.GetForm().Name.ToString();
                                if (StringUtils.EqualsIgnoreCase(param.FormId, "GL_VOUCHER"))
                                {
                                    // Each part appears only if its field survived the permission
                                    // filter, with localized suffixes after year and period.
                                    // Example: period 5, group G, number 12, with the year denied,
                                    // give "5" plus the period suffix, then "G12".
                                    string voucherTitle = "";
                                    if (dbFields.Contains("FYEAR", StringComparer.OrdinalIgnoreCase))
                                    {
                                        voucherTitle = voucherTitle + this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, "FYEAR") + ResManager.LoadKDString("年 ", "00221619030031942", SubSystemType.BOS, new object[0]);
                                    }
                                    if (dbFields.Contains("FPERIOD", StringComparer.OrdinalIgnoreCase))
                                    {
                                        voucherTitle = voucherTitle + this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, "FPERIOD") + ResManager.LoadKDString("期 ", "00221619030031943", SubSystemType.BOS, new object[0]);
                                    }
                                    if (dbFields.Contains("FVOUCHERGROUPID", StringComparer.OrdinalIgnoreCase))
                                    {
                                        voucherTitle += this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, "FVOUCHERGROUPID");
                                    }
                                    if (dbFields.Contains("FVOUCHERGROUPNO", StringComparer.OrdinalIgnoreCase))
                                    {
                                        voucherTitle += this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, "FVOUCHERGROUPNO");
                                    }
                                    searchThumbnail.Title = voucherTitle;
                                }
                                else
                                {
                                    // Other forms take the title from the name or bill number
                                    // field chosen in BuildBillFormSearchParam; an empty key
                                    // yields "".
                                    searchThumbnail.Title = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, param.ThumbnailTitleField.Key);
                                }
                                searchThumbnail.SubTitle = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, param.SubTitleField.Key);
                                searchThumbnail.Icon = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, param.IconField.Key);
                                SearchBillFormSummary searchBillFormSummary = new SearchBillFormSummary();
                                searchBillFormSummary.Title = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, param.SummaryTitleField.Key);
                                searchBillFormSummary.Icon = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, param.IconField.Key);
                                // The fixed icon applies only when the field icon is empty, and
                                // only for the listed form ids, compared in upper case. Any other
                                // form keeps an empty icon. The summary icon is replaced together
                                // with the thumbnail icon.
                                if (searchThumbnail.Icon.IsNullOrEmpty())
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
                                // Summary rows keep the configured order from
                                // BuildBillFormSearchParam.
                                List<Entry<string, string>> summaryLines = new List<Entry<string, string>>(summaryFields.Count);
                                for (int j = 0; j < summaryFields.Count; j++)
                                {
                                    // A summary field the user may not read was not loaded, so it
                                    // gets no line.
                                    if (!dbFields.Contains(summaryFields[j]))
                                    {
                                        continue;
                                    }
                                    string value = this.GetValue(cachedFormMetaData.BusinessInfo, dynamicObject, summaryFields[j]);
                                    // The name at index j labels the value of the key at the same
                                    // index, which relies on the two lists staying parallel.
                                    summaryLines.Add(new Entry<string, string>(summaryFieldNames[j], value));
                                }
                                searchBillFormSummary.Fields = summaryLines;
                                // Each hit's action opens its own record, keyed by the form id and
                                // the unescaped pkid.
                                SearchAction searchAction = this.CreateBillFormAction(searchTypes, param.FormId, pkid);
                                searchThumbnail.Action = searchAction;
                                searchBillFormSummary.Action = new SearchAction[] { searchAction };
                                searchThumbnail.Summary = searchBillFormSummary;
                                thumbnails.Add(searchThumbnail);
                            }
                        }
                        list = thumbnails;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Builds the open action for one record. The caption defaults to the detail text and
        /// switches to the open-bill text when the form's search type is billService; args are the
        /// form id then pkid.
        /// </summary>
        private SearchAction CreateBillFormAction(List<SearchType> searchTypes, string billFormId, object pkid)
        {
            SearchAction searchAction = new SearchAction();
            searchAction.Key = SearchActionEnum.OpenBill.ToString();
            string caption = ResManager.LoadKDString("查看详情", "00221619030031944", SubSystemType.BOS, new object[0]);
            SearchType searchType = searchTypes.FirstOrDefault((SearchType p) => StringUtils.EqualsIgnoreCase(p.Id, billFormId));
            if (searchType != null && searchType.TypeEnum == SearchTypeEnum.billService)
            {
                caption = ResManager.LoadKDString("打开单据", "00221619030031945", SubSystemType.BOS, new object[0]);
            }
            searchAction.Caption = caption;
            searchAction.Args = SearchAction.createArgs(new object[] { billFormId, pkid });
            return searchAction;
        }

        /// <summary>
        /// Turns one field of a loaded row into display text. An empty key, an unknown field, or a
        /// dotted key whose first part is not a base data field all yield "".
        /// </summary>
        private string GetValue(BusinessInfo businessInfo, DynamicObject dyn, string key)
        {
            string value;
            if (key.IsNullOrEmptyOrWhiteSpace())
            {
                value = "";
            }
            else
            {
                // Only the first two dotted parts are used. Example: "A.B.C" reads property B of
                // base data field A.
                string[] keyParts = key.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (keyParts.Length >= 2)
                {
                    Field field = businessInfo.GetField(keyParts[0]);
                    BaseDataField baseDataField = field as BaseDataField;
                    if (baseDataField == null)
                    {
                        value = "";
                    }
                    else
                    {
                        DynamicObject dynamicObject = field.GetFieldValue(dyn) as DynamicObject;
                        // The referenced record is read through GetRefPropertyValue2 with the
                        // property named after the dot.
                        value = baseDataField.GetRefPropertyValue2(dynamicObject, keyParts[1]).ToString();
                    }
                }
                else
                {
                    Field field = businessInfo.GetField(key);
                    if (field == null)
                    {
                        value = "";
                    }
                    else
                    {
                        if (field is BaseDataField)
                        {
                            BaseDataField baseDataField = field as BaseDataField;
                            DynamicObject dynamicObject = field.GetFieldValue(dyn) as DynamicObject;
                            // An empty base data reference shows as "" rather than failing on the
                            // missing record.
                            if (dynamicObject == null)
                            {
                                value = "";
                            }
                            else
                            {
                                // Without a dot, a base data field shows the referenced record's
                                // name property.
                                value = baseDataField.GetRefPropertyValue(dynamicObject, baseDataField.NameProperty.Key).ToString();
                            }
                        }
                        else
                        {
                            // Within the combo branch, the stored value is turned into a display
                            // name, checked in this order: status field, multi-select combo, then
                            // plain combo.
                            if (field is ComboField)
                            {
                                // The raw stored value is read from the row by property name
                                // before any display mapping.
                                string storedValue = dyn[field.PropertyName].ToString();
                                if (field is BillStatusField)
                                {
                                    value = (field as BillStatusField).GetStatusName(storedValue);
                                }
                                else
                                {
                                    if (field is MulComboField)
                                    {
                                        value = (field as MulComboField).GetMulEnumItemName(storedValue);
                                    }
                                    else
                                    {
                                        value = (field as ComboField).GetEnumItemName(storedValue);
                                    }
                                }
                            }
                            else
                            {
                                // Any other field shows its value as GetString renders it.
                                value = field.GetFieldValue(dyn).GetString();
                            }
                        }
                    }
                }
            }
            return value;
        }


        /// <summary>
        /// Returns a one-item list whose action asks the client to search again with semantic
        /// search switched on. The search type caption labels the item, or "" when billFormId
        /// matches no type.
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
            // Semantic search is true here. NluText takes billSearchParam.Text, while Text is the
            // text argument; the two may differ.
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
        /// Like SemanticSearch, but both Text and NluText come from billSearchParam.Text and the
        /// semantic flag is false.
        /// </summary>
        public List<SearchThumbnail> CreateSemanticSearch(IDynamicFormView view, string type, BillSearchParam billSearchParam)
        {
            string billFormId = billSearchParam.BillFormId;
            string text = billSearchParam.Text;
            List<SearchThumbnail> list = new List<SearchThumbnail>();
            SearchThumbnail searchThumbnail = new SearchThumbnail();
            searchThumbnail.TypeId = "SemanticSearch";
            // The type label is chosen in this order: All, Help, AppMenu, then the matching form's
            // caption. When no form matches, TypeName is left unset.
            if (StringUtils.EqualsIgnoreCase(type, SearchTypeEnum.All.ToString()))
            {
                searchThumbnail.TypeName = SearchTypeEnumDesc.GetDesc(SearchTypeEnum.All);
            }
            else
            {
                if (StringUtils.EqualsIgnoreCase(type, SearchTypeEnum.Help.ToString()))
                {
                    searchThumbnail.TypeName = SearchTypeEnumDesc.GetDesc(SearchTypeEnum.Help);
                }
                else
                {
                    if (StringUtils.EqualsIgnoreCase(type, SearchTypeEnum.AppMenu.ToString()))
                    {
                        searchThumbnail.TypeName = SearchTypeEnumDesc.GetDesc(SearchTypeEnum.AppMenu);
                    }
                    else
                    {
                        List<SearchType> searchTypes = new SearchTypeManager().GetSearchType(view);
                        // SingleOrDefault throws InvalidOperationException when two search types
                        // share this id, ignoring case.
                        SearchType searchType = searchTypes.SingleOrDefault((SearchType p) => StringUtils.EqualsIgnoreCase(p.Id, billFormId));
                        if (searchType != null)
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
        /// Pairs a field key with a default value; this class reads only the key.
        /// BuildBillFormSearchParam always passes null as the default.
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
                // Example: key "F1" with a null default gives "{key=F1, defaultValue=}", because
                // concatenating null adds nothing.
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

            /// <summary>
            /// The index hits for this form. Their order sets the order of the thumbnails
            /// SearchBillFormMethod produces.
            /// </summary>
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

            /// <summary>
            /// The keys to load for this form. SearchBillFormMethod may append the voucher title
            /// fields to this same list before filtering a copy.
            /// </summary>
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

            /// <summary>
            /// Kept parallel to SummaryFieldNames by index; reordering one without the other
            /// mislabels summary rows.
            /// </summary>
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

            /// <summary>
            /// Passed as the row cap of the form's load query.
            /// </summary>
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
