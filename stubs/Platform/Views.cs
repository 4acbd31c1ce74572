// Stand-in of the host platform's views: a plain view that records what it is asked to do, and the show parameters.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.Core.DynamicForm
{
    public enum ShowType
    {
        Floating,
        InContainer,
        MainNewTabPage
    }

    public class OpenStyle
    {
        public ShowType ShowType { get; set; }
        public string TagetKey { get; set; }
    }

    public class DynamicFormShowParameter
    {
        public string PageId { get; set; }
        public string FormId { get; set; }
        public Dictionary<string, object> CustomComplexParams { get; } = new Dictionary<string, object>();
        public Dictionary<string, string> CustomParams { get; } = new Dictionary<string, string>();
        public OpenStyle OpenStyle { get; } = new OpenStyle();
    }

    public class OpenParameter
    {
        private readonly ConcurrentDictionary<string, object> parameters = new ConcurrentDictionary<string, object>();

        public object GetCustomParameter(string key)
        {
            return this.parameters.TryGetValue(key, out var value) ? value : null;
        }

        public void SetCustomParameter(string key, object value)
        {
            this.parameters[key] = value;
        }
    }

    public interface IDynamicFormView
    {
        Context Context { get; }
        string PageId { get; }
        IDictionary<string, object> Session { get; }
        OpenParameter OpenParameter { get; }
        IDynamicFormView GetView(string pageId);
        void Close();
        void SendDynamicFormAction(IDynamicFormView view);
        void ShowErrMessage(string message);
        void ShowForm(DynamicFormShowParameter parameter);
    }

    public class ClientEvent
    {
        public string Key { get; set; }
        public string EventName { get; set; }
        public int Delay { get; set; }
        public JSONObject Args { get; set; }
    }

    /// <summary>
    /// A plain view: its session is shared with the views it opens, and it records the forms shown,
    /// URLs opened, error messages, client events fired and the views it was asked to update.
    /// </summary>
    public class DynamicFormView : IDynamicFormView
    {
        private readonly ConcurrentDictionary<string, DynamicFormView> children = new ConcurrentDictionary<string, DynamicFormView>();

        public DynamicFormView(Context context, string pageId, DynamicFormView parent = null)
        {
            this.Context = context;
            this.PageId = pageId;
            this.Parent = parent;
            this.Session = parent == null ? new ConcurrentDictionary<string, object>() : parent.Session;
        }

        public Context Context { get; }
        public string PageId { get; }
        public DynamicFormView Parent { get; }
        public IDictionary<string, object> Session { get; }
        public OpenParameter OpenParameter { get; } = new OpenParameter();
        public bool Closed { get; private set; }
        public ConcurrentQueue<DynamicFormShowParameter> ShownForms { get; } = new ConcurrentQueue<DynamicFormShowParameter>();
        public ConcurrentQueue<string> Urls { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> ErrorMessages { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<ClientEvent> ClientEvents { get; } = new ConcurrentQueue<ClientEvent>();
        public ConcurrentQueue<string> SentActions { get; } = new ConcurrentQueue<string>();

        public IDynamicFormView GetView(string pageId)
        {
            // Only views opened through ShowForm on this view can be found, and a view flagged as
            // closed gives null.
            return this.children.TryGetValue(pageId, out var view) && !view.Closed ? view : null;
        }

        public void Close()
        {
            // Closing only sets the flag; nothing closes on a client. The view keeps its queues
            // and stays among its parent's children, where GetView then hides it.
            this.Closed = true;
        }

        public void SendDynamicFormAction(IDynamicFormView view)
        {
            // This stub only records the page id; nothing is pushed to a client as the platform
            // would.
            this.SentActions.Enqueue(view.PageId);
        }

        public void ShowErrMessage(string message)
        {
            this.ErrorMessages.Enqueue(message);
        }

        public void ShowForm(DynamicFormShowParameter parameter)
        {
            this.ShownForms.Enqueue(parameter);
            // Each shown form also becomes a child view that shares this view's session. Showing
            // the same PageId again replaces that child, so an earlier Closed flag is lost.
            this.children[parameter.PageId] = new DynamicFormView(this.Context, parameter.PageId, this);
        }
    }

    public static class ViewUtils
    {
        public static IDynamicFormView GetMainPageView(IDynamicFormView view)
        {
            // The walk goes up the parents to the root. A view of another type comes back
            // unchanged.
            var current = view as DynamicFormView;
            while (current?.Parent != null) current = current.Parent;
            return current ?? view;
        }

        /// <summary>
        /// The cast throws InvalidCastException for any view that is not this stub's
        /// DynamicFormView; the event is only queued, not sent to a client.
        /// </summary>
        public static void FireClientCustomEvents(IDynamicFormView view, string key, string eventName, int delay, JSONObject args)
        {
            ((DynamicFormView)view).ClientEvents.Enqueue(new ClientEvent { Key = key, EventName = eventName, Delay = delay, Args = args });
        }
    }
}

namespace Kingdee.BOS.Core
{
    public static class ViewCommonAction
    {
        public static void ShowWebURL(IDynamicFormView view, string url)
        {
            ((DynamicFormView)view).Urls.Enqueue(url);
        }
    }
}

namespace Kingdee.BOS.Core.Objects.CommunityIntegration
{
    public static class KnowledgeSearchHelper
    {
        /// <summary>Opens the knowledge link with the search text, page and auth code in its query.</summary>
        public static void OpenKnowledgeLink(IDynamicFormView view, JSONObject param, string authCode)
        {
            var url = param.GetString("openurl");
            var query = string.Join("&", new[] { "searchtext", "apitype", "pageid", "prod_inst_code" }.Select(k => k + "=" + HttpUtility.UrlEncode(param.GetString(k))));
            ViewCommonAction.ShowWebURL(view, url + (url.Contains("?") ? "&" : "?") + query + "&authcode=" + HttpUtility.UrlEncode(authCode));
        }
    }
}

namespace Kingdee.BOS.Core.List
{
    public class ListFilterParameter
    {
        public string Filter { get; set; }
    }

    public class ListShowParameter : DynamicFormShowParameter
    {
        public bool MultiSelect { get; set; }
        public bool IsShowFilter { get; set; }
        public bool IsUseDefaultScheme { get; set; }
        public bool IsShowUsed { get; set; }
        public string PermissionItemId { get; set; }
        public string MutilListUseOrgId { get; set; }
        public ListFilterParameter ListFilterParameter { get; } = new ListFilterParameter();
    }
}

namespace Kingdee.BOS.Core.Bill
{
    public class BillShowParameter : DynamicFormShowParameter
    {
        public string PKey { get; set; }
        public OperationStatus Status { get; set; }
    }
}
