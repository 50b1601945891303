/*
 * Keeps decoded artwork bitmaps in memory, keyed by file path and bounded by an estimated byte
 * budget, evicting the least recently used entry first. GetAsync checks the dictionary under the
 * lock. On a miss it loads through ArtLoader outside the lock, hands the caller a clone and passes
 * the loaded bitmap to Add, which evicts from the tail of the recency list until the new item
 * fits. The dictionary, the list and the running size are shared state changed only under _lock.
 * Cached bitmaps belong to the cache and are disposed on eviction or Clear, while every bitmap
 * returned is a separate clone the caller owns.
 */
using IV_Play.Classes;
using IV_Play.Data.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace IV_Play
{
    /// <summary>
    /// Manages a cache of game artwork as System.Drawing.Bitmap objects using an LRU eviction strategy.
    /// </summary>
    public class ArtCache : IDisposable
    {
        /// <summary>
        /// Maps each file path to its node in _lruList, so a hit can move the node to the front
        /// without searching the list.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<CacheItem>> _cache =
            new Dictionary<string, LinkedListNode<CacheItem>>();

        /// <summary>
        /// Ordered most recently used first; the last node is the next one EvictLast removes.
        /// </summary>
        private readonly LinkedList<CacheItem> _lruList = new LinkedList<CacheItem>();
        private readonly object _lock = new object();
        private readonly long _capacity;
        /// <summary>
        /// Sum of the Size estimates of the cached items, in bytes; Add raises it, and EvictLast
        /// and Clear lower it.
        /// </summary>
        private long _currentSize;
        private ArtLoader _artLoader;

        public ArtCache(int capacityInMB)
        {
            // Budget in bytes; the long multipliers keep large values from overflowing int, so 100
            // MB gives 104,857,600.
            _capacity = capacityInMB * 1024L * 1024L;
            _artLoader = new ArtLoader();
        }

        /// <summary>
        /// Logic simplified as art is only possible for valid games mode
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="game"></param>
        /// <returns></returns>
        public async Task<Bitmap> GetAsync(string? filePath, Game? game)
        {
            if (string.IsNullOrEmpty(filePath) || _artLoader == null)
            {
                return null;
            }

            // Only the lookup is locked. The load below runs without the lock, so two callers
            // missing on the same path can both load it, and Add keeps the first one.
            lock (_lock)
            {
                if (_cache.TryGetValue(filePath, out var node))
                {
                    // Moving a hit to the front keeps it away from eviction.
                    _lruList.Remove(node);
                    _lruList.AddFirst(node);
                    // Return a clone of the cached bitmap to the caller
                    return (Bitmap)node.Value.Bitmap.Clone();
                }
            }

            // Simple retry for GDI+ errors
            int retries = 2;
            // Only the GDI+ 'Parameter is not valid' ArgumentException is retried. With two tries,
            // the first failure waits 50 ms and tries again, and the second is logged, after which
            // the loop ends and null is returned.
            for (int i = 0; i < retries; i++)
            {
                try
                {
                    var gdiBitmap = await _artLoader.LoadArtAsync(filePath);
                    if (gdiBitmap != null)
                    {
                        if (i > 0)
                        {
                            Logger.LogDebug($"[ArtCache] Successfully loaded {filePath} on attempt #{i + 1}.");
                        }
                        // Clone before adding, as Add may dispose the bitmap
                        var result = (Bitmap)gdiBitmap.Clone();
                        Add(filePath, gdiBitmap);
                        return result;
                    }
                    Logger.WriteToLog("[ArtCache] LoadArtAsync returned null for " + filePath + ".");
                    return null;
                }
                catch (ArgumentException ex) when (ex.Message.Contains("Parameter is not valid"))
                {
                    if (i < retries - 1)
                    {
                        Logger.LogDebug($"[ArtCache] GDI+ 'Parameter is not valid' error for {filePath}. This is often a timing issue under high I/O. Retrying ({i + 2}/{retries}).");
                        await Task.Delay(50); // brief delay before retrying
                    }
                    else
                    {
                        Logger.WriteToLog($"[ArtCache] GDI+ error persisted for {filePath} after {retries} attempts. The file may be corrupt or locked. Error: {ex.Message}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("[ArtCache] Failed to load art for " + filePath + ": " + ex.Message);
                    return null; // Break on other exceptions
                }
            }
            return null;
        }

        private void Add(string filePath, Bitmap gdiBitmap)
        {
            // Estimates memory as four bytes per pixel whatever the pixel format, so a 640x480
            // image counts as 1,228,800 bytes.
            long newItemSize = (long)gdiBitmap.Width * gdiBitmap.Height * 4;

            lock (_lock)
            {
                // Check if another thread already added this while we were loading
                if (_cache.ContainsKey(filePath))
                {
                    gdiBitmap.Dispose(); // Another thread beat us to it, discard this one.
                    return;
                }

                // Evicts from the tail until the new item fits or the list is empty.
                while (_currentSize + newItemSize > _capacity && _lruList.Count > 0)
                {
                    EvictLast();
                }

                // An item larger than the whole budget is disposed instead of cached. The caller
                // still has its clone, and entries evicted by the loop above stay evicted.
                if (newItemSize <= _capacity)
                {
                    var newNode = new LinkedListNode<CacheItem>(new CacheItem
                    {
                        FilePath = filePath,
                        Bitmap = gdiBitmap,
                        Size = newItemSize
                    });

                    _lruList.AddFirst(newNode);
                    _cache.Add(filePath, newNode);
                    _currentSize += newItemSize;
                }
                else
                {
                    gdiBitmap.Dispose();
                }
            }
        }

        /// <summary>
        /// Removes the least recently used entry from both collections, subtracts its size and
        /// disposes its bitmap; its only caller, Add, already holds _lock.
        /// </summary>
        private void EvictLast()
        {
            var last = _lruList.Last;
            if (last != null)
            {
                _lruList.RemoveLast();
                _cache.Remove(last.Value.FilePath);
                _currentSize -= last.Value.Size;
                last.Value.Bitmap.Dispose();
            }
        }

        /// <summary>
        /// Disposes every cached bitmap and resets both collections and the size under the lock;
        /// clones already returned are separate objects and are not disposed here.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                foreach (var item in _lruList) item.Bitmap?.Dispose();
                _lruList.Clear();
                _cache.Clear();
                _currentSize = 0;
            }
        }

        public void Dispose()
        {
            // Releases every cached bitmap first, then the loader.
            Clear();
            _artLoader?.Dispose();
        }

        /// <summary>
        /// One cache entry. FilePath is kept so that eviction from the list tail can also remove
        /// the dictionary entry, and Size is the estimate added to _currentSize.
        /// </summary>
        private class CacheItem
        {
            public string FilePath { get; set; }
            public Bitmap Bitmap { get; set; }
            public long Size { get; set; }
        }
    }
}
