/*
 * Keeps file contents in memory keyed by lower-cased path, with a 30-minute sliding expiry and a
 * running byte total capped at 100 MB by default. StoreFile records the file's last write time
 * and, under _lock, evicts least recently accessed entries when the new bytes would pass the cap.
 * GetFile returns an entry only while it is unexpired and the file on disk still exists and is not
 * newer, renewing it; otherwise it drops the entry and returns null so the caller reloads. Each
 * path that adds or removes entries adjusts or resets _currentCacheSize, which must match the
 * summed Content lengths.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace FoxServer
{
    public class StaticFile
    {
        public string FilePath { get; set; }
        public string Extension { get; set; }
        public long ContentLength64 { get; set; }
        public string ContentType { get; set; }
        public byte[] Content { get; set; }
    }
    public static class StaticFileCache
    {
        private static ConcurrentDictionary<string, StaticFileCacheItem> _cache;
        private const int CACHE_DURATION_MINUTES = 30;
        private static object _lock = new object();
        /// <summary>
        /// Cap in bytes: 100 × 1024 × 1024 = 104,857,600. StoreFile skips any file over a tenth of
        /// it, 10,485,760 bytes by default.
        /// </summary>
        private static int _maxCacheSize = 100 * 1024 * 1024;
        /// <summary>
        /// Sum of the Content lengths of all entries; changed with Interlocked outside the lock and
        /// reset in ClearCache.
        /// </summary>
        private static int _currentCacheSize = 0;

        static StaticFileCache()
        {
            _cache = new ConcurrentDictionary<string, StaticFileCacheItem>();
        }

        public static StaticFileCacheItem GetFile(string filePath)
        {
            string cacheKey = GenerateCacheKey(filePath);

            if (_cache.TryGetValue(cacheKey, out StaticFileCacheItem cachedItem))
            {
                if (DateTime.Now <= cachedItem.ExpirationTime)
                {
                    // A deleted file reports a very old LastWriteTime, so it must also still exist
                    // to count as a hit.
                    FileInfo fi = new FileInfo(filePath);
                    if (fi.Exists && fi.LastWriteTime <= cachedItem.LastModified)
                    {
                        cachedItem.Renew(CACHE_DURATION_MINUTES);
                        return cachedItem;
                    }
                }

                // Reached for expired, deleted or rewritten files. If another thread removed the
                // key first, TryRemove sets cachedItem to null, so the size is not reduced twice.
                _cache.TryRemove(cacheKey, out cachedItem);
                if (cachedItem != null)
                {
                    System.Threading.Interlocked.Add(ref _currentCacheSize, -cachedItem.Content.Length);
                }
            }

            return null;
        }

        public static void StoreFile(string filePath, byte[] content, string contentType)
        {
            string cacheKey = GenerateCacheKey(filePath);
            // LastWriteTime is captured here, so a later write to the file makes GetFile treat the
            // entry as stale.
            FileInfo fi = new FileInfo(filePath);

            if (content.Length > _maxCacheSize / 10)
            {
                return;
            }

            var cacheItem = new StaticFileCacheItem(
                content,
                contentType,
                CACHE_DURATION_MINUTES,
                fi.LastWriteTime);

            lock (_lock)
            {
                // Eviction and the add share the lock, so two stores cannot both pass this check
                // against the same total.
                if (_currentCacheSize + content.Length > _maxCacheSize)
                {
                    CleanOldestItems(content.Length);
                }

                // Replacing a key first subtracts the old entry's length; the new length is then
                // added once below, whether the key was new or replaced.
                _cache.AddOrUpdate(cacheKey, cacheItem, (key, existingItem) => {
                    System.Threading.Interlocked.Add(ref _currentCacheSize, -existingItem.Content.Length);
                    return cacheItem;
                });

                System.Threading.Interlocked.Add(ref _currentCacheSize, content.Length);
            }
        }

        public static void CleanExpiredFiles()
        {
            lock (_lock)
            {
                var expiredKeys = new List<string>();
                var now = DateTime.Now;

                foreach (var item in _cache)
                {
                    if (now > item.Value.ExpirationTime)
                    {
                        expiredKeys.Add(item.Key);
                    }
                }

                // Only what TryRemove actually took is subtracted, so an entry GetFile dropped
                // meanwhile is not counted twice.
                foreach (var key in expiredKeys)
                {
                    if (_cache.TryRemove(key, out var removedItem))
                    {
                        System.Threading.Interlocked.Add(ref _currentCacheSize, -removedItem.Content.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Runs under StoreFile's lock. Takes the least recently accessed quarter by integer
        /// division: 10 entries give 2, 3 entries give none. It stops as soon as the new item fits,
        /// e.g. needing 1 MB with a 100 MB cap and 99.5 MB used, it stops after removals free at
        /// least 0.5 MB.
        /// </summary>
        private static void CleanOldestItems(int requiredSpace)
        {
            var oldestItems = _cache.OrderBy(entry => entry.Value.LastAccessed).Take(_cache.Count / 4).ToList();

            foreach (var item in oldestItems)
            {
                if (_cache.TryRemove(item.Key, out var removedItem))
                {
                    System.Threading.Interlocked.Add(ref _currentCacheSize, -removedItem.Content.Length);
                }

                if (_currentCacheSize + requiredSpace <= _maxCacheSize)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Takes the same lock as StoreFile, so the size stays in step with the contents.
        /// </summary>
        public static void ClearCache()
        {
            lock (_lock)
            {
                _cache.Clear();
                _currentCacheSize = 0;
            }
        }

        public static Dictionary<string, object> GetCacheStats()
        {
            var stats = new Dictionary<string, object>();

            stats.Add("TotalItems", _cache.Count);
            stats.Add("CurrentSize", _currentCacheSize);
            stats.Add("MaxSize", _maxCacheSize);
            // Used bytes over the cap as a percentage, rounded to two decimals: 52,428,800 of
            // 104,857,600 gives 50.
            stats.Add("UsagePercentage", Math.Round((double)_currentCacheSize / _maxCacheSize * 100, 2));

            var contentTypeStats = new Dictionary<string, int>();
            foreach (var item in _cache.Values)
            {
                // Entries stored with a null content type are counted under "unknown".
                string ct = item.ContentType ?? "unknown";
                if (!contentTypeStats.ContainsKey(ct))
                {
                    contentTypeStats.Add(ct, 0);
                }
                contentTypeStats[ct]++;
            }

            stats.Add("ContentTypeBreakdown", contentTypeStats);

            return stats;
        }

        public static void SetMaxCacheSize(int maxSizeInMB)
        {
            // Takes megabytes; only later checks see the new cap, and entries already stored stay
            // even if the total now exceeds it.
            _maxCacheSize = maxSizeInMB * 1024 * 1024;
        }

        private static string GenerateCacheKey(string filePath)
        {
            // Lower-casing makes paths that differ only in letter case share one entry.
            return filePath.ToLower();
        }
    }

    public class StaticFileCacheItem
    {
        public byte[] Content { get; set; }
        public string ContentType { get; set; }
        public DateTime ExpirationTime { get; set; }
        public DateTime LastAccessed { get; set; }
        public DateTime LastModified { get; set; }

        public StaticFileCacheItem(byte[] content, string contentType, int expirationMinutes, DateTime lastModified)
        {
            this.Content = content;
            this.ContentType = contentType;
            this.ExpirationTime = DateTime.Now.AddMinutes(expirationMinutes);
            this.LastAccessed = DateTime.Now;
            this.LastModified = lastModified;
        }

        /// <summary>
        /// Slides the expiry forward and updates the access time that CleanOldestItems orders by.
        /// </summary>
        public void Renew(int expirationMinutes = 30)
        {
            this.ExpirationTime = DateTime.Now.AddMinutes(expirationMinutes);
            this.LastAccessed = DateTime.Now;
        }
    }
}
