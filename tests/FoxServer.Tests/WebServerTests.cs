/*
 * Runs a web-type server over a temporary public folder and checks what it serves. The checks
 * cover static files with their content types, directory indexes, JSON or page 404s, refusal of
 * paths outside the folder, gzip, and VFP templates whose generated script is read from captured
 * console output. Each test gets a fresh folder, port and server from the constructor, and Dispose
 * stops that server. WebServerPartsTests checks the static cache and the runtime wrappers without
 * a listener, and LicenseTests checks that an unreadable licence file stops the start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FoxServer.Tests
{
    [Collection("FoxServer")]
    public class WebServerTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the folder and port already exist
        /// when the server config below is built.
        /// </summary>
        private readonly string _publicDir = TestServer.TempDir();
        private readonly int _port = TestServer.FreePort();
        private readonly TestServer _server;

        public WebServerTests()
        {
            // The files are written before the server starts; the docs folder gives the
            // directory-index test a subfolder with its own index.html.
            File.WriteAllText(Path.Combine(_publicDir, "index.html"), "<h1>home</h1>");
            Directory.CreateDirectory(Path.Combine(_publicDir, "docs"));
            File.WriteAllText(Path.Combine(_publicDir, "docs", "index.html"), "<h1>docs</h1>");
            File.WriteAllText(Path.Combine(_publicDir, "style.css"), "body { color: red; }");
            // The anonymous object is serialized into config.json and describes one active web
            // server whose public folder is the temp folder.
            _server = new TestServer(new
            {
                servers = new[]
                {
                    new
                    {
                        name = "web", active = true, type = "web", host = "localhost", port = _port,
                        publicdir = _publicDir, lang = "en",
                        middleware = new { logging = new { enabled = false, path = _publicDir, fileprefix = "t", format = "simple" } }
                    }
                }
            });
        }

        private string Url(string path) => $"http://localhost:{_port}{path}";

        [Fact]
        public async Task ServesStaticFilesAndDirectoryIndexes()
        {
            var response = await _server.Client.GetAsync(Url("/style.css"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/css", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("body { color: red; }", await response.Content.ReadAsStringAsync());
            // A second request is answered from the cache.
            Assert.Equal("body { color: red; }", await _server.Client.GetStringAsync(Url("/style.css")));

            // "/" and "/docs/" are each expected to return the index.html of the folder they name.
            Assert.Equal("<h1>home</h1>", await _server.Client.GetStringAsync(Url("/")));
            Assert.Equal("<h1>docs</h1>", await _server.Client.GetStringAsync(Url("/docs/")));
        }

        [Fact]
        public async Task MissingFileIsJson404UnlessA404PageExists()
        {
            // With no 404.html present, the body is the fixed JSON error envelope; it is compared
            // whole, so field order and the null data field matter.
            var response = await _server.Client.GetAsync(Url("/nothere.txt"));
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Equal("{\"status\":\"error\",\"message\":\"File not found\",\"data\":null}", await response.Content.ReadAsStringAsync());

            // A 404.html added while the server is running must take effect on the next request,
            // so the page is expected to be looked up on each request.
            File.WriteAllText(Path.Combine(_publicDir, "404.html"), "<h1>lost</h1>");
            response = await _server.Client.GetAsync(Url("/nothere.txt"));
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Equal("<h1>lost</h1>", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task PathClimbingOutOfThePublicFolderIs404()
        {
            // secret.txt is placed in the parent of the public folder, which is exactly where /../
            // leads.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(_publicDir), "secret.txt"), "secret");
            // Sent raw, so no client normalizes the dots away.
            using (var client = new TcpClient("localhost", _port))
            using (var stream = client.GetStream())
            {
                // Connection: close makes the server end the connection after answering, so
                // ReadToEndAsync can return.
                byte[] request = Encoding.ASCII.GetBytes($"GET /../secret.txt HTTP/1.1\r\nHost: localhost:{_port}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(request, 0, request.Length);
                string answer = await new StreamReader(stream).ReadToEndAsync();
                Assert.StartsWith("HTTP/1.1 404", answer);
                // Only the part after the blank line that ends the headers is searched for the
                // file's contents.
                Assert.DoesNotContain("secret", answer.Substring(answer.IndexOf("\r\n\r\n")));
            }
        }

        [Fact]
        public async Task CompressesWithGzipWhenAsked()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Url("/index.html"));
            // gzip is expected only when this header is sent; because TestServer turns
            // decompression off, the compressed bytes reach the stream below.
            request.Headers.Add("Accept-Encoding", "gzip");
            var response = await _server.Client.SendAsync(request);
            Assert.Contains("gzip", response.Content.Headers.ContentEncoding);
            using (var gzip = new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress))
            {
                Assert.Equal("<h1>home</h1>", new StreamReader(gzip).ReadToEnd());
            }
        }

        [Fact]
        public async Task TemplateWithForbiddenCommandIsRefused()
        {
            // A template containing ERASE is expected to be refused with a 500 and the template
            // error text.
            File.WriteAllText(Path.Combine(_publicDir, "bad.vfp"), "<% ERASE *.dbf %>");
            var response = await _server.Client.GetAsync(Url("/bad.vfp"));
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Error processing VFP template", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TemplateEnvironmentHoldsQueryFormCookiesAndPaths()
        {
            // _GET.Item('name') reads the query value, which later shows up in the generated
            // script as an AddPair call.
            File.WriteAllText(Path.Combine(_publicDir, "hello.vfp"), "<h1>Hello <%= _GET.Item('name') %></h1>");
            var console = new StringWriter();
            TextWriter previous = Console.Out;
            // The runtime writes the generated script to the console, so capturing it is how the
            // test sees which environment was built.
            Console.SetOut(TextWriter.Synchronized(console));
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, Url("/hello.vfp?name=Ana"));
                request.Headers.Add("Cookie", "theme=dark");
                var response = await _server.Client.SendAsync(request);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);

                // A posted field that is sent twice, as checkboxes are.
                var form = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("tag", "red"), new KeyValuePair<string, string>("tag", "blue") });
                // Two values under one name are expected to be joined with a comma, as the
                // 'red,blue' pair checked below shows.
                Assert.Equal(HttpStatusCode.OK, (await _server.Client.PostAsync(Url("/hello.vfp"), form)).StatusCode);
            }
            finally
            {
                Console.SetOut(previous);
            }

            // The stand-in runtime prints the script it is handed.
            string script = console.ToString();
            Assert.Contains("ProcessTemplate(cTemplate, '", script);
            // AddPair takes the value first and the key second, so name=Ana becomes AddPair('Ana',
            // 'name').
            Assert.Contains("_GET.AddPair('Ana', 'name')", script);
            Assert.Contains("_COOKIE.AddPair('dark', 'theme')", script);
            Assert.Contains("_POST.AddPair('red,blue', 'tag')", script);
            Assert.Contains("'DOCUMENT_ROOT')", script);
            // The script is expected to switch the runtime's default folder to the public folder.
            Assert.Contains($"SET DEFAULT TO '{_publicDir}'", script);
        }

        [Fact]
        public async Task OverlappingTemplateRequestsAreAllAnswered()
        {
            File.WriteAllText(Path.Combine(_publicDir, "hello.vfp"), "<h1>Hello <%= _GET.Item('name') %></h1>");
            // Three requests are sent at once and all must succeed, so overlapping template calls
            // are expected to wait their turn rather than fail.
            var responses = await Task.WhenAll(new[] { "Ana", "Bob", "Eva" }.Select(name => _server.Client.GetAsync(Url($"/hello.vfp?name={name}"))));
            Assert.All(responses, response => Assert.Equal(HttpStatusCode.OK, response.StatusCode));
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    /// <summary>
    /// The static file cache and the template runtime's wrappers, without a listener.
    /// </summary>
    public class WebServerPartsTests
    {
        [Fact]
        public void DeletedFileIsNoLongerACacheHit()
        {
            // StaticFileCache is static, so entries outlive a single test; a unique temp path
            // keeps this entry from colliding with others.
            string file = Path.Combine(TestServer.TempDir(), "gone.css");
            File.WriteAllText(file, "body {}");
            StaticFileCache.StoreFile(file, File.ReadAllBytes(file), "text/css");
            Assert.NotNull(StaticFileCache.GetFile(file));
            File.Delete(file);
            // After the delete, the cache must notice that the file is gone and miss instead of
            // returning the stored bytes.
            Assert.Null(StaticFileCache.GetFile(file));
        }

        [Theory]
        [InlineData(typeof(VFP9Adapter))]
        [InlineData(typeof(VFP101x86Adapter))]
        [InlineData(typeof(VFP101x64Adapter))]
        public void AdapterDoesNotTakeAnotherEngineProcessForItsOwn(Type adapterType)
        {
            // An engine process that was running before the adapter; the stand-in starts none.
            string engine = Path.Combine(TestServer.TempDir(), "VFPA");
            // The copy is named VFPA so it runs as a process of that name for 60 seconds; the
            // adapter must not count it as its own engine, so IsHealthy is expected to report
            // false.
            File.Copy("/bin/sleep", engine);
            using (Process other = Process.Start(engine, "60"))
            {
                try
                {
                    var adapter = (IVFPInstance)Activator.CreateInstance(adapterType);
                    Assert.False(adapter.IsHealthy());
                }
                finally
                {
                    // Killed in finally so the sleeping process does not outlive a failed assert.
                    other.Kill();
                }
            }
        }

        [Fact]
        public void HealthCheckThatTimesOutKeepsOtherCallsWaiting()
        {
            var instance = new SlowInstance();
            // Eval sleeps 5.5 s, past the five-second health check, so IsHealthy returns false
            // while that Eval is still running.
            Assert.False(instance.IsHealthy());
            instance.AppendEnvLine("PUBLIC _GET");
            // AppendEnvLine and DoCmd start while the timed-out Eval may still be running;
            // Overlapped stays false only if they wait for it to finish.
            Assert.False(instance.Runtime.Overlapped);
            instance.DoCmd("CLOSE DATABASES ALL");
            Assert.False(instance.Runtime.Overlapped);
        }

        /// <summary>
        /// A runtime whose evaluation outlasts the five-second health check; it notes calls that overlap.
        /// </summary>
        private class SlowRuntime : IVFPInstance
        {
            /// <summary>
            /// Counts calls in progress; Interlocked keeps the count correct across the threads the
            /// health check uses.
            /// </summary>
            private int _calls;
            public bool Overlapped;

            private void Call(int milliseconds)
            {
                // An increment that yields more than one means another call was still inside; |=
                // keeps Overlapped true once it has been set.
                Overlapped |= Interlocked.Increment(ref _calls) > 1;
                Thread.Sleep(milliseconds);
                Interlocked.Decrement(ref _calls);
            }

            public object Eval(string expression) { Call(5500); return 2; }
            public void DoCmd(string command) { Call(0); }
            public void SetVar(string name, object value) { }
            public void Quit() { }
            public bool IsHealthy() { return true; }
            public string GetEnvironment() { return ""; }
            public void AppendEnvLine(string environment) { Call(0); }
            public void SetVisible(bool visible) { }
        }

        private class SlowInstance : BaseVFPInstance<SlowRuntime>
        {
            /// <summary>
            /// Exposes the base class's protected runtime so the test can read Overlapped.
            /// </summary>
            public SlowRuntime Runtime => _instance;
            protected override SlowRuntime CreateInstance() { return new SlowRuntime(); }
        }
    }

    [Collection("FoxServer")]
    public class LicenseTests
    {
        [Fact]
        public void UnreadableLicenseFileStopsTheStart()
        {
            string licenseFile = Path.Combine(TestServer.BaseDir, "FoxServer.lic");
            File.WriteAllText(licenseFile, "not a licence");
            try
            {
                // The file's content cannot be read as a licence, so creating the server is
                // expected to throw LicenseException, which TestServer rethrows from the faulted
                // start.
                Assert.Throws<LicenseException>(() => new TestServer(new { servers = new object[0] }));
            }
            finally
            {
                // Deleted in finally so later tests start with no licence file, which gives them
                // the Free tier.
                File.Delete(licenseFile);
            }
        }
    }
}
