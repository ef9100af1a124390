/*
 * Counts successful and failed webhook deliveries per webhook id, in one dictionary shared by
 * every WebhookMetrics instance, and turns those counts into a success percentage.
 */
using System.Collections.Concurrent;

namespace FoxServer
{
    public class WebhookMetrics
    {
        static ConcurrentDictionary<string, WebhookStats> _deliveryStats = new ConcurrentDictionary<string, WebhookStats>();

        public void TrackDelivery(string webhookId, bool success)
        {
            WebhookStats stats = _deliveryStats.GetOrAdd(webhookId, new WebhookStats());

            // The dictionary is thread-safe but the counters are not, so increments for one id are
            // serialized on its stats object.
            lock (stats)
            {
                if (success)
                {
                    stats.SuccessCount++;
                }
                else
                {
                    stats.FailureCount++;
                }
            }
        }

        public WebhookStats GetStats(string webhookId)
        {
            return _deliveryStats.GetOrAdd(webhookId, new WebhookStats());
        }
    }

    public class WebhookStats
    {
        public long SuccessCount { get; set; }
        public long FailureCount { get; set; }
        public double GetSuccessRate()
        {
            long total = SuccessCount + FailureCount;
            // For example, 3 successes and 1 failure give 75.0, while no deliveries return 0
            // instead of dividing by zero.
            return total == 0 ? 0 : (double)SuccessCount / total * 100;
        }
    }
}
