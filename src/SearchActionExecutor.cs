/*
 * Dispatches search-panel actions by name to the methods of SearchActionExecutor and carries them
 * out on the hosting form view. Execute creates an executor for the view, finds the method whose
 * name matches the action, and passes it arguments taken from the JSON event text. Slow searches
 * are split into a start call and a polling call that share state through the view session.
 * FastResult and GetAIESResult use the ES keys, and aiRec and GetAIResult use the AI keys. Each
 * poll asks the client panel to call again until the result key is filled or the poll budget runs
 * out. Most Show methods open a form inside the panel and record its page id in the
 * CurSearchPageId open parameter, so the next one can close it first.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Kingdee.BOS.FullTextSearch.Core
{
    /// <summary>
    /// 搜索事件执行者
    /// </summary>
    public class SearchActionExecutor
    {
        /// <summary>
        /// Type codes compared against Field.FieldType to decide how a filter value is written into
        /// SQL. The numeric codes are written unquoted, SqlDatetime becomes a timestamp literal,
        /// and SqlDatetime and SqlSmallDatetime both get the date handling in BuildFilter.
        /// </summary>
        private const int SqlTinyInt = 48;
        private const int SqlSmallInt = 52;
        private const int SqlInt = 56;
        private const int SqlSmallDatetime = 58;
        private const int SqlMoney = 60;
        private const int SqlDatetime = 61;
        private const int SqlFloat = 62;
        private const int SqlBit = 104;
        private const int SqlDecimal = 106;
        private const int SqlNumeric = 108;
        private const int SqlSmallMoney = 122;
        private const int SqlBigInt = 127;

        /// <summary>
        /// The only operators the default branch of BuildFilter accepts; a filter with any other
        /// operator string adds no clause.
        /// </summary>
        private static readonly string[] ComparisonOperators = { "=", "<>", "!=", ">", "<", ">=", "<=" };

        /// <summary>
        /// The view whose session, open parameters and context every action uses; Execute sets it
        /// before invoking the action.
        /// </summary>
        private IDynamicFormView _view;

        public IDynamicFormView View
        {
            get { return this._view; }
            set { this._view = value; }
        }
        /// <summary>
        /// 动态调用对应的方法
        /// </summary>
        public static object Execute(IDynamicFormView view, SearchActionEnum action, string eventArgs)
        {
            // A new executor is made for each call, so nothing survives between actions except
            // what is stored in the view session or open parameters.
            var executor = new SearchActionExecutor();
            executor.View = view;
            var actionName = action.ToString();
            try
            {
                // DeclaredOnly with both visibilities and both scopes means any method declared in
                // this class can be reached, but inherited ones such as ToString cannot.
                var methods = executor.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                foreach (var method in methods)
                {
                    // The match ignores case, so SearchActionEnum members need not match the
                    // method casing; if two methods differed only by case, whichever GetMethods
                    // yields first would run.
                    if (!StringUtils.EqualsIgnoreCase(method.Name, actionName))
                        continue;
                    // eventArgs is parsed only once a matching method is found, so an unknown
                    // action with malformed JSON is just logged.
                    var args = JSONObject.Parse(eventArgs);
                    object param = args.Get("methodParam");
                    // Without methodParam, the whole raw event text is the sole argument; this is
                    // how FastResult, nlpSearch, aiRec and the poll methods receive the JSON they
                    // deserialize themselves.
                    if (param == null) return method.Invoke(executor, new object[] { eventArgs });
                    // Each array element becomes one positional argument, so a two-element array
                    // with a form id and a primary key fills ShowBillForm's two parameters in
                    // order.
                    if (param is JSONArray array) return method.Invoke(executor, array.ToArray());
                    if (param is IList) return method.Invoke(executor, ((IList<object>)param).ToArray());
                    return method.Invoke(executor, new object[] { param });
                }
                // An action with no matching method only logs and falls through to return null.
                LoggerWithContext.Info(view.Context, "BOS", string.Format("未实现的搜索事件：{0}", action.ToString()));
            }
            catch (KDNotBuyLicenseException)
            {
                // The license exception propagates to the caller instead of being turned into an
                // error message on the page.
                throw;
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(view.Context, "", "搜索遇到问题。" + ex.Message, ex);
                // MethodInfo.Invoke wraps an exception thrown by the invoked method in
                // TargetInvocationException, so the loop below collects the inner messages, each
                // followed by a line break, to reach the method's own text.
                var errorMsg = ex.Message;
                Exception innerEx = ex.InnerException;
                while (innerEx != null)
                {
                    errorMsg += innerEx.Message + "\r\n";
                    innerEx = innerEx.InnerException;
                }
                // The error is shown on the main page view, not the search view, and the action is
                // sent through the search view so the client applies it.
                IDynamicFormView mainView = ViewUtils.GetMainPageView(view);
                mainView.ShowErrMessage(ResManager.LoadKDString("搜索遇到问题:", "00221619030031952", SubSystemType.BOS) + errorMsg);
                view.SendDynamicFormAction(mainView);
            }
            return null;
        }

        private void checkText(string text)
        {
            // A null or whitespace-only search text is rejected with a KDException before any
            // search runs, so callers may Trim afterwards without a null check.
            if (object.ReferenceEquals(text, null) || text.Trim().Length == 0)
            {
                throw new KDException("nlp input error", ResManager.LoadKDString("搜索词不能为空", "00221619030031953", SubSystemType.BOS));
            }
        }

        public List<SearchResponse> SearchCondition(IDynamicFormView view, SearchRequest req)
        {
            // Always returns exactly one response, keyed ConditionResult, whose data is the
            // semantic search preview for the requested bill form and text.
            List<SearchResponse> response = new List<SearchResponse>();
            SearchResponse resp = new SearchResponse();
            resp.Key = AreaEnum.ConditionResult.ToString();
            FastResultSearcher searcher = new FastResultSearcher();
            BillSearchParam param = new BillSearchParam();
            param.BillFormId = req.BillFormId;
            param.Text = req.Text;
            resp.Data = searcher.CreateSemanticSearch(view, req.Type, param);//搜索预览
            response.Add(resp);
            return response;
        }

        public List<SearchResponse> FastResult(string args)
        {
            // Starting a fast search clears the previous ES results and resets the GetAIESResult
            // poll counter to 0, so each new query gets a fresh poll budget.
            this.View.Session["SESSION_FASTRESULT"] = null;
            this.View.Session["SESSION_BILLFORMRESULT"] = null;
            this.View.Session["SESSION_CHECKESCOUNT"] = 0;
            var request = SerializationUtils.ConvertStringToJson<SearchRequest>(args);
            var text = request.Text;
            this.checkText(text);
            text = text.Trim();
            List<SearchResponse> responses = new List<SearchResponse>();
            FastResultSearcher fastResultSearcher = new FastResultSearcher();
            // The search type comes from SearchTypeManager for the current view, and the single
            // response is whatever FastResultSearcher returns for the trimmed text.
            responses.Add(fastResultSearcher.Search(request.Type, text, new SearchTypeManager().GetSearchType(this.View), this.View));
            return responses;
        }
        public List<SearchResponse> GetAIESResult(string args)
        {
            List<SearchResponse> responses = new List<SearchResponse>();
            object searchAICount;
            // Convert.ToInt16 of a missing value (null) gives 0. The check lets stored counts 0
            // through 50 pass and stops at 51, so a query gets at most 51 polls after FastResult
            // resets the counter.
            if (this.View.Session.TryGetValue("SESSION_CHECKESCOUNT", out searchAICount)
                && Convert.ToInt16(searchAICount) > 50)
            {
                return responses;
            }
            // The counter is raised before the result check, so a poll that finds data still uses
            // up one of the budget.
            this.View.Session["SESSION_CHECKESCOUNT"] = Convert.ToInt16(searchAICount) + 1;
            if (this.View.Session.ContainsKey("SESSION_BILLFORMRESULT") && this.View.Session["SESSION_BILLFORMRESULT"] != null)
            {
                // Once this key holds a list, polling stops: an empty list returns no responses
                // and fires no new client event.
                var data = (IList<SearchThumbnail>)this.View.Session["SESSION_BILLFORMRESULT"];
                if (data.Count > 0)
                {
                    var response = new SearchResponse
                    {
                        Key = AreaEnum.AIESResult.ToString()
                    };
                    var searchResult = new List<SearchThumbnail>();
                    if (this.View.Session.ContainsKey("SESSION_FASTRESULT"))
                    {
                        // The fast results, when present, come before the bill-form results in the
                        // combined AIESResult list.
                        searchResult.AddRange((List<SearchThumbnail>)this.View.Session["SESSION_FASTRESULT"]);
                    }
                    searchResult.AddRange(data);
                    response.Data = searchResult;
                    return new List<SearchResponse>() { response };
                }
                return responses;
            }
            // With no result yet, the client panel is asked to call GetAIESResult again and this
            // poll returns an empty list.
            ViewUtils.FireClientCustomEvents(this.View, "FNLPSEARCHRESULTPANEL", "GetAIESResult", 1000, new JSONObject());
            return responses;
        }

        public List<SearchResponse> nlpSearch(string args)
        {
            // The first response always echoes the trimmed text under the CorrectResult key, and
            // the second is the full-text search result for the request.
            var responses = new List<SearchResponse>();
            var request = SerializationUtils.ConvertStringToJson<SearchRequest>(args);
            var text = request.Text;
            this.checkText(text);
            text = text.Trim();
            responses.Add(new SearchResponse(SearchResultAreaEnum.CorrectResult.ToString(), text));
            var fullResultSearcher = new FullResultSearcher();
            responses.Add(fullResultSearcher.Search(request, new SearchTypeManager().GetSearchType(this.View), this.View));
            return responses;
        }

        public List<SearchResponse> aiRec(string args)
        {
            // Reset before the task is queued, and only the task of the latest query writes its
            // result, so a poll never sees the previous query's result.
            var task = new object();
            // The new object is an identity token: the background task compares the session value
            // to it by reference before writing, so a later aiRec call replacing the token
            // silences this task.
            this.View.Session["SESSION_AITASK"] = task;
            this.View.Session["SESSION_AIRESULT"] = null;
            this.View.Session["SESSION_CHECKAICOUNT"] = 0;
            // The recommender runs on a background worker, so this call returns at once and the
            // result is fetched by GetAIResult polls; the completion callback does nothing.
            MainWorker.QuequeTask(this.View.Context, () => {
                object current;
                try
                {
                    var responses = new List<SearchResponse>();
                    var request = SerializationUtils.ConvertStringToJson<SearchRequest>(args);
                    var text = request.Text;
                    // An empty search text throws here inside the task and is caught below, so the
                    // poll receives an empty list instead of an error.
                    this.checkText(text);
                    text = text.Trim();
                    responses.Add(new AIRecommender().Search(request.Type, text, new SearchTypeManager().GetSearchType(this.View), this.View));
                    if (this.View.Session.TryGetValue("SESSION_AITASK", out current) && current == task)
                    {
                        this.View.Session["SESSION_AIRESULT"] = responses;
                    }
                }
                catch
                {
                    if (this.View.Session.TryGetValue("SESSION_AITASK", out current) && current == task)
                    {
                        // On any failure the latest task still stores an empty list, which is
                        // non-null and so ends polling in GetAIResult.
                        this.View.Session["SESSION_AIRESULT"] = new List<SearchResponse>();
                    }
                }
            }, (AsynResult callback) => { });
            // Polling is started right away, and the first poll may find the result not yet
            // written.
            ViewUtils.FireClientCustomEvents(this.View, "FNLPSEARCHRESULTPANEL", "GetAIResult", 1000, new JSONObject());
            return new List<SearchResponse>();
        }
        public List<SearchResponse> GetAIResult(string args)
        {
            List<SearchResponse> responses = new List<SearchResponse>();
            object searchAICount;
            // Same budget as GetAIESResult: stored counts 0 through 50 pass, so after aiRec resets
            // the counter to 0 at most 51 polls run before empty lists are returned without firing
            // another event.
            if (this.View.Session.TryGetValue("SESSION_CHECKAICOUNT", out searchAICount)
                && Convert.ToInt16(searchAICount) > 50)
            {
                return responses;
            }
            this.View.Session["SESSION_CHECKAICOUNT"] = Convert.ToInt16(searchAICount) + 1;
            if (this.View.Session.ContainsKey("SESSION_AIRESULT") && this.View.Session["SESSION_AIRESULT"] != null)
            {
                // The stored list is returned as is, so an empty list from a failed task yields no
                // responses and stops polling.
                var data = (List<SearchResponse>)this.View.Session["SESSION_AIRESULT"];
                return data;
            }
            ViewUtils.FireClientCustomEvents(this.View, "FNLPSEARCHRESULTPANEL", "GetAIResult", 1000, new JSONObject());
            return responses;
        }

        public void ShowHelpList(object data)
        {
            // Closes the panel form opened last, whose page id was stored by one of the Show
            // methods, before opening the help form in its place.
            var cusview = this.View.OpenParameter.GetCustomParameter("CurSearchPageId");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(cusview))
            {
                IDynamicFormView view = this.View.GetView(cusview.ToString());
                if (view != null)
                {
                    view.Close();
                    this.View.SendDynamicFormAction(view);
                }
            }
            var parameter = new DynamicFormShowParameter();
            // The page id is built from the host page id, so each search view has one help page
            // id, and it is stored below so the next Show call can close it.
            parameter.PageId = $"BOS_ESSystemHelp{this.View.PageId}";
            parameter.FormId = "BOS_ESSystemHelp";
            parameter.CustomComplexParams.Add("HelpData", data);
            parameter.OpenStyle.ShowType = ShowType.Floating;
            // The later InContainer assignment is the one in effect, placing the form in the
            // FPanelContent container.
            parameter.OpenStyle.ShowType = ShowType.InContainer;
            parameter.OpenStyle.TagetKey = "FPanelContent";//不填的话会弹窗 如果是原页面不能关闭的话，会有白块
            _view.OpenParameter.SetCustomParameter("CurSearchPageId", parameter.PageId);
            this.View.ShowForm(parameter);
        }
        public void OpenUrl(string url)
        {
            // Opens the given URL from the current view through the platform's common web-URL
            // action.
            ViewCommonAction.ShowWebURL(this.View, url);
        }

        public void OpenKnowledgeLink(string openurl, string text)
        {
            // Passes the current page id and the fixed source "search" along with the link and
            // text.
            HelpSearcher.OpenKnowledgeLink(this.View, openurl, text, this.View.PageId, "search");
        }

        public void ShowAppMenuList(List<object> data)
        {
            // Works like ShowHelpList but opens the menu form with the menu data, under a page id
            // derived from the host page id.
            var cusview = this.View.OpenParameter.GetCustomParameter("CurSearchPageId");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(cusview))
            {
                IDynamicFormView view = this.View.GetView(cusview.ToString());
                if (view != null)
                {
                    view.Close();
                    this.View.SendDynamicFormAction(view);
                }
            }
            var parameter = new DynamicFormShowParameter();
            parameter.PageId = $"BOS_ESSystemMenu{this.View.PageId}";
            parameter.FormId = "BOS_ESSystemMenu";
            parameter.CustomComplexParams.Add("MenuData", data);
            parameter.OpenStyle.ShowType = ShowType.Floating;
            parameter.OpenStyle.ShowType = ShowType.InContainer;
            parameter.OpenStyle.TagetKey = "FPanelContent";//不填的话会弹窗 如果是原页面不能关闭的话，会有白块
            _view.OpenParameter.SetCustomParameter("CurSearchPageId", parameter.PageId);
            this.View.ShowForm(parameter);
        }

        public void ShowAiSearchList(string billFormId, string text, object filters)
        {
            // Does nothing when the form id has no cached metadata; otherwise the JSON filter
            // array is turned into a SQL filter and the bill list is opened with it.
            var formMeta = FormMetaDataCache.GetCachedFormMetaData(this.View.Context, billFormId);
            if (formMeta == null)
                return;
            
            // filters is expected to be a JSONArray; its elements are converted to Filter objects
            // with Field, Cp and Value.
            var filterList = (filters as JSONArray).ConvertToObject<IList<Filter>>();
            string filterString = BuildFilter(formMeta, filterList);
            ShowForm(billFormId, filterString);
        }

        private string BuildFilter(FormMetadata formMeta, IList<Filter> filters)
        {
            string result = "";
            // Each filter's clause is written to result and moved to clauses at the next turn, so
            // " AND " only joins clauses that were written.
            var clauses = new List<string>();
            for (var i = 0; i < filters.Count; i++)
            {
                if (result.Length != 0)
                {
                    clauses.Add(result);
                    result = "";
                }
                var filter = filters[i];
                var fieldKey = filter.Field;
                // The generic keys "name" and "billno" are mapped to the form's own name field and
                // bill number field. If the form has no bill number field, "billno" stays as typed
                // and must resolve by itself.
                if (StringUtils.EqualsIgnoreCase(filter.Field, "name"))
                {
                    fieldKey = formMeta.BusinessInfo.GetForm().NameFieldKey;
                }
                else if (StringUtils.EqualsIgnoreCase(filter.Field, "billno"))
                {
                    Field billNoField = formMeta.BusinessInfo.GetBillNoField();
                    if (billNoField != null)
                    {
                        fieldKey = billNoField.Key;
                    }
                }
                Field field = formMeta.BusinessInfo.GetField(fieldKey);
                // A key with exactly two dot-separated parts is looked up by its first part for
                // type information, while the whole key is still what appears in the SQL text.
                var fields = (fieldKey ?? "").Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2)
                {
                    field = formMeta.BusinessInfo.GetField(fields[0]);
                }
                else
                {
                    field = formMeta.BusinessInfo.GetField(fieldKey);
                }
                // Filters on unknown fields, or with keys containing anything besides letters,
                // digits, underscores and dots, are skipped without adding a clause.
                if (field == null || !IsFieldName(fieldKey))
                {
                    continue;
                }
                // The like and comparison branches use only the first value; in and between use
                // all values.
                var firstValue = filter.Value.FirstOrDefault();
                switch (filter.Cp)
                {
                    case "leftlike":
                        // Example: Field FName, Cp "leftlike", Value ["ab'c"] gives " FName LIKE
                        // 'ab''c%' ", with the quote doubled by EscapeSqlValue.
                        result += string.Format(" {0} LIKE '{1}%' ", fieldKey, EscapeSqlValue(firstValue));
                        break;
                    case "rightlike":
                        result += string.Format(" {0} LIKE '%{1}' ", fieldKey, EscapeSqlValue(firstValue));
                        break;
                    case "like":
                        result += string.Format(" {0} LIKE '%{1}%' ", fieldKey, EscapeSqlValue(firstValue));
                        break;
                    case "is null":
                    case "is not null":
                        // The operator text itself goes into SQL here; only these two exact
                        // strings reach this branch.
                        result += string.Format(" {0} {1} ", fieldKey, filter.Cp);
                        break;
                    case "in":
                    case "not in":
                        // Each value is formatted according to the field type, so numbers stay
                        // unquoted and text is quoted and escaped.
                        // A value that is no date skips a datetime filter, as GetFieldValue
                        // would throw on it.
                        if (field.FieldType == SqlDatetime && filter.Value.Any(a => !DateTime.TryParse(a, out _)))
                        {
                            continue;
                        }
                        // Example: a SqlInt field with Cp "in" and Value ["1","2"] gives " F IN
                        // (1,2) ", while a text field gives " F IN ('1','2') ".
                        var realValue = string.Join(",", filter.Value.Select(a => GetFieldValue(field, a)).ToArray());
                        result += string.Format(" {0} {1} ({2}) ", fieldKey, filter.Cp, realValue);
                        break;
                    case "between":
                        // Anything but exactly two values skips the filter, since BETWEEN needs a
                        // lower and an upper bound.
                        if (filter.Value.Count != 2)
                        {
                            continue;
                        }
                        // A value that is no date skips a datetime filter, as GetFieldValue
                        // would throw on it.
                        if (field.FieldType == SqlDatetime && filter.Value.Any(a => !DateTime.TryParse(a, out _)))
                        {
                            continue;
                        }
                        result += string.Format(" {0} BETWEEN {1} AND {2} ", fieldKey, GetFieldValue(field, filter.Value[0]), GetFieldValue(field, filter.Value[1]));
                        break;
                    default:
                        if (!ComparisonOperators.Contains(filter.Cp))
                        {
                            continue;
                        }
                        if (field.FieldType == SqlDatetime
                            || field.FieldType == SqlSmallDatetime)
                        {
                            // The date is parsed with the current culture; an unparsable value
                            // skips the filter instead of reaching GetFieldValue.
                            if (!DateTime.TryParse(firstValue,out var dateTime))
                            {
                                continue;
                            }
                            // Equality on a date covers the whole day from that moment: F >= the
                            // timestamp AND F < the timestamp plus one day, so a date-only value
                            // matches every time on that day.
                            if(filter.Cp == "=")
                            {
                                var second = dateTime.AddDays(1);
                                result += string.Format(" {0}>={1} AND {0}<{2} ", fieldKey, GetKSQlFormat(dateTime), GetKSQlFormat(second));
                                // continue only ends this filter's turn, so the clause stays in
                                // result like the other branches' clauses.
                                continue;
                            }                      
                        }
                        // For SqlSmallDatetime with operators other than "=", GetFieldValue quotes
                        // the raw text, since only SqlDatetime is turned into a timestamp literal.
                        result += string.Format(" {0} {1} {2}", fieldKey, filter.Cp, GetFieldValue(field, firstValue));
                        break;
                }
            }
            // The last filter's clause is only moved inside the loop by a later turn, so it is
            // added here; with no usable filters the method returns an empty string.
            if (result.Length != 0)
            {
                clauses.Add(result);
            }
            return string.Join(" AND ", clauses);
        }

        private DateTime ToSystemDate(DateTime datetime)
        {
            return this.View.Context.CurrentUserTimeZone.ConvertTime(datetime, this.View.Context.SystemTimeZone);
        }

        private string GetKSQlFormat(DateTime dateTime)
        {
            // Writes an ODBC-style timestamp escape, {ts'yyyy-MM-dd HH:mm:ss'}, using the
            // DateTime's own value with no time-zone conversion.
            return "{ts'" + dateTime.ToString("yyyy-MM-dd HH:mm:ss") + "'}";
        }

        private static bool IsFieldName(string name)
        {
            // Null or empty keys fail, and so does any key with spaces, quotes or operators, so
            // only plain field paths are put into SQL text.
            return !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.');
        }

        private static string EscapeSqlValue(string value)
        {
            // Doubles single quotes so the value stays inside its quoted SQL literal; null passes
            // through as null.
            return value == null ? null : value.Replace("'", "''");
        }

        private static string ToNumericSqlValue(string value)
        {
            decimal number;
            // A value that parses as an invariant-culture decimal, such as "12.5" or "1e3", is
            // returned unquoted; any other text, such as a'b, becomes the quoted literal 'a''b'.
            if (value == null || decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return value;
            }
            return string.Format("'{0}'", EscapeSqlValue(value));
        }

        private string GetFieldValue(Field field,string value)
        {
            // Base data fields are always compared as quoted text, whatever their FieldType code.
            if(field is BaseDataField)
            {
                return string.Format("'{0}'", EscapeSqlValue(value));
            }
            bool quoted = true;
            switch (field.FieldType)
            {
                case SqlTinyInt:
                case SqlSmallInt:
                case SqlInt:
                case SqlMoney:
                case SqlFloat:
                case SqlBit:
                case SqlDecimal:
                case SqlNumeric:
                case SqlSmallMoney:
                case SqlBigInt:
                    quoted = false;
                    // Numeric codes normally stay unquoted, but ToNumericSqlValue still quotes
                    // text that does not parse as a number.
                    value = ToNumericSqlValue(value);
                    break;
                // Only SqlDatetime is turned into a timestamp literal here; DateTime.Parse throws
                // on an unparsable value, which each caller checks beforehand.
                case SqlDatetime:
                    quoted = false;
                    value = GetKSQlFormat(DateTime.Parse(value));
                    break;
            };
            // Any type code not listed above, including SqlSmallDatetime, ends here as a quoted,
            // escaped string.
            if (!quoted)
            {
                return value;
            }
            else
            {
                return string.Format("'{0}'", EscapeSqlValue(value));
            }
        }

        public void ShowBillList(string domId, string billFormId, IList<object> billPkids)
        {
            var formMeta = FormMetaDataCache.GetCachedFormMetaData(this.View.Context, billFormId);
            if (formMeta == null)
                return;

            string pidValues = "";
            // A null id list leaves the filter empty, so the list opens with no primary-key
            // restriction.
            if(billPkids != null)
            {
                if(formMeta.BusinessInfo.GetForm().PkFieldType == EnumPkFieldType.Guid)
                {
                    // Guid keys are quoted and escaped, giving for example PK IN ('a','b'); other
                    // key types go through ToNumericSqlValue, giving PK IN (1,2).
                    pidValues = string.Format("{0} IN ('{1}')", formMeta.BusinessInfo.GetForm().PkFieldName, string.Join("','", billPkids.Select(id => EscapeSqlValue(Convert.ToString(id)))));
                }
                else
                {
                    pidValues = string.Format("{0} IN ({1})", formMeta.BusinessInfo.GetForm().PkFieldName, string.Join(",", billPkids.Select(id => ToNumericSqlValue(Convert.ToString(id)))));
                }               
            }
            ShowForm(billFormId, pidValues);
        }
        private void ShowForm(string billFormId, string filterString, object customParam=null)
        {
            // The previous panel form is closed first, so only one search form is held in the
            // FPanelContent container.
            this.CloseOldForm();
            var parameter = new ListShowParameter();

            parameter.MultiSelect = false;
            parameter.IsShowFilter = false;
            //启用默认方案
            parameter.IsUseDefaultScheme = true;
            //清除已有的已使用的过滤方案，强制使用新的过滤方案
            parameter.IsShowUsed = true;
            parameter.FormId = billFormId;

            // A fresh GUID page id, with its dashes removed, makes every list a new page instead
            // of reusing an earlier one.
            parameter.PageId = Guid.NewGuid().ToString().Replace("-", "");
            parameter.OpenStyle.ShowType = ShowType.InContainer;
            parameter.OpenStyle.TagetKey = "FPanelContent";

            parameter.ListFilterParameter.Filter = filterString;
            //方案里面的默认排序方式
            parameter.CustomParams["UseDefaultScheme"] = "1";
            parameter.PermissionItemId = "6e44119a58cb4a8e86f6c385e14a17ad";
            List<Organization> orgList = PermissionServiceHelper.GetUserOrg(this.View.Context);
            // The list is limited to the ids of the user's organizations, joined with commas.
            parameter.MutilListUseOrgId = string.Join<long>(",", orgList.Select(a => a.Id));
            //不能放最后，移除完了会搞没了
            _view.OpenParameter.SetCustomParameter("CurSearchPageId", parameter.PageId);
            this.View.ShowForm(parameter);
        }

        public void ShowBillForm(string billFormId, object billPkId)
        {
            OperationStatus status = OperationStatus.EDIT;
            string billPkIdText = ObjectUtils.Object2String(billPkId);
            FormMetadata formMetadata = MetaDataServiceHelper.GetFormMetaData(this.View.Context, billFormId);
            // A false result from the function and data authority check means nothing is opened;
            // otherwise status tells whether the bill may be edited or only viewed.
            bool syncResult = BusinessDataServiceHelper.TryGetStatusByFuncDataAuth(this.View.Context, formMetadata.BusinessInfo, billFormId, billPkIdText, out status);
            if (syncResult)
            {
                // The View operation is validated for read-only access and the Audit operation
                // when the bill is editable, at the Init timing point for this one key.
                var operation = formMetadata.BusinessInfo.GetForm().GetOperation(FormOperationEnum.View.ToString());
                if (status == OperationStatus.EDIT)
                {
                    operation = formMetadata.BusinessInfo.GetForm().GetOperation(FormOperationEnum.Audit.ToString());
                }
                var result = BusinessDataServiceHelper.Validate(this.View.Context, formMetadata.BusinessInfo, new[] { billPkIdText }, operation.Operation, Kingdee.BOS.Core.Validation.Enum_TimingPoint.Init, null);
                if (result.IsSuccess)
                {
                    var parameter = new BillShowParameter
                    {
                        FormId = billFormId,
                        PKey = ObjectUtils.Object2String(billPkId),
                        Status = status
                    };
                    // The page id joins the host page id, form id and key, so opening the same
                    // bill again from the same view yields the same page id.
                    parameter.PageId = this.View.PageId + billFormId + billPkIdText;
                    parameter.OpenStyle.ShowType = ShowType.MainNewTabPage;
                    parameter.OpenStyle.TagetKey = "FMainTab";
                    this.View.ShowForm(parameter);
                }
            }
        }

        private void CloseOldForm()
        {
            // Reads the page id stored by the last Show call; when that view still exists it is
            // closed and the close is sent through the current view to the client.
            var cusview = this.View.OpenParameter.GetCustomParameter("CurSearchPageId");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(cusview))
            {
                IDynamicFormView view = this.View.GetView(cusview.ToString());
                if (view != null)
                {
                    view.Close();
                    this.View.SendDynamicFormAction(view);
                }
            }
        }
    }
}
