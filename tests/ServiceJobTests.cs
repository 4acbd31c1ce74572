/*
 * Calls the services behind the jobs directly: the word tokenizer, the bill-form full-text search,
 * knowledge search and NLU routing. The constructor starts the replacement servers that these
 * services call.
 */
using Kingdee.BOS.AIS.Core;
using Kingdee.BOS.FullTextSearch.Core;
using Xunit;

namespace Tests
{
    public class ServiceJobTests
    {
        public ServiceJobTests()
        {
            Servers.Start();
        }

        [Fact]
        public void Tokenize_SplitsChineseWords()
        {
            Assert.Equal(new[] { "查询", "华为", "的", "销售", "订单" }, new WordTokenizer().Tokenize("查询华为的销售订单"));
        }

        [Fact]
        public void FullResultSearch_GroupsHitsUnderTheirForm()
        {
            var view = Host.NewView();
            var types = new SearchTypeManager().GetSearchType(view);
            // Uses from 0 and size 100. The hits are expected under a single group keyed by the
            // lower-cased form id.
            var groups = BillFormSearcher.Instance.FullResultSearch(view.Context, "SAL_SaleOrder", types, "华为", 0, 100);
            var group = Assert.Single(groups);
            Assert.Equal("sal_saleorder", group.Key);
            Assert.Equal(new[] { "100001", "100003" }, group.Value.Select(d => d["pkid"].ToString()));
        }

        [Fact]
        public void SearchKnowledge_GivesMatchingArticlesWithoutTags()
        {
            var found = HelpSearcher.SearchKnowledge(Host.NewView(), "销售订单", 10);
            // Two articles are expected in this order, with desc given as plain text and helpType
            // set on each.
            Assert.Equal(new[] { "销售订单如何反审核？", "销售订单的价格策略" }, found.Select(f => f["title"]));
            Assert.Equal("在销售订单列表选中单据，点击反审核。", found[0]["desc"]);
            Assert.Equal(new[] { "问答", "文章" }, found.Select(f => f["helpType"]));
        }

        [Fact]
        public void RouteAndParseFilter_RoutesToTheNamedFormWithItsFilter()
        {
            var view = Host.NewView();
            var types = new SearchTypeManager().GetSearchType(view);
            var parsed = new NLUInvoker().RouteAndParseFilter(view.Context, "All", types, "销售订单 客户 华为");
            Assert.Equal("SAL_SaleOrder", parsed.BillFormId);
            var filter = Assert.Single(parsed.Filters);
            Assert.Equal(("FCustId.FName", "like", "华为"), (filter.Field, filter.Cp, filter.Value.Single()));
            // Text that names no form routes to null.
            Assert.Null(new NLUInvoker().RouteAndParseFilter(view.Context, "All", types, "今天天气如何"));
        }
        [Fact]
        public void SearchKnowledge_SendsTheTextEncoded()
        {
            // A raw + in a query string reads as a space, so the text must be percent-encoded for
            // the single expected hit to come back.
            var found = HelpSearcher.SearchKnowledge(Host.NewView(), "A+B", 10);
            Assert.Equal("凭证录入入门课程", Assert.Single(found)["title"]);
        }
    }
}
