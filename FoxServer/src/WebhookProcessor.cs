/*
 * Delivers one queued webhook message as a JSON POST, signed when a secret is set, and settles its
 * outcome. ProcessWebhook registers the attempt, validates the subscriber, adds id, timestamp,
 * custom and signature headers, and sends with a per-webhook timeout. Responses and caught
 * exceptions are logged; failures set an error on the message and, when CanRetry allows, hand it
 * back to WebhookQueue. WebhookMetrics records success or failure for every received response
 * except 404. One HttpClient with its TLS settings is built in the constructor and reused for
 * every send.
 */
using SecurityHelper;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FoxServer
{
    public class WebhookProcessor
    {
        /// <summary>
        /// Reused across sends; its fixed 30-second Timeout also caps each request, whatever the
        /// per-webhook timeout is.
        /// </summary>
        private HttpClient _httpClient;
        private WebhookQueue _queue;
        private WebhookMetrics _metrics;
        private WebhookLogger _logger;

        public WebhookProcessor(WebhookQueue queue, WebhookMetrics metrics, WebhookLogger logger)
        {
            // A server certificate is accepted only when the platform's checks report no policy
            // errors, and negotiation is limited to TLS 1.2 or 1.3.
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None,
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            };

            // These are process-wide static settings, so each new processor overwrites them for
            // all code in the process that relies on ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;

            _httpClient = new HttpClient(handler);
            _queue = queue;
            _metrics = metrics;
            _logger = logger;
            _httpClient.Timeout = TimeSpan.FromSeconds(30);

            _httpClient.DefaultRequestHeaders.AcceptCharset.Clear();
            _httpClient.DefaultRequestHeaders.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
            _httpClient.DefaultRequestHeaders.UserAgent.Clear();
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Foxserver-Webhook/1.0");
        }

        public async Task ProcessWebhook(WebhookMessage message)
        {
            var webhook = message.Webhook;
            var payload = message.Payload;
            try
            {
                // Runs before validation, so an attempt is registered even when the configuration
                // is rejected below.
                message.IncrementAttempt();

                // Throws ArgumentException for an empty or non-http(s) URL; that skips the send
                // and lands in the outer catch.
                ValidateWebhookConfiguration(webhook);

                await _logger.LogInfo($"Iniciando procesamiento de webhook {webhook.Id} a {webhook.Url} (Intento: {message.AttemptCount}/{webhook.Retries})");

                string signature = "";
                // Unix seconds; the same string is signed and sent as webhook-timestamp, so a
                // receiver can recompute the signature from headers and body.
                string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

                if (!string.IsNullOrEmpty(webhook.Secret))
                {
                    // The decrypted secret is used only for signing; the signed id is the
                    // CorrelationId, the value also sent as webhook-id, not webhook.Id.
                    string secret = Cryptography.Decrypt(webhook.Secret);
                    signature = SignPayload(payload, secret, timestamp, message.CorrelationId);
                    secret = null;
                }

                var request = new HttpRequestMessage(HttpMethod.Post, webhook.Url);
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

                request.Headers.Add("webhook-id", message.CorrelationId);
                request.Headers.Add("webhook-timestamp", timestamp);
                if (webhook.Headers != null)
                {
                    // HttpRequestHeaders.Add throws for content headers such as Content-Type and
                    // for malformed values, which aborts the send and is handled by the outer
                    // catch.
                    foreach (var header in webhook.Headers)
                    {
                        request.Headers.Add(header.Key, header.Value);

                    }
                }

                if (!string.IsNullOrEmpty(signature))
                {
                    request.Headers.Add("webhook-signature", signature);

                }

                // Enforces a floor of 5 seconds: a configured 3 becomes 5, while 0 or less was
                // already replaced by 30 during validation.
                int timeout = Math.Max(webhook.Timeout, 5);
                var cancelSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeout));
                HttpResponseMessage response = null;
                using (cancelSource)
                {
                    try
                    {
                        response = await _httpClient.SendAsync(request, cancelSource.Token);

                        // The whole response body is read and logged before the status is looked
                        // at.
                        await _logger.LogInfo($"Respuesta del webhook {webhook.Id}: Status={response.StatusCode}, Content={await response.Content.ReadAsStringAsync()}");

                        // A 404 ends processing here, with no metrics, no attempt log, no retry
                        // and no success or error set on the message.
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            await _logger.LogWarning($"Webhook {webhook.Id} falló con 404 Not Found. Limitando reintentos.");
                            return;
                        }

                        _metrics.TrackDelivery(webhook.Id, response.IsSuccessStatusCode);
                        await _logger.LogWebhookAttempt(webhook, response.IsSuccessStatusCode, (int)response.StatusCode);

                        // Non-success statuses are requeued while CanRetry allows; otherwise the
                        // message gets a final error naming the status.
                        if (response.IsSuccessStatusCode)
                        {
                            message.SetSuccess();
                        }
                        else if (message.CanRetry())
                        {
                            await _logger.LogInfo($"Webhook {webhook.Id} falló. Reintentos restantes: {(webhook.Retries - message.AttemptCount)}");
                            await HandleRetry(message);
                        }
                        else
                        {
                            message.SetError($"Falló con status code: {response.StatusCode}");
                        }

                    }
                    catch (HttpRequestException hrex)
                    {
                        // Builds a chain of inner messages, adding the SocketError code when the
                        // inner exception is a SocketException.
                        string innerDetails = "";

                        if (hrex.InnerException != null)
                        {
                            innerDetails = $" | Inner: {hrex.InnerException.Message}";
                            if (hrex.InnerException is SocketException)
                            {
                                SocketException soex = (SocketException)hrex.InnerException;
                                innerDetails += $" | SocketError: {soex.SocketErrorCode}";
                            }
                            Exception ex = hrex.InnerException.InnerException;
                            if (ex != null)
                            {
                                innerDetails += $" | InnerInner: {ex.Message}";
                            }
                        }

                        // Like the handlers below, this logs, stores the error on the message and
                        // requeues when another attempt is allowed.
                        string errorMessage = $"Error de conexión: {hrex.Message}{innerDetails}";
                        await _logger.LogWebhookError(webhook, new Exception(errorMessage));
                        message.SetError(errorMessage);

                        if (message.CanRetry())
                        {
                            await HandleRetry(message);

                        }
                    }
                    catch (TaskCanceledException tcex)
                    {
                        string errorMessage = "";
                        // Tells the per-webhook timeout apart from other cancellations: with
                        // Timeout 60, the client's 30-second limit fires first, this token is not
                        // cancelled, and the message reads as a cancelled task.
                        if (cancelSource.Token.IsCancellationRequested)
                        {
                            errorMessage = $"Timeout después de {timeout} segundos";
                        }
                        else
                        {
                            errorMessage = $"Task cancelada: {tcex.Message}";
                        }

                        await _logger.LogWebhookError(webhook, new Exception(errorMessage));
                        message.SetError(errorMessage);

                        if (message.CanRetry())
                        {
                            await HandleRetry(message);
                        }
                    }
                    catch (SocketException sex)
                    {
                        string errorMessage = $"Socket Error: {sex.Message} (Code: {sex.ErrorCode}, SocketError: {sex.SocketErrorCode})";
                        await _logger.LogWebhookError(webhook, new Exception(errorMessage));
                        message.SetError(errorMessage);

                        if (message.CanRetry())
                        {
                            await HandleRetry(message);
                        }
                    }
                    catch (WebException wex)
                    {
                        string errorMessage = $"Web Error: {wex.Message} (Status: {wex.Status})";
                        await _logger.LogWebhookError(webhook, new Exception(errorMessage));
                        message.SetError(errorMessage);

                        if (message.CanRetry())
                        {
                            await HandleRetry(message);
                        }
                    }
                    catch (Exception ex)
                    {
                        string innerDetails = "";
                        if (ex.InnerException != null)
                        {
                            innerDetails = $" | Inner: {ex.InnerException.Message}";

                        }

                        string errorMessage = $"Generic error: {ex.GetType().Name}: {ex.Message}{innerDetails}";
                        await _logger.LogWebhookError(webhook, new Exception(errorMessage));
                        // The stack trace is logged separately at info level, since only the
                        // message text reaches LogWebhookError.
                        await _logger.LogInfo($"Stack Trace: {ex.StackTrace}");
                        message.SetError(errorMessage);

                        if (message.CanRetry())
                        {
                            await HandleRetry(message);

                        }
                    }
                }

                signature = null;
                timestamp = null;
                request = null;
                cancelSource = null;
                response = null;

            }
            catch (Exception ex)
            {
                // Catches failures outside the send, such as validation, decryption, header errors
                // or exceptions thrown while logging inside the inner handlers.
                await _logger.LogWebhookError(webhook, ex);
                message.SetError(ex.Message);

                if (message.CanRetry())
                {
                    await HandleRetry(message);

                }
            }
        }

        private string SignPayload(string payload, string secret, string timestamp, string webhookId)
        {
            // With CorrelationId "42", timestamp "100" and payload "{}", the HMAC input is
            // "42.100.{}", and the result is "v1," followed by the Base64 of the 32-byte hash.
            string signContent = $"{webhookId}.{timestamp}.{payload}";

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                var hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(signContent));
                string signBase64 = Convert.ToBase64String(hashBytes);
                return $"v1,{signBase64}";
            }
        }

        private async Task HandleRetry(WebhookMessage message)
        {
            // A retry only puts the same message object back on the queue; this method adds no
            // delay of its own.
            await _queue.EnqueueWebhook(message);
        }

        private void ValidateWebhookConfiguration(WebhookSubscriber webhook)
        {
            if (string.IsNullOrEmpty(webhook.Url))
                throw new ArgumentException("Webhook URL cannot be empty");

            if (!Uri.TryCreate(webhook.Url, UriKind.Absolute, out var uri) ||
                (uri.Scheme != "http" && uri.Scheme != "https"))
                throw new ArgumentException("Invalid webhook URL format");

            // This changes the subscriber object itself, so later attempts on it also see 30.
            if (webhook.Timeout <= 0)
                webhook.Timeout = 30;
        }

        private System.Threading.CancellationTokenSource CreateTimeoutTokenSource(int timeoutSeconds)
        {
            return new System.Threading.CancellationTokenSource(
                TimeSpan.FromSeconds(timeoutSeconds <= 0 ? 30 : timeoutSeconds)
            );
        }
    }
}
