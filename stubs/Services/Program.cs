// Starts the replacement servers (search index, NLP service, knowledge site) on 127.0.0.1 at the ports that the settings and the host data name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ReplacementServices
{
    public static class Replacements
    {
        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string>
            {
                { "--settings", "src/search.settings.json" }, { "--host", "example/data/host.json" },
                { "--index", "example/data/index.json" }, { "--knowledge", "example/data/knowledge.json" }
            };
            // Arguments are read in name-value pairs, and a trailing name with no value is
            // ignored.
            for (var i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
            using (Start(options["--settings"], options["--host"], options["--index"], options["--knowledge"]))
            {
                Console.WriteLine("Replacement servers are listening; press Ctrl+C to stop.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
        }

        /// <summary>Starts the three listeners; disposing the result stops them.</summary>
        public static IDisposable Start(string settingsFile, string hostFile, string indexFile, string knowledgeFile)
        {
            var settings = JObject.Parse(File.ReadAllText(settingsFile));
            var region = settings["Regions"][(string)settings["DefaultRegion"]];
            // When httpport is blank, or still holds a {{ placeholder, the plain port is used
            // instead.
            var indexPort = string.IsNullOrWhiteSpace((string)region["httpport"]) || ((string)region["httpport"]).StartsWith("{{") ? (string)region["port"] : (string)region["httpport"];
            var index = new SearchIndexServer(JObject.Parse(File.ReadAllText(indexFile)));
            var knowledge = new KnowledgeServer(JArray.Parse(File.ReadAllText(knowledgeFile)));
            var knowledgeUrl = new Uri((string)JObject.Parse(File.ReadAllText(hostFile))["knowledgeUrl"]);
            return new Listeners(
                new Listener(int.Parse(indexPort), index.Handle),
                new Listener(new Uri((string)settings["NLPHost"]).Port, new NlpServer().Handle),
                new Listener(knowledgeUrl.Port, knowledge.Handle));
        }
    }

    /// <summary>An answer: HTTP status and JSON body.</summary>
    public class Reply
    {
        public int Status { get; set; } = 200;
        public JToken Body { get; set; }
    }

    public class Listener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public Listener(int port, Func<HttpListenerRequest, string, Reply> handle)
        {
            this.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.listener.Start();
            Task.Run(async () =>
            {
                while (this.listener.IsListening)
                {
                    HttpListenerContext context;
                    // Dispose closes the listener, which makes the pending GetContextAsync throw,
                    // and the accept loop then ends.
                    try { context = await this.listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Answer(context, handle));
                }
            });
        }

        private static void Answer(HttpListenerContext context, Func<HttpListenerRequest, string, Reply> handle)
        {
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                reply = handle(context.Request, body);
            }
            catch (Exception e)
            {
                reply = new Reply { Status = 400, Body = new JObject { { "errcode", 1 }, { "description", e.Message } } };
            }
            var bytes = Encoding.UTF8.GetBytes(reply.Body.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            this.listener.Close();
        }
    }

    public class Listeners : IDisposable
    {
        private readonly Listener[] listeners;

        public Listeners(params Listener[] listeners)
        {
            this.listeners = listeners;
        }

        public void Dispose()
        {
            foreach (var listener in this.listeners) listener.Dispose();
        }
    }
}
