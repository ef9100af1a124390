/*
 * Checks hot reload of a server's backend DLL end to end, along with two pieces it relies on. The
 * main test runs a server from a private copy of the DLL and touches that copy. It then watches
 * redirected console output for the reload log lines before calling the reloaded API. The other
 * tests check that each shadow copy records its namespace beside it, and that a server marked as
 * reloading refuses requests with a JSON 503.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FoxServer.Tests
{
    [Collection("FoxServer")]
    public class HotReloadTests
    {
        [Fact]
        public async Task ChangedBackendIsReloadedAndStillAnswers()
        {
            // A private copy is used so that changing its timestamp leaves alone the DLL beside
            // the tests, which other tests read.
            string dllDir = TestServer.TempDir();
            string dll = Path.Combine(dllDir, "FoxBackend.dll");
            File.Copy(Path.Combine(TestServer.BaseDir, "FoxBackend.dll"), dll);
            int port = TestServer.FreePort();
            JObject config = ApiServerTests.ApiConfig(port, TestServer.TempDir());
            config["servers"][0]["dllpath"] = dll;
            // A debouncems of 100 keeps the delay before the reload starts short, so the polling
            // loop below does not run out.
            config["servers"][0]["hotreload"] = JObject.FromObject(new { enabled = true, debouncems = 100, notifyclients = true });

            var console = new StringWriter();
            TextWriter previous = Console.Out;
            // The reload can only be observed through its log lines, so console output is
            // captured. Synchronized is used because the server writes from other threads while
            // the test reads.
            Console.SetOut(TextWriter.Synchronized(console));
            try
            {
                using (var server = new TestServer(config))
                {
                    // Moving the last-write time five seconds ahead makes the file look changed
                    // without altering its content, and that change is what the test relies on to
                    // start the reload.
                    File.SetLastWriteTime(dll, DateTime.Now.AddSeconds(5));
                    // Polls up to 100 times at 100 ms, about ten seconds, and stops early once the
                    // success line appears; if it never appears, the assertions below fail against
                    // the log.
                    for (int i = 0; i < 100 && !console.ToString().Contains("reloaded successfully"); i++)
                    {
                        await Task.Delay(100);
                    }

                    string log = console.ToString();
                    Assert.Contains("Recreated controller instance: OrdersController", log);
                    // Exactly two startup runs are expected: one when the server starts and one
                    // after the reload.
                    Assert.Equal(2, Regex.Matches(log, "Running ApplicationLifecycle.OnStartup").Count);
                    Assert.Contains("Hot reload notification: server 'api' reloaded successfully", log);
                    // The new shadow copy is loaded, not the assembly of the same name loaded before.
                    Server api = server.GetServer("api");
                    Assert.Equal(api.CurrentShadowPath, api.Assembly.Location);

                    string url = $"http://localhost:{port}/api";
                    // A fresh login after the reload shows that the reloaded backend still issues
                    // tokens and serves a protected route.
                    string token = await ApiServerTests.Login(server.Client, url + "/auth/login");
                    var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url + "/orders");
                    request.Headers.Add("Authorization", "Bearer " + token);
                    Assert.Equal(HttpStatusCode.OK, (await server.Client.SendAsync(request)).StatusCode);
                }
            }
            finally
            {
                // Restoring Console.Out in finally keeps a failing assert from leaving later tests
                // writing into this test's buffer.
                Console.SetOut(previous);
            }
        }

        [Fact]
        public void ShadowCopiesOfTwoNamespacesKeepTheirOwnNamespace()
        {
            var manager = new ShadowCopyManager();
            // Both copies come from one manager, so each must get its own folder; if they shared
            // one, namespace.txt would hold whichever namespace was written last.
            string backend = manager.CreateShadowCopy(new Server { DllPath = Path.Combine(TestServer.BaseDir, "FoxBackend.dll"), Namespace = "FoxBackend" });
            string helper = manager.CreateShadowCopy(new Server { DllPath = Path.Combine(TestServer.BaseDir, "SecurityHelper.dll"), Namespace = "SecurityHelper" });
            // The file that unregistering reads the namespace from.
            Assert.Equal("FoxBackend", File.ReadAllText(Path.Combine(Path.GetDirectoryName(backend), "namespace.txt")));
            Assert.Equal("SecurityHelper", File.ReadAllText(Path.Combine(Path.GetDirectoryName(helper), "namespace.txt")));
        }

        [Fact]
        public async Task ReloadingServerAnswers503()
        {
            int port = TestServer.FreePort();
            using (var server = new TestServer(ApiServerTests.ApiConfig(port, TestServer.TempDir())))
            {
                // SetReloading(true) marks the server as mid-reload without any file change, so
                // the next request is expected to get a 503 with an error status in the JSON body.
                server.GetServer("api").SetReloading(true);
                var response = await server.Client.GetAsync($"http://localhost:{port}/api/orders");
                Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
                Assert.Equal("error", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["status"]);
            }
        }
    }
}
