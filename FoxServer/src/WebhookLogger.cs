/*
 * Writes webhook log entries as one text line each into per-day files under the configured path,
 * and does nothing when the config is disabled. Each public method builds a dictionary with a
 * timestamp and a level. WriteLog picks a file from the kind name and today's date, and
 * FormatLogEntry turns the dictionary into a line. The line is appended under a lock and also
 * passed to Logger.LogInfo. Construction creates the directory and deletes files past the
 * retention period, once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace FoxServer
{
    public class WebhookLogger
    {
        /// <summary>
        /// Taken around each write, so concurrent appends to one log file do not interleave.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Read on every call; Enabled, Path and RetentionDays all come from here.
        /// </summary>
        private WebhookLoggerConfig _config;

        /// <summary>
        /// When disabled, the directory is not created, old files are not removed, and every log
        /// method returns at once.
        /// </summary>
        public WebhookLogger(WebhookLoggerConfig config)
        {
            _config = config;
            if (_config.Enabled)
            {
                Directory.CreateDirectory(_config.Path);
                // Retention is applied only here, at construction, so files that age past the
                // cutoff while this instance runs stay until the next construction.
                CleanOldLogs();
            }
        }

        public async Task LogInfo(string message)
        {
            if (!_config.Enabled)
            {
                return;
            }

            var logEntry = new Dictionary<string, object>
            {
                { "timestamp", DateTime.Now },
                { "level", "INFO" },
                { "type", "webhook" },
                { "message", message }
            };
            await WriteLog("info", logEntry);
        }

        public async Task LogWarning(string message)
        {
            if (!_config.Enabled)
            {
                return;
            }

            var logEntry = new Dictionary<string, object>
            {
                { "timestamp", DateTime.Now },
                { "level", "WARNING" },
                { "type", "webhook" },
                { "message", message }
            };
            await WriteLog("warning", logEntry);
        }

        public async Task LogError(string message)
        {
            if (!_config.Enabled)
            {
                return;
            }

            var logEntry = new Dictionary<string, object>
            {
                { "timestamp", DateTime.Now },
                { "level", "ERROR" },
                { "type", "webhook" },
                { "message", message }
            };
            await WriteLog("error", logEntry);
        }

        /// <summary>
        /// Successful attempts are logged at INFO and failed ones at WARNING; the entry has no
        /// message, so the formatted line shows only the id, name, status code and URL.
        /// </summary>
        public async Task LogWebhookAttempt(WebhookSubscriber webhook, bool success, int statusCode)
        {
            if (!_config.Enabled)
            {
                return;
            }

            var logEntry = new Dictionary<string, object>
            {
                { "timestamp", DateTime.Now },
                { "level", success ? "INFO" : "WARNING" },
                { "webhookId", webhook.Id },
                { "webhookName", webhook.Name },
                { "success", success },
                { "statusCode", statusCode },
                { "url", webhook.Url }
            };
            await WriteLog("attempt", logEntry);
        }

        /// <summary>
        /// Goes to the same attempt file as LogWebhookAttempt; the stack trace makes the written
        /// text span several lines.
        /// </summary>
        public async Task LogWebhookError(WebhookSubscriber webhook, Exception ex)
        {
            if (!_config.Enabled)
            {
                return;
            }

            var logEntry = new Dictionary<string, object>
            {
                { "timestamp", DateTime.Now },
                { "level", "ERROR" },
                { "webhookId", webhook.Id },
                { "webhookName", webhook.Name },
                { "error", ex.Message },
                { "stackTrace", ex.StackTrace },
                { "url", webhook.Url }
            };
            await WriteLog("attempt", logEntry);
        }

        private async Task WriteLog(string type, Dictionary<string, object> entry)
        {
            // One file per kind per local day: kind error gives webhook_error_ plus yyyyMMdd plus
            // .log. The webhook_ prefix is what CleanOldLogs matches.
            string fileName = $"webhook_{type}_{DateTime.Now:yyyyMMdd}.log";
            string fullPath = Path.Combine(_config.Path, fileName);
            string logLine = FormatLogEntry(entry);

            try
            {
                // Recreated on each write, so a directory removed after construction does not make
                // later appends fail.
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

                // One writer at a time, so concurrent appends do not start at the same end offset.
                lock (_lock)
                {
                    // FileMode.Append creates the file if it is absent; FileShare.ReadWrite lets
                    // other handles keep the file open for reading or writing meanwhile.
                    using (var fileStream = new FileStream(fullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var writer = new StreamWriter(fileStream, Encoding.UTF8))
                    {
                        writer.WriteLine(logLine);
                        writer.Flush();
                        // The same formatted line also goes to Logger.LogInfo, whatever the
                        // entry's level.
                        Logger.LogInfo(logLine);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in creating the directory or writing are logged here and not passed on
                // to the caller.
                Logger.LogError($"Error writing to log file: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds [timestamp] [LEVEL], then optional [id] and [name] segments, then the message or
        /// else Error: text, then the status and URL. A failed attempt for id 7 named Orders with
        /// status 500 gives [time] [WARNING][7] [Orders]  (Status: 500) - URL: followed by the url.
        /// The double space comes from the name's trailing space plus the status prefix.
        /// </summary>
        private string FormatLogEntry(Dictionary<string, object> entry)
        {
            // The cast needs a DateTime under timestamp, which every entry built in this class
            // has.
            string timestamp = ((DateTime)entry["timestamp"]).ToString("yyyy-MM-dd HH:mm:ss.fff");
            // Padded to seven characters, the width of WARNING, so INFO gains three spaces and the
            // levels line up.
            string level = entry["level"].ToString().PadRight(7);
            var sb = new StringBuilder();
            sb.Append($"[{timestamp}] [{level}]");

            if (entry.ContainsKey("webhookId"))
            {
                sb.Append($"[{entry["webhookId"]}] ");
            }

            if (entry.ContainsKey("webhookName"))
            {
                sb.Append($"[{entry["webhookName"]}] ");
            }

            // message takes precedence over error; no entry built here has both.
            if (entry.ContainsKey("message"))
            {
                sb.Append(entry["message"]);
            }
            else if (entry.ContainsKey("error"))
            {
                sb.Append($"Error: {entry["error"]}");
            }

            if (entry.ContainsKey("statusCode"))
            {
                sb.Append($" (Status: {entry["statusCode"]})");
            }

            if (entry.ContainsKey("url"))
            {
                sb.Append($" - URL: {entry["url"]}");
            }

            // Puts the stack trace on the lines after a Stack Trace heading, so this entry spans
            // several lines in the file.
            if (entry.ContainsKey("stackTrace"))
            {
                sb.AppendLine();
                sb.Append("Stack Trace");
                sb.AppendLine();
                sb.Append($"{entry["stackTrace"]}");
            }

            return sb.ToString();
        }

        private void CleanOldLogs()
        {
            // Zero or a negative value turns pruning off.
            if (_config.RetentionDays <= 0)
            {
                return;
            }

            string[] logFiles = Directory.GetFiles(_config.Path, "webhook_*.log");
            DateTime cutoffDate = DateTime.Now.AddDays(-_config.RetentionDays);

            foreach (string file in logFiles)
            {
                FileInfo fileInfo = new FileInfo(file);
                // Age is judged by the file's creation time, not by the date in its name.
                if (fileInfo.CreationTime < cutoffDate)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be deleted is logged and skipped, and the loop goes
                        // on to the rest.
                        Logger.LogError($"Error deleting old log file: {ex.Message}");
                    }
                } 
            }
        }
    }
}
