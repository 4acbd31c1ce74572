/*
 * Plain carriers for bill search and its language services. A filter holds a field, a comparison
 * and its values, and filters are grouped with a form id and text into a search parameter. A route
 * pairs a form with text, form and field descriptions are handed to the NL-to-filter service, and
 * one type holds the knowledge site's query. None of these types check their values.
 */
using System.Collections.Generic;

namespace Kingdee.BOS.FullTextSearch.Model
{
    public class Filter
    {
        /// <summary>
        /// The value list is kept as given, not copied, so later changes to the caller's list show
        /// in the filter.
        /// </summary>
        public Filter(string field, string cp, IList<string> value)
        {
            this.Field = field;
            this.Cp = cp;
            this.Value = value;
        }

        public string Field { get; set; }
        public string Cp { get; set; }
        public IList<string> Value { get; set; }
    }

    public class BillSearchParam
    {
        public string BillFormId { get; set; }
        public string Text { get; set; }
        public IList<Filter> Filters { get; set; }
    }

    public class NLURoute
    {
        /// <summary>
        /// Both values are set only here, so a route cannot change afterwards.
        /// </summary>
        public NLURoute(string billFormId, string text)
        {
            this.BillFormId = billFormId;
            this.Text = text;
        }

        public string BillFormId { get; }
        public string Text { get; }
    }

    /// <summary>A form's searchable fields, as the NL-to-filter service reads them.</summary>
    public class EntityMeta
    {
        public string Number { get; set; }
        public string Name { get; set; }
        public List<FieldMeta> Field { get; set; }
    }

    public class FieldMeta
    {
        public string Name { get; set; }
        public string Number { get; set; }
        public string Type { get; set; }
    }

    public class ComboFieldMeta : FieldMeta
    {
        /// <summary>
        /// The items a combo field may take, each as a name and number pair.
        /// </summary>
        public List<FieldValue> ComboItems { get; set; }
    }

    public class FieldValue
    {
        public string Name { get; set; }
        public string Number { get; set; }
    }

    /// <summary>The knowledge site's search query.</summary>
    public class SearchParams
    {
        public SearchParams()
        {
        }

        /// <summary>
        /// Fills only Content from keyword, Authcode from authCode, Page, PageSize from limit, and
        /// AllowHtml; all other properties stay null.
        /// </summary>
        public SearchParams(string pageId, string openUrl, string openType, string appType, string extend, string token,
            string keyword, string authCode, int page, int limit, bool allowHtml, string apiType)
        {
            this.Content = keyword;
            this.Authcode = authCode;
            this.Page = page;
            this.PageSize = limit;
            this.AllowHtml = allowHtml;
        }

        public string Type { get; set; }
        public string Domain { get; set; }
        public string Module { get; set; }
        public string Bizentity { get; set; }
        public string Label { get; set; }
        public string RestrictIn { get; set; }
        public string Content { get; set; }
        public string Authcode { get; set; }
        public string SearchScope { get; set; }
        public string Location { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// Nullable, so a query built with the empty constructor carries no value here, unlike Page
        /// and PageSize, which default to 0.
        /// </summary>
        public bool? AllowHtml { get; set; }
    }
}
