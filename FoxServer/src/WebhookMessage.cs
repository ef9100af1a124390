/*
 * Holds one webhook delivery with its payload and retry state, and round-trips it through JSON
 * with Newtonsoft.Json. The queue compares AttemptCount with the subscriber's Retries to choose
 * between retrying, waiting and dead-lettering. SetError and SetSuccess record the outcome.
 */
using Newtonsoft.Json;
using System;

namespace FoxServer
{
    public class WebhookMessage
    {
        public WebhookSubscriber Webhook { get; set; }

        public string Payload { get; set; }

        public Server Server { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? LastAttempt { get; set; }

        public int AttemptCount { get; set; }

        public WebhookStatus Status { get; set; }

        public string LastError { get; set; }

        public string CorrelationId { get; set; }

        /// <summary>
        /// Starts Pending with zero attempts and a new GUID correlation id; that id also keeps
        /// dead-letter file names apart.
        /// </summary>
        public WebhookMessage(WebhookSubscriber webhook, string payload, Server server)
        {
            Webhook = webhook;
            Payload = payload;
            Server = server;
            CreatedAt = DateTime.Now;
            AttemptCount = 0;
            Status = WebhookStatus.Pending;
            CorrelationId = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Leaves everything at defaults so Newtonsoft.Json can create an instance and fill in the
        /// properties from JSON.
        /// </summary>
        public WebhookMessage()
        {
        }

        /// <summary>
        /// Counts the attempt and stamps its local time; CanRetry and the retry delay are measured
        /// against this count.
        /// </summary>
        public void IncrementAttempt()
        {
            AttemptCount++;
            LastAttempt = DateTime.Now;
        }

        public void SetError(string error)
        {
            LastError = error;
            Status = WebhookStatus.Failed;
        }

        public void SetSuccess()
        {
            Status = WebhookStatus.Delivered;
        }

        public bool CanRetry()
        {
            // With Retries 3 this is true for counts 0, 1 and 2, and false from 3 on.
            return AttemptCount < Webhook.Retries;
        }

        /// <summary>
        /// Returns -1 when AttemptCount is outside 1..Retries. The delay is in seconds: without a
        /// Backoff list it doubles from 1 and caps at 30, so attempts 1, 2 and 6 give 1, 2 and 30.
        /// </summary>
        public int GetNextRetryDelay()
        {
            if (AttemptCount <= 0 || AttemptCount > Webhook.Retries)
            {
                return -1;
            }

            if (Webhook.Backoff == null || Webhook.Backoff.Length == 0)
            {
                return (int)Math.Min(Math.Pow(2, AttemptCount - 1), 30);
            }

            // Past the end of the list the last value repeats: with Backoff {5, 10}, attempt 3
            // gives index min(2, 1) = 1, so 10.
            int index = Math.Min(AttemptCount - 1, Webhook.Backoff.Length - 1);
            return Webhook.Backoff[index];
        }

        public string ToJson()
        {
            // Serializes every public property, including the subscriber and server objects, not
            // only the payload.
            return JsonConvert.SerializeObject(this);
        }

        public static WebhookMessage FromJson(string json)
        {
            return JsonConvert.DeserializeObject<WebhookMessage>(json);
        }
    }
}
