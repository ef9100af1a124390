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
        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        public readonly HttpClient Client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None });
        private readonly FoxServer _server;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public TestServer(object config, ILicenseService license = null)
        {
            File.WriteAllText(Path.Combine(BaseDir, "config.json"), JsonConvert.SerializeObject(config));
            _server = license == null ? new FoxServer() : new FoxServer(license);
            Task start = _server.Start(_cts.Token);
            if (start.IsFaulted)
            {
                throw start.Exception.InnerException;
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "FoxServerTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Dispose()
        {
            _cts.Cancel();
            _server.Stop();
            Client.Dispose();
        }
    }
}
