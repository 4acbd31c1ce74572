/*
 * Turns a natural-language search question into bill filters using two remote NLP services.
 * IntentClassify sends the question and the available search types to an intent service, which
 * returns a bill form number and a reworded question. Nl2sql then posts that question with the
 * bill's metadata, user details and Elasticsearch connection info, and ParseSuccessResult maps the
 * returned filter list into a BillSearchParam. RouteAndParseFilter chains the two and reduces
 * every failed or empty outcome to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.FullTextSearch.Common;
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FullTextSearch.Core
{
    public class NLUInvoker
    {
        public NLUInvoker()
        {
        }

        /// <summary>
        /// Returns null when the NLP host is not configured, when no bill is routed or the route is
        /// "Help", or when parsing yields no filters; exceptions from either call are logged and
        /// also become null. On success the reworded question replaces the parameter's Text.
        /// </summary>
        public BillSearchParam RouteAndParseFilter(Context ctx, string type, List<SearchType> searchTypes, string text)
        {
            var start = DateTimeHelper.CurrentUnixTimeMillis();
            try
            {
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(SearchConfig.NLPHost))
                {
                    return null;
                }
                var route = IntentClassify(type, searchTypes, text);
                if (route == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(route.BillFormId) ||
                    StringUtils.EqualsIgnoreCase(route.BillFormId, "Help"))
                {
                    return null;
                }
                var entityMeta = new EntityMetaManager().GetBillFormMeta(ctx, route.BillFormId);
                var nlParam = Nl2sql(ctx, entityMeta, route.Text);
                LoggerWithContext.Info(ctx, "BOS", $"route and nlu耗时: {DateTimeHelper.CurrentUnixTimeMillis() - start}毫秒");
                if (nlParam == null)
                {
                    return null;
                }
                if (nlParam.Filters == null || nlParam.Filters.Count == 0)
                {
                    return null;
                }
                nlParam.Text = route.Text;
                return nlParam;
            }
            catch (Exception e)
            {
                Logger.Error("", "routeAndParseFilter遇到问题：", e);
                return null;
            }
        }

        /// <summary>
        /// Search types are split into record and basic-data lists of name/number pairs; types of
        /// any other kind are not sent. isBasicData is true only if the type matching the requested
        /// id is basic data.
        /// </summary>
        public NLURoute IntentClassify(string type, List<SearchType> searchTypes, String text)
        {
            SearchType searchType = searchTypes.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.Id, type));
            JSONArray recordSearchTypes = new JSONArray();
            JSONArray basicDataSearchTypes = new JSONArray();
            for (int i = 0; i < searchTypes.Count; i++)
            {
                var item = searchTypes[i];
                if (item.TypeEnum == SearchTypeEnum.RECORD)
                {
                    recordSearchTypes.Add(CreateParam(item.Caption, item.Id));
                }
                else if (item.TypeEnum == SearchTypeEnum.BASICDATA)
                {
                    basicDataSearchTypes.Add(CreateParam(item.Caption, item.Id));
                }
            }

            String url = SearchConfig.IntentClassifyUrl;
            var isBasicData = searchType != null && searchType.TypeEnum == SearchTypeEnum.BASICDATA;
            Dictionary<String, String> parameters = new Dictionary<string, string>
            {
                {"type", StringUtils.EqualsIgnoreCase(type, "all") ? "all" : type},
                {"isBasicData", isBasicData.ToString()},
                {"question", text},
                {"record", recordSearchTypes.ToJSONString()},
                {"basicdata", basicDataSearchTypes.ToJSONString()}
            };

            Logger.Info("", $"intentClassify, url={url}, type={type}, isBasicData={isBasicData}, question={text}");

            var start = DateTimeHelper.CurrentUnixTimeMillis();
            string result = null;
            try
            {
                result = new HttpUtil().PostByFormUrlEncoded(url, parameters);
            }
            catch (Exception e)
            {
                Logger.Error("", "intentClassify遇到问题：", e);
                // A transport failure yields null; a reply that is not valid JSON throws from
                // Parse below instead.
                return null;
            }

            Logger.Info("",
                $"intentClassify, resp, 耗时：{DateTimeHelper.CurrentUnixTimeMillis() - start}毫秒, 内容={result}");
            JSONObject resultObj = JSONObject.Parse(result);
            // A missing errcode reads as -1, so only an explicit 0 counts as success; both tnumber
            // and question must then be non-blank.
            int errcode = resultObj.GetValue<int>("errcode", -1);
            if (errcode == 0)
            {
                JSONObject data = resultObj.GetJSONObject("data");
                string tnumber = data.GetString("tnumber");
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(tnumber))
                {
                    return null;
                }

                String question = data.GetString("question");
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(question))
                {
                    return null;
                }

                return new NLURoute(tnumber, question);
            }

            string description = resultObj.GetString("description");
            Logger.Info("", "intentClassify遇到问题：" + description);
            return null;
        }

        JSONObject CreateParam(string name, string number)
        {
            JSONObject param = new JSONObject();
            param["name"] = name;
            param["number"] = number;
            return param;
        }

        /// <summary>
        /// Transport failure throws a KDException, an unparsable reply returns null, and a non-zero
        /// errcode throws with the service's description.
        /// </summary>
        public BillSearchParam Nl2sql(Context ctx, EntityMeta entityMeta, String text)
        {
            String url = SearchConfig.NL2SqlUrl;

            var userName = ctx.UserName;
            // GetDptid currently returns an empty string, so userDept is always sent empty.
            var userDept = GetDptid(ctx.UserId);
            Dictionary<String, String> parameters = new Dictionary<string, string>();
            parameters["request_id"] = "";//可传入自己的唯一ID,用于请求日志跟踪
            parameters["text"] = text;
            parameters["userName"] = userName;
            parameters["userDept"] = userDept;
            LoggerWithContext.Info(ctx, "BOS",
                $"nl2sql, url={url}, text={text}, userName={userName}, userDept={userDept}");
            parameters["entityMeta"] = SerializationUtils.ConvertToJsonString(entityMeta);
            // ES info always comes from the default region, since a null region maps to it in
            // GetInstance.
            parameters["es"] = SerializationUtils.ConvertToJsonString(NLPEsAccess.GetInstance(null).GetEsInfo(ctx));
            var start = DateTimeHelper.CurrentUnixTimeMillis();
            String result = null;
            try
            {
                result = new HttpUtil().PostByFormUrlEncoded(url, parameters);
            }
            catch (Exception e)
            {
                Logger.Error("", "nl2sql遇到问题：", e);
                throw new KDException("nlp error", "搜索解析参数遇到问题");
            }

            LoggerWithContext.Info(ctx, "BOS",
                $"nl2sql, resp, 耗时：{DateTimeHelper.CurrentUnixTimeMillis() - start}毫秒, 内容={result}");

            JSONObject resultObj = null;
            try
            {
                resultObj = JSONObject.Parse(result);
            }
            catch (Exception e)
            {
                Logger.Error("", "nl2sql,解析结果遇到问题：", e);
                return null;
            }

            // Here a missing errcode defaults to 1, treating an incomplete reply as an error.
            int errcode = resultObj.GetValue<int>("errcode", 1);
            if (errcode == 0)
            {
                JSONObject data = resultObj.GetJSONObject("data");
                return ParseSuccessResult(data);
            }

            string description = resultObj.GetString("description");
            throw new KDException(NLPParseErrorCode, description);
        }

        /// <summary>
        /// Each filter entry becomes Filter(field, cp, values). Example:
        /// {"field":"f","cp":"=","value":["1"]} gives Filter("f", "=", ["1"]). An absent or empty
        /// "filter" array leaves Filters unset, which RouteAndParseFilter treats as no result.
        /// </summary>
        private BillSearchParam ParseSuccessResult(JSONObject data)
        {
            BillSearchParam ret = new BillSearchParam();
            String billFormId = data.GetString("billFormId");
            ret.BillFormId = billFormId;
            JSONArray filterArr = data.GetValue("filter", new JSONArray());
            if (filterArr.Count > 0)
            {
                int size = filterArr.Count;
                IList<Filter> filterList = new List<Filter>(size);
                for (int i = 0; i < size; i++)
                {
                    JSONObject filterItem = filterArr[i] as JSONObject;
                    String field = filterItem.GetString("field");
                    String cp = filterItem.GetString("cp");
                    JSONArray values = filterItem.GetValue("value", new JSONArray());
                    int valuesSize = values.Count;
                    IList<String> valueList = new List<String>(valuesSize);
                    for (int j = 0; j < valuesSize; j++)
                    {
                        valueList.Add(values.GetString(j));
                    }

                    filterList.Add(new Filter(field, cp, valueList));
                }

                ret.Filters = filterList;
            }

            return ret;
        }

        private string GetDptid(long userId)
        {
            return string.Empty;
        }

        private string NLPParseErrorCode => "data.nlp.nl2sql.parse";
    }
}
