/*
 * Calls directly the rules that the executor jobs use: menu ranking, the search type list, field
 * metadata, the index query, NLU routing, the polling counters, knowledge failure and menu
 * caching. The constructor starts the replacement servers. Tests that change NLPHost, the
 * knowledge URL or the menus array put the old value back in finally blocks.
 */
using Kingdee.BOS;
using Kingdee.BOS.FullTextSearch.Common;
using Kingdee.BOS.FullTextSearch.Core;
using Kingdee.BOS.FullTextSearch.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The rules that the jobs rest on: menus, scopes, field descriptions, the index query, NLU and polling.</summary>
    public class SearchRuleTests
    {
        public SearchRuleTests()
        {
            Servers.Start();
        }

        [Fact]
        public void SearchMenu_RanksPrefixThenContainsThenFullTextAndLimits()
        {
            // Three words with a limit of 3 and both filters on. The rows are expected in rising
            // level order, and the third row gets the default app icon.
            var menus = new AppSearcher().SearchMenu(Host.NewContext(), "凭证 明细 管理", 3, true, true);
            Assert.Equal(new[] { "GL01:3", "SAL02:8", "BD01:10" }, menus.Select(m => m["fnumber"] + ":" + m["level"]));
            Assert.Equal("../images/nlp/app.png", menus[2]["icon"]);
            // A null limit gives every prefix match, each at level 1.
            var prefix = new AppSearcher().SearchMenu(Host.NewContext(), "销售", null, true, true);
            Assert.Equal(new[] { "SAL01:1", "SAL02:1" }, prefix.Select(m => m["fnumber"] + ":" + m["level"]));
        }

        [Fact]
        public void GetSearchType_ListsAllKnowledgeTheMenuedFormsAndMore()
        {
            var types = new SearchTypeManager().GetSearchType(Host.NewContext());
            // All and Knowledge come first, More comes last, and the menued forms sit between
            // them, each written as Id:Caption:TypeEnum.
            Assert.Equal(new[] { "All:全部:All", "Knowledge:云知识:Knowledge", "SAL_SaleOrder:销售订单:BizBillData", "BD_Customer:客户资料:BasicData", "GL_VOUCHER:凭证:BizBillData", "More:更多:More" },
                types.Select(t => t.Id + ":" + t.Caption + ":" + t.TypeEnum));
        }

        [Fact]
        public void EntityMeta_DescribesSearchableFieldsAndHeaderFields()
        {
            var meta = new EntityMetaManager().GetBillFormMeta(Host.NewContext(), "SAL_SaleOrder");
            Assert.Equal("销售订单", meta.Name);
            Assert.Equal(new[] { "FBillNo:单据编号:text", "FDate:日期:date", "FCustId.FName:客户:BD_Customer", "FDocumentStatus:单据状态:enum", "FAmount:金额:number" },
                meta.Field.Select(f => f.Number + ":" + f.Name + ":" + f.Type));
            // Field index 3 is the status combo, which maps each caption to its stored code.
            Assert.Equal(new[] { "创建=A", "审核中=B", "已审核=C" }, ((ComboFieldMeta)meta.Field[3]).ComboItems.Select(i => i.Name + "=" + i.Number));
            var header = new EntityMetaManager().GetFormMetaDataHeadEntityFieldList(Host.NewContext(), "SAL_SaleOrder");
            // The head-entity list also holds FSaleOrgId and FNote, which the searchable list
            // leaves out.
            Assert.Equal(new[] { "FBillNo", "FDate", "FCustId", "FDocumentStatus", "FAmount", "FSaleOrgId", "FNote" }, header.Select(f => f.Number));
        }

        [Theory]
        [InlineData("bd_customer", new[] { "1001" })]
        [InlineData("all", new[] { "100001", "100003", "1001" })]
        public void Query_FiltersOnTheEntityOrOnEveryConfiguredEntity(string entity, string[] pkids)
        {
            var ctx = Host.NewContext();
            // all searches every configured entity and gives the hits in this order, using from 0
            // and size 10.
            var hits = new NLPEsAccess(ctx, "").Query(ctx, entity, "华为", new[] { "fcustid_string", "name_zh_cn_string" }, 0, 10);
            Assert.Equal(pkids, hits.Select(h => h["pkid"].ToString()));
            // An empty field list is expected to throw KDException.
            Assert.Throws<KDException>(() => new NLPEsAccess(ctx, "").Query(ctx, entity, "华为", new string[0], 0, 10));
        }

        [Fact]
        public void RouteAndParseFilter_IsOffWithoutNlpHostAndNullWithoutFilters()
        {
            var ctx = Host.NewContext();
            var types = new SearchTypeManager().GetSearchType(ctx);
            Assert.Null(new NLUInvoker().RouteAndParseFilter(ctx, "All", types, "销售订单 华为"));
            var host = SearchConfig.NLPHost;
            // A blank NLPHost turns NLU off, so even text that has a field and a value routes to
            // null.
            SearchConfig.NLPHost = " ";
            try
            {
                Assert.Null(new NLUInvoker().RouteAndParseFilter(ctx, "All", types, "销售订单 客户 华为"));
            }
            finally
            {
                SearchConfig.NLPHost = host;
            }
            // Nl2sql is expected to reject empty text with this exact message.
            var error = Assert.Throws<KDException>(() => new NLUInvoker().Nl2sql(ctx, new EntityMeta { Number = "SAL_SaleOrder" }, ""));
            Assert.Equal("text and entityMeta are required", error.Message);
        }

        [Theory]
        [InlineData(SearchActionEnum.GetAIESResult, "SESSION_CHECKESCOUNT")]
        [InlineData(SearchActionEnum.GetAIResult, "SESSION_CHECKAICOUNT")]
        public void Polling_RefiresUntilTheCounterPasses50(SearchActionEnum action, string counter)
        {
            var view = Host.NewView();
            // With the counter already at 50, the first call answers empty and fires the client
            // event once more. The second call fires nothing, so a single event remains.
            view.Session[counter] = 50;
            Assert.Empty(Host.Execute(view, action, "{}"));
            Assert.Equal(action.ToString(), Assert.Single(view.ClientEvents).EventName);
            Assert.Empty(Host.Execute(view, action, "{}"));
            Assert.Single(view.ClientEvents);
        }

        [Fact]
        public void KnowledgeSearch_GivesErrorJsonWhenTheSiteFails()
        {
            var url = HostData.Current["knowledgeUrl"];
            // Points the knowledge URL at a path the server does not serve. KnowledgeSearch then
            // gives JSON with errcode 1, and SearchKnowledge gives an empty list.
            HostData.Current["knowledgeUrl"] = "http://127.0.0.1:9203/missing";
            try
            {
                var reply = JObject.Parse(SysIntegrationServiceHelper.KnowledgeSearch(Host.NewContext(), new SearchParams { Content = "销售" }));
                Assert.Equal("1", (string)reply["errcode"]);
                Assert.Empty(HelpSearcher.SearchKnowledge(Host.NewView(), "销售", 10));
            }
            finally
            {
                HostData.Current["knowledgeUrl"] = url;
            }
        }

        [Fact]
        public void MenuData_IsCachedForWebClientsWithBothFiltersOn()
        {
            var ctx = Host.NewContext();
            // A unique user name keeps this test's cache entry apart from those of other tests.
            ctx.UserName = "cache" + Guid.NewGuid().ToString("N");
            Assert.Equal(4, MenuArrayCacheHelper.GetMenuData(ctx, true, true).Count);
            // With both filters on, 4 of the 6 menus are returned; with both off, all 6 are.
            Assert.Equal(6, MenuArrayCacheHelper.GetMenuData(ctx, false, false).Count);
            var menus = (JArray)HostData.Current["menus"];
            var removed = menus[0];
            removed.Remove();
            try
            {
                Assert.Equal(4, MenuArrayCacheHelper.GetMenuData(ctx, true, true).Count);
                ctx.ClientInfo.ClientType = 0;
                // After a menu is removed, the web client (type 16) still gets the cached 4. Type
                // 0 gets a fresh count of 3.
                Assert.Equal(3, MenuArrayCacheHelper.GetMenuData(ctx, true, true).Count);
            }
            finally
            {
                // Puts the removed menu back at its original position for the other tests.
                menus.Insert(0, removed);
            }
        }
    }
}
