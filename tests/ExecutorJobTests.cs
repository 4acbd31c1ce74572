/*
 * Runs each search action the way the host does, through SearchActionExecutor.Execute on a fresh
 * view, and checks the responses, client events, shown forms, URLs and error messages that each
 * action leaves on that view. The constructor starts the replacement servers before every test,
 * and the Lazy in Servers makes sure they start only once per process. FastResult's index search
 * and aiRec answer later, so their results are read back with Host.Poll, which keeps running the
 * polling action on the same view. Two tests change shared static settings (the region port and
 * NLPHost) and restore them in finally blocks, which is safe only because the assembly runs its
 * tests one at a time.
 */
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.FullTextSearch.Common;
using Kingdee.BOS.FullTextSearch.Core;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.JSON;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace Tests
{
    /// <summary>The executor's jobs, run as the host runs them, against the replacement servers.</summary>
    public class ExecutorJobTests
    {
        public ExecutorJobTests()
        {
            Servers.Start();
        }

        [Fact]
        public void FastResult_CollectsPermittedBillThumbnailsThroughThePoll()
        {
            var view = Host.NewView();
            // FastResult answers at once with a single FastResult response and registers a
            // GetAIESResult client event. The bill thumbnails arrive only through that polled
            // action.
            var first = Assert.Single(Host.Execute(view, SearchActionEnum.FastResult, "{\"Text\":\"华为\",\"Type\":\"SAL_SaleOrder\"}"));
            Assert.Equal("FastResult", first.Key);
            Assert.Equal("GetAIESResult", Assert.Single(view.ClientEvents).EventName);
            // Host.Poll returns null once its tries run out, so Assert.Single fails here rather
            // than hanging.
            var result = Assert.Single(Host.Poll(view, SearchActionEnum.GetAIESResult));
            Assert.Equal("AIESResult", result.Key);
            // SO-0003 belongs to an organisation the user is not in; the amount is a field the user may not read, so it has no line.
            var thumbnail = Assert.Single((List<SearchThumbnail>)result.Data);
            // The expected icon file name is the form id in lower case.
            Assert.Equal(("SO-0001", "华为技术", "../images/nlp/sal_saleorder.png"), (thumbnail.Title, thumbnail.SubTitle, thumbnail.Icon));
            var summary = (SearchBillFormSummary)thumbnail.Summary;
            // The summary fields are expected as caption=value pairs in this exact order.
            Assert.Equal(new[] { "客户=华为技术", "单据状态=已审核", "日期=2024-03-05" }, summary.Fields.Select(f => f.Key + "=" + f.Value));
            Assert.Equal(("OpenBill", "打开单据"), (thumbnail.Action.Key, thumbnail.Action.Caption));
            // OpenBill's methodParam holds the lower-cased form id and the bill key, which is the
            // same pair that ShowBillForm takes in ShowBillForm_OpensAnExistingRecordForEditing.
            Assert.Equal(new object[] { "sal_saleorder", "100001" }, (JSONArray)((JSONObject)thumbnail.Action.Args)["methodParam"]);
        }

        [Fact]
        public void FastResult_AnEarlierSearchStillRunningLeavesTheLaterResult()
        {
            // Reads the private static Settings object by reflection and takes its default region,
            // so that one search can be sent to another port. Every request reads this change
            // until the port is restored.
            var region = (JObject)((JObject)typeof(SearchConfig).GetField("Settings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))["Regions"]["default"];
            // Port 0 gives a free loopback port. Nothing on it ever replies, so a search sent
            // there stays pending until the connection is closed.
            var gate = new TcpListener(IPAddress.Loopback, 0);
            gate.Start();
            try
            {
                var view = Host.NewView();
                region["port"] = ((IPEndPoint)gate.LocalEndpoint).Port.ToString();
                try
                {
                    Host.Execute(view, SearchActionEnum.FastResult, "{\"Text\":\"小米\",\"Type\":\"All\"}");
                    // Waits up to five seconds (5,000,000 microseconds) for the earlier search to
                    // connect. A listening socket turns readable when a connection is waiting.
                    Assert.True(gate.Server.Poll(5000000, SelectMode.SelectRead));
                }
                finally
                {
                    // The port is restored in finally, so a failed wait cannot leave later
                    // searches pointed at the gate.
                    region["port"] = "9201";
                }
                // Accepting the connection without replying keeps the first search in flight while
                // the second one runs.
                var held = gate.AcceptTcpClient();
                Host.Execute(view, SearchActionEnum.FastResult, "{\"Text\":\"华为\",\"Type\":\"SAL_SaleOrder\"}");
                Assert.NotNull(Host.Poll(view, SearchActionEnum.GetAIESResult));
                // The earlier search's index request fails only now, after the later search has its result.
                held.Close();
                // Gives the earlier search time to fail once its connection is closed. The check
                // below expects that this failure did not replace or clear the later search's
                // result.
                Thread.Sleep(500);
                // Runs the polling action once, directly. The stored result is expected to still
                // be the later search's single sale-order thumbnail.
                var thumbnail = Assert.Single((List<SearchThumbnail>)Assert.Single(Host.Execute(view, SearchActionEnum.GetAIESResult, "{}")).Data);
                Assert.Equal("SO-0001", thumbnail.Title);
            }
            finally
            {
                gate.Stop();
            }
        }

        /// <summary>
        /// Each row gives the form type, the search text, and the expected title, subtitle and
        /// icon. The voucher row expects a composed title with no subtitle, and the customer row
        /// expects a subtitle and an empty icon.
        /// </summary>
        [Theory]
        [InlineData("GL_VOUCHER", "0001", "2024年 3期 记0001", "", "../images/nlp/gl_voucher.png")]
        [InlineData("BD_Customer", "华为", "华为技术", "CUST001", "")]
        public void FastResult_TitlesAndIconsByForm(string type, string text, string title, string subTitle, string icon)
        {
            var view = Host.NewView();
            // The text and type are joined into the JSON without escaping, so the data rows must
            // not contain quotes or backslashes.
            Host.Execute(view, SearchActionEnum.FastResult, "{\"Text\":\"" + text + "\",\"Type\":\"" + type + "\"}");
            var thumbnail = Assert.Single((List<SearchThumbnail>)Host.Poll(view, SearchActionEnum.GetAIESResult)[0].Data);
            Assert.Equal((title, subTitle, icon), (thumbnail.Title, thumbnail.SubTitle, thumbnail.Icon));
        }

        [Fact]
        public void FastResult_HelpTypeGivesKnowledgeThumbnails()
        {
            var view = Host.NewView();
            // The help type answers synchronously, so the knowledge thumbnails are in FastResult's
            // own response. The last assertion checks that no polling event was registered.
            var data = (List<SearchThumbnail>)Assert.Single(Host.Execute(view, SearchActionEnum.FastResult, "{\"Text\":\"销售订单\",\"Type\":\"help\"}")).Data;
            Assert.Equal(new[] { "销售订单如何反审核？", "销售订单的价格策略" }, data.Select(t => t.Title));
            Assert.All(data, t => Assert.Equal(("Help", "OpenHelp"), (t.TypeId, t.Action.Key)));
            Assert.Equal(52, ((SearchHelpSummary)data[0].Summary).ViewCount);
            Assert.Empty(view.ClientEvents);
        }

        [Fact]
        public void NlpSearch_PutsGroupsWithCountsBeforeEmptyOnes()
        {
            var view = Host.NewView();
            // A semantic request with NluText and a filter of FDocumentStatus = C. The responses
            // come back as CorrectResult and then Main, and Main's data holds SearchResultItem
            // objects.
            var responses = Host.Execute(view, SearchActionEnum.nlpSearch, "{\"Text\":\"SO\",\"Type\":\"SAL_SaleOrder\",\"BillFormId\":\"SAL_SaleOrder\",\"SemanticSearch\":true,"
                + "\"NluText\":\"单据状态 已审核\",\"Filters\":[{\"Field\":\"FDocumentStatus\",\"Cp\":\"=\",\"Value\":[\"C\"]}]}");
            Assert.Equal(new[] { "CorrectResult", "Main" }, responses.Select(r => r.Key));
            var items = ((List<object>)responses[1].Data).Cast<SearchResultItem>().ToList();
            // The bill-form group, which has 2 hits, is expected ahead of the semantic group,
            // which has 0.
            Assert.Equal(new[] { "BillForm:2", "SemanticSearch:0" }, items.Select(i => i.Type + ":" + i.Count));
            // A request that turns semantic search off keeps its own type, whatever type the session last searched.
            var all = Host.Execute(view, SearchActionEnum.nlpSearch, "{\"Text\":\"华为\",\"Type\":\"All\",\"SemanticSearch\":false}");
            Assert.Equal(new[] { "客户" }, ((List<object>)all[1].Data).Cast<SearchResultItem>().Select(i => i.Name));
            // Action is an object[] holding a single SearchAction. Its methodParam holds the
            // container key, the lower-cased form id and the keys of the hits.
            var listAction = (SearchAction)((object[])items[0].Action).Single();
            Assert.Equal("ShowBillFormListInContainer", listAction.Key);
            Assert.Equal(new object[] { "portal_so_sal_saleorder", "sal_saleorder", new object[] { "100001", "100002" } }, (JSONArray)((JSONObject)listAction.Args)["methodParam"]);
        }

        [Fact]
        public void NlpSearch_HelpTypeGivesTheKnowledgeGroup()
        {
            var responses = Host.Execute(Host.NewView(), SearchActionEnum.nlpSearch, "{\"Text\":\"销售订单\",\"Type\":\"help\"}");
            // The help type gives one group in Main, typed SocialCommunity with a count of 2.
            var item = (SearchResultItem)Assert.Single((List<object>)responses[1].Data);
            Assert.Equal(("SocialCommunity", 2), (item.Type, item.Count));
            var all = (SearchAction)((object[])item.Action).Single();
            // The "all" action passes a SearchResultItem as its only methodParam, and that item's
            // Content lists the help summaries.
            var clone = (SearchResultItem)((JSONArray)((JSONObject)all.Args)["methodParam"]).Single();
            Assert.Equal(new[] { "销售订单如何反审核？", "销售订单的价格策略" }, clone.Content.Cast<SearchHelpSummary>().Select(s => s.Title));
        }

        [Fact]
        public void NlpSearch_SemanticEntryCarriesTheFiltersAndKeepsThemWhenSearchedAgain()
        {
            var view = Host.NewView();
            // Text that names a form, a field and a value gives one semantic entry. Its
            // methodParam holds the form id, the remaining words and the Filter list.
            var item = (SearchResultItem)Assert.Single((List<object>)Host.Execute(view, SearchActionEnum.nlpSearch, "{\"Text\":\"销售订单 客户 华为\",\"Type\":\"All\"}")[1].Data);
            var args = (JSONArray)((JSONObject)((SearchAction)((object[])item.Action).Single()).Args)["methodParam"];
            Assert.Equal(("OpenSemanticSearch", "SAL_SaleOrder", "客户 华为"), (((SearchAction)((object[])item.Action)[0]).Key, args[0], args[1]));
            var filter = Assert.Single((IList<Filter>)args[2]);
            // Rebuilds the request this entry would send back, reusing the Filter list taken from
            // its arguments.
            var again = new SearchRequest { Text = "销售订单 客户 华为", Type = "All", BillFormId = "SAL_SaleOrder", NluText = "客户 华为", SemanticSearch = true, Filters = (IList<Filter>)args[2] };
            var host = SearchConfig.NLPHost;
            // A blank NLPHost turns NLU off, so the filter in the second answer can only come from
            // the request's own Filters.
            SearchConfig.NLPHost = "";
            try
            {
                var kept = (SearchResultItem)((List<object>)Host.Execute(view, SearchActionEnum.nlpSearch, Newtonsoft.Json.JsonConvert.SerializeObject(again))[1].Data).Single();
                var keptFilter = Assert.Single((IList<Filter>)((JSONArray)((JSONObject)((SearchAction)((object[])kept.Action)[0]).Args)["methodParam"])[2]);
                // The field and operator must match the first answer, and the value must be the
                // search term.
                Assert.Equal((filter.Field, filter.Cp, "华为"), (keptFilter.Field, keptFilter.Cp, keptFilter.Value.Single()));
            }
            finally
            {
                SearchConfig.NLPHost = host;
            }
        }

        [Fact]
        public void AiRec_GivesTheSemanticEntryThroughThePoll()
        {
            var view = Host.NewView();
            // aiRec returns an empty list at once. The semantic entry arrives by polling
            // GetAIResult, whose response key is BillForm.
            Assert.Empty(Host.Execute(view, SearchActionEnum.aiRec, "{\"Text\":\"销售订单 单据状态 已审核\",\"Type\":\"All\"}"));
            var response = Assert.Single(Host.Poll(view, SearchActionEnum.GetAIResult));
            var thumbnail = Assert.Single((IList<SearchThumbnail>)response.Data);
            Assert.Equal(("BillForm", "SemanticSearch", "销售订单", "SearchAgainBySematics"), (response.Key, thumbnail.TypeId, thumbnail.TypeName, thumbnail.Action.Key));
            // Here Args is a whole SearchRequest that is ready to send again, with SemanticSearch
            // set and the status filter already parsed.
            var request = (SearchRequest)thumbnail.Action.Args;
            Assert.Equal(("SAL_SaleOrder", "单据状态 已审核", true), (request.BillFormId, request.NluText, request.SemanticSearch));
            Assert.Equal(("FDocumentStatus", "=", "C"), (request.Filters[0].Field, request.Filters[0].Cp, request.Filters[0].Value[0]));
        }

        [Fact]
        public void SearchCondition_PreviewsTheSemanticSearch()
        {
            var view = Host.NewView();
            var request = new SearchRequest { Text = "客户 华为", Type = "SAL_SaleOrder", BillFormId = "SAL_SaleOrder" };
            // Calls SearchCondition directly on an executor with its View set, which skips Execute
            // and its JSON parsing.
            var response = Assert.Single(new SearchActionExecutor { View = view }.SearchCondition(view, request));
            var thumbnail = Assert.Single((List<SearchThumbnail>)response.Data);
            Assert.Equal(("ConditionResult", "销售订单", "客户 华为"), (response.Key, thumbnail.TypeName, thumbnail.Title));
            // The preview's request carries SemanticSearch false.
            Assert.Equal(false, ((SearchRequest)thumbnail.Action.Args).SemanticSearch);
        }

        [Fact]
        public void ShowBillForm_OpensAnExistingRecordForEditing()
        {
            var view = Host.NewView();
            Host.Execute(view, SearchActionEnum.ShowBillForm, "{\"methodParam\":[\"sal_saleorder\",\"100001\"]}");
            // The second key names no record, so only the first call is expected to show a form.
            Host.Execute(view, SearchActionEnum.ShowBillForm, "{\"methodParam\":[\"sal_saleorder\",\"999\"]}");
            var bill = Assert.IsType<BillShowParameter>(Assert.Single(view.ShownForms));
            // The expected PageId is the parent's PageId followed by the form id and the key. The
            // bill opens for editing in a new main tab.
            Assert.Equal(("100001", OperationStatus.EDIT, view.PageId + "sal_saleorder100001", ShowType.MainNewTabPage), (bill.PKey, bill.Status, bill.PageId, bill.OpenStyle.ShowType));
        }

        [Theory]
        [InlineData("sal_saleorder", "[\"100001\",\"x'1\"]", "FID IN (100001,'x''1')")]
        [InlineData("GL_VOUCHER", "[\"5f1c0a9e-0001\",\"o'k\"]", "FVOUCHERID IN ('5f1c0a9e-0001','o''k')")]
        public void ShowBillList_FiltersOnTheKeysQuotedByKeyType(string formId, string ids, string filter)
        {
            var view = Host.NewView();
            // methodParam holds a container key, the form id and the keys. Sale-order keys that
            // are numeric stay bare, while other values are quoted with single quotes doubled.
            // Voucher keys are always quoted.
            Host.Execute(view, SearchActionEnum.ShowBillList, "{\"methodParam\":[\"dom\",\"" + formId + "\"," + ids + "]}");
            var list = Assert.IsType<ListShowParameter>(Assert.Single(view.ShownForms));
            // The list is expected to carry the org id string 1,2 and to open in the FPanelContent
            // container.
            Assert.Equal((filter, "1,2", "FPanelContent"), (list.ListFilterParameter.Filter, list.MutilListUseOrgId, list.OpenStyle.TagetKey));
        }

        [Fact]
        public void PanelLists_ShowTheirDataAndCloseThePreviousPanel()
        {
            var view = Host.NewView();
            Host.Execute(view, SearchActionEnum.ShowAppMenuList, "{\"methodParam\":[[{\"id\":\"m_so\"}]]}");
            // The menu panel's page and view are kept so that its closing can be checked after the
            // help panel opens.
            var menuPage = view.ShownForms.Single().PageId;
            var menuView = (DynamicFormView)view.GetView(menuPage);
            Host.Execute(view, SearchActionEnum.ShowHelpList, "{\"methodParam\":[{\"Name\":\"云社区\"}]}");
            var forms = view.ShownForms.ToList();
            Assert.Equal(new[] { "BOS_ESSystemMenu", "BOS_ESSystemHelp" }, forms.Select(f => f.FormId));
            // The menu data passed on is the inner array of methodParam, with each element as a
            // JSONObject.
            Assert.Equal("m_so", ((JSONObject)((List<object>)forms[0].CustomComplexParams["MenuData"])[0])["id"]);
            Assert.Equal("云社区", ((JSONObject)forms[1].CustomComplexParams["HelpData"])["Name"]);
            Assert.True(menuView.Closed);
            // Opening the help panel is expected to close the menu view and send actions for that
            // page only.
            Assert.Equal(new[] { menuPage }, view.SentActions);
        }

        [Fact]
        public void OpenLinks_OpenTheKnowledgeLinkAndTheUrl()
        {
            var view = Host.NewView();
            Host.Execute(view, SearchActionEnum.OpenKnowledgeLink, "{\"methodParam\":[\"http://127.0.0.1:9203/question/11\",\"反审核\"]}");
            // A blank link is expected to open nothing, because view.Urls ends with only two
            // entries.
            Host.Execute(view, SearchActionEnum.OpenKnowledgeLink, "{\"methodParam\":[\" \",\"反审核\"]}");
            Host.Execute(view, SearchActionEnum.OpenUrl, "{\"methodParam\":[\"http://127.0.0.1:9203/article/21\"]}");
            // The knowledge link gets searchtext, apitype, pageid (this view's PageId) and empty
            // prod_inst_code and authcode added to it. OpenUrl passes its URL on unchanged.
            Assert.Equal(new[] { "http://127.0.0.1:9203/question/11?searchtext=%e5%8f%8d%e5%ae%a1%e6%a0%b8&apitype=search&pageid=" + view.PageId + "&prod_inst_code=&authcode=",
                "http://127.0.0.1:9203/article/21" }, view.Urls);
        }

        [Fact]
        public void Execute_UnknownActionGivesNullAndEmptyTextShowsItsErrorOnTheMainView()
        {
            var main = Host.NewView();
            // Execute is expected to return null for OpenBill.
            Assert.Null(SearchActionExecutor.Execute(main, SearchActionEnum.OpenBill, "{}"));
            // A panel page is shown from the main view so that GetView can return it. The
            // blank-text error is then expected on main's ErrorMessages, not on the panel's.
            main.ShowForm(new DynamicFormShowParameter { PageId = "panel" });
            Assert.Null(SearchActionExecutor.Execute(main.GetView("panel"), SearchActionEnum.nlpSearch, "{\"Text\":\" \",\"Type\":\"All\"}"));
            Assert.Contains("搜索词不能为空", Assert.Single(main.ErrorMessages));
        }
    }
}
