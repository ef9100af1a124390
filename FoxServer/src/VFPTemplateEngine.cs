/*
 * Runs VFP template files for HTTP requests through a pool of VFP instances shared across the
 * process, all reached through one engine object from GetInstance. A request first calls
 * InitializeGlobals, which takes the request lock, borrows an instance from the pool or creates
 * one within the tier's limit, and appends VFP lines that declare PHP-style collections and fill
 * them from the query string, form body, headers, server data, paths, cookies and uploads.
 * ProcessTemplate then loads the file through a five-minute cache, screens it, runs it inside a
 * generated EXECSCRIPT script and releases the request lock. The borrowed instance stays as
 * _currentVfpInstance until the next InitializeGlobals returns it to the pool. Pool state is the
 * static queue, the static _totalInstances counter and the semaphore, and two timers quit idle
 * instances or reset the pool when these disagree with the tier's size.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Security;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.IO;
using System.Web;

namespace FoxServer
{
    /// <summary>
    /// Only GetInstance builds an object of this class. Its per-object state (semaphore, timers,
    /// current instance, template cache) works together with the static idle queue and counter.
    /// </summary>
    public sealed class VFPTemplateEngine : IDisposable
    {
        /// <summary>
        /// Counts instances that were created and not yet quit. That includes instances idle in
        /// _vfpPool, instances borrowed by a request, and instances reserved by GetVfpInstanceAsync
        /// before creation finishes. It is changed only while _instanceLock is held.
        /// </summary>
        private static int _totalInstances = 0;
        /// <summary>
        /// Guards _totalInstances. Wherever both locks are held, _poolLock is taken first and this
        /// one second.
        /// </summary>
        private static object _instanceLock = new object();
        /// <summary>
        /// Used only by GetInstance for the double-checked creation of _instance.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Idle instances waiting for reuse. The field is static, so every engine object shares it.
        /// </summary>
        private static ConcurrentQueue<IVFPInstance> _vfpPool = new ConcurrentQueue<IVFPInstance>();
        /// <summary>
        /// Serializes dequeue, health checks and enqueue on _vfpPool. A check-then-act sequence,
        /// such as the duplicate test in ReleaseVfpInstance, therefore sees no concurrent change.
        /// </summary>
        private static object _poolLock = new object();
        /// <summary>
        /// Its free count is the number of instances that may still be handed out.
        /// GetVfpInstanceAsync takes a slot, and ReleaseVfpInstance or a failed acquisition gives
        /// it back. It is built with no maximum, so extra releases push CurrentCount above the pool
        /// size, which the timers test for.
        /// </summary>
        private SemaphoreSlim _poolSemaphore;
        private static VFPTemplateEngine _instance;
        private PatreonTier _tier;
        private Timer _cleanupTimer;
        private Timer _monitorTimer;
        /// <summary>
        /// Static. GetInstance, ProcessTemplate and ReleaseVfpInstance set it, and
        /// CleanupIdleInstances compares it with IDLE_TIMEOUT_MINUTES.
        /// </summary>
        private static DateTime _lastActivityTime;
        private const int IDLE_TIMEOUT_MINUTES = 1;
        /// <summary>
        /// Instance borrowed by the request in progress. InitializeGlobals sets it, the Populate
        /// methods and ExecuteVFPCode use it, and it goes back to the pool when the next
        /// InitializeGlobals starts or when initialization fails.
        /// </summary>
        private IVFPInstance _currentVfpInstance;
        /// <summary>
        /// Held from InitializeGlobals to the end of ProcessTemplate, so one request at a time uses
        /// _currentVfpInstance.
        /// </summary>
        private readonly SemaphoreSlim _requestLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Taken from the tier. It caps the idle queue and _totalInstances, and it is the
        /// semaphore's starting count.
        /// </summary>
        private int _maxPoolSize;
        private const int CACHE_EXPIRATION_MINUTES = 5;
        /// <summary>
        /// Compared with template.Length, so the limit is 1,048,576 characters, not bytes.
        /// </summary>
        private const int MAX_TEMPLATE_SIZE = 1048576; // 1MB
        /// <summary>
        /// Library text appended to each generated script after its {ENVIRONMENT} token is replaced
        /// for the current request.
        /// </summary>
        private string _vfpTemplate;
        private Dictionary<string, Object> _globalVariables;
        /// <summary>
        /// Template text keyed by file path, filled and read by LoadTemplate.
        /// </summary>
        private ConcurrentDictionary<string, CacheItem> _templateCache;

        /// <summary>
        /// Cache entry. LoadTemplate sets Content and ExpirationTime, and CleanTemplateCache reads
        /// ExpirationTime and AccessCount.
        /// </summary>
        private class CacheItem
        {
            public string Content { get; set; }
            public DateTime ExpirationTime { get; set; }
            public int AccessCount { get; set; }
        }

        /// <summary>
        /// Called once, from GetInstance. It sizes the semaphore to the tier's limit and starts two
        /// timers whose callbacks run on thread-pool threads and may overlap a request.
        /// </summary>
        private VFPTemplateEngine(string vfpTemplate, PatreonTier tier)
        {
            _vfpTemplate = vfpTemplate;
            _globalVariables = new Dictionary<string, object>();
            _templateCache = new ConcurrentDictionary<string, CacheItem>();
            _tier = tier;
            _maxPoolSize = GetPoolSizeByTier(tier);

            Console.WriteLine($"[INIT-DEBUG] VFPTemplateEngine started | MaxPoolSize: {_maxPoolSize} | Tier: {tier}");

            _poolSemaphore = new SemaphoreSlim(_maxPoolSize);

            _lastActivityTime = DateTime.Now;
            // The first tick comes after one minute, then one every minute. With
            // IDLE_TIMEOUT_MINUTES at 1, idle instances are quit between one and two minutes after
            // the last activity. For example, with activity at 0.5 min, the tick at 1 min sees 0.5
            // and the tick at 2 min sees 1.5.
            _cleanupTimer = new Timer(CleanupIdleInstances, null,
                TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

            // The tier value is in seconds and serves as both the first delay and the period.
            var monitorInterval = TimeSpan.FromSeconds(GetMonitorIntervalByTier(tier));
            _monitorTimer = new Timer(MonitorPoolState, null, monitorInterval, monitorInterval);
        }

        /// <summary>
        /// The finalizer runs Dispose. Dispose calls GC.SuppressFinalize, so an engine that was
        /// disposed explicitly is not finalized again.
        /// </summary>
        ~VFPTemplateEngine()
        {
            Dispose();
        }

        /// <summary>
        /// Timer callback. It first applies the same consistency rules as MonitorPoolState and
        /// resets the pool instead of cleaning if any rule fails. Otherwise, once the idle time has
        /// passed, it empties the idle queue and quits each instance. Borrowed instances are not in
        /// the queue and are left alone. Semaphore slots stay as they are, since idle instances
        /// already gave theirs back. Exceptions are logged so none escapes the timer thread.
        /// </summary>
        private void CleanupIdleInstances(object state)
        {
            try
            {
                Console.WriteLine($"[CLEANUP-DEBUG] Instances before cleanup: {_vfpPool.Count}");

                // Example with _maxPoolSize 2: any one of pool count 3, semaphore count 3, total
                // 3, or total 1 with 2 idle instances triggers ResetPool.
                if (_vfpPool.Count > _maxPoolSize ||
                    _poolSemaphore.CurrentCount > _maxPoolSize ||
                    _totalInstances > _maxPoolSize ||
                    _totalInstances < _vfpPool.Count)
                {
                    Console.WriteLine("[CLEANUP-DEBUG] Pool state inconsistent - performing reset");
                    ResetPool();
                    return;
                }

                // Example: last activity 90 seconds ago gives 1.5 minutes, which is above the
                // limit of 1, so the queue is emptied.
                if ((DateTime.Now - _lastActivityTime).TotalMinutes > IDLE_TIMEOUT_MINUTES)
                {
                    lock (_poolLock)
                    {
                        // Everything is dequeued into a list first, so quitting works on a fixed
                        // set while _poolLock still blocks new borrowers and returns.
                        var instancesToRemove = new List<IVFPInstance>();

                        while (_vfpPool.TryDequeue(out var instance))
                        {
                            instancesToRemove.Add(instance);
                        }

                        foreach (var instance in instancesToRemove)
                        {
                            try
                            {
                                if (instance != null)
                                {
                                    instance.Quit();
                                    // The counter drops only after Quit returns. If Quit throws,
                                    // the instance stays counted.
                                    lock (_instanceLock)
                                    {
                                        _totalInstances--;
                                    }
                                    Logger.LogInfo($"VFP instance {instance.GetHashCode()} cleaned successfully");
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError($"Error cleaning VFP instance {instance.GetHashCode()}: {ex.Message}");
                            }
                        }
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                Console.WriteLine($"[CLEANUP-DEBUG] Instances after cleanup: {_vfpPool.Count}");
            }
            catch (Exception ex)
            {
                LoggingMiddleware.LogError(ex);
            }
        }

        /// <summary>
        /// Double-checked creation. The unlocked test skips the lock once the engine exists, and
        /// the test under _lock stops two first callers from both building one. Later calls return
        /// the first engine and do not use their vfpTemplate or tier arguments. Every call also
        /// marks activity for the idle cleanup.
        /// </summary>
        public static VFPTemplateEngine GetInstance(string vfpTemplate, PatreonTier tier)
        {
            _lastActivityTime = DateTime.Now;
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new VFPTemplateEngine(vfpTemplate, tier);
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Borrows one instance for a request. Steps, in order: repair clearly inconsistent counts,
        /// wait up to 30 seconds for a semaphore slot, reuse the first healthy idle instance while
        /// quitting unhealthy ones as they come out, otherwise reserve a count under the limit and
        /// create a new instance outside the locks. The caller owns the returned instance and its
        /// slot until ReleaseVfpInstance.
        /// </summary>
        private async Task<IVFPInstance> GetVfpInstanceAsync()
        {
            // Records whether a slot was taken, so the catch gives back only a slot this call
            // holds.
            bool gotLock = false;
            try
            {
                // Crítico: Verificación inicial de integridad
                if (_vfpPool.Count > _maxPoolSize || _totalInstances > _maxPoolSize)
                {
                    Console.WriteLine("[POOL-DEBUG] Pool state inconsistent - initiating reset");
                    ResetPool();
                }

                if (_poolSemaphore == null)
                {
                    throw new InvalidOperationException("Pool semaphore not initialized");
                }

                Console.WriteLine($"[POOL-DEBUG] Semaphore: {_poolSemaphore.CurrentCount} | " +
                                  $"Pool Count: {_vfpPool.Count} | Total Instances: {_totalInstances} | Tier: {_tier}");

                // Crítico: Timeout en la espera del semáforo
                gotLock = await _poolSemaphore.WaitAsync(TimeSpan.FromSeconds(30));
                // A timeout takes no slot and leaves gotLock false, so the catch releases nothing.
                if (!gotLock)
                {
                    throw new TimeoutException("No VFP instances available in pool after 30 seconds.");
                }

                IVFPInstance oInstance = null;
                bool instanceFromPool = false;

                lock (_poolLock)
                {
                    // Importante: Intentar obtener instancia existente primero
                    while (_vfpPool.Count > 0 && _vfpPool.TryDequeue(out oInstance))
                    {
                        if (oInstance != null && oInstance.IsHealthy())
                        {
                            Console.WriteLine($"[POOL-DEBUG] Reusing healthy instance (ID: {oInstance.GetHashCode()})");
                            instanceFromPool = true;
                            break;
                        }
                        DestroyInstance(oInstance);
                        oInstance = null;
                    }

                    // Si no hay instancias reutilizables, crear nueva SOLO si estamos dentro del límite
                    if (!instanceFromPool)
                    {
                        lock (_instanceLock)
                        {
                            // The count is raised before creation, so two borrowers cannot both
                            // pass the limit while creation runs outside the lock. Example with
                            // limit 2 and total 1: the first borrower raises it to 2, and the
                            // second finds 2 and throws. The catch below returns that second
                            // borrower's slot.
                            if (_totalInstances < _maxPoolSize)
                            {
                                _totalInstances++; // Contador preventivo
                            }
                            else
                            {
                                throw new InvalidOperationException(
                                    $"Cannot create new instance. Max limit ({_maxPoolSize}) reached.");
                            }
                        }
                    }
                }

                // Crear instancia fuera del lock si es necesario
                if (!instanceFromPool)
                {
                    try
                    {
                        // Creation runs on a thread-pool thread outside _poolLock, so a slow start
                        // does not block returns to the pool.
                        oInstance = await Task.Run(() => VFPInstanceFactory.CreateInstance(_tier));
                        Console.WriteLine($"[POOL-DEBUG] Created new instance (ID: {oInstance.GetHashCode()}) - Total: {_totalInstances}");
                    }
                    catch
                    {
                        // Si falla la creación, revertir contador
                        lock (_instanceLock)
                        {
                            // Undoes the reservation above, so a failed creation does not use up
                            // capacity.
                            _totalInstances--;
                        }
                        throw;
                    }
                }

                return oInstance;
            }
            catch (Exception ex)
            {
                // Only a slot that this call took is given back.
                if (gotLock && !(ex is OperationCanceledException))
                {
                    _poolSemaphore.Release();
                }
                Logger.LogError($"Error getting VFP instance: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns a borrowed instance. If the idle queue is already at the pool size, the pool is
        /// reset first, which quits the idle instances. A healthy instance that is not yet queued
        /// has its databases closed and exclusive mode turned off before it is queued, so the next
        /// request starts with shared access. An unhealthy instance is quit. For any non-null
        /// instance, the finally updates the activity time.
        /// </summary>
        private void ReleaseVfpInstance(IVFPInstance pInstance)
        {
            if (pInstance == null) return;

            try
            {
                // Prevenir desbordamiento del pool
                if (_vfpPool.Count >= _maxPoolSize)
                {
                    Console.WriteLine("[RELEASE-DEBUG] Pool at capacity - performing reset");
                    ResetPool();
                }

                int instanceId = pInstance.GetHashCode();
                bool instanceReturnedToPool = false;

                lock (_poolLock)
                {
                    // Verificar si la instancia ya está en el pool (por ID)
                    if (!_vfpPool.Any(x => x != null && x.GetHashCode() == instanceId))
                    {
                        if (pInstance.IsHealthy())
                        {
                            // Limpieza segura del estado
                            pInstance.DoCmd("CLOSE DATABASES ALL");
                            pInstance.DoCmd("SET EXCLUSIVE OFF");

                            _vfpPool.Enqueue(pInstance);
                            instanceReturnedToPool = true;
                            Console.WriteLine($"[RELEASE-DEBUG] Instance {instanceId} returned to pool");
                        }
                        else
                        {
                            DestroyInstance(pInstance);
                            Console.WriteLine($"[RELEASE-DEBUG] Instance {instanceId} destroyed (unhealthy)");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"[RELEASE-DEBUG] Instance {instanceId} already in pool - skipping");
                    }
                }

                // Solo liberar semáforo si la instancia regresó al pool o se destruyó
                if (instanceReturnedToPool || !pInstance.IsHealthy())
                {
                    _poolSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                // On any exception the instance is quit and its slot returned, so a failing
                // cleanup command does not keep holding a slot.
                Console.WriteLine($"[ERROR] ReleaseVfpInstance: {ex.Message}");
                // En caso de error, asegurar que se destruye y libera el semáforo
                DestroyInstance(pInstance);
                _poolSemaphore.Release();
            }
            finally
            {
                _lastActivityTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Quits an instance and lowers _totalInstances. The count drops only if Quit returns, and
        /// errors are logged, not rethrown. GetVfpInstanceAsync and ReleaseVfpInstance call it
        /// while holding _poolLock, and it takes _instanceLock itself.
        /// </summary>
        private void DestroyInstance(IVFPInstance pInstance)
        {
            if (pInstance == null) return;

            try
            {
                pInstance.Quit();

                lock (_instanceLock)
                {
                    _totalInstances--;
                    Console.WriteLine($"[POOL-DEBUG] Instance {pInstance.GetHashCode()} destroyed - Total: {_totalInstances}");
                }
            }
            catch (Exception ex)
            {
                LoggingMiddleware.LogError(ex);
            }
        }        

        private void CleanTemplateCache()
        {
            // Runs at the start of each ProcessTemplate. It removes entries past their expiration
            // whose AccessCount is below CACHE_EXPIRATION_MINUTES (5). Removing from a
            // ConcurrentDictionary while enumerating it does not throw. Expired entries that stay
            // are dropped by LoadTemplate on their next lookup.
            DateTime now = DateTime.Now;
            foreach (var kvp in _templateCache)
            {
                if (now > kvp.Value.ExpirationTime && kvp.Value.AccessCount < CACHE_EXPIRATION_MINUTES)
                {
                    _templateCache.TryRemove(kvp.Key, out CacheItem removedItem);
                }
            }
        }

        private void ValidateTemplate(string template)
        {
            // Rejects null or empty text, text over MAX_TEMPLATE_SIZE characters, and text
            // containing any of four command strings. The test is a plain substring match on the
            // upper-cased template, so any casing matches. Text such as 'erased' in a word or a
            // comment is rejected as well.
            if (string.IsNullOrEmpty(template))
            {
                throw new ArgumentException("Template cannot be empty");
            }

            if (template.Length > MAX_TEMPLATE_SIZE)
            {
                throw new ArgumentException("Template exceeds maximum alowed size");
            }

            // Sanitizar el código VFP
            string[] forbiddenCommands = new[] { "ERASE", "DELETE FILE", "MODIFY FILE", "DROP TABLE" };
            foreach (string command in forbiddenCommands)
            {
                if (template.ToUpper().Contains(command))
                {
                    throw new SecurityException($"Template contains potentially harmful command: {command}");
                }
            }
        }

        /// <summary>
        /// First half of a request. It takes _requestLock and keeps it held on success, so the
        /// caller must follow with exactly one ProcessTemplate, whose finally releases it. A second
        /// release would throw SemaphoreFullException, since the maximum is 1. Lines are appended
        /// in this order: declarations and collection objects, path settings, GET/POST/header
        /// pairs, server pairs, path pairs, cookies, then uploads. Each AddPair therefore comes
        /// after its collection exists. On failure the new instance is returned and the lock
        /// released before the exception is rethrown.
        /// </summary>
        public async Task InitializeGlobals(HttpListenerContext context, Server server)
        {
            // Waits no longer than a request waits for a pooled instance.
            if (!await _requestLock.WaitAsync(TimeSpan.FromSeconds(30)))
            {
                throw new TimeoutException("No VFP instances available in pool after 30 seconds.");
            }
            // Whatever instance the previous request left is returned to the pool before a new one
            // is borrowed.
            if (_currentVfpInstance != null)
            {
                ReleaseVfpInstance(_currentVfpInstance);
                _currentVfpInstance = null;
            }

            try
            {
                _currentVfpInstance = await GetVfpInstanceAsync();

                await Task.Run(() => InitializeVFPVariables());
                SetServerPaths(server);
                await Task.Run(() => PopulateRequestVariables(context));
                await Task.Run(() => PopulateServerVariables(context));
                PopulatePathVariables(context);
                // Cookie names and values go through EscapeVfpString. If two cookies share a name,
                // ParseCookies throws, and the catch below handles it.
                foreach (var cookie in ParseCookies(context))
                    _currentVfpInstance.AppendEnvLine($"_COOKIE.AddPair('{EscapeVfpString(cookie.Value)}', '{EscapeVfpString(cookie.Key)}')");
                // The pair stores the temporary file path, not the content, keyed by the client's
                // original file name.
                foreach (var file in ParseUploadedFiles(context))
                    _currentVfpInstance.AppendEnvLine($"_FILES.AddPair('{EscapeVfpString(file.Value.TempFilePath)}', '{EscapeVfpString(file.Key)}')");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Method: {MethodBase.GetCurrentMethod().Name} | Message: {ex.Message}");
                LoggingMiddleware.LogError(ex);
                ReleaseVfpInstance(_currentVfpInstance);
                _currentVfpInstance = null;
                _requestLock.Release();
                throw;
            }
        }

        private void SetServerPaths(Server server)
        {
            // Sets the VFP default directory and adds it to the search path, so relative names
            // used by the template resolve under the server's public directory.
            _currentVfpInstance.AppendEnvLine($"SET DEFAULT TO '{server.PublicDir}'");
            _currentVfpInstance.AppendEnvLine($"SET PATH TO '{server.PublicDir}' ADDITIVE");
        }

        private void InitializeVFPVariables()
        {
            // Variables PHP clásicas como PUBLIC
            _currentVfpInstance.AppendEnvLine("PUBLIC _REQUEST, _GET, _POST, _SERVER, _FILES, _COOKIE, _SESSION");
            _currentVfpInstance.AppendEnvLine("PUBLIC _ENV, _HEADERS");
            _currentVfpInstance.AppendEnvLine("PUBLIC SERVER_NAME, SERVER_PORT, REQUEST_METHOD, REQUEST_URI");
            _currentVfpInstance.AppendEnvLine("PUBLIC REMOTE_ADDR, QUERY_STRING, HTTP_USER_AGENT");
            _currentVfpInstance.AppendEnvLine("PUBLIC DOCUMENT_ROOT, SCRIPT_FILENAME, SCRIPT_NAME");
            _currentVfpInstance.AppendEnvLine("PUBLIC IS_HTTPS, BASE_URL, CURRENT_URL");

            // Inicializar colecciones como objetos
            _currentVfpInstance.AppendEnvLine("_REQUEST = CREATEOBJECT('CollectionManager')");
            _currentVfpInstance.AppendEnvLine("_GET = CREATEOBJECT('CollectionManager')");
            _currentVfpInstance.AppendEnvLine("_POST = CREATEOBJECT('CollectionManager')");
            _currentVfpInstance.AppendEnvLine("_SERVER = CREATEOBJECT('CollectionManager')");
            _currentVfpInstance.AppendEnvLine("_FILES = CREATEOBJECT('CollectionManager')");
            _currentVfpInstance.AppendEnvLine("_COOKIE = CREATEOBJECT('CollectionManager')");
            _currentVfpInstance.AppendEnvLine("_SESSION = CREATEOBJECT('CollectionManager')");
            _currentVfpInstance.AppendEnvLine("_HEADERS = CREATEOBJECT('CollectionManager')");
        }

        private void PopulatePathVariables(HttpListenerContext context)
        {
            // Paths come from the running assembly, and baseDir is the parent of the assembly's
            // folder. Example: an assembly in C:\app\bin gives baseDir C:\app. A request for
            // /pages/index.prg then gives SCRIPT_NAME pages/index.prg, SCRIPT_FILENAME
            // C:\app\pages/index.prg and SCRIPT_DIR C:\app\pages.
            try
            {
                // Directorio base de la aplicación
                string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string baseDir = Path.GetDirectoryName(appPath);

                // Variables críticas para el motor
                _currentVfpInstance.AppendEnvLine($"_SERVER.AddPair([{baseDir}], 'DOCUMENT_ROOT')");

                // Información de la solicitud actual
                string scriptName = context.Request.Url.LocalPath.TrimStart('/');
                // SCRIPT_NAME is set both directly as the PUBLIC variable and as a _SERVER pair.
                _currentVfpInstance.SetVar("SCRIPT_NAME", scriptName);
                _currentVfpInstance.AppendEnvLine($"_SERVER.AddPair('{EscapeVfpString(scriptName)}', 'SCRIPT_NAME')");

                // Ruta completa del script actual
                string fullPath = Path.Combine(baseDir, scriptName);
                _currentVfpInstance.AppendEnvLine($"_SERVER.AddPair('{EscapeVfpString(fullPath)}', 'SCRIPT_FILENAME')");

                // Directorio del script actual
                string scriptDir = Path.GetDirectoryName(fullPath);
                _currentVfpInstance.AppendEnvLine($"_SERVER.AddPair('{EscapeVfpString(scriptDir)}', 'SCRIPT_DIR')");

                // Directorio temporal (para uploads, sesiones, etc.)
                string tempDir = Path.GetTempPath();
                _currentVfpInstance.AppendEnvLine($"_SERVER.AddPair([{tempDir}], 'TEMP_DIR')");
            }
            catch (Exception ex)
            {
                LoggingMiddleware.LogError(ex);
                throw;
            }
        }

        private string CleanEnvironmentValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            // Escapar comillas simples
            value = value.Replace("'", "''");

            // Reemplazar caracteres especiales problemáticos
            value = value.Replace("\\", "\\\\"); // Doble backslash
            value = value.Replace(Environment.NewLine, " ");
            value = value.Replace("\\r", " ");
            value = value.Replace("\\n", " ");
            value = value.Replace("\\t", " ");

            // Limitar longitud para evitar errores en VFP
            if (value.Length > 255)
            {
                value = value.Substring(0, 255);
            }

            return value;
        }

        // Convierte un valor en contenido seguro para un literal VFP entre comillas simples
        private static string EscapeVfpString(string value)
        {
            // At each quote, CR or LF it closes the literal, adds the character through CHR() and
            // reopens the literal, so the caller's surrounding quotes stay balanced. Example: it's
            // becomes it' + CHR(39) + 's, which inside quotes reads 'it' + CHR(39) + 's' and
            // evaluates to it's. Null and empty input both give an empty string.
            if (string.IsNullOrEmpty(value))
                return "";

            return value.Replace("'", "' + CHR(39) + '")
                        .Replace("\r", "' + CHR(13) + '")
                        .Replace("\n", "' + CHR(10) + '");
        }

        private static string GetEnvironmentName()
        {
            return "Production"; // Desarrollo, Staging, Production
        }

        private static bool IsDebugMode()
        {
            return false;
        }

        public string GetEnvironmentVariable(string name)
        {
            // Returns the process environment variable. It returns an empty string when the
            // variable is missing or the call throws, for example on a null name.
            try
            {
                return Environment.GetEnvironmentVariable(name) ?? "";
            }
            catch
            {
                return "";
            }
        }

        private void PopulateRequestVariables(HttpListenerContext context)
        {
            // Appends GET pairs to _GET and _REQUEST, then POST form pairs to _POST and _REQUEST,
            // then every header to _HEADERS, in that order. AddPair takes the value first and the
            // key second. For a repeated GET key, QueryString[key] returns all its values joined
            // by commas. A null key becomes an empty string through EscapeVfpString.
            Console.WriteLine($"[REQUEST-DEBUG] Populating {context.Request?.QueryString?.Count} GET params and {context.Request.Headers.Count} headers");
            // 1. Variables GET
            foreach (string key in context.Request.QueryString.AllKeys)
            {
                string cleanValue = EscapeVfpString(context.Request.QueryString[key]);
                string cleanKey = EscapeVfpString(key);

                _currentVfpInstance.AppendEnvLine($"_GET.AddPair('{cleanValue}', '{cleanKey}')");
                _currentVfpInstance.AppendEnvLine($"_REQUEST.AddPair('{cleanValue}', '{cleanKey}')");
            }

            // 2. Variables POST 
            if (context.Request.HttpMethod == "POST")
            {
                var postData = ParseFormData(context.Request);
                foreach (var kvp in postData)
                {
                    _currentVfpInstance.AppendEnvLine($"_POST.AddPair('{EscapeVfpString(kvp.Value)}', '{EscapeVfpString(kvp.Key)}')");
                    _currentVfpInstance.AppendEnvLine($"_REQUEST.AddPair('{EscapeVfpString(kvp.Value)}', '{EscapeVfpString(kvp.Key)}')");
                }
            }
            // Headers (siempre)
            foreach (var headerKey in context.Request.Headers.AllKeys)
            {
                // Single quotes become double quotes and the value is cut to 255 characters. After
                // that, EscapeVfpString only has CR and LF left to replace.
                string cleanHeaderValue = context.Request.Headers[headerKey].ToString().Replace("'", "\"");

                // Limitar longitud para evitar problemas
                if (cleanHeaderValue.Length > 255)
                {
                    cleanHeaderValue = cleanHeaderValue.Substring(0, 255);
                }

                _currentVfpInstance.AppendEnvLine($"_HEADERS.AddPair('{EscapeVfpString(cleanHeaderValue)}', '{EscapeVfpString(headerKey)}')");
            }
        }

        private void PopulateServerVariables(HttpListenerContext context)
        {
            // Adds the fixed keys from GetServerVariables to _SERVER. Only the values are escaped,
            // because the keys are literals in that method. IS_HTTPS is then set to the VFP
            // logical .T. or .F. BASE_URL uses the scheme and host without the port, so an https
            // request on port 8443 gives .T. and a BASE_URL with no port.
            var serverVars = GetServerVariables(context);
            foreach (var kvp in serverVars)
            {
                _currentVfpInstance.AppendEnvLine($"_SERVER.AddPair('{EscapeVfpString(kvp.Value)}', '{kvp.Key}')");
            }

            // Variables individuales también como variables globales PUBLIC
            string isHttps = context.Request.Url.Scheme == "https" ? ".T." : ".F.";
            _currentVfpInstance.AppendEnvLine($"IS_HTTPS = {isHttps}");
            _currentVfpInstance.AppendEnvLine($"BASE_URL = '{context.Request.Url.Scheme}://{context.Request.Url.Host}'");
            _currentVfpInstance.AppendEnvLine($"CURRENT_URL = '{EscapeVfpString(context.Request.Url.ToString())}'");
        }

        public string ProcessTemplate(string filePath)
        {
            // Second half of a request, run after InitializeGlobals. Its finally releases
            // _requestLock whether execution succeeds or throws. Steps: existence check, cache
            // sweep, cached load, validation, then execution on _currentVfpInstance. The instance
            // is not returned to the pool here.
            try
            {
                _lastActivityTime = DateTime.Now;

                if (!File.Exists(filePath))
                    throw new FileNotFoundException("Template file not found");

                CleanTemplateCache();
                string template = LoadTemplate(filePath);
                ValidateTemplate(template);
                return ExecuteVFPCode(template, filePath);
            }
            finally
            {
                _requestLock.Release();
            }
        }

        private string LoadTemplate(string filePath)
        {
            // Returns cached text while the entry is within five minutes of when the file was
            // read; a hit does not extend that time. An expired entry is removed and the file is
            // read again, decoded as Windows-1252. If another thread added an entry first, TryAdd
            // keeps that entry, but this call still returns the text it read.
            if (_templateCache.TryGetValue(filePath, out CacheItem cachedItem))
            {
                Console.WriteLine($"[CACHE-DEBUG] Cache HIT for {filePath} (Expires: {cachedItem.ExpirationTime})");
                if (DateTime.Now <= cachedItem.ExpirationTime)
                {
                    return cachedItem.Content;
                }
                _templateCache.TryRemove(filePath, out CacheItem removedItem);
            }
            else
            {
                Console.WriteLine($"[CACHE-DEBUG] Cache MISS for {filePath}");
            }

            // 3. Encoding Windows-1252 (el original de VFP)
            var encoding = Encoding.GetEncoding(1252);
            string content = File.ReadAllText(filePath, encoding);

            // AccessCount is left at 0.
            cachedItem = new CacheItem
            {
                Content = content,
                ExpirationTime = DateTime.Now.AddMinutes(CACHE_EXPIRATION_MINUTES),

            };
            _templateCache.TryAdd(filePath, cachedItem);

            return content;
        }

        private string ExecuteVFPCode(string template, string filePath)
        {
            // Builds one script for EXECSCRIPT. It starts with session settings, then a TRY block
            // that creates a VfpTemplateEngine object on _SCREEN and calls its ProcessTemplate
            // with cTemplate and the escaped path. Any VFP error becomes text beginning 'Error: '
            // rather than an exception. RETURN lcOutput follows, and the library text comes last.
            // The template travels in the cTemplate variable, not pasted into the script, so its
            // quotes need no escaping.
            if (_currentVfpInstance == null)
                throw new InvalidOperationException("VFP instance not initialized. Call InitializeGlobals first.");

            try
            {
                if (!_currentVfpInstance.IsHealthy())
                {
                    throw new InvalidOperationException("VFP instance is not in a healthy state");
                }

                Console.WriteLine($"[EXEC-DEBUG] Starting template execution (Size: {template.Length} chars)");

                // Construir el script VFP
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("SET PROCEDURE TO");
                sb.AppendLine("SET CLASSLIB TO");
                sb.AppendLine("CLOSE DATABASES ALL");
                sb.AppendLine("SET EXCLUSIVE OFF");
                sb.AppendLine("SET TABLEPROMPT OFF");
                sb.AppendLine("SET MULTILOCKS ON");
                sb.AppendLine("SET REPROCESS TO 3 SECONDS");
                sb.AppendLine("SET SAFETY OFF");
                sb.AppendLine("LOCAL ex AS Exception");
                sb.AppendLine("ADDPROPERTY(_SCREEN, 'oEngine', null)");
                sb.AppendLine("TRY");
                sb.AppendLine("    LOCAL lcOutput");
                sb.AppendLine("    _SCREEN.oEngine = CREATEOBJECT(\"VfpTemplateEngine\")");
                sb.AppendLine($"    lcOutput = _SCREEN.oEngine.ProcessTemplate(cTemplate, '{EscapeVfpString(filePath)}')");
                sb.AppendLine("CATCH TO ex");
                sb.AppendLine($"    lcOutput = 'Error: ' + ex.Message");
                sb.AppendLine("ENDTRY");
                sb.AppendLine("RETURN lcOutput");

                // The library copy is made from _vfpTemplate with {ENVIRONMENT} replaced by the
                // instance's GetEnvironment text. string.Replace returns a new string, so
                // _vfpTemplate stays the same for the next request.
                string environment = _currentVfpInstance.GetEnvironment();
                string library = _vfpTemplate.Replace("{ENVIRONMENT}", environment);

                sb.AppendLine(library);

                // Establecer variables con DoCmd y SetVar
                _currentVfpInstance.DoCmd("PUBLIC cTemplate, cScript, cResult");
                _currentVfpInstance.SetVar("cTemplate", template);

                string script = sb.ToString();
                _currentVfpInstance.SetVar("cScript", script);

                Console.WriteLine(script);

                // Ejecutar usando EXECSCRIPT con DoCmd
                _currentVfpInstance.DoCmd("cResult = EXECSCRIPT(cScript)");
                object resultObj = _currentVfpInstance.Eval("cResult");
                return resultObj?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Method: {MethodBase.GetCurrentMethod().Name} | Message: {ex.Message}");
                LoggingMiddleware.LogError(ex);
                throw;
            }
        }

        private Dictionary<string, string> ParseFormData(HttpListenerRequest request)
        {
            // Reads the whole body as UTF-8 and splits it on & and then on =. A pair is kept only
            // when it splits into exactly two parts: 'flag' and 'a=b=c' are dropped, and 'a='
            // gives an empty value. Example: a=1&b=x%20y&a=2 gives a mapped to 1,2 and b mapped to
            // x y. Only urlencoded bodies are read here and only multipart bodies are read in
            // ParseUploadedFiles, so the input stream is read once at most.
            var formData = new Dictionary<string, string>();

            if (request.HasEntityBody && request.ContentType != null &&
               request.ContentType.StartsWith("application/x-www-form-urlencoded"))
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    string content = reader.ReadToEnd();
                    string[] pairs = content.Split('&');

                    foreach (string pair in pairs)
                    {
                        string[] keyValue = pair.Split('=');
                        if (keyValue.Length == 2)
                        {
                            string key = HttpUtility.UrlDecode(keyValue[0]);
                            string value = HttpUtility.UrlDecode(keyValue[1]);
                            // A repeated field keeps all its values, comma-separated, as _GET does.
                            formData[key] = formData.TryGetValue(key, out string previous) ? previous + "," + value : value;
                        }
                    }
                }
            }

            return formData;
        }

        private Dictionary<string, string> GetServerVariables(HttpListenerContext context)
        {
            // Builds the fixed set of _SERVER keys. Add cannot collide because every key is a
            // distinct literal, and missing headers give empty strings. SERVER_PROTOCOL holds the
            // URL scheme, such as http.
            var serverVars = new Dictionary<string, string>();

            // Variables esenciales del servidor (compatibles con PHP $_SERVER)
            serverVars.Add("SERVER_SOFTWARE", "FoxServer/2.0");
            serverVars.Add("SERVER_NAME", context.Request.Url.Host);
            serverVars.Add("SERVER_PROTOCOL", context.Request.Url.Scheme);
            serverVars.Add("SERVER_PORT", context.Request.Url.Port.ToString());
            serverVars.Add("REQUEST_METHOD", context.Request.HttpMethod);
            serverVars.Add("REQUEST_URI", context.Request.RawUrl);

            // QUERY_STRING con fallback
            string queryString = context.Request.Url.Query;
            // Url.Query keeps its leading '?', as in ?x=1. An absent query becomes a single space,
            // so QUERY_STRING is not an empty string.
            if (string.IsNullOrEmpty(queryString))
            {
                // Para evitar errores VFP con strings vacíos
                queryString = " "; // Espacio placeholder
            }
            serverVars.Add("QUERY_STRING", queryString);

            // Información del cliente
            serverVars.Add("REMOTE_ADDR", context.Request.RemoteEndPoint.Address.ToString());
            serverVars.Add("REMOTE_PORT", context.Request.RemoteEndPoint.Port.ToString());
            serverVars.Add("HTTP_HOST", context.Request.Headers["Host"] ?? "");
            serverVars.Add("HTTP_USER_AGENT", context.Request.Headers["User-Agent"] ?? "");
            serverVars.Add("HTTP_ACCEPT", context.Request.Headers["Accept"] ?? "");
            serverVars.Add("HTTP_ACCEPT_LANGUAGE", context.Request.Headers["Accept-Language"] ?? "");
            serverVars.Add("HTTP_ACCEPT_ENCODING", context.Request.Headers["Accept-Encoding"] ?? "");
            serverVars.Add("HTTP_CONNECTION", context.Request.Headers["Connection"] ?? "");

            return serverVars;
        }

        private Dictionary<string, UploadedFile> ParseUploadedFiles(HttpListenerContext context)
        {
            // Handles multipart/form-data bodies only. The body is read as text and split on '--'
            // plus the boundary. Each part with a Content-Disposition header, a file name and
            // non-empty data is written to a randomly named file under FoxServerUploads in the
            // temp folder, and the result maps the original file name to that file. Example with
            // boundary XYZ: the closing piece is '--' followed by CRLF, which has no blank line,
            // so its headers come back empty and it is skipped.
            var uploadedFiles = new Dictionary<string, UploadedFile>();

            if (!context.Request.HasEntityBody || context.Request.ContentType == null)
                return uploadedFiles;

            if (!context.Request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                return uploadedFiles;

            string boundary = FoxServerHelper.GetBoundaryFromContentType(context.Request.ContentType);
            if (string.IsNullOrEmpty(boundary))
                return uploadedFiles;

            boundary = "--" + boundary;

            using (var inputStream = context.Request.InputStream)
            using (var reader = new StreamReader(inputStream))
            {
                string content = reader.ReadToEnd();
                string[] parts = content.Split(new[] { boundary }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string part in parts)
                {
                    if (string.IsNullOrEmpty(part) || part == "--")
                        continue;

                    try
                    {
                        var headers = ParseMultipartHeaders(part);

                        if (!headers.ContainsKey("content-disposition"))
                            continue;

                        string contentDisposition = headers["content-disposition"];

                        string fileName = FoxServerHelper.ExtractFileName(contentDisposition);

                        // Solo procesar si hay filename (evita campos simples)
                        if (string.IsNullOrEmpty(fileName))
                            continue;

                        // Content type
                        string contentType = headers.ContainsKey("content-type") ? headers["content-type"] : "application/octet-stream";

                        // Extraer datos del archivo
                        byte[] fileData = ExtractFileData(part);
                        if (fileData == null || fileData.Length == 0)
                            continue;

                        // Guardar archivo temporal
                        string tempDir = Path.Combine(Path.GetTempPath(), "FoxServerUploads");
                        // CreateDirectory does nothing when the folder already exists.
                        Directory.CreateDirectory(tempDir);

                        // The stored name comes from GetRandomFileName, so the client's file name
                        // is never used as a path on disk.
                        string tempFileName = Path.GetRandomFileName();
                        string tempFilePath = Path.Combine(tempDir, tempFileName);
                        File.WriteAllBytes(tempFilePath, fileData);

                        // Crear objeto UploadedFile
                        var uploadedFile = new UploadedFile
                        {
                            OriginalFileName = fileName,
                            TempFilePath = tempFilePath,
                            ContentType = contentType,
                            FileSize = fileData.Length
                        };

                        // Usar filename como key del dictionary
                        uploadedFiles.Add(fileName, uploadedFile);
                    }
                    catch (Exception ex)
                    {
                        LoggingMiddleware.LogCriticalError(ex);
                        // Continuar con siguiente archivo
                    }
                }

                return uploadedFiles;
            }
        }

        internal static Dictionary<string, string> ParseMultipartHeaders(string part)
        {
            // Parses the header block before the first blank line (CRLF CRLF). The CRLF left after
            // the boundary line produces only empty entries, which the split drops. Keys are
            // trimmed and lower-cased to match lookups such as 'content-disposition'. A repeated
            // header keeps its last value, and lines with no colon or starting with one are
            // ignored. A part with no blank line gives an empty dictionary.
            var headers = new Dictionary<string, string>();

            int headerEnd = part.IndexOf("\r\n\r\n");
            if (headerEnd == -1)
                return headers;

            string headerSection = part.Substring(0, headerEnd);
            string[] headerLines = headerSection.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in headerLines)
            {
                int colonIndex = line.IndexOf(':');
                if (colonIndex > 0)
                {
                    string key = line.Substring(0, colonIndex).Trim().ToLower();
                    string value = line.Substring(colonIndex + 1).Trim();
                    headers[key] = value;
                }
            }

            return headers;
        }

        private byte[] ExtractFileData(string part)
        {
            // Takes everything after the first blank line and drops one trailing CRLF, the line
            // break before the next boundary. The text is then turned back into bytes as UTF-8.
            int headerEnd = part.IndexOf("\r\n\r\n");
            if (headerEnd == -1)
                return null;

            string fileContent = part.Substring(headerEnd + 4);

            // Remover trailing boundary markers
            if (fileContent.EndsWith("\r\n"))
                fileContent = fileContent.Substring(0, fileContent.Length - 2);

            return Encoding.UTF8.GetBytes(fileContent);
        }

        private Dictionary<string, string> ParseCookies(HttpListenerContext context)
        {
            // Copies request cookies by name. Dictionary.Add throws if two cookies share a name.
            var cookies = new Dictionary<string, string>();

            foreach (Cookie cookie in context.Request.Cookies)
            {
                cookies.Add(cookie.Name, cookie.Value);
            }

            return cookies;
        }

        private Dictionary<string, object> GetSessionData()
        {
            // Devuelve un diccionario vacío
            return new Dictionary<string, object>();
        }

        public void Dispose()
        {
            // Disposes the semaphore and sets it to null, which MonitorPoolState checks before
            // use. It then stops both timers, quits the current instance and every idle one, and
            // calls VFPInstanceFactory.ClearCache. Exceptions are logged, and GC.SuppressFinalize
            // still runs after one. The static _instance is not cleared here, so GetInstance keeps
            // returning this object.
            try
            {
                if (_poolSemaphore != null)
                {
                    _poolSemaphore.Dispose();
                    _poolSemaphore = null;
                }

                if (_cleanupTimer != null)
                {
                    // Change(-1, -1) disables further callbacks before the timer is disposed.
                    _cleanupTimer.Change(-1, -1);
                    _cleanupTimer.Dispose();
                    _cleanupTimer = null;
                }

                _monitorTimer?.Dispose();
                _monitorTimer = null;

                if (_currentVfpInstance != null)
                {
                    _currentVfpInstance.Quit();
                    _currentVfpInstance = null;
                }

                lock (_poolLock)
                {
                    while (_vfpPool.TryDequeue(out var instance))
                    {
                        instance?.Quit();
                    }
                }

                // Limpiar el caché y liberar DLL
                VFPInstanceFactory.ClearCache();
            }
            catch (Exception ex)
            {
                LoggingMiddleware.LogError(ex);
            }

            GC.SuppressFinalize(this);
        }

        private int GetPoolSizeByTier(PatreonTier tier)
        {
            // The result is the semaphore's starting count and the cap on _totalInstances. Tiers
            // not listed get the smallest limit, 1.
            switch (tier)
            {
                case PatreonTier.Free:
                    return 1;
                case PatreonTier.Symbolic:
                    return 1;
                case PatreonTier.Community:
                    return 2;
                case PatreonTier.Starter:
                    return 5;
                case PatreonTier.Professional:
                    return 7;
                case PatreonTier.Enterprise:
                    return 10;
                default:
                    return 1;
            }
        }
    
        private int GetDelayByTier(PatreonTier tier)
        {
            switch (tier)
            {
                case PatreonTier.Free:
                    return 300; // 300ms
                case PatreonTier.Symbolic:
                    return 250; // 250ms
                case PatreonTier.Community:
                    return 200; // 200ms
                case PatreonTier.Starter:
                    return 150; // 150ms
                case PatreonTier.Professional:
                    return 120; // 120ms
                case PatreonTier.Enterprise:
                    return 100; // 100ms
                default:
                    return 300;
            }
        }

        private void ResetPool()
        {
            // Quits every idle instance and lowers _totalInstances by the number quit, never below
            // 0. Instances held by requests keep their counts and slots. Free slots above the pool
            // size are then taken back with Wait(0), which never blocks; with pool size 2 and
            // CurrentCount 4, two slots are taken. When the caller already holds _poolLock, as
            // MonitorPoolState does, the C# lock re-enters on the same thread.
            Console.WriteLine("[RESET-DEBUG] Iniciando reset del pool");

            try
            {
                // Liberar instancias existentes. Instances that requests still hold keep their
                // semaphore slots and stay counted, and waiters keep the same semaphore.
                lock (_poolLock)
                {
                    int drained = 0;
                    while (_vfpPool.TryDequeue(out var instance))
                    {
                        if (instance != null)
                        {
                            drained++;
                            try
                            {
                                instance.Quit();
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[RESET-DEBUG] Error al limpiar instancia: {ex.Message}");
                            }
                        }
                    }
                    lock (_instanceLock)
                    {
                        _totalInstances = Math.Max(0, _totalInstances - drained);
                    }
                    Console.WriteLine($"[RESET-DEBUG] Limpiadas {drained} instancias");
                }

                // Free slots above the pool size are taken back.
                while (_poolSemaphore.CurrentCount > _maxPoolSize && _poolSemaphore.Wait(0))
                {
                }

                // Forzar recolección de basura
                GC.Collect();
                GC.WaitForPendingFinalizers();

                Console.WriteLine("[RESET-DEBUG] Reset completado exitosamente");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[RESET-ERROR] Error durante reset: {ex.Message}");
                LoggingMiddleware.LogCriticalError(ex);

                // Intento de recuperación
                if (_poolSemaphore == null || _poolSemaphore.CurrentCount == 0)
                {
                    // If the reset throws and the semaphore is null or has no free slot, a new
                    // semaphore replaces it with all _maxPoolSize slots free.
                    _poolSemaphore = new SemaphoreSlim(_maxPoolSize);
                }
            }
        }
        private void MonitorPoolState(object state)
        {
            // Timer callback. It checks four consistency rules under _poolLock and resets the pool
            // once if any rule fails. Example with pool size 5: 3 idle instances with
            // _totalInstances at 2 breaks the last rule, because every idle instance must also be
            // counted.
            bool needsReset = false;
            // A tick that was already queued when Dispose ran finds no semaphore.
            if (_poolSemaphore == null) return;

            lock (_poolLock)
            {
                if (_vfpPool.Count > _maxPoolSize)
                {
                    Console.WriteLine("[MONITOR] Pool size exceeds maximum");
                    needsReset = true;
                }

                if (_poolSemaphore.CurrentCount > _maxPoolSize)
                {
                    Console.WriteLine("[MONITOR] Semaphore count exceeds maximum");
                    needsReset = true;
                }

                if (_totalInstances > _maxPoolSize)
                {
                    Console.WriteLine("[MONITOR] Total instances exceeds maximum");
                    needsReset = true;
                }

                // Detectar inconsistencia entre pool y contador
                if (_totalInstances < _vfpPool.Count)
                {
                    Console.WriteLine("[MONITOR] Instance count inconsistency detected");
                    needsReset = true;
                }

                if (needsReset)
                {
                    Console.WriteLine("[MONITOR] Inconsistency detected - initiating pool reset");
                    ResetPool();
                }
            }
        }

        // Ajustar el intervalo de monitoreo según el tier
        private int GetMonitorIntervalByTier(PatreonTier tier)
        {
            // Seconds between monitor ticks. Larger tiers are checked more often, from 30 seconds
            // down to 15, and unknown tiers use 30.
            switch (tier)
            {
                case PatreonTier.Free:
                    return 30; // Segundos
                case PatreonTier.Symbolic:
                    return 30;
                case PatreonTier.Community:
                    return 25;
                case PatreonTier.Starter:
                    return 20;
                case PatreonTier.Professional:
                    return 18;
                case PatreonTier.Enterprise:
                    return 15; // Máxima frecuencia monitoreo
                default:
                    return 30;
            }
        }
    }
}
