namespace Tests
{
    /// <summary>Starts the replacement servers in-process, once, on the ports the settings name.</summary>
    public static class Servers
    {
        private static readonly Lazy<IDisposable> Started = new Lazy<IDisposable>(() => ReplacementServices.Replacements.Start(
            Path.Combine(AppContext.BaseDirectory, "search.settings.json"), Path.Combine(Host.DataDir, "host.json"),
            Path.Combine(Host.DataDir, "index.json"), Path.Combine(Host.DataDir, "knowledge.json")));

        public static void Start()
        {
            _ = Started.Value;
        }
    }
}
