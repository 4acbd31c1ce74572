/*
 * Checks SearchHelper.BuildFilter, which turns Filter objects into a where clause against a form's
 * metadata, and checks the ShowAiSearchList action, which puts such a clause on a list. The
 * expected strings pin down the exact spacing: each clause brings its own padding, and clauses are
 * joined with AND. Filters with unknown fields, unknown operators or unusable values write no
 * clause at all.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.FullTextSearch.Core;
using Kingdee.BOS.FullTextSearch.Model;
using Xunit;

namespace Tests
{
    public class FilterTests
    {
        /// <summary>
        /// Fetched from the form metadata cache with a fresh context on every access.
        /// </summary>
        private static FormMetadata SaleOrder => Kingdee.BOS.ServiceHelper.FormMetaDataCache.GetCachedFormMetaData(Host.NewContext(), "SAL_SaleOrder");

        [Fact]
        public void BuildFilter_WritesLikeInBetweenAndDateDay()
        {
            var filters = new List<Filter>
            {
                new Filter("FCustId.FName", "like", new[] { "华为" }),
                new Filter("FDocumentStatus", "in", new[] { "A", "C" }),
                new Filter("FAmount", "between", new[] { "100", "5000.5" }),
                new Filter("FDate", "=", new[] { "2024-03-05" }),
            };
            // like wraps the value in %, in quotes text values, and between writes two bare
            // numbers. An = on a date becomes a whole-day range, from that midnight up to the next
            // midnight.
            Assert.Equal(" FCustId.FName LIKE '%华为%'  AND  FDocumentStatus in ('A','C')  AND  FAmount BETWEEN 100 AND 5000.5  AND  FDate>={ts'2024-03-05 00:00:00'} AND FDate<{ts'2024-03-06 00:00:00'} ",
                SearchHelper.BuildFilter(SaleOrder, filters));
        }
        [Fact]
        public void BuildFilter_MapsAliasesAndJoinsOnlyWrittenClauses()
        {
            var filters = new List<Filter>
            {
                new Filter("FNoSuchField", "=", new[] { "x" }),
                new Filter("billno", "=", new[] { "SO-0001" }),
                new Filter("FAmount", "drop table", new[] { "1" }),
                new Filter("FAmount", "between", new[] { "1" }),
                new Filter("FDate", ">", new[] { "not a date" }),
                new Filter("FDate", "in", new[] { "2024-03-05", "not a date" }),
                new Filter("FDate", "between", new[] { "not a date", "2024-03-05" }),
            };
            // Only the billno clause survives, and its alias maps to FBillNo. A date in list is
            // dropped even though one of its two values parses.
            Assert.Equal(" FBillNo = 'SO-0001'", SearchHelper.BuildFilter(SaleOrder, filters));
            var customer = Kingdee.BOS.ServiceHelper.FormMetaDataCache.GetCachedFormMetaData(Host.NewContext(), "BD_Customer");
            // On the customer form the alias name maps to FName.
            Assert.Equal(" FName LIKE '%华为%' ", SearchHelper.BuildFilter(customer, new[] { new Filter("name", "like", new[] { "华为" }) }));
        }

        [Fact]
        public void ShowAiSearchList_OpensTheListFilteredOnTheBillNumber()
        {
            var view = Host.NewView();
            // methodParam holds the form id, the bill number and the filter list. Of these
            // filters, only billno writes a clause.
            SearchActionExecutor.Execute(view, SearchActionEnum.ShowAiSearchList,
                "{\"methodParam\":[\"SAL_SaleOrder\",\"SO-0001\",[{\"Field\":\"FNoSuchField\",\"Cp\":\"=\",\"Value\":[\"x\"]},{\"Field\":\"FDate\",\"Cp\":\"in\",\"Value\":[\"x\"]},{\"Field\":\"FDate\",\"Cp\":\"between\",\"Value\":[\"x\",\"2024-03-05\"]},{\"Field\":\"billno\",\"Cp\":\"=\",\"Value\":[\"SO-0001\"]}]]}");
            var list = Assert.IsType<Kingdee.BOS.Core.List.ListShowParameter>(Assert.Single(view.ShownForms));
            Assert.Equal(" FBillNo = 'SO-0001'", list.ListFilterParameter.Filter);
        }
        /// <summary>
        /// The values come from splitting on commas. leftlike puts % after the value and rightlike
        /// puts it before, and quotes are doubled. A base-data field compares as text, and a
        /// date-time gets seconds added. A quote in the field name, or an unknown operator, gives
        /// an empty string.
        /// </summary>
        [Theory]
        [InlineData("FBillNo", "leftlike", "O'B", " FBillNo LIKE 'O''B%' ")]
        [InlineData("FBillNo", "rightlike", "01", " FBillNo LIKE '%01' ")]
        [InlineData("FNote", "is not null", "", " FNote is not null ")]
        [InlineData("FAmount", "not in", "1.5,x", " FAmount not in (1.5,'x') ")]
        [InlineData("FAmount", "<>", "1e3", " FAmount <> 1e3")]
        [InlineData("FDate", ">", "2024-03-05 10:30", " FDate > {ts'2024-03-05 10:30:00'}")]
        [InlineData("FCustId", "=", "1001", " FCustId = '1001'")]
        [InlineData("FCustId.FName'--", "=", "x", "")]
        [InlineData("FBillNo", "; drop", "x", "")]
        public void BuildFilter_WritesEachOperatorQuotedByFieldType(string field, string cp, string values, string expected)
        {
            Assert.Equal(expected, SearchHelper.BuildFilter(SaleOrder, new[] { new Filter(field, cp, values.Split(',')) }));
        }
    }
}
