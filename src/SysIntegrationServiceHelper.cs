/*
 * Queries a remote knowledge search service over HTTP GET and hands back its response body as a
 * string. The long KnowledgeSearch overload only copies its arguments into a SearchParams and
 * calls the short one, which builds the URL and query string from the configured base address, the
 * context and those parameters. A failed request or an empty reply is turned into a small JSON
 * object with errcode 1 and a description, so callers receive either the service's text or that
 * error object.
 */
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDHttpUtility;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Text;

namespace Kingdee.BOS.FullTextSearch.Core
{
    public class SysIntegrationServiceHelper
    {
        #region 公有方法

        /// <summary>
        /// 根据关键词搜索知识信息
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="type">预留，结构化类型：002006-帮助，002003-实务，002005-案例，002009-高代码实例，002008-API，002007-Table，002010-错误代码，003-单据介绍，004-流程介绍，005-点击链接打开高代码示例</param>
        /// <param name="domain">预留，领域</param>
        /// <param name="module">预留，模块：004004001003-供应链，004004001007-HR管理系统，004004001004-财务会计，004004001002-人力资本，004004001001-电子交易平台，004004001005-小型企业管理，004004001006-管理会计，004004001008-客户服务</param>
        /// <param name="bizentity">预留，业务实体</param>
        /// <param name="label">预留，标签，范围：领域/014 业务实体/016</param>
        /// <param name="restrictIn">预留</param>
        /// <param name="content">匹配关键词，不超过20个字符</param>
        /// <param name="authcode">Authcode，根据域名所申请的验证码</param>
        /// <param name="page">页码</param>
        /// <param name="pageSize">页长</param>
        /// <param name="allowHtml">是否允许HTML代码，空默认为false</param>
        /// <param name="searchScope">云知识检索范围:inline-内嵌范围,outer-外部范围</param>
        /// <returns></returns>
        public static string KnowledgeSearch(Context ctx, string type, string domain, string module, string bizentity, string label, string restrictIn, string content, string authcode, int page, int pageSize, bool? allowHtml, string searchScope)
        {
            
            SearchParams searchParams = new SearchParams();
            searchParams.Type = type;
            searchParams.Domain = domain;
            searchParams.Module = module;
            searchParams.Bizentity = bizentity;
            searchParams.Label = label;
            searchParams.RestrictIn = restrictIn;
            searchParams.Content = content;
            searchParams.Authcode = authcode;
            searchParams.Page = page;
            searchParams.PageSize = pageSize;
            searchParams.AllowHtml = allowHtml;
            searchParams.SearchScope = searchScope;

            return KnowledgeSearch(ctx, searchParams);
        }

        /// <summary>
        /// 根据关键词搜索知识信息
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="searchParams">搜索参数</param>
        /// <returns></returns>
        public static string KnowledgeSearch(Context ctx, SearchParams searchParams)
        {
            // The path segment depends only on whether the context has a tenant id: 1 with one, 2
            // without.
            string productId = "2";
            if (!string.IsNullOrEmpty(ctx.TenantId))
            {
                productId = "1";
            }
            // Trailing slashes are trimmed from the configured base so the joined path has a
            // single slash before product.
            string urlStr = new StringBuilder(KDConfiguration.Current.KnowLedgeUrl.TrimEnd('/')).Append("/product/").Append(productId).Append("/search").ToString();
            string response = null;
            Dictionary<string, string> queryParams = new Dictionary<string, string>();
            // uid is sent only when the passport id has visible characters; every other key below
            // is always present, even when its value is null.
            if (!string.IsNullOrWhiteSpace(ctx.KDPassportId))
            {
                queryParams["uid"] = ctx.KDPassportId;
            }
            queryParams["types"] = searchParams.Type;
            // Domain and Location come from searchParams; the long overload never sets Location.
            queryParams["domain"] = searchParams.Domain;
            queryParams["module"] = searchParams.Module;
            queryParams["bizentity"] = searchParams.Bizentity;
            queryParams["label"] = searchParams.Label;
            queryParams["restrictIn"] = searchParams.RestrictIn;
            queryParams["text"] = searchParams.Content;
            queryParams["authcode"] = searchParams.Authcode;
            queryParams["page"] = searchParams.Page.ToString();
            queryParams["pageSize"] = searchParams.PageSize.ToString();
            queryParams["searchScope"] = searchParams.SearchScope;
            queryParams["location"] = searchParams.Location;

            //如果是允许HTML代码，那么意味着eplus需要返回返回一些HTML标签
            bool allowHtml = searchParams.AllowHtml.GetValueOrDefault();
            if (allowHtml)
            {
                queryParams["allowHtml"] = "true";
            }

            try
            {
                StringBuilder parameters = new StringBuilder("");
                foreach (KeyValuePair<string, string> parameter in queryParams)
                {
                    // Values are URL-encoded, so '&', '=', '#' or '+' in the search text stay part
                    // of it. Null values become "key=" with nothing after it.
                    parameters.Append("&" + parameter.Key + "=" + Uri.EscapeDataString(parameter.Value ?? ""));
                }

                // Each pair was written with a leading &, so trimming the first one leaves
                // key=value&key=value after the ?.
                urlStr = urlStr + "?" + parameters.ToString().TrimStart('&');
                response = RequestUtility.HttpGet(urlStr, 30000);
            }
            catch (Exception e)
            {
                // Any exception from encoding or the request becomes an error object whose
                // description is the exception message, rather than reaching the caller.
                JSONObject errorObj = new JSONObject();
                errorObj["errcode"] = "1";
                errorObj["description"] = e.Message;

                return errorObj.ToJSONString();
            }
            // A null, empty or whitespace reply is also reported as errcode 1 with a localized
            // description; a non-empty body is returned as is, without checking its content.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(response))
            {
                
                JSONObject errorObj = new JSONObject();
                errorObj["errcode"] = "1";
                errorObj["description"] = ResManager.LoadKDString("获取社区云信息异常", "00221619030031955", SubSystemType.XZS, new object[0]);

                return errorObj.ToJSONString();
            }

            return response;
        }

        #endregion

    }
}
