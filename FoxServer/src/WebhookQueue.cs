/*
 * Runs background workers that poll an in-memory queue of webhook messages, wait out retry delays
 * and hand each message to a WebhookProcessor. A message over its retry limit, or one that throws
 * and cannot retry, becomes a dead letter. Dead letters are held in memory and also written as one
 * JSON file each under dead-letters in the configured path. GetDeadLetters reads those files back,
 * and an hourly task deletes files older than seven days, logging and counting each as a failed
 * delivery. Workers and cleanup start from the constructor and loop until the shared token is
 * cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FoxServer
{
    public class WebhookQueue
    {
        private ConcurrentQueue<WebhookMessage> _queue;
        /// <summary>
        /// Kept in memory only; GetDeadLetters reads the files on disk instead, so it also returns
        /// dead letters written by earlier runs.
        /// </summary>
        private ConcurrentQueue<WebhookMessage> _deadLetterQueue;
        private List<Task> _workers;
        /// <summary>
        /// Every worker loop and the cleanup loop check this token before each pass.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private WebhookQueueConfig _config;
        private WebhookMetrics _metrics;
        private WebhookLogger _logger;

        public WebhookQueue(WebhookQueueConfig config, WebhookMetrics metrics, WebhookLogger logger)
        {
            this._queue = new ConcurrentQueue<WebhookMessage>();
            this._deadLetterQueue = new ConcurrentQueue<WebhookMessage>();
            this._workers = new List<Task>();
            this._cancellationTokenSource = new CancellationTokenSource();
            this._config = config;
            this._metrics = metrics;
            this._logger = logger;
            StartWorkers();
            // The cleanup task is not awaited; it is discarded and keeps running in the
            // background.
            _ = StartCleanupTask();
        }

        public void StartWorkers()
        {
            // Starts Workers tasks; a value of zero or less starts none, and then nothing in this
            // class dequeues messages.
            for (int i = 1; i <= _config.Workers; i++)
            {
                var worker = Task.Run(async () =>
                {
                    while (!_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        await ProcessQueueItem();
                        // Each worker pauses half a second after every poll, whether or not it
                        // found a message, so an idle pool does not spin.
                        await Task.Delay(500); 
                    }
                });
                _workers.Add(worker);
            }
        }

        public async Task EnqueueWebhook(WebhookMessage message)
        {
            // ConcurrentQueue accepts many concurrent producers; only the enqueue itself runs on
            // the thread pool.
            await Task.Run(() => _queue.Enqueue(message));
        }

        public async Task EnqueueDeadLetter(WebhookMessage message)
        {
            _deadLetterQueue.Enqueue(message);
            // The message is already in the in-memory dead-letter queue even if writing its file
            // fails.
            await PersistDeadLetter(message);
        }

        private async Task ProcessQueueItem()
        {
            if (_queue.TryDequeue(out WebhookMessage message))
            {
                try
                {
                    await _logger.LogInfo($"Procesando webhook {message.Webhook.Id}, intento {message.AttemptCount}/{message.Webhook.Retries}");

                    // Checked before any delay, so a message already over its limit is
                    // dead-lettered without another attempt.
                    if (message.AttemptCount > message.Webhook.Retries)
                    {
                        await _logger.LogWarning($"Webhook {message.Webhook.Id} ha alcanzado el límite de reintentos ({message.AttemptCount}/{message.Webhook.Retries}). Moviendo a dead letter.");
                        await EnqueueDeadLetter(message);
                        return;
                    }

                    // Counts 0 and 1 run at once, and later counts wait first. The wait holds this
                    // worker, so with a single worker nothing else is processed meanwhile.
                    if (message.AttemptCount > 1)
                    {
                        int delaySeconds = message.GetNextRetryDelay();
                        await _logger.LogInfo($"Esperando {delaySeconds} segundos antes de reintentar webhook {message.Webhook.Id} ({message.AttemptCount}/{message.Webhook.Retries})");
                        // The delay is in seconds, from the Backoff list or the default curve.
                        await Task.Delay(delaySeconds * 1000);
                    }

                    // A new processor for each message, given this queue, the metrics and the
                    // logger.
                    var processor = new WebhookProcessor(this, _metrics, _logger);
                    await processor.ProcessWebhook(message);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error processing webhook: {ex.Message}");
                    // A retryable message goes back to the tail, behind anything enqueued
                    // meanwhile.
                    if (message.CanRetry())
                    {
                        _queue.Enqueue(message);
                    }
                    else
                    {
                        await EnqueueDeadLetter(message);
                    }
                }
            }
        }

        private async Task PersistDeadLetter(WebhookMessage message)
        {
            try
            {
                // The name is built from the webhook id, local time to the second and the message's
                // correlation id, so two dead letters for the same webhook in the same second get
                // separate files.
                string fileName = $"{message.Webhook.Id}_{DateTime.Now:yyyyMMddHHmmss}_{message.CorrelationId}.json";
                string fullPath = Path.Combine(_config.Path, "dead-letters", fileName);
                // Creates the dead-letters folder the first time a dead letter is written.
                await Task.Run(() => Directory.CreateDirectory(Path.GetDirectoryName(fullPath)));
                var json = message.ToJson();
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(json);

                // FileMode.Create overwrites any file with the same name.
                using (var fileStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Wraps the stream's Begin/End write pair in a task so the write can be
                    // awaited.
                    await Task.Factory.FromAsync(
                        fileStream.BeginWrite,
                        fileStream.EndWrite,
                        buffer,
                        0,
                        buffer.Length,
                        null);
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged; the message stays in the in-memory queue but has no
                // file, so GetDeadLetters will not return it.
                Logger.LogError($"Error persisting dead letter: {ex.Message}");
            }
        }

        public List<WebhookMessage> GetDeadLetters()
        {
            var deadLetters = new List<WebhookMessage>();
            try
            {
                string deadLetterPath = Path.Combine(_config.Path, "dead-letters");
                if (!Directory.Exists(deadLetterPath))
                {
                    return deadLetters;
                }

                // Each file is read on its own; one that cannot be read or parsed is logged and
                // left out, and the rest still load.
                string[] deadLetterFiles = Directory.GetFiles(deadLetterPath, "*.json");
                foreach (string file in deadLetterFiles)
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        WebhookMessage message = WebhookMessage.FromJson(json);
                        deadLetters.Add(message);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Error reading dead letter {file}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error getting dead letters: {ex.Message}");
            }
            return deadLetters;
        }

        private async Task StartCleanupTask()
        {
            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                // The first cleanup runs one hour after construction, not at once.
                await Task.Delay(TimeSpan.FromHours(1));
                await CleanupDeadLetters();
            }
        }

        private async Task CleanupDeadLetters()
        {
            try
            {
                string deadLetterPath = Path.Combine(_config.Path, "dead-letters");
                if (!Directory.Exists(deadLetterPath))
                {
                    return;
                }

                // Fixed at seven days here, separate from the logger's RetentionDays.
                int retentionDays = 7;
                DateTime cutoffDate = DateTime.Now.AddDays(-retentionDays);

                string[] files = Directory.GetFiles(deadLetterPath, "*.json");
                foreach (string file in files)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        // Age is the file's creation time, which is roughly when the message was
                        // dead-lettered.
                        if (fileInfo.CreationTime < cutoffDate)
                        {
                            string json = File.ReadAllText(file);
                            WebhookMessage message = WebhookMessage.FromJson(json);

                            // Recorded as a failed attempt with status code 0, since the file
                            // holds no real response.
                            await _logger.LogWebhookAttempt(message.Webhook, false, 0);

                            // Deleted before the metric is tracked. If reading or parsing fails
                            // above, the file is kept and tried again an hour later.
                            File.Delete(file);

                            _metrics.TrackDelivery(message.Webhook.Id, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Error cleaning up dead letter file {file}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error during dead letter cleanup: {ex.Message}");
            }
        }
    }
}
