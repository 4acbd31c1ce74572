using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.FullTextSearch.Core;
using Kingdee.BOS.FullTextSearch.Model;
using Xunit;

namespace Tests
{
    public class FilterTests
    {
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
            Assert.Equal(" FCustId.FName LIKE '%华为%'  AND  FDocumentStatus in ('A','C')  AND  FAmount BETWEEN 100 AND 5000.5  AND  FDate>={ts'2024-03-05 00:00:00'} AND FDate<{ts'2024-03-06 00:00:00'} ",
                SearchHelper.BuildFilter(SaleOrder, filters));
        }
    }
}
