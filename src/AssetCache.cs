/*
 * Builds, persists and reloads a single icon atlas: one bitmap holding the icons, plus a map from
 * lower-case icon names to their rectangles inside it. The constructor draws a small atlas of the
 * three default icons so that lookups work before anything else runs. On a warm start
 * LoadFromCacheAsync compares a stored CRC32 fingerprint of the MAME executable and the icon
 * assets, then reads the raw pixel file and the JSON map. When that returns null,
 * BuildAndSaveAsync decodes, de-duplicates and resizes the icons in parallel, packs them into
 * rows, and writes the pixel file, map and fingerprint for the next start. GetIconRect is the read
 * path for drawing.
 */
using IV_Play.Classes;
using IV_Play.Data.Models;
using IV_Play.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace IV_Play
{
    /// <summary>
    /// Manages all game assets, including icons and background art vendors.
    /// Builds an icon atlas in memory for high performance rendering.
    /// </summary>
    public class AssetCache : IDisposable
    {
        /// <summary>
        /// Keys are lower-case names with forward slashes and no extension, plus the three default_
        /// keys; names whose files have identical bytes share their original's rectangle.
        /// </summary>
        private readonly Dictionary<string, Rectangle> _iconMap = new Dictionary<string, Rectangle>();
        /// <summary>
        /// Owned here; each build or cache load replaces it, and Dispose releases it.
        /// </summary>
        private Bitmap _iconAtlas;
        /// <summary>
        /// Milliseconds taken by the last BuildAndSaveAsync run, build and save together; a cache
        /// load does not set it.
        /// </summary>
        public long InitTimeMs { get; private set; }

        public Bitmap IconAtlasBitmap => _iconAtlas;
        public Rectangle DefaultParentIconRect { get; private set; }
        public Rectangle DefaultCloneIconRect { get; private set; }
        public Rectangle DefaultNonWorkingIconRect { get; private set; }

        /// <summary>
        /// The pixel file sits next to the configured image path with a .bin extension; Invalidate
        /// computes the same path itself because it is static.
        /// </summary>
        private string RawAtlasPath => Path.ChangeExtension(SettingsManager.IconAtlasImagePath, ".bin");

        public AssetCache()
        {
            BuildDefaultIconAtlas();
        }

        /// <summary>
        /// Three 64x64 icons side by side give a 192x64 atlas, with the icons at x = 0, 64 and 128.
        /// </summary>
        private void BuildDefaultIconAtlas()
        {
            _iconMap.Clear();

            // Clear the existing atlas if it exists before rebuilding
            _iconAtlas?.Dispose();

            int iconSize = 64;
            _iconAtlas = new Bitmap(iconSize * 3, iconSize, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(_iconAtlas))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                using (var defaultParentBmp = Resources.default_parent.ToBitmap())
                    g.DrawImage(defaultParentBmp, 0, 0, iconSize, iconSize);
                DefaultParentIconRect = new Rectangle(0, 0, iconSize, iconSize);
                _iconMap["default_parent"] = DefaultParentIconRect;

                using (var defaultCloneBmp = Resources.default_clone.ToBitmap())
                    g.DrawImage(defaultCloneBmp, iconSize, 0, iconSize, iconSize);
                DefaultCloneIconRect = new Rectangle(iconSize, 0, iconSize, iconSize);
                _iconMap["default_clone"] = DefaultCloneIconRect;

                using (var defaultNonWorkingBmp = Resources.default_nonworking.ToBitmap())
                    g.DrawImage(defaultNonWorkingBmp, iconSize * 2, 0, iconSize, iconSize);
                DefaultNonWorkingIconRect = new Rectangle(iconSize * 2, 0, iconSize, iconSize);
                _iconMap["default_nonworking"] = DefaultNonWorkingIconRect;
            }
        }

        /// <summary>
        /// Loads only the icon atlas from cache on warm starts to minimize startup time.
        /// </summary>
        public async Task<Bitmap> LoadFromCacheAsync()
        {
            // Validation hashes the asset listing and the executable, so it runs off the calling
            // thread.
            var cacheValid = await Task.Run(() => IsCacheValid(SettingsManager.icons_directory));

            if (cacheValid)
            {
                Logger.LogDebug("[AssetCache] Cache is valid. Loading from disk (RAW) for warm start.");
                await Task.Run(() => LoadAtlasFromCache());
                return _iconAtlas; // Return the loaded atlas
            }

            Logger.WriteToLog("[AssetCache] Cache is invalid or missing during warm start. Full atlas will not be loaded.");
            return null; // Indicate that asset build is required
        }

        /// <summary>
        /// Runs the build and the save on a pool thread, and progress may be null. The returned
        /// atlas is the field itself, so it stays owned by this cache.
        /// </summary>
        public async Task<Bitmap> BuildAndSaveAsync(IProgress<string> progress, float dpiScale, List<Machine> machines)
        {
            var sw = Stopwatch.StartNew();
            Logger.WriteToLog("[AssetCache] Starting atlas build process...");

            await Task.Run(() =>
            {
                progress?.Report("Building Icon Atlas...");
                BuildIconAtlas(SettingsManager.icons_directory, dpiScale, machines);

                progress?.Report("Saving atlas to disk...");
                SaveAtlasToCache(SettingsManager.icons_directory);
            });

            sw.Stop();
            InitTimeMs = sw.ElapsedMilliseconds;
            Logger.WriteToLog($"[AssetCache] Atlas build complete in {InitTimeMs}ms.");

            return _iconAtlas;
        }

        /// <summary>
        /// Valid only when the pixel, map and hash files all exist, an icon source exists either as
        /// an 'icons' archive or as iconDirectory, and the stored fingerprint equals a fresh one;
        /// any read or hashing error counts as invalid.
        /// </summary>
        public bool IsCacheValid(string iconDirectory)
        {
            if (!File.Exists(RawAtlasPath) || !File.Exists(SettingsManager.IconAtlasMapPath) || !File.Exists(SettingsManager.IconAtlasHashPath))
            {
                Logger.LogDebug("[AssetCache] Cache invalid: One or more cache files are missing.");
                return false;
            }

            if (!ArchiveProvider.Instance.ArchiveExists("icons") && !Directory.Exists(iconDirectory))
            {
                Logger.WriteToLog("[AssetCache] Cache invalid: Icon directory does not exist at '" + iconDirectory + "'.");
                return false;
            }

            try
            {
                var cachedHash = File.ReadAllText(SettingsManager.IconAtlasHashPath);
                var currentHash = GenerateDirectoryHash(iconDirectory);

                if (cachedHash == currentHash)
                {
                    return true; // Cache is valid
                }

                Logger.WriteToLog($"[AssetCache] Hashes do NOT match. Cache is stale.");
                return false;
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("[AssetCache] Error validating cache hash: " + ex.Message + ". Rebuilding.");
                return false;
            }
        }

        /// <summary>
        /// The fingerprint text is one line for the MAME executable, when it can be fingerprinted,
        /// then one 'name:ticks' line per icon asset in sorted order, so the listing order does not
        /// change the result; a missing timestamp counts as 0. The text is hashed with Crc32 and
        /// returned as lower-case hex without dashes.
        /// </summary>
        private string GenerateDirectoryHash(string directory)
        {
            var sb = new StringBuilder();

            // Fingerprint the main MAME executable to invalidate on binary changes
            var mameFingerprint = SettingsManager.FingerprintMame(SettingsManager.MAME_EXE);
            if (mameFingerprint != null)
            {
                sb.AppendLine($"mame:{mameFingerprint.Path}|{mameFingerprint.Size}|{mameFingerprint.LastWriteUtcTicks}|{mameFingerprint.Sha1}");
            }

            // Fingerprint all assets to invalidate on content changes
            var filesInOrder = ArchiveProvider.Instance.EnumerateAssets("icons")
                                .OrderBy(f => f);

            foreach (var file in filesInOrder)
            {
                sb.AppendLine($"{file}:{ArchiveProvider.Instance.GetAssetLastWriteTime("icons", file)?.Ticks ?? 0}");
            }

            using (var crc32 = new Crc32())
            {
                var hash = crc32.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Pixel file layout: width and height as two Int32 values, then the rows exactly as
        /// LockBits exposes them, height times stride bytes. Loading copies everything after the
        /// header straight into the locked buffer.
        /// </summary>
        private unsafe void LoadAtlasFromCache()
        {
            try
            {
                // Load atlas image using RAW format
                Logger.LogDebug("[AssetCache] Loading atlas image (RAW) from " + RawAtlasPath);
                _iconAtlas?.Dispose();
                using (var fstream = new FileStream(RawAtlasPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var br = new BinaryReader(fstream))
                {
                    int width = br.ReadInt32();
                    int height = br.ReadInt32();

                    // Uses the same 32bpp premultiplied format as the save, so the stride matches
                    // at width times four bytes; a 192x64 atlas reads 49,152 pixel bytes after the
                    // 8-byte header.
                    _iconAtlas = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

                    // Read directly from FileStream into Bitmap memory
                    var bmpData = _iconAtlas.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, _iconAtlas.PixelFormat);
                    try
                    {
                        // The stream's length and capacity are both the buffer size, so a file
                        // holding more bytes than the buffer makes the copy throw instead of
                        // writing past it.
                        using var destStream = new System.IO.UnmanagedMemoryStream((byte*)bmpData.Scan0.ToPointer(), (long)height * bmpData.Stride, (long)height * bmpData.Stride, FileAccess.Write);
                        fstream.CopyTo(destStream);
                        // A truncated file leaves part of the bitmap unfilled; that is a failed
                        // load, not a half-loaded atlas.
                        if (destStream.Position < destStream.Length) throw new EndOfStreamException("The atlas pixel file is truncated.");
                    }
                    finally
                    {
                        _iconAtlas.UnlockBits(bmpData);
                    }
                }

                // Load icon map
                Logger.LogDebug($"[AssetCache] Loading icon map from " + SettingsManager.IconAtlasMapPath);
                var json = File.ReadAllText(SettingsManager.IconAtlasMapPath);
                // A map that deserializes to null, or one missing a default_ key below, throws and
                // lands in the catch just as a bad pixel file does.
                var loadedMap = JsonSerializer.Deserialize<Dictionary<string, Rectangle>>(json);
                _iconMap.Clear();
                foreach (var kvp in loadedMap)
                {
                    _iconMap.Add(kvp.Key, kvp.Value);
                }
                Logger.LogDebug($"[AssetCache] Successfully loaded {_iconMap.Count} icon map entries from cache.");

                DefaultParentIconRect = _iconMap["default_parent"];
                DefaultCloneIconRect = _iconMap["default_clone"];
                DefaultNonWorkingIconRect = _iconMap["default_nonworking"];
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error loading atlas from cache, rebuilding. Error: " + ex.Message);
                // Deletes the files and drops the atlas, so LoadFromCacheAsync returns null and the
                // caller rebuilds. _iconMap is left as is; the rebuild sets it again.
                Invalidate();
                _iconAtlas?.Dispose();
                _iconAtlas = null;
            }
        }

        private unsafe void SaveAtlasToCache(string iconDirectory)
        {
            // Nothing is written for a missing atlas or an empty map, so the cache files already
            // on disk stay as they are.
            if (_iconAtlas == null || _iconMap.Count == 0)
            {
                Logger.WriteToLog("[AssetCache] Atlas or map is empty, skipping cache save.");
                return;
            }

            try
            {
                // Save atlas image using RAW format
                Logger.LogDebug("[AssetCache] Saving new atlas cache (RAW) to " + RawAtlasPath);
                // Write directly from Bitmap memory to FileStream
                using (var fstream = new FileStream(RawAtlasPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var bw = new BinaryWriter(fstream))
                {
                    bw.Write(_iconAtlas.Width);
                    bw.Write(_iconAtlas.Height);
                    bw.Flush(); // Ensure header is written before raw data block

                    var bmpData = _iconAtlas.LockBits(new Rectangle(0, 0, _iconAtlas.Width, _iconAtlas.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, _iconAtlas.PixelFormat);
                    try
                    {
                        // Copies height times stride bytes, the exact block LoadAtlasFromCache
                        // expects after the header.
                        using var srcStream = new System.IO.UnmanagedMemoryStream((byte*)bmpData.Scan0.ToPointer(), (long)_iconAtlas.Height * bmpData.Stride);
                        srcStream.CopyTo(fstream);
                    }
                    finally
                    {
                        _iconAtlas.UnlockBits(bmpData);
                    }
                }

                // Save icon map
                var json = JsonSerializer.Serialize(_iconMap, new JsonSerializerOptions { WriteIndented = false });
                File.WriteAllText(SettingsManager.IconAtlasMapPath, json);

                // Save hash
                var currentHash = GenerateDirectoryHash(iconDirectory);
                File.WriteAllText(SettingsManager.IconAtlasHashPath, currentHash);

                Logger.LogDebug($"[AssetCache] Successfully saved asset cache.");
            }
            catch (Exception ex)
            {
                // Save failures are logged and swallowed; the in-memory atlas is still returned
                // and used.
                Logger.WriteToLog("Error saving atlas to cache. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the raw pixel file, the image-path file, the map and the hash, each only if
        /// present; an exception is logged and skips whichever deletes remain.
        /// </summary>
        public static void Invalidate()
        {
            try
            {
                var rawPath = Path.ChangeExtension(SettingsManager.IconAtlasImagePath, ".bin");

                if (File.Exists(rawPath))
                    File.Delete(rawPath);
                if (File.Exists(SettingsManager.IconAtlasImagePath))
                    File.Delete(SettingsManager.IconAtlasImagePath);
                if (File.Exists(SettingsManager.IconAtlasMapPath))
                    File.Delete(SettingsManager.IconAtlasMapPath);
                if (File.Exists(SettingsManager.IconAtlasHashPath))
                    File.Delete(SettingsManager.IconAtlasHashPath);
                Logger.WriteToLog("[AssetCache] Asset cache invalidated.");
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("[AssetCache] Failed to invalidate asset cache: " + ex.Message);
            }
        }

        /// <summary>
        /// High-performance atlas builder that bypasses Physical IO.
        /// Implements hash-based de-duplication and thread-limiting for P-Core affinity.
        /// </summary>
        /// <param name="iconDirectory"></param>
        /// <param name="dpiScale"></param>
        /// <param name="machines"></param>
        private void BuildIconAtlas(string iconDirectory, float dpiScale, List<Machine> machines)
        {
            // Runs in five steps: seed the three defaults, filter asset names against known
            // machines, decode and de-duplicate in parallel, pack the icons into rows and draw
            // them, then point duplicate names at their originals' rectangles. Only uniqueImages
            // holds decoded pixels, and each bitmap is disposed as soon as it is drawn.
            var sw = Stopwatch.StartNew();
            var swLocal = Stopwatch.StartNew();

            // This is the only data structure that holds pixel memory
            var uniqueImages = new ConcurrentDictionary<string, Bitmap>();

            // This maps Hashes to the "Primary Name" we are keeping
            var hashToNameMap = new ConcurrentDictionary<string, string>();

            // This maps "Clone Name" -> "Parent Name" (Just strings, low memory)
            var duplicateMap = new ConcurrentDictionary<string, string>();

            Logger.LogDebug("[IconTrace] Building icon atlas with de-duplication. Scanning assets for 'icons'...");

            // 1. Pre-load defaults
            uniqueImages.TryAdd("default_parent", Resources.default_parent.ToBitmap());
            // Placeholder entries; the draw step overwrites them with real rectangles.
            _iconMap["default_parent"] = default;
            uniqueImages.TryAdd("default_clone", Resources.default_clone.ToBitmap());
            _iconMap["default_clone"] = default;
            uniqueImages.TryAdd("default_nonworking", Resources.default_nonworking.ToBitmap());
            _iconMap["default_nonworking"] = default;

            // 2. High-Performance Filtering: Only scan icons for machines we actually know about
            var validMachineNames = new HashSet<string>(machines.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);

            // Add referenced names to the whitelist so we load their parents/originals
            foreach (var m in machines.Where(m => !string.IsNullOrEmpty(m.CloneOf)))
                validMachineNames.Add(m.CloneOf);
            foreach (var m in machines.Where(m => !string.IsNullOrEmpty(m.RomOf)))
                validMachineNames.Add(m.RomOf);

            // Capping thread count to lower than the total core count ensures P-Core affinity.
            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(12, Environment.ProcessorCount / 2)) };
            Logger.LogDebug($"[IconTrace] Capping asset builder to {options.MaxDegreeOfParallelism} worker threads to target P-Cores.");

            var iconFiles = ArchiveProvider.Instance.EnumerateAssets("icons")
                .Where(file =>
                {
                    // Only .ico files pass. A top-level file such as 'pacman.ico' is kept when its
                    // file name is a known name, and a nested one such as 'pacman/icon.ico' is
                    // judged by its first directory component.
                    if (!file.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                        return false;

                    // Check directory-based {machine}/icon.ico structure
                    var directory = Path.GetDirectoryName(file);
                    var fileName = Path.GetFileNameWithoutExtension(file);

                    if (string.IsNullOrEmpty(directory))
                        return validMachineNames.Contains(fileName);

                    // Extract the machine name from the first directory component
                    var machineDir = directory.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)[0];
                    return validMachineNames.Contains(machineDir);
                }).ToArray();

            swLocal.Stop();
            Logger.LogDebug($"[IconTrace] Found {iconFiles.Length} relevant icon files in {swLocal.ElapsedMilliseconds}ms.");
            swLocal.Restart();

            // This target scales with the selected user UI size to avoid upscaling blurriness.
            // We scale the base 64x64 by the DPI factor.
            int uniformIconSize = (int)Math.Round(64 * dpiScale);

            // --- Step 3: Process Images & Build Hash Map in Parallel ---
            System.Threading.Tasks.Parallel.ForEach(iconFiles, options, file =>
            {
                // Normalize key to lowercase and use forward slashes to match asset entry naming
                var name = file.Substring(0, file.Length - Path.GetExtension(file).Length).Replace('\\', '/').ToLowerInvariant();

                // Keys drop the extension, use forward slashes and are lower-cased, so
                // 'Pacman\Icon.ico' becomes 'pacman/icon', the form GetIconRect looks up.
                try
                {
                    using (var stream = ArchiveProvider.Instance.GetStream("icons", file))
                    {
                        if (stream == null)
                        {
                            Logger.LogDebug("[IconTrace] Could not get stream for '" + file + "' from provider.");
                            return;
                        }

                        // Convert to byte array for the Hashing comparison (needs full consistent data)
                        byte[] bytes = new byte[0];
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            bytes = ms.ToArray();
                        }

                        if (bytes == null || bytes.Length == 0)
                        {
                            Logger.LogDebug($"[IconTrace] Skipping '{file}' because it was empty or failed to read.");
                            return;
                        }

                        // BYTE HASHING
                        // Use a SHA-256 hex string hash of the raw file bytes; a 32-bit checksum
                        // would let two different icons pass for duplicates.
                        using (var sha256 = System.Security.Cryptography.SHA256.Create())
                        {
                            var hash = sha256.ComputeHash(bytes);
                            var hashStr = BitConverter.ToString(hash).Replace("-", "");

                            // The first file to register a hash becomes the original. A later file
                            // with identical bytes is only recorded as a name-to-name alias and is
                            // never decoded, and which of two identical files wins depends on
                            // thread timing.
                            if (hashToNameMap.TryGetValue(hashStr, out var originalName))
                            {
                                duplicateMap.TryAdd(name, originalName);
                            }
                            else
                            {
                                // We construct the actual image only when we confirm it's a unique primary entry
                                using (var ms = new MemoryStream(bytes))
                                using (var img = Image.FromStream(ms))
                                using (var originalBmp = new Bitmap(img))
                                {
                                    Bitmap iconToAdd;

                                    if (originalBmp.Width == uniformIconSize && originalBmp.Height == uniformIconSize)
                                    {
                                        iconToAdd = new Bitmap(originalBmp);
                                    }
                                    else
                                    {
                                        iconToAdd = ImageResizer.Resize(originalBmp, uniformIconSize, uniformIconSize);
                                    }

                                    // When two files normalize to the same key, the first bitmap
                                    // is kept and the other is disposed. The hash is registered
                                    // only after the image is stored, so each alias points at a
                                    // name that is present in uniqueImages.
                                    if (uniqueImages.TryAdd(name, iconToAdd))
                                    {
                                        hashToNameMap.TryAdd(hashStr, name);
                                    }
                                    else
                                    {
                                        iconToAdd.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A corrupt or unreadable icon is logged and skipped; it gets no rectangle,
                    // and GetIconRect returns an empty rectangle for it.
                    Logger.LogDebug($"[IconTrace] Failed to process icon '{file}'. Error: {ex.Message}");
                }
            });


            swLocal.Stop();
            Logger.LogDebug($"[IconTrace] Icon Processing Complete in {swLocal.ElapsedMilliseconds}ms. Duplicates: {duplicateMap.Count}");
            swLocal.Restart();

            // --- Step 4: Calculate Atlas Layout ---
            int currentX = 0, currentY = 0, maxRowHeight = 0;
            int atlasTotalWidth = 0;

            // Sorting by name fixes the packing order, so both passes below walk the icons in the
            // same sequence.
            var sortedIcons = uniqueImages.OrderBy(kvp => kvp.Key).ToList();

            foreach (var kvp in sortedIcons)
            {
                var icon = kvp.Value;
                // The first pass only measures. A row wraps once the next icon would pass 8192
                // pixels, the atlas width is the widest row, and the height is the sum of the row
                // heights. With every icon 96 wide, 85 icons fit in 8160 pixels and the 86th
                // starts a new row.
                if (currentX + icon.Width > 8192)
                {
                    atlasTotalWidth = Math.Max(atlasTotalWidth, currentX);
                    currentX = 0;
                    currentY += maxRowHeight;
                    maxRowHeight = 0;
                }
                currentX += icon.Width;
                maxRowHeight = Math.Max(maxRowHeight, icon.Height);
            }

            atlasTotalWidth = Math.Max(atlasTotalWidth, currentX);
            int atlasTotalHeight = currentY + maxRowHeight;

            swLocal.Stop();
            Logger.LogDebug($"[IconTrace] Layout calculated in {swLocal.ElapsedMilliseconds}ms. Atlas size: {atlasTotalWidth}x{atlasTotalHeight}");
            swLocal.Restart();

            // Draw Atlas
            _iconAtlas?.Dispose();
            _iconAtlas = new Bitmap(atlasTotalWidth, atlasTotalHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(_iconAtlas))
            {
                g.Clear(System.Drawing.Color.Transparent);
                currentX = 0; currentY = 0; maxRowHeight = 0;

                foreach (var kvp in sortedIcons)
                {
                    var icon = kvp.Value;
                    // The second pass wraps against the measured width; when all icons share one
                    // width, this gives the same breaks as the first pass.
                    if (currentX + icon.Width > atlasTotalWidth)
                    {
                        currentX = 0;
                        currentY += maxRowHeight;
                        maxRowHeight = 0;
                    }

                    g.DrawImage(icon, currentX, currentY);
                    // Records each icon's rectangle under its key, overwriting the default
                    // placeholders.
                    _iconMap[kvp.Key] = new Rectangle(currentX, currentY, icon.Width, icon.Height);
                    currentX += icon.Width;
                    maxRowHeight = Math.Max(maxRowHeight, icon.Height);

                    // The pixels are now permanently stored in _iconAtlas.
                    // Dispose the individual source bitmap immediately to release heap memory.
                    icon.Dispose();
                }
            }

            swLocal.Stop();
            Logger.LogDebug($"[IconTrace] Final atlas drawn in {swLocal.ElapsedMilliseconds}ms.");
            swLocal.Restart();

            // --- Step 5: Map the Clones ---
            foreach (var mapping in duplicateMap)
            {
                // Aliases get their original's rectangle, so identical icons share one region of
                // the atlas.
                if (_iconMap.TryGetValue(mapping.Value, out var coordinates))
                {
                    _iconMap[mapping.Key] = coordinates;
                }
            }

            swLocal.Stop();
            Logger.LogDebug($"[IconTrace] Mapped {duplicateMap.Count} duplicate icons in {swLocal.ElapsedMilliseconds}ms.");

            // The defaults are read back because packing places them by sort order, not at the
            // fixed offsets of the default atlas.
            DefaultParentIconRect = _iconMap["default_parent"];
            DefaultCloneIconRect = _iconMap["default_clone"];
            DefaultNonWorkingIconRect = _iconMap["default_nonworking"];

            sw.Stop();
            Logger.LogDebug($"[IconTrace] Total BuildIconAtlas time: {sw.ElapsedMilliseconds}ms.");
        }

        /// <summary>
        /// Returns Rectangle.Empty for null or unknown names. The name is lower-cased, but its
        /// slashes are not converted, so callers pass the forward-slash form.
        /// </summary>
        public Rectangle GetIconRect(string name)
        {
            // Normalize lookup key to lowercase to match storage keys
            if (name != null && _iconMap.TryGetValue(name.ToLowerInvariant(), out var rect))
                return rect;
            return Rectangle.Empty;
        }

        public void Dispose()
        {
            _iconAtlas?.Dispose();
        }
    }
}
