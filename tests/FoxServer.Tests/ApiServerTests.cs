/*
 * Starts a real api server on a free port for each test, configured from a JSON object that binds
 * routes to the FoxBackend OrdersController, and drives it over HTTP. The tests check routing, JWT
 * checks, backend failures, CORS preflight, the three log formats, log rotation under load,
 * correlation ids and white-label branding. A test must set _server, through Start or directly,
 * before Send can use the server's client. Dispose stops that server afterwards. One test loads a
 * small backend declared in this assembly, in the second namespace, to produce a response header
 * the other backend never gives.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FoxServer.Tests
{
    /// <summary>
    /// Test classes in the same xUnit collection never run at the same time. These tests start
    /// servers and write shared files such as lifecycle.log under TestServer.BaseDir.
    /// </summary>
    [Collection("FoxServer")]
    public class ApiServerTests : IDisposable
    {
        /// <summary>
        /// Must match the auth secret that ApiConfig writes, so that tokens the tests sign
        /// themselves pass the signature check.
        /// </summary>
        public const string Secret = "test-secret";
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own port
        /// and its own log folder.
        /// </summary>
        private readonly int _port = TestServer.FreePort();
        private readonly string _logDir = TestServer.TempDir();
        private TestServer _server;

        /// <summary>
        /// An api server on the stand-in backend, with prefix "api", JWT and logging.
        /// </summary>
        public static JObject ApiConfig(int port, string logDir, string logFormat = "simple")
        {
            // The anonymous property names become the config keys. @namespace is C# escaping for a
            // keyword and yields the key "namespace". The DELETE route has a null
            // backendprocedure, and /broken names a procedure OrdersController lacks; tests below
            // expect a 404 and a 500 for them.
            return JObject.FromObject(new
            {
                servers = new[]
                {
                    new
                    {
                        // prefix "api" puts every route under /api, which Url adds. The
                        // allowedmethods value is what the preflight test expects back in
                        // Access-Control-Allow-Methods.
                        name = "api", active = true, type = "api", host = "localhost", port, prefix = "api", lang = "en",
                        dllpath = Path.Combine(TestServer.BaseDir, "FoxBackend.dll"), @namespace = "FoxBackend",
                        allowedorigins = "*", allowedmethods = "GET, POST", allowedheaders = "Authorization",
                        controllers = new[]
                        {
                            new
                            {
                                // Only /auth/login and /broken are public. Every other route needs
                                // a Bearer token signed with Secret.
                                classname = "OrdersController", filename = "Orders",
                                endpoints = new object[]
                                {
                                    new { httpmethod = "POST", apiroute = "/auth/login", backendprocedure = "Login", ispublic = true },
                                    new { httpmethod = "GET", apiroute = "/orders", backendprocedure = "ListOrders", ispublic = false },
                                    new { httpmethod = "POST", apiroute = "/orders", backendprocedure = "CreateOrder", ispublic = false },
                                    new { httpmethod = "GET", apiroute = "/orders/{id}", backendprocedure = "GetOrder", ispublic = false },
                                    new { httpmethod = "GET", apiroute = "/orders/{id}/receipt", backendprocedure = "Receipt", ispublic = false },
                                    new { httpmethod = "DELETE", apiroute = "/orders/{id}", backendprocedure = (string)null, ispublic = false },
                                    new { httpmethod = "GET", apiroute = "/broken", backendprocedure = "NoSuchProcedure", ispublic = true },
                                    new { httpmethod = "GET", apiroute = "/whoami", backendprocedure = "WhoAmI", ispublic = false }
                                }
                            }
                        },
                        middleware = new
                        {
                            auth = new { enabled = true, type = "jwt", secret = Secret, loginendpoint = "/auth/login", tokenexpirationseconds = 600 },
                            logging = new
                            {
                                enabled = true, path = logDir, fileprefix = "api", format = logFormat,
                                options = new { requests = true, responses = true, errors = true, performance = true }
                            }
                        },
                        lifecycle = new { enabled = true, classname = "AppLifecycle" }
                    }
                }
            });
        }

        /// <summary>
        /// logFormat is passed into the logging options as simple, detailed or json. The license
        /// argument is handed to TestServer unchanged.
        /// </summary>
        private TestServer Start(string logFormat = "simple", ILicenseService license = null)
        {
            _server = new TestServer(ApiConfig(_port, _logDir, logFormat), license);
            return _server;
        }

        private string Url(string path) => $"http://localhost:{_port}/api{path}";

        /// <summary>
        /// Logs in with a name and password that OrdersController's user list accepts, then takes
        /// the token from data.token. The message check fails early if the login route issued no
        /// token.
        /// </summary>
        public static async Task<string> Login(HttpClient client, string url)
        {
            // StringContent without a media type is sent as text/plain, so this also checks that
            // the login body is read without a JSON content type.
            var response = await client.PostAsync(url, new StringContent("{\"username\":\"admin\",\"password\":\"secret\"}"));
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("token generated successfully", (string)body["message"]);
            return (string)body["data"]["token"];
        }

        /// <summary>
        /// The body is parsed only when the text begins with "{". A plain-text answer such as a
        /// receipt yields a null body, but the raw response stays available.
        /// </summary>
        private async Task<(HttpStatusCode status, JObject body, HttpResponseMessage response)> Send(HttpMethod method, string path, string token = null, string body = null)
        {
            var request = new HttpRequestMessage(method, Url(path));
            if (token != null)
            {
                request.Headers.Add("Authorization", "Bearer " + token);
            }
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            var response = await _server.Client.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.StartsWith("{") ? JObject.Parse(text) : null, response);
        }

        [Fact]
        public async Task RoundTripThroughTheBackend()
        {
            Start();
            string token = await Login(_server.Client, Url("/auth/login"));

            // CreateOrder answers 201 and sets a bare id as the location. The expected Location
            // header is the full /api/orders/{id} URL, so the server must build it from the route.
            var created = await Send(HttpMethod.Post, "/orders", token, "{\"item\":\"pen\",\"qty\":2}");
            Assert.Equal(HttpStatusCode.Created, created.status);
            int id = (int)created.body["data"]["id"];
            Assert.Equal(Url($"/orders/{id}"), created.response.Headers.Location.ToString());
            // MediaType leaves out the charset parameter, so the backend's "application/json;
            // charset=UTF-8" compares equal.
            Assert.Equal("application/json", created.response.Content.Headers.ContentType.MediaType);
            // The header value is expected as "Foxserver/2.0", while the PoweredBy field checked
            // later is "FoxServer/2.0". Both are compared exactly, case included.
            Assert.Equal("Foxserver/2.0", created.response.Headers.GetValues("X-Powered-By").Single());

            var order = await Send(HttpMethod.Get, $"/orders/{id}", token);
            Assert.Equal(HttpStatusCode.OK, order.status);
            Assert.Equal("pen", (string)order.body["data"]["item"]);

            var list = await Send(HttpMethod.Get, "/orders", token);
            Assert.Contains(list.body["data"], o => (int)o["id"] == id);

            // The backend writes receipt_<id>.txt in its working directory and names it with
            // SetFile. The server must send that file's text back as text/plain.
            var receipt = (await Send(HttpMethod.Get, $"/orders/{id}/receipt", token)).response;
            Assert.Equal("text/plain", receipt.Content.Headers.ContentType.MediaType);
            Assert.Contains("Item: pen", await receipt.Content.ReadAsStringAsync());

            // An empty body makes GetJsonBody return null, so CreateOrder answers 400. Id 999999
            // is far past any id a run creates, so Find returns null and the answer is 404.
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/orders", token, "")).status);
            Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, "/orders/999999", token)).status);

            // AppLifecycle appends to lifecycle.log in its working directory, which this expects
            // to be TestServer.BaseDir.
            string lifecycleLog = File.ReadAllText(Path.Combine(TestServer.BaseDir, "lifecycle.log"));
            Assert.Contains("startup", lifecycleLog);
        }

        [Fact]
        public async Task JwtGuardsPrivateRoutesAndHandsTheUserToTheBackend()
        {
            Start();
            // No Authorization header at all, so the request is refused before the backend runs.
            var none = await Send(HttpMethod.Get, "/whoami");
            Assert.Equal(HttpStatusCode.Unauthorized, none.status);
            Assert.Equal("No token provided", (string)none.body["message"]);

            // Tokens are built directly with JWTMiddleware: one signed with a different secret,
            // and one whose lifetime is 60 seconds in the past. Both must get the same "Invalid
            // token" message.
            string forged = new JWTMiddleware(null, "another-secret", 600).GenerateToken("1", "admin", "admin");
            Assert.Equal("Invalid token", (string)(await Send(HttpMethod.Get, "/whoami", forged)).body["message"]);
            string expired = new JWTMiddleware(null, Secret, -60).GenerateToken("1", "admin", "admin");
            Assert.Equal("Invalid token", (string)(await Send(HttpMethod.Get, "/whoami", expired)).body["message"]);

            // A failed login must answer 401, and its body must not contain the text "token"
            // anywhere.
            var badLogin = await _server.Client.PostAsync(Url("/auth/login"), new StringContent("{\"username\":\"admin\",\"password\":\"wrong\"}"));
            Assert.Equal(HttpStatusCode.Unauthorized, badLogin.StatusCode);
            Assert.DoesNotContain("token", await badLogin.Content.ReadAsStringAsync());

            // WhoAmI reads the user through GetUserId, GetUserName and GetUserRole, so name and
            // role must reach the backend from the token the server issued.
            var me = await Send(HttpMethod.Get, "/whoami", await Login(_server.Client, Url("/auth/login")));
            Assert.Equal(HttpStatusCode.OK, me.status);
            Assert.Equal("admin", (string)me.body["data"]["name"]);
            Assert.Equal("admin", (string)me.body["data"]["role"]);

            // A request without a web context skips the token check.
            Assert.True(await new JWTMiddleware(null, Secret, 600).PreProcess(new GlobalContext()));
        }

        [Fact]
        public async Task RoutesMatchPrefixParametersMethodAndCase()
        {
            Start();
            string token = await Login(_server.Client, Url("/auth/login"));
            int id = (int)(await Send(HttpMethod.Post, "/orders", token, "{\"item\":\"cup\",\"qty\":1}")).body["data"]["id"];

            // Route matching ignores case, so /ORDERS/{id} still reaches GetOrder.
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Get, $"/ORDERS/{id}", token)).status);

            var unknown = await Send(HttpMethod.Get, "/nothing", token);
            Assert.Equal(HttpStatusCode.NotFound, unknown.status);
            // The message repeats the method and the full path, prefix included, joined as
            // "GET:/api/nothing".
            Assert.Equal("No procedure was found in the backend that implements the route 'GET:/api/nothing'", (string)unknown.body["message"]);
            Assert.Equal("FoxServer/2.0", (string)unknown.body["PoweredBy"]);
            // Right path, wrong method; and one segment too many.
            Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Put, $"/orders/{id}", token, "{}")).status);
            Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, $"/orders/{id}/receipt/x", token)).status);

            // The DELETE route exists but has no procedure, so it gets its own 404 message rather
            // than the no-procedure one.
            var notImplemented = await Send(HttpMethod.Delete, $"/orders/{id}", token);
            Assert.Equal(HttpStatusCode.NotFound, notImplemented.status);
            Assert.Equal($"Resource not implemented: /api/orders/{id}", (string)notImplemented.body["message"]);

            // OPTIONS without any token must still get 204, with allowedmethods returned verbatim.
            var preflight = await _server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Options, Url("/orders")));
            Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
            Assert.Equal("GET, POST", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        [Fact]
        public async Task BackendFailureIsA500Json()
        {
            Start();
            // /broken is public, so no token is needed, and the failure must come back as a JSON
            // body whose status is "error".
            var broken = await Send(HttpMethod.Get, "/broken");
            Assert.Equal(HttpStatusCode.InternalServerError, broken.status);
            Assert.Equal("error", (string)broken.body["status"]);
        }

        [Fact]
        public async Task HeaderTheResponseCannotCarryIsA500Json()
        {
            // Points the same config at this test assembly and at HeadersController, and keeps
            // only one public route. Lifecycle is switched off because this namespace declares no
            // AppLifecycle class.
            JObject config = ApiConfig(_port, _logDir);
            JToken api = config["servers"][0];
            api["dllpath"] = Path.Combine(TestServer.BaseDir, "FoxServer.Tests.dll");
            api["namespace"] = typeof(Backend.HeadersController).Namespace;
            api["controllers"][0]["classname"] = nameof(Backend.HeadersController);
            api["controllers"][0]["endpoints"] = JArray.FromObject(new[] { new { httpmethod = "GET", apiroute = "/note", backendprocedure = "BadHeader", ispublic = true } });
            api["lifecycle"]["enabled"] = false;
            _server = new TestServer(config);

            var answer = await Send(HttpMethod.Get, "/note");
            Assert.Equal(HttpStatusCode.InternalServerError, answer.status);
            Assert.Equal("error", (string)answer.body["status"]);
        }

        [Theory]
        [InlineData("simple")]
        [InlineData("detailed")]
        [InlineData("json")]
        public async Task LoggingWritesEachFormat(string format)
        {
            // Runs once per format. Only the file names and the way the Type field appears differ
            // between the three.
            Start(format);
            // The login route is public, so the request passes JWT and reaches the logging.
            string token = await Login(_server.Client, Url("/auth/login"));
            await Send(HttpMethod.Get, "/whoami", token);
            // Files are named <fileprefix>_<Type>_<yyyyMMdd>.log. With fileprefix "api", the
            // request log is api_Request_<date>.log.
            string date = DateTime.Now.ToString("yyyyMMdd");
            // The token travelled in the login response body and in the whoami Authorization
            // header, yet no log file may contain it.
            Assert.DoesNotContain(Directory.GetFiles(_logDir), file => File.ReadAllText(file).Contains(token));
            foreach (string type in new[] { "Request", "Response", "Performance" })
            {
                // Blank lines are dropped, so each remaining line is one entry, or in the detailed
                // form one property line.
                string[] lines = File.ReadAllLines(Path.Combine(_logDir, $"api_{type}_{date}.log")).Where(l => l != "").ToArray();
                Assert.NotEmpty(lines);
                if (format == "json")
                {
                    // In json each line is a whole entry, so its Type property is read directly.
                    Assert.Equal(type, (string)JObject.Parse(lines[0])["Type"]);
                }
                else if (format == "detailed")
                {
                    // In detailed form each property is a line of its own, so "Type: Request" must
                    // match a whole line.
                    Assert.Contains($"Type: {type}", lines);
                }
                else
                {
                    // The simple line only has to contain the type word somewhere.
                    Assert.Contains(type, lines[0]);
                }
            }
        }

        [Fact]
        public async Task FullLogsAreRotatedWhileRequestsOverlap()
        {
            Start();
            // A request whose logging fails is never answered.
            _server.Client.Timeout = TimeSpan.FromSeconds(10);
            string date = DateTime.Now.ToString("yyyyMMdd");
            // Before each of three rounds, every log file is filled with 10485760 zero bytes (10 ×
            // 1024 × 1024), which this test treats as full. Then 50 logins run at once and each
            // must get 200 before the client timeout.
            for (int round = 0; round < 3; round++)
            {
                foreach (string type in new[] { "Request", "Response", "Performance" })
                {
                    File.WriteAllBytes(Path.Combine(_logDir, $"api_{type}_{date}.log"), new byte[10485760]);
                }
                var answers = await Task.WhenAll(Enumerable.Range(0, 50).Select(i => Send(HttpMethod.Post, "/auth/login", null, "{\"username\":\"admin\",\"password\":\"secret\"}")));
                Assert.All(answers, answer => Assert.Equal(HttpStatusCode.OK, answer.status));
            }
        }

        [Fact]
        public async Task OverlappingRequestsAreLoggedUnderTheirOwnCorrelationIds()
        {
            // The json format makes every log line parseable, so the CorrelationId of each entry
            // can be read.
            Start("json");
            // The login route is public, so every request reaches the logging.
            await Task.WhenAll(Enumerable.Range(0, 20).Select(i => Send(HttpMethod.Post, "/auth/login", null, "{\"username\":\"admin\",\"password\":\"secret\"}")));

            string date = DateTime.Now.ToString("yyyyMMdd");
            // Sorting the ids lets the three files compare equal no matter in what order the
            // overlapping requests wrote them.
            string[] Ids(string type) => File.ReadAllLines(Path.Combine(_logDir, $"api_{type}_{date}.log"))
                .Where(l => l != "").Select(l => (string)JObject.Parse(l)["CorrelationId"]).OrderBy(id => id).ToArray();
            string[] requests = Ids("Request");
            // Twenty distinct ids show that no two requests shared an id. Equal lists in Response
            // and Performance show each request logged one entry there under its own id.
            Assert.Equal(20, requests.Distinct().Count());
            Assert.Equal(requests, Ids("Response"));
            Assert.Equal(requests, Ids("Performance"));
        }

        [Fact]
        public async Task WhiteLabelLicenceDropsTheBranding()
        {
            // With white label allowed, neither the X-Powered-By header nor the PoweredBy field
            // may appear. The unauthenticated /orders call shows the error message is otherwise
            // unchanged.
            Start(license: new TestLicense { AllowWhiteLabel = true });
            var answer = await Send(HttpMethod.Get, "/orders");
            Assert.False(answer.response.Headers.Contains("X-Powered-By"));
            Assert.Null(answer.body["PoweredBy"]);
            Assert.Equal("No token provided", (string)answer.body["message"]);
        }

        public void Dispose()
        {
            // _server is still null when a test fails before starting one, hence the null check.
            _server?.Dispose();
        }
    }
}

namespace FoxServer.Tests.Backend
{
    // A backend of the tests' own, for a response the stand-in backend never gives.
    public class FoxServerRequestClass : FoxBackend.FoxServerRequestClass { }
    /// <summary>
    /// An empty subclass that, with the request class above, gives this namespace request and
    /// response classes under FoxBackend's names, with no behaviour of their own.
    /// </summary>
    public class FoxServerResponseClass : FoxBackend.FoxServerResponseClass { }

    /// <summary>
    /// Derives from BackendObject, so the server can call the same setters on it as on
    /// OrdersController.
    /// </summary>
    public class HeadersController : FoxBackend.BackendObject
    {
        public bool BadHeader(object request, object response)
        {
            var foxResponse = (FoxBackend.FoxServerResponseClass)response;
            // HTTP header names cannot contain a space, so the server cannot send this header. The
            // test expects a 500 JSON answer instead of this body.
            foxResponse.AddHeader("X Note", "a header name holds no space");
            foxResponse.SetBody("{\"status\":\"ok\"}");
            return true;
        }
    }
}
