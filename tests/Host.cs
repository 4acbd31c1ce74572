using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;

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
            return new DynamicFormView(NewContext(), "page" + Guid.NewGuid().ToString("N"));
        }
    }
}
