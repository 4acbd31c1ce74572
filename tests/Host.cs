/*
 * Gives the tests a context, a view and an action runner over the sample host data. The static
 * constructor loads host.json once from the example/data directory, which it finds by walking up
 * from the test binaries. Parallel test runs are turned off for the assembly because the tests
 * change shared statics and host data.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.FullTextSearch.Core;
using Kingdee.BOS.FullTextSearch.Model;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The host's part: the sample host data of example/, a context and a view over it.</summary>
    public static class Host
    {
        public static readonly string DataDir = FindDataDir();

        static Host()
        {
            HostData.Load(Path.Combine(DataDir, "host.json"));
        }

        private static string FindDataDir()
        {
            // Climbs parent directories until one holds example/data. If none does,
            // GetDirectoryName finally returns null and Path.Combine throws.
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "example", "data"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "example", "data");
        }

        public static Context NewContext()
        {
            return new Context
            {
                DBId = "demo", UserName = "demo", UserId = 100001, KDPassportId = "",
                ClientInfo = new ClientInfo { ClientType = 16 }, CurrentOrganizationInfo = new OrganizationInfo { ID = 1 }
            };
        }

        public static DynamicFormView NewView()
        {
            // A new GUID gives each view a unique page id, so page ids never clash across tests.
            return new DynamicFormView(NewContext(), "page" + Guid.NewGuid().ToString("N"));
        }
        public static List<SearchResponse> Execute(IDynamicFormView view, SearchActionEnum action, string eventArgs)
        {
            return (List<SearchResponse>)SearchActionExecutor.Execute(view, action, eventArgs);
        }

        /// <summary>Runs the polled action, as the client does when it is fired, until it answers.</summary>
        public static List<SearchResponse> Poll(DynamicFormView view, SearchActionEnum action)
        {
            // Makes up to 40 tries, 50 ms apart (about two seconds in all), before returning null.
            for (var i = 0; i < 40; i++)
            {
                Thread.Sleep(50);
                var responses = Execute(view, action, "{}");
                if (responses.Count > 0) return responses;
            }
            return null;
        }
    }
}
