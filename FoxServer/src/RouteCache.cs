/*
 * Caches route lookups per server, HTTP method and URL with a 30-minute sliding expiry. StoreRoute
 * adds or replaces an entry, and GetRoute returns it and pushes its expiry 30 minutes past the
 * hit. An entry found expired on lookup is dropped then, and CleanExpiredRoutes sweeps the rest.
 * All methods share one static concurrent dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

namespace FoxServer
{
    public static class RouteCache
    {
        // Cache container
        private static ConcurrentDictionary<string, RouteCacheItem> _cache;

        // Cache duration in minutes
        private const int CACHE_DURATION_MINUTES = 30;

        private static object _lock;

        // Static constructor to initialize the cache
        static RouteCache()
        {
            _lock = new object();
            _cache = new ConcurrentDictionary<string, RouteCacheItem>();
        }

        /// <summary>
        /// Returns null on a miss or when the entry has expired; an entry whose expiry equals the
        /// current time still counts as live.
        /// </summary>
        public static RouteCacheItem GetRoute(Server server, string httpMethod, string url)
        {
            string cacheKey = GenerateCacheKey(server.Host, server.Port, httpMethod, url);
            RouteCacheItem cachedItem;

            // Try to get the route from cache
            if (_cache.TryGetValue(cacheKey, out cachedItem))
            {
                // Check if the cache item has expired
                if (DateTime.Now <= cachedItem.ExpirationTime)
                {
                    // Renew the expiration time
                    cachedItem.Renew(CACHE_DURATION_MINUTES);
                    return cachedItem;
                }
                else
                {
                    // Remove expired item
                    _cache.TryRemove(cacheKey, out cachedItem);
                }
            }

            return null;
        }

        public static void StoreRoute(Server server, string httpMethod, string url, RouteMatch route, Dictionary<string, string> parameters)
        {
            string cacheKey = GenerateCacheKey(server.Host, server.Port, httpMethod, url);
            RouteCacheItem cacheItem = new RouteCacheItem(route, parameters, CACHE_DURATION_MINUTES);

            // An existing entry for the key is replaced by a fresh item rather than renewed, so
            // the new route data and a full 30-minute lifetime take its place.
            _cache.AddOrUpdate(cacheKey, cacheItem, (key, existingItem) => new RouteCacheItem(route, parameters, CACHE_DURATION_MINUTES));
        }

        public static void CleanExpiredRoutes()
        {

            // The lock only keeps two sweeps apart; GetRoute and StoreRoute do not take it and
            // rely on the concurrent dictionary alone.
            lock (_lock)
            {
                List<string> keysToRemove = new List<string>();
                DateTime now = DateTime.Now;

                // Collect all expired keys
                foreach (KeyValuePair<string, RouteCacheItem> item in _cache)
                {
                    if (now > item.Value.ExpirationTime)
                    {
                        keysToRemove.Add(item.Key);
                    }
                }

                RouteCacheItem removed;

                // Remove expired items
                foreach (string key in keysToRemove)
                {
                    _cache.TryRemove(key, out removed);
                }
            }

        }

        public static void ClearCache()
        {
            _cache.Clear();
        }

        // Optional: Method to get cache statistics
        public static Dictionary<string, int> GetCacheStats()
        {
            Dictionary<string, int> stats = new Dictionary<string, int>();

            stats.Add("TotalItems", _cache.Count);

            // Check expired items
            DateTime now = DateTime.Now;
            int expiredCount = 0;

            foreach (RouteCacheItem item in _cache.Values)
            {
                if (now > item.ExpirationTime)
                {
                    expiredCount++;
                }
            }

            stats.Add("ExpiredItems", expiredCount);
            // ActiveItems is derived rather than counted, so with 10 entries of which 3 are past
            // expiry it reports 7.
            stats.Add("ActiveItems", _cache.Count - expiredCount);

            return stats;
        }

        // Método auxiliar para gerar uma chave única
        private static string GenerateCacheKey(string host, int port, string httpMethod, string url)
        {
            // For host "localhost", port 8080, method "GET" and URL "/api/users" the key is
            // "localhost:8080:GET:/api/users"; the same URL under another method or port gets its
            // own entry.
            return $"{host}:{port}:{httpMethod}:{url}";
        }
    }

    /// <summary>
    /// A cached route match with its route parameters and sliding expiry.
    /// </summary>
    public class RouteCacheItem
    {
        public RouteMatch Route { get; private set; }
        public Dictionary<string, string> Parameters { get; private set; }
        public DateTime ExpirationTime { get; private set; }

        /// <summary>
        /// Expiry is set at construction, so a stored item lives 30 minutes unless a hit renews it.
        /// </summary>
        public RouteCacheItem(RouteMatch route, Dictionary<string, string> parameters, int minutes)
        {
            this.Route = route;
            this.Parameters = parameters;
            this.Renew(minutes);
        }

        /// <summary>
        /// Resets expiry to now plus the given minutes instead of adding to the old value: renewed
        /// at 10:05 with 30, it expires at 10:35.
        /// </summary>
        public void Renew(int minutes)
        {
            this.ExpirationTime = DateTime.Now.AddMinutes(minutes);
        }
    }
}
