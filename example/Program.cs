// The host's part: loads the sample host data, builds a context and a view, and runs the actions given on the command line.
using System;
using System.IO;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.FullTextSearch.Core;
using Kingdee.BOS.FullTextSearch.Model;
using Newtonsoft.Json;

public static class Program
{
    /// <summary>
    /// Makes the printed JSON show enum members by name instead of by number.
    /// </summary>
    private static readonly Newtonsoft.Json.Converters.StringEnumConverter Enums = new Newtonsoft.Json.Converters.StringEnumConverter();

    public static int Main(string[] args)
    {
        // Arguments come in pairs of an action name and its event JSON; no arguments or an odd
        // count prints the usage line and exits with code 2.
        if (args.Length == 0 || args.Length % 2 != 0)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <Action> '<eventArgs JSON>' [<Action> '<eventArgs JSON>' ...]");
            return 2;
        }
        var dataDir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dataDir, "example", "data"))) dataDir = Path.GetDirectoryName(dataDir);
        // Must come before the context is built, because the context takes its database id, user
        // and organisation from the loaded user entry.
        HostData.Load(Path.Combine(dataDir, "example", "data", "host.json"));
        var user = HostData.Current["user"];
        var context = new Context
        {
            DBId = (string)user["dbId"], UserName = (string)user["name"], UserId = (long)user["id"], KDPassportId = "",
            ClientInfo = new ClientInfo { ClientType = 16 }, CurrentOrganizationInfo = new OrganizationInfo { ID = (long)user["orgId"] }
        };
        // One view serves every action, so whatever an action queues on it is drained in the Run
        // call for that action.
        var view = new DynamicFormView(context, "portal");
        for (var i = 0; i < args.Length; i += 2)
        {
            Run(view, args[i], args[i + 1]);
        }
        return 0;
    }

    private static void Run(DynamicFormView view, string action, string eventArgs)
    {
        Console.WriteLine("== " + action + " " + eventArgs);
        // SearchCondition has no SearchActionEnum member, so it gets its own path with the JSON
        // read as a SearchRequest; any other name is parsed ignoring case, and an unknown name
        // makes Enum.Parse throw.
        object result = action.Equals("SearchCondition", StringComparison.OrdinalIgnoreCase)
            ? new SearchActionExecutor { View = view }.SearchCondition(view, SerializationUtils.ConvertStringToJson<SearchRequest>(eventArgs))
            : SearchActionExecutor.Execute(view, Enum.Parse<SearchActionEnum>(action, true), eventArgs);
        Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, Enums));
        while (view.ShownForms.TryDequeue(out var form)) Console.WriteLine("form shown: " + JsonConvert.SerializeObject(form, Enums));
        while (view.Urls.TryDequeue(out var url)) Console.WriteLine("url opened: " + url);
        while (view.ErrorMessages.TryDequeue(out var message)) Console.WriteLine("error shown: " + message);
        // Each queued client event waits its delay and then runs as an action with empty
        // arguments; the nested Run drains whatever that event queues before the next event is
        // taken here.
        while (view.ClientEvents.TryDequeue(out var clientEvent))
        {
            Thread.Sleep(clientEvent.Delay);
            Run(view, clientEvent.EventName, "{}");
        }
    }
}
