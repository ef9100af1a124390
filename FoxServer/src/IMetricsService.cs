/*
 * Exposes connection and rejection counts, computed success and rejection rates, and a health
 * summary string.
 */
namespace FoxServer
{
    public interface IMetricsService
    {
        long CurrentConnections { get; }
        long MaxConnections { get; }
        long RejectedRequests { get; }
        double CalculateSuccessRate();
        double CalculateRejectionRate();
        string CheckServerHealth();
    }
}
