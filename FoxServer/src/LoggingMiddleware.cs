/*
 * Writes request, response, error and timing records for each request to daily log files, one file
 * per entry type, and offers static helpers for logging outside the request pipeline. PreProcess
 * logs the request and starts a stopwatch kept in the request's FoxWebContext.Items; PostProcess
 * logs the response and reads that stopwatch back for the performance record. Every file append
 * goes through one static lock shared by instance and static methods. WriteLog also rotates a file
 * once it reaches the size limit and, during the first minute after local midnight, gzips logs
 * older than a week.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace FoxServer
{
    /// <summary>
    /// One instance serves every request of its server, so each request's stopwatch and correlation
    /// id are kept in its own FoxWebContext, not in fields.
    /// </summary>
    public class LoggingMiddleware : MiddlewareBase
    {
        /// <summary>
        /// Rotation threshold in bytes, compared with FileInfo.Length: 10,485,760 bytes is 10 MiB.
        /// </summary>
        private const int MAX_LOG_SIZE = 10485760;
        /// <summary>
        /// Key under which PreProcess stores the request's Stopwatch in FoxWebContext.Items, for
        /// PostProcess to read back.
        /// </summary>
        private const string STOPWATCH_KEY = "LoggingStopwatch";
        /// <summary>
        /// Headers that carry credentials or session tokens; their values are not written to logs.
        /// </summary>
        private static readonly string[] SENSITIVE_HEADERS = { "Authorization", "Proxy-Authorization", "Cookie", "Set-Cookie" };

        public LoggingMiddleware(IMiddleware pNext) : base(pNext)
        {
        }

        public override async Task<bool> PreProcess(GlobalContext globalContext)
        {
            // When logging is disabled, the chain still runs, but the request is neither logged
            // nor timed here.
            if (!globalContext.Server.Middleware.Logging.Enabled)
            {
                if (_next != null)
                {
                    return await _next.PreProcess(globalContext);
                }
                return true;
            }

            string? correlationId = globalContext.FoxWebContext!.GetCorrelationId();

            try
            {
                if (globalContext.Server.Middleware.Logging.Options.Requests)
                {
                    LogRequest(globalContext.HttpContext, globalContext.Server, correlationId);
                }
                if (globalContext.Server.Middleware.Logging.Options.Performance)
                {
                    globalContext.FoxWebContext.Items[STOPWATCH_KEY] = Stopwatch.StartNew();
                }
            }
            catch (Exception ex)
            {
                // A failure while logging the request is recorded and the response set to 500, but
                // control still passes to the next middleware below.
                if (globalContext.Server.Middleware.Logging.Options.Errors)
                {
                    LogError(globalContext.HttpContext, ex, globalContext.Server, correlationId);
                }

                // An ApplicationException, a SystemException or any exception with an inner
                // exception is also written to the critical log beside the executable.
                if (ex is ApplicationException || ex is SystemException || ex.InnerException != null)
                    LogCriticalError(ex);

                globalContext.FoxWebContext!.StatusCode = 500;
                globalContext.FoxWebContext!.ResponseType = ResponseType.Json;
                globalContext.FoxWebContext!.Status = "error";
                globalContext.FoxWebContext.Data = null;
                globalContext.FoxWebContext!.Message = "Internal Server Error";
            }

            if (_next != null)
            {
                return await _next.PreProcess(globalContext);
            }
            return true;
        }

        public override async Task PostProcess(GlobalContext globalContext)
        {
            // Unlike PreProcess, this does not check Logging.Enabled; WriteLog does, so nothing is
            // written when logging is disabled. A request that PreProcess did not time has no
            // stopwatch and no duration.
            string? correlationId = globalContext.FoxWebContext!.GetCorrelationId();
            if (globalContext.Server.Middleware.Logging.Options.Responses)
            {
                LogResponse(globalContext.HttpContext, globalContext.Server, correlationId);
            }
            if (globalContext.Server.Middleware.Logging.Options.Performance)
            {
                // TryGetValue leaves stopwatch null when none was stored, and LogPerformance then
                // records a null duration.
                globalContext.FoxWebContext.Items.TryGetValue(STOPWATCH_KEY, out object stopwatch);
                LogPerformance(globalContext.HttpContext, globalContext.Server, correlationId, stopwatch as Stopwatch);
            }
            if (_next != null)
            {
                await _next.PostProcess(globalContext);
            }
        }




        /// <summary>
        /// Path includes the query string. Header values go through GetHeaders, so credential
        /// headers appear as "[redacted]".
        /// </summary>
        private void LogRequest(HttpListenerContext context, Server server, string? correlationId)
        {
            var entry = new LogEntry
            {
                CorrelationId = correlationId,
                Timestamp = DateTimeOffset.Now,
                Type = "Request",
                Method = context.Request.HttpMethod,
                Level = LogLevel.INFO,
                Path = context.Request.Url.PathAndQuery,
                ClientIP = context.Request.RemoteEndPoint.Address.ToString(),
                Headers = GetHeaders(context.Request)
            };
            WriteLog(entry, server);
        }

        /// <summary>
        /// Status code and headers are read from the HttpListenerResponse as it stands at this
        /// point, not from FoxWebContext.
        /// </summary>
        private void LogResponse(HttpListenerContext context, Server server, string? correlationId)
        {
            var entry = new LogEntry
            {
                CorrelationId = correlationId,
                Timestamp = DateTimeOffset.Now,
                Type = "Response",
                Level = LogLevel.INFO,
                StatusCode = context.Response.StatusCode,
                Headers = GetHeaders(context.Response)
            };
            WriteLog(entry, server);
        }






        private void LogError(HttpListenerContext context, Exception ex, Server server, string? correlationId)
        {
            var entry = new LogEntry
            {
                CorrelationId = correlationId,
                Timestamp = DateTimeOffset.Now,
                Type = "Error",
                Message = ex.Message,
                Level = LogLevel.ERROR,
                StackTrace = ex.StackTrace
            };
            WriteLog(entry, server);
        }

        /// <summary>
        /// Stops the stopwatch before reading it, so the duration runs from its start in PreProcess
        /// to this call; a null stopwatch gives a null Duration. Errors go to the critical log
        /// instead of reaching the pipeline.
        /// </summary>
        public void LogPerformance(HttpListenerContext context, Server server, string? correlationId, Stopwatch? stopwatch)
        {
            try
            {
                stopwatch?.Stop();
                var entry = new LogEntry
                {
                    CorrelationId = correlationId,
                    Timestamp = DateTimeOffset.Now,
                    Type = "Performance",
                    Level = LogLevel.INFO,
                    Duration = stopwatch?.ElapsedMilliseconds,
                    Path = context.Request.Url.PathAndQuery,
                    StatusCode = context.Response.StatusCode,
                    IsAuthenticated = context.User?.Identity?.IsAuthenticated ?? false,
                    ClientIP = context.Request.RemoteEndPoint.Address.ToString(),
                    Method = context.Request.HttpMethod,
                    Protocol = context.Request.Url.Scheme,
                    UserAgent = context.Request.UserAgent,
                    ContentLength = context.Response.ContentLength64,
                    ContentType = context.Response.ContentType
                };
                WriteLog(entry, server);
            }
            catch (Exception ex)
            {
                LogCriticalError(ex);
            }
        }

        




        /// <summary>
        /// Static, so one lock serialises the file writes of every instance and every static helper
        /// in the process.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Uses the same file naming as WriteLog, but with no size rotation, no footer and no
        /// compression; the static helpers write through it.
        /// </summary>
        private static void WriteLogStatic(LogEntry entry, Server server)
        {
            if (!server.Middleware.Logging.Enabled) return;

            string content = FormatLogEntry(entry, server.Middleware.Logging.Format);
            string path = server.Middleware.Logging.Path;
            string filePrefix = server.Middleware.Logging.FilePrefix;

            // Files are split by entry type and local date, so prefix "srv" and type "Debug" give
            // "srv_Debug_", then yyyyMMdd and ".log".
            string fileName = $"{filePrefix}_{entry.Type}_{DateTimeOffset.Now.ToString("yyyyMMdd")}.log";
            string fullPath = System.IO.Path.Combine(path, fileName);

            WriteLogToFile(content, fullPath, path);
        }


        private static void WriteErrorLog(Exception ex, Server server)
        {
            var entry = new LogEntry
            {
                CorrelationId = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.Now,
                Type = "Error",
                Level = LogLevel.ERROR,
                Message = ex.Message,
                StackTrace = ex.StackTrace
            };
            WriteLogStatic(entry, server);
        }

        /// <summary>
        /// Logs a server-level exception with a new GUID as its correlation id, through the
        /// settings-aware WriteLogStatic.
        /// </summary>
        public static void LogServerError(Exception ex, Server server)
        {
            WriteErrorLog(ex, server);
        }



        /// <summary>
        /// Ignores the logging settings: it appends a detailed entry to FoxServer.log in a logs
        /// folder beside the executing assembly, creating the folder first.
        /// </summary>
        public static void LogCriticalError(Exception ex)
        {
            var entry = new LogEntry
            {
                CorrelationId = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.Now,
                Type = "CriticalError",
                Level = LogLevel.CRITIAL,
                Message = ex.Message,
                StackTrace = ex.StackTrace
            };

            string executablePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var logPath = System.IO.Path.Combine(executablePath, "logs");

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            string fileName = "FoxServer.log";
            string fullPath = System.IO.Path.Combine(logPath, fileName);

            lock (_lock)
            {
                File.AppendAllText(fullPath, entry.ToDetailedString() + Environment.NewLine);
            }
        }


        /// <summary>
        /// The format is matched case-insensitively; anything other than "json" or "detailed",
        /// including an unknown value, falls back to the simple string.
        /// </summary>
        private static string FormatLogEntry(LogEntry entry, string format)
        {
            switch (format.ToLower())
            {
                case "json":
                    return JsonConvert.SerializeObject(entry);
                case "detailed":
                    return entry.ToDetailedString();
                default:
                    return entry.ToSimpleString();
            }
        }

        /// <summary>
        /// Creates the directory on demand; the append itself runs under the shared lock, so lines
        /// from concurrent requests do not interleave.
        /// </summary>
        private static void WriteLogToFile(string content, string fullPath, string path)
        {
            // Asegurarse de que el directorio existe
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            lock (_lock)
            {
                File.AppendAllText(fullPath, content + Environment.NewLine);
            }
        }


        private void WriteLog(LogEntry entry, Server server)
        {
            if (!server.Middleware.Logging.Enabled) return;

            // Entries get a footer unless the server's license allows white-label output.
            if (!server.LicenseAllowWhiteLabel)
            {
                entry.Footer = "Generated with FoxServer";
            }

            string content = FormatLogEntry(entry, server.Middleware.Logging.Format);
            string path = server.Middleware.Logging.Path;
            string filePrefix = server.Middleware.Logging.FilePrefix;

            string fileName = $"{filePrefix}_{entry.Type}_{DateTime.Now:yyyyMMdd}.log";
            string fullPath = System.IO.Path.Combine(path, fileName);

            // The size check and rename happen under the writers' lock, so only one thread moves
            // a full file and the others then find the new, small one.
            lock (_lock)
            {
                if (System.IO.File.Exists(fullPath))
                {
                    FileInfo fileInfo = new FileInfo(fullPath);
                    // Once the file reaches the limit it is renamed with a timestamped name, and
                    // the write below starts a fresh file under the original name.
                    if (fileInfo.Length >= MAX_LOG_SIZE)
                    {
                        // The rotated name has a time down to the millisecond, so two rotations
                        // within one second do not collide.
                        string newFileName = $"{filePrefix}_{entry.Type}_{DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")}.log";
                        string newFilePath = System.IO.Path.Combine(path, newFileName);
                        System.IO.File.Move(fullPath, newFilePath);
                    }
                }
            }

            WriteLogToFile(content, fullPath, path);

            // Comprimir logs antiguos periódicamente
            // Under the lock, so requests in the same minute do not compress the same files.
            if (DateTime.Now.Hour == 0 && DateTime.Now.Minute == 0)
            {
                lock (_lock)
                {
                    CompressOldLogs(path);
                }
            }
        }



        /// <summary>
        /// Copies every header into a new dictionary, masking the values of sensitive ones; the
        /// match is case-insensitive, so "cookie" is masked too.
        /// </summary>
        private Dictionary<string, string> GetHeaders(HttpListenerRequest request)
        {
            var headers = new Dictionary<string, string>();
            foreach (string key in request.Headers.AllKeys)
            {
                headers.Add(key, IsSensitiveHeader(key) ? "[redacted]" : request.Headers[key]);
            }
            return headers;
        }

        private Dictionary<string, string> GetHeaders(HttpListenerResponse response)
        {
            var headers = new Dictionary<string, string>();
            foreach (string key in response.Headers.AllKeys)
            {
                headers.Add(key, IsSensitiveHeader(key) ? "[redacted]" : response.Headers[key]);
            }
            return headers;
        }

        private static bool IsSensitiveHeader(string key)
        {
            return Array.Exists(SENSITIVE_HEADERS, name => string.Equals(name, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each *.log file created more than seven days before now is copied into a sibling .gz
        /// file and then deleted. It runs for every write during the midnight minute, but a deleted
        /// file is no longer listed on later passes.
        /// </summary>
        private void CompressOldLogs(string path)
        {
            var files = Directory.GetFiles(path, "*.log");
            var limitDate = DateTime.Now.AddDays(-7); // Comprimir logs más viejos de 7 días

            foreach (var file in files)
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.CreationTime < limitDate)
                {
                    using (var sourceFile = File.OpenRead(file))
                    using (var targetFile = File.Create(file + ".gz"))
                    using (var compressionStream = new GZipStream(targetFile, CompressionMode.Compress))
                    {
                        sourceFile.CopyTo(compressionStream);
                    }
                    File.Delete(file);
                }
            }
        }





        /// <summary>
        /// Goes through WriteLogStatic, so it honours the enabled flag and per-type file naming but
        /// has no rotation.
        /// </summary>
        public static void LogDebug(string message, FoxWebContext foxWebContext, Server server)
        {
            string? correlationId = foxWebContext.GetCorrelationId();

            var entry = new LogEntry
            {
                CorrelationId = correlationId,
                Timestamp = DateTimeOffset.Now,
                Type = "Debug",
                Level = LogLevel.DEBUG,
                Message = message
            };

            WriteLogStatic(entry, server);
        }


        /// <summary>
        /// Static counterpart of the instance LogError: it ignores the logging settings and appends
        /// a detailed entry with a fresh GUID to FoxServer_Error.log beside the executing assembly.
        /// </summary>
        public static void LogError(Exception ex)
        {
            string executablePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var logPath = System.IO.Path.Combine(executablePath, "logs");

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            var entry = new LogEntry
            {
                CorrelationId = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.Now,
                Type = "Error",
                Level = LogLevel.ERROR,
                Message = ex.Message,
                StackTrace = ex.StackTrace
            };
            string fileName = "FoxServer_Error.log";
            string fullPath = System.IO.Path.Combine(logPath, fileName);

            lock (_lock)
            {
                File.AppendAllText(fullPath, entry.ToDetailedString() + Environment.NewLine);
            }
        }

    }
}
