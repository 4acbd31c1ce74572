/*
 * Splits text into words by calling an HTTP word-segmentation service and reading the term list
 * from its JSON reply. The request carries the text plus the current millisecond time as a request
 * id. Any failure, including a reply lacking the expected nested fields, is logged and the
 * original text comes back as a single token.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Kingdee.BOS.FullTextSearch.Common;
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.FullTextSearch.Core
{
    public class NLPTokenizer
    {
        /// <summary>
        /// Reads data.data.result from the reply; each entry is trimmed and blank entries are
        /// dropped, so the array may be empty even on success.
        /// </summary>
        public String[] Tokenize(String text)
        {
            String url = SearchConfig.WordSegmentUrl;
            try
            {
                var start = DateTimeHelper.CurrentUnixTimeMillis();
                String requestUrl = string.Format("{0}?text={1}&request_id={2}", url, HttpUtility.UrlEncode(text),
                    HttpUtility.UrlEncode(start.ToString()));//调用NLP服务需要增加的请求字段
                Logger.Info("", "NLP segment, url=" + requestUrl);
                var result = new HttpUtil().Get(requestUrl);
                Logger.Info("", string.Format("NLP segment takes {0} ms, result: {1}",
                    DateTimeHelper.CurrentUnixTimeMillis() - start, result));

                JSONObject serverResult = SerializationUtils.ConvertStringToJson<JSONObject>(result);
                JObject outerData = serverResult.Get("data") as JObject;
                checkNotNull(outerData);
                JObject data = outerData["data"] as JObject;
                checkNotNull(data);
                JArray tokens = data["result"] as JArray;
                checkNotNull(tokens);
                List<String> tokenList = new List<String>();
                for (int i = 0; i < tokens.Count; i++)
                {
                    String term = ObjectUtils.Object2String(tokens[i]).Trim();
                    if (term.Length > 0)
                    {
                        tokenList.Add(term);
                    }
                }

                return tokenList.ToArray();
            }
            catch (Exception e)
            {
                Logger.Error("", "调用NLP分词接口遇到问题。", e);
                // Falling back to the whole text lets callers still search when segmentation
                // fails.
                return new String[] {text};
            }
        }

        /// <summary>
        /// Throws so a missing JSON level jumps to the catch in Tokenize instead of causing a null
        /// dereference.
        /// </summary>
        private void checkNotNull(Object value)
        {
            if (value == null)
            {
                throw new KDException("nlp error", ResManager.LoadKDString("调用中文分词接口遇到问题", "00221619030031954",
                    SubSystemType.SERVICES));
            }
        }
    }
}
