/*
 * Supplies the scaffolding the server tests share: a collection that runs them one after another,
 * a TestServer that writes config.json, starts FoxServer and tears it down, and a TestLicense with
 * settable limits. The config has to be written before FoxServer is created and started, and since
 * every TestServer writes the same file, only one may be alive at a time. Static helpers hand out
 * free loopback ports and fresh temporary folders.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace FoxServer.Tests
{
    /// <summary>
    /// Tests that start FoxServer share the program folder's config.json, so they run one at a time.
    /// </summary>
    [CollectionDefinition("FoxServer", DisableParallelization = true)]
    public class FoxServerCollection
    {
    }

    /// <summary>
    /// Writes config.json beside the program, starts FoxServer on it and stops it on Dispose.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        /// <summary>
        /// The folder the test assembly runs from; config.json is written here, and other tests
        /// copy the backend DLLs from here.
        /// </summary>
        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Decompression is off so tests see the raw Content-Encoding header and the compressed
        /// body, which the gzip test needs.
        /// </summary>
        public readonly HttpClient Client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None });
        private readonly FoxServer _server;
        /// <summary>
        /// Its token is passed to Start, and Dispose cancels it before calling Stop.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public TestServer(object config, ILicenseService license = null)
        {
            // This overwrites any previous config.json, so two TestServers alive at once would
            // disturb each other; the collection prevents that.
            File.WriteAllText(Path.Combine(BaseDir, "config.json"), JsonConvert.SerializeObject(config));
            _server = license == null ? new FoxServer() : new FoxServer(license);
            // Start is not awaited, and only a failure already recorded on the task when it
            // returns is rethrown. Because the first inner exception is unwrapped, errors raised
            // before Start first yields reach the test as their own type, as the licence tests'
            // Assert.Throws expects.
            Task start = _server.Start(_cts.Token);
            if (start.IsFaulted)
            {
                throw start.Exception.InnerException;
            }
        }

        /// <summary>
        /// The running server's configuration object, for tests that change its state.
        /// </summary>
        public Server GetServer(string name)
        {
            // Reads the private _servers dictionary by reflection; an unknown name makes the
            // indexer throw KeyNotFoundException.
            var servers = (System.Collections.Generic.Dictionary<string, Server>)typeof(FoxServer)
                .GetField("_servers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(_server);
            return servers[name];
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free port, which is read back and then
            // released for the server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempDir()
        {
            // A new GUID on each call gives every caller its own folder under the temp path.
            string dir = Path.Combine(Path.GetTempPath(), "FoxServerTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Dispose()
        {
            // Cancelling first signals the running start task to end; Stop then shuts the server
            // down, and only after that is the client disposed.
            _cts.Cancel();
            _server.Stop();
            Client.Dispose();
        }
    }
}

namespace FoxServer.Tests
{
    /// <summary>
    /// A licence double for tests that need a tier other than the Free one of no FoxServer.lic.
    /// </summary>
    public class TestLicense : ILicenseService
    {
        /// <summary>
        /// The defaults are the Starter tier with JWT and webhooks allowed, which the webhook tests
        /// need because the Free tier refuses webhooks at start.
        /// </summary>
        public string Tier { get; set; } = "Starter";
        public bool AllowServerStatus { get; set; }
        public long MaxConnections { get; set; } = 100;
        public long MaxServers { get; set; } = 5;
        public long MaxDailyRequests { get; set; } = 100000;
        public long DailyRequestCount { get; set; }
        public DateTime LastRequestReset { get; set; } = DateTime.Now;
        public bool AllowHttps { get; set; }
        public bool AllowJwt { get; set; } = true;
        public bool AllowWebhooks { get; set; } = true;
        public int MaxWebhooksPerDay { get; set; } = 1000;
        public int MaxActiveWebhooks { get; set; } = 5;
        public int DailyWebhookCount { get; set; }
        public int ActiveWebhooks { get; set; }
        public bool AdvancedLogging { get; set; }
        public bool AllowWhiteLabel { get; set; }
        public bool PrioritySupportEnabled { get; set; }
        public bool CustomConfigurationAllowed { get; set; }
        public bool HasSLA { get; set; }

        /// <summary>
        /// Validation and release do nothing here; only RegisterWebhookUsage moves state, raising
        /// the count that CanCreateWebhook compares with MaxWebhooksPerDay (1000 by default).
        /// </summary>
        public void ValidateWebhookLimits(Server server) { }
        public void ReleaseActiveWebhook() { }
        public void RegisterWebhookUsage() { DailyWebhookCount++; }
        public bool CanCreateWebhook() { return DailyWebhookCount < MaxWebhooksPerDay; }
    }
}
