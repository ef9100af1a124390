using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FoxServer
{
    /// <summary>
    /// Reads config.json beside the program, starts one HttpListener per active server and hands
    /// each request to the web handler or to the api middleware chain.
    /// </summary>
    public class FoxServer : IDisposable
    {
        /// <summary>
        /// Either injected through the constructor or created in Start from the program folder.
        /// </summary>
        private ILicenseService? _licenseService;
        private readonly Dictionary<string, Server> _servers = new Dictionary<string, Server>();
        private readonly Dictionary<string, IMiddleware> _middlewares = new Dictionary<string, IMiddleware>();
        private readonly List<HttpListener> _listeners = new List<HttpListener>();
        private readonly Dictionary<string, WebhookQueue> _webhookQueues = new Dictionary<string, WebhookQueue>();
        private WebRequestHandler? _webRequestHandler;
        private HotReloadManager? _hotReloadManager;
        /// <summary>
        /// Guarded by the lock on _listeners so that Stop does its work once.
        /// </summary>
        private bool _stopped;

        public FoxServer()
        {
        }

        /// <summary>
        /// Only tests use this: it takes the licence service instead of reading FoxServer.lic.
        /// </summary>
        public FoxServer(ILicenseService licenseService)
        {
            this._licenseService = licenseService;
        }

        public async Task Start(CancellationToken cancellationToken)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Relative paths in the config, such as PublicDir, then resolve against the program
            // folder rather than the folder the process was launched from.
            Directory.SetCurrentDirectory(baseDir);
            Config config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(Path.Combine(baseDir, "config.json")));
            // ??= keeps a service passed to the constructor.
            this._licenseService ??= new LicenseService(baseDir);

            foreach (Server server in config.Servers.Where(s => s.Active))
            {
                string prefix = string.IsNullOrEmpty(server.Prefix) ? "" : server.Prefix.Trim('/') + "/";
                server.Url = $"{(server.IsSecure ? "https" : "http")}://{server.Host}:{server.Port}/{prefix}";
                server.LicenseAllowWhiteLabel = this._licenseService.AllowWhiteLabel;
                if (server.PublicDir != null)
                {
                    // The FoxPro runtime has its own current folder, so it gets the full path.
                    server.PublicDir = Path.GetFullPath(server.PublicDir);
                }

                // Only "api" in any case is an api server; every other type is served by the one
                // shared web handler, whose template is read once.
                if (server.Type.ToLower() == "api")
                {
                    this.LoadApiServer(server);
                }
                else if (this._webRequestHandler == null)
                {
                    // Tier must be the exact name of a PatreonTier member, or Enum.Parse throws
                    // and Start stops.
                    PatreonTier tier = (PatreonTier)Enum.Parse(typeof(PatreonTier), this._licenseService.Tier);
                    this._webRequestHandler = new WebRequestHandler(File.ReadAllText(Path.Combine(baseDir, "VfpTemplate.prg")), tier);
                }
                // A later server with the same Name replaces the earlier one, so only one listener
                // is opened for that name.
                this._servers[server.Name] = server;
            }

            // Listeners open only after every server is loaded, so no request arrives before its
            // middleware chain exists.
            foreach (Server server in this._servers.Values)
            {
                var listener = new HttpListener();
                listener.Prefixes.Add(server.Url);
                listener.Start();
                this._listeners.Add(listener);
                _ = Task.Run(() => this.Listen(listener, server));
                Logger.LogInfo($"Server '{server.Name}' ({server.Type}) listening on {server.Url}");
            }

            this._hotReloadManager = new HotReloadManager(this._servers.Values.ToList());

            try
            {
                // Keeps Start pending until cancellation; cancelling returns normally and does not
                // call Stop, so the caller must call Stop or Dispose.
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void LoadApiServer(Server server)
        {
            // Checked before any assembly is loaded or queue is created.
            this._licenseService.ValidateWebhookLimits(server);
            WebhookConfig webhooks = server.Middleware?.Webhooks;
            if (webhooks != null && webhooks.Enabled)
            {
                this._webhookQueues[server.Name] = new WebhookQueue(webhooks.Queue, new WebhookMetrics(), new WebhookLogger(webhooks.Logger));
            }

            if (server.HotReloadConfig.Enabled)
            {
                string shadowPath = ShadowCopyManager.GetInstance().CreateShadowCopy(server);
                server.UpdateAssembly(Assembly.LoadFrom(shadowPath), shadowPath);
            }
            else
            {
                server.Assembly = Assembly.LoadFrom(server.DllPath);
            }

            string workingDir = Path.GetDirectoryName(server.CurrentShadowPath ?? server.DllPath);
            foreach (Controller controller in server.Controllers)
            {
                server.AddControllerInstance(controller.ClassName, new ControllerInstance(server.Assembly, server.Namespace,
                    controller.ClassName, workingDir, server.Middleware?.Logging, controller.FileName));
            }

            if (server.Lifecycle != null && server.Lifecycle.Enabled)
            {
                var lifecycle = new ApplicationLifecycle(server.Assembly, server.Namespace, server.Lifecycle.ClassName,
                    workingDir, server.Middleware?.Logging, server.Lifecycle.Enabled);
                server.AddLifecycleInstance(lifecycle);
                lifecycle.ExecuteStartup();
            }

            // Each step wraps the previous chain, so the last one wrapped is outermost:
            // FoxWebContext, UpdateResponse, AddLocation, then JWT, Logging, WhiteLabel, Response.
            IMiddleware chain = new WhiteLabelMiddleware(new ResponseMiddleware(null));
            if (server.Middleware?.Logging?.Enabled == true)
            {
                chain = new LoggingMiddleware(chain);
            }
            if (server.Middleware?.Auth?.Enabled == true)
            {
                chain = new JWTMiddleware(chain, server.Middleware.Auth.Secret, server.Middleware.Auth.TokenExpirationSeconds);
            }
            this._middlewares[server.Name] = new FoxWebContextMiddleware(new UpdateResponseMiddleware(new AddLocationMiddleware(chain)));
        }

        private async Task Listen(HttpListener listener, Server server)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    break;
                }
                // Each request gets its own task so a slow backend call does not hold up accepting
                // the next connection.
                _ = Task.Run(() => this.HandleRequest(context, server));
            }
        }

        private async Task HandleRequest(HttpListenerContext context, Server server)
        {
            try
            {
                if (server.Type.ToLower() == "api")
                {
                    await this.HandleApiRequest(context, server);
                }
                else
                {
                    await this._webRequestHandler!.HandleRequest(context, context.Request.Url.AbsolutePath, server);
                    // The web handler leaves the response open, so it is closed here; the api path
                    // closes its responses in its own code.
                    context.Response.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error handling request {context.Request.Url}: {ex.Message}");
                LoggingMiddleware.LogCriticalError(ex);
            }
        }

        private async Task HandleApiRequest(HttpListenerContext context, Server server)
        {
            HttpListenerResponse httpResponse = context.Response;
            // A reloading server answers 503 before the body is read or any backend type is
            // touched.
            if (server.IsReloading())
            {
                httpResponse.StatusCode = 503;
                await FoxServerHelper.ResponseJson(httpResponse, "error", null, "Server is reloading, try again later");
                httpResponse.Close();
                return;
            }

            // CORS headers are added only when AllowedOrigins is set, and a preflight OPTIONS then
            // gets 204 without routing or authentication.
            if (!string.IsNullOrEmpty(server.AllowedOrigins))
            {
                httpResponse.AddHeader("Access-Control-Allow-Origin", server.AllowedOrigins);
                httpResponse.AddHeader("Access-Control-Allow-Methods", server.AllowedMethods ?? "");
                httpResponse.AddHeader("Access-Control-Allow-Headers", server.AllowedHeaders ?? "");
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    httpResponse.StatusCode = 204;
                    httpResponse.Close();
                    return;
                }
            }

            byte[] bodyBytes;
            using (var buffer = new MemoryStream())
            {
                await context.Request.InputStream.CopyToAsync(buffer);
                bodyBytes = buffer.ToArray();
            }
            // Invalid UTF-8 turns into replacement characters here, so the raw bytes are kept for
            // multipart parsing.
            string body = Encoding.UTF8.GetString(bodyBytes);

            RouteMatch? routeMatch = FindRoute(server, context.Request.HttpMethod, context.Request.Url.AbsolutePath, out Dictionary<string, string> routeParams);
            object? request = null;
            object? response = null;
            // With no route, request and response stay null, but the middleware chain still runs
            // so it can answer.
            if (routeMatch != null)
            {
                // The backend assembly must define both types in the configured namespace.
                request = Activator.CreateInstance(server.Assembly.GetType($"{server.Namespace}.FoxServerRequestClass"));
                response = Activator.CreateInstance(server.Assembly.GetType($"{server.Namespace}.FoxServerResponseClass"));
                string requestData = JsonConvert.SerializeObject(BuildRequestData(context.Request, routeParams, body, bodyBytes));
                request.GetType().GetMethod("SetRequestData").Invoke(request, new object[] { requestData });
            }

            using (var foxWebContext = new FoxWebContext(request, response, routeMatch, server))
            {
                foxWebContext.ResponseType = ResponseType.Json;
                foxWebContext.StatusCode = 200;
                foxWebContext.SetCorrelationId(Guid.NewGuid().ToString());
                foxWebContext.SetUrlPath(context.Request.Url.AbsolutePath);
                foxWebContext.SetBody(body);

                var globalContext = new GlobalContext
                {
                    FoxWebContext = foxWebContext,
                    LicenseService = this._licenseService,
                    HttpContext = context,
                    Server = server,
                    CanCheckEvents = true,
                    UpdateResponse = true
                };

                IMiddleware chain = this._middlewares[server.Name];
                // A false PreProcess skips the backend call, but PostProcess still runs.
                if (await chain.PreProcess(globalContext))
                {
                    await new ApiRequestHandler(this._licenseService).HandleRequest(globalContext);
                }
                await chain.PostProcess(globalContext);

                // After a successful request, each subscriber of the endpoint's procedure gets the body.
                int status = httpResponse.StatusCode;
                if (globalContext.CanCheckEvents && status >= 200 && status < 300 && this._webhookQueues.TryGetValue(server.Name, out WebhookQueue queue))
                {
                    foreach (WebhookSubscriber subscriber in server.Middleware.Webhooks.Subscribers)
                    {
                        // The licence check runs per subscriber, and usage is registered before
                        // the message is queued.
                        if (subscriber.Events != null && subscriber.Events.Contains(routeMatch!.Endpoint.BackendProcedure) && this._licenseService.CanCreateWebhook())
                        {
                            this._licenseService.RegisterWebhookUsage();
                            await queue.EnqueueWebhook(new WebhookMessage(subscriber, foxWebContext.GetResponseBody(), server));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches the method and the path (less the prefix) with the configured endpoints; a
        /// {name} segment takes any value into the route parameters. The first match wins.
        /// </summary>
        private static RouteMatch? FindRoute(Server server, string httpMethod, string url, out Dictionary<string, string> parameters)
        {
            // Keyed on the full URL before the prefix is stripped.
            RouteCacheItem cached = RouteCache.GetRoute(server, httpMethod, url);
            if (cached != null)
            {
                parameters = cached.Parameters;
                return cached.Route;
            }

            string path = url;
            // Example: Prefix "api/" gives "/api", so "/api/users/5" becomes "/users/5"; a null or
            // empty prefix gives "/" and nothing is stripped.
            string prefix = "/" + (server.Prefix ?? "").Trim('/');
            if (prefix != "/" && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(prefix.Length);
            }
            // Empty segments are dropped, so "/users//5/" splits the same as "/users/5".
            string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (Controller controller in server.Controllers ?? new List<Controller>())
            {
                foreach (Endpoint endpoint in controller.Endpoints ?? new List<Endpoint>())
                {
                    if (!string.Equals(endpoint.HttpMethod, httpMethod, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string[] routeSegments = (endpoint.ApiRoute ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    // A parameter stands for exactly one segment, so counts must be equal.
                    if (routeSegments.Length != segments.Length)
                    {
                        continue;
                    }

                    // A fresh dictionary per endpoint keeps values captured by a failed candidate
                    // out of the result.
                    parameters = new Dictionary<string, string>();
                    bool matches = true;
                    for (int i = 0; i < segments.Length && matches; i++)
                    {
                        if (routeSegments[i].StartsWith("{") && routeSegments[i].EndsWith("}"))
                        {
                            // Example: route "{id}" with segment "a%20b" stores id = "a b".
                            parameters[routeSegments[i].Trim('{', '}')] = Uri.UnescapeDataString(segments[i]);
                        }
                        else
                        {
                            matches = string.Equals(routeSegments[i], segments[i], StringComparison.OrdinalIgnoreCase);
                        }
                    }

                    if (matches)
                    {
                        var routeMatch = new RouteMatch { ControllerClassName = controller.ClassName, Endpoint = endpoint };
                        RouteCache.StoreRoute(server, httpMethod, url, routeMatch, parameters);
                        return routeMatch;
                    }
                }
            }

            // A miss is not cached and returns an empty dictionary rather than null.
            parameters = new Dictionary<string, string>();
            return null;
        }

        private static RequestData BuildRequestData(HttpListenerRequest request, Dictionary<string, string> routeParams, string body, byte[] bodyBytes)
        {
            var data = new RequestData { Body = body, ContentType = request.ContentType };
            foreach (string key in request.Headers.AllKeys)
            {
                // Repeated headers come back from the collection as one comma-joined value.
                data.Headers[key] = request.Headers[key];
            }
            foreach (string key in request.QueryString.AllKeys.Where(k => k != null))
            {
                data.QueryParams[key] = request.QueryString[key];
            }
            foreach (var pair in routeParams)
            {
                data.RouteParams[pair.Key] = pair.Value;
            }

            // An empty body yields '\0'; text that looks like JSON but fails to parse leaves
            // ParsedBody unset.
            char first = body.TrimStart().FirstOrDefault();
            if (first == '{' || first == '[')
            {
                try
                {
                    data.ParsedBody = JToken.Parse(body);
                }
                catch (JsonReaderException)
                {
                }
            }

            string boundary = request.ContentType != null && request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)
                ? FoxServerHelper.GetBoundaryFromContentType(request.ContentType) : null;
            if (!string.IsNullOrEmpty(boundary))
            {
                // Latin-1 maps each byte to one character, so file parts keep their bytes.
                Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
                // The preamble and the closing "--" piece have no blank header line and are
                // skipped below.
                foreach (string rawPart in latin1.GetString(bodyBytes).Split(new[] { "--" + boundary }, StringSplitOptions.None))
                {
                    int headerEnd = rawPart.IndexOf("\r\n\r\n");
                    if (headerEnd < 0)
                    {
                        continue;
                    }
                    // The 4 skips the CRLF CRLF that ends the part headers.
                    string content = rawPart.Substring(headerEnd + 4);
                    // The CRLF before the next boundary belongs to the delimiter, not to the
                    // content.
                    if (content.EndsWith("\r\n"))
                    {
                        content = content.Substring(0, content.Length - 2);
                    }

                    Dictionary<string, string> headers = VFPTemplateEngine.ParseMultipartHeaders(rawPart);
                    string disposition = headers.TryGetValue("content-disposition", out string value) ? value : "";
                    var part = new MultipartPart
                    {
                        Name = disposition.Split(';').Select(p => p.Trim()).Where(p => p.StartsWith("name=")).Select(p => p.Substring(5).Trim('"')).FirstOrDefault(),
                        FileName = FoxServerHelper.ExtractFileName(disposition),
                        ContentType = headers.TryGetValue("content-type", out string type) ? type : "text/plain"
                    };
                    part.IsFile = part.FileName != null;
                    part.SetContent(latin1.GetBytes(content));
                    // Parts without a name are dropped; parts sharing a name are kept in arrival
                    // order.
                    if (part.Name != null)
                    {
                        if (!data.MultipartData.ContainsKey(part.Name))
                        {
                            data.MultipartData[part.Name] = new List<MultipartPart>();
                        }
                        data.MultipartData[part.Name].Add(part);
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Safe to call twice: tells the backends that the server stops, stops the listeners and
        /// releases the backend objects.
        /// </summary>
        public void Stop()
        {
            lock (this._listeners)
            {
                if (this._stopped)
                {
                    return;
                }
                this._stopped = true;
            }

            foreach (Server server in this._servers.Values)
            {
                // Backends are told first, before the listeners close and the objects are
                // released.
                server.SetServerStopping();
            }
            foreach (HttpListener listener in this._listeners)
            {
                listener.Close();
            }
            ComHelper.ReleaseAllComObjects(this._servers);
            this._hotReloadManager?.Dispose();
            Logger.LogInfo("FoxServer stopped");
        }

        public void Dispose()
        {
            this.Stop();
        }
    }
}
