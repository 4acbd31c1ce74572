/*
 * Fetches help knowledge from a cloud community service and opens knowledge links for a form view.
 * GetAuthCode gets an authorization code in stages: a product instance id from the current
 * product, then a cloud platform access token, then an auth code from YunZhiJiaServiceHelper. A
 * failed stage or an exception yields an empty string. SearchKnowledge sends that code and the
 * keyword to a knowledge search, removes markup from each entry and flattens it into a string
 * dictionary with fixed keys. OpenKnowledgeLink sends the code and the product instance id along
 * with a link.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Objects.CommunityIntegration;
using Kingdee.BOS.Core.YunZhiJia;
using Kingdee.BOS.FullTextSearch.Common;
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.ProductModel;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FullTextSearch.Core
{
    /// <summary>
    /// 帮助搜索
    /// </summary>
    public class HelpSearcher
    {
        /// <summary>
        /// Compared with the context's DatabaseCategory cast to int; a match together with a
        /// non-empty TenantId skips authentication.
        /// </summary>
        private const int TenantDatabaseCategory = 4;

        /// <summary>
        /// 查询ICE AuthCode
        /// </summary>
        public static string GetAuthCode(IDynamicFormView view)
        {
            string prodinstcode = "";
            return GetAuthCode(view, out prodinstcode);
        }

        /// <summary>
        /// 查询ICE AuthCode
        /// </summary>
        public static string GetAuthCode(IDynamicFormView view, out string prodinstcode)
        {
            try
            {
                Context ctx = view.Context;
                prodinstcode = "";
                // In that case the method returns an empty code before any remote call.
                if (view != null && ((int)view.Context.DatabaseCategory == TenantDatabaseCategory) && !ctx.TenantId.IsNullOrEmpty())
                {
                    return "";
                }
                KDProduct currentProduct = ProductModelContainerFactory.TryGetCurrent(ctx).KDProduct;
                // An empty instance id, whether from a missing product or from the lookup, ends
                // the chain with an empty code.
                prodinstcode = (currentProduct == null) ? "" : currentProduct.GetProductInstanceID(ctx.UserName);
                if (string.IsNullOrEmpty(prodinstcode))
                {
                    return "";
                }
                var authResult = CloudPlatServiceHelper.Authentication(ctx, prodinstcode, ctx.KDPassportId);
                if (!authResult.Successful)
                {
                    return "";
                }
                // The access token from the authentication step is exchanged here for the auth
                // code.
                var getAuthCodeResult = YunZhiJiaServiceHelper.GetAuthCode(ctx, authResult.Result.data.access_token, "");
                if (!getAuthCodeResult.Successful)
                {
                    return "";
                }
                return getAuthCodeResult.Result.data.auth_code;
            }
            catch (Exception ex)
            {
                // prodinstcode is reset so callers receive "" as the out value when any step
                // throws.
                prodinstcode = "";
                LoggerWithContext.Error(view.Context, "BOS", "GetAuthCode is Exception", ex);
            }
            return "";
        }

        /// <summary>
        /// 知识搜索
        /// </summary>
        /// <param name="view">dynamicFormView</param>
        /// <param name="keyword">关键字</param>
        /// <param name="limit">搜索数量限制</param>
        public static List<Dictionary<string, string>> SearchKnowledge(IDynamicFormView view, String keyword, int limit)
        {
            // Elapsed time is measured from here, so it includes the auth code lookup.
            var startTime = DateTimeHelper.CurrentUnixTimeMillis();
            string pageid = "";
            string openurl = "";
            string openType = "";
            string apptype = "";
            string extend = "";
            string token = "";
            String auth_code = GetAuthCode(view);
            string apiType = "knowledge";
            int pageindex = 1;
            int pagesize = limit;

            var dics = new List<Dictionary<string, string>>();

            // Only the keyword, auth code, page index 1 and page size carry values; the other
            // string arguments are empty.
            var param = new SearchParams(pageid, openurl, openType, apptype, extend, token, keyword, auth_code, pageindex, pagesize, true, apiType) { Location = "search" };
            try
            {
                var json = SysIntegrationServiceHelper.KnowledgeSearch(view.Context, param);
                var jsonObj = JSONObject.Parse(json);
                // A missing or non-array content gives an empty result list instead of null.
                var contents = jsonObj.Get("content") as JSONArray;
                if (contents == null)
                {
                    contents = new JSONArray();
                }
                foreach (var item in contents)
                {
                    var node = (JSONObject)item;

                    var title = node.GetValue<String>("title", "");
                    var url = node.GetValue<String>("entityUrl", "");
                    var type = node.GetValue<String>("entity-type", "");
                    var updatetime = node.GetValue<String>("updatedAt", "");
                    var content = node.GetValue<String>("content", "");

                    // For "Question" entries, the description and update time come from the nested
                    // answer object when it exists.
                    if ("Question".Equals(type))
                    {
                        var answer = node.GetJSONObject("answer");
                        if (answer != null)
                        {
                            content = answer.GetValue<String>("description", "");
                            updatetime = answer.GetValue<String>("updatedAt", "");
                        }
                    }

                    if(content != null)
                    {
                        // The lazy pattern removes each tag separately; for example,
                        // "<p>a</p><b>c</b>" becomes "ac".
                        content = Regex.Replace(content, "<.*?>", "");
                    }

                    var helpItem = new Dictionary<string, string>();
                    helpItem["title"] = title;
                    helpItem["desc"] = content;
                    helpItem["url"] = url;
                    helpItem["updateTime"] = updatetime;
                    // Defaults to "0" when views is absent, which parseViewCount in
                    // FullResultSearcher reads as 0.
                    helpItem["viewCount"] = node.GetValue<String>("views", "0");
                    helpItem["helpType"] = ConvertHelpType(type);

                    dics.Add(helpItem);
                }
                return dics;
            }
            catch (Exception e)
            {
                // On any exception the error is logged and the method falls through to return
                // null, so callers must handle null.
                LoggerWithContext.Error(view.Context, "", "云社区知识搜索遇到问题。" + e.Message, e);

            }
            finally
            {
                // The timing log is written after success and after failure alike.
                LoggerWithContext.Info(view.Context, "BOS", string.Format("知识搜索耗时：{0}毫秒", DateTimeHelper.CurrentUnixTimeMillis() - startTime));
            }
            return null;
        }

        public static void OpenKnowledgeLink(IDynamicFormView view, String openurl, String searchText, String pageid = "", String apitype = "search")
        {
            // A null or blank link does nothing, and no auth code is requested.
            if (string.IsNullOrWhiteSpace(openurl)) return;

            String auth_code = "";
            String prodinstcode = "";
            // 获取云服务授权码
            auth_code = GetAuthCode(view, out prodinstcode);

            var param = new JSONObject();
            param["openurl"] = openurl;
            param["searchtext"] = searchText;
            param["apitype"] = apitype;
            param["pageid"] = pageid;
            param["prod_inst_code"] = prodinstcode;

            KnowledgeSearchHelper.OpenKnowledgeLink(view, param, auth_code);
        }

        /// <summary>
        /// Known types map to localized labels; an unknown type is logged and returned unchanged,
        /// so "Video" stays "Video".
        /// </summary>
        static String ConvertHelpType(String type)
        {
            if (type.IsNullOrEmptyOrWhiteSpace()) return string.Empty;

            if ("Question".Equals(type)) return ResManager.LoadKDString("问答", "00221619030031948", SubSystemType.BOS);

            if ("Article".Equals(type)) return ResManager.LoadKDString("文章", "00221619030031949", SubSystemType.BOS);

            if ("Course".Equals(type)) return ResManager.LoadKDString("课程", "00221619030031950", SubSystemType.BOS);


            Logger.Info("", "unknow type of help: " + type);
            return type;
        }
    }
}
