/*
 * Maps art categories to their sources and serves assets from them. Initialize turns each
 * configured path into an art type and registers it: a folder as a loose-file directory, a .zip or
 * non-solid .7z as an indexed archive, and a folder's own same-named archive as a second source
 * for that type. The lookup methods check the directory first and then the archive's key map. The
 * single shared instance holds the open archives, their key maps and a lock per type. Initialize
 * must run before lookups, and calling it again or calling Dispose closes the archives and clears
 * every map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Common.SevenZip;
using SharpCompress.Readers;

namespace IV_Play.Classes
{
    public class ArchiveProvider : IDisposable
    {
        /// <summary>
        /// Lazy defers construction until Instance is first used, and in its default thread-safe
        /// mode it creates exactly one provider even if threads race for it.
        /// </summary>
        private static readonly Lazy<ArchiveProvider> _instance = new Lazy<ArchiveProvider>(() => new ArchiveProvider());
        public static ArchiveProvider Instance => _instance.Value;
        
        /// <summary>
        /// Static and shared across re-initialization: Initialize clears it, then it collects one
        /// message per failed path and per blocked solid archive.
        /// </summary>
        public static List<string> StartupWarnings { get; } = new List<string>();
        
        /// <summary>
        /// A property rather than a field, so the current debug setting is read on each LogDebug
        /// call.
        /// </summary>
        private static bool _debugMode => SettingsManager.debug_mode;

        /// <summary>
        /// Open archive per art type. Keys compare case-insensitively, so "Snap" and "snap" are one
        /// type; the first archive registered for a type stays and later ones are disposed.
        /// </summary>
        private readonly ConcurrentDictionary<string, IArchive> _openArchives = new ConcurrentDictionary<string, IArchive>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One lock object per archived art type, taken around every entry read in GetStream so
        /// reads from the same archive object never overlap.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _archiveLocks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per art type, a map from normalized entry path to archive entry, holding both the full
        /// key and the key without the art-type prefix.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, IArchiveEntry>> _archiveFileMaps = new ConcurrentDictionary<string, ConcurrentDictionary<string, IArchiveEntry>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Art type to absolute folder path for loose-file lookups; every lookup checks it before
        /// the archive map.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _directoryMaps = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Private so Instance is the only way to get a provider.
        /// </summary>
        private ArchiveProvider() { }

        public void Initialize(List<string> artPaths)
        {
            LogDebug("Initializing ArchiveProvider...");
            // Closes archives from any earlier run and empties all maps, so repeated calls rebuild
            // state from scratch instead of keeping stale entries.
            Dispose();
            StartupWarnings.Clear();

            List<string> pathsToScan = new List<string>(artPaths);

            // Ensure our internal icons_directory is always scanned
            if (!pathsToScan.Contains(SettingsManager.icons_directory, StringComparer.OrdinalIgnoreCase))
            {
                // The check is case-insensitive, so a differently cased copy of the icons
                // directory is not added twice.
                pathsToScan.Add(SettingsManager.icons_directory);
            }

            string mameDataRoot = null;
            if (SettingsManager.MameExeFound())
            {
                mameDataRoot = Path.GetDirectoryName(SettingsManager.MAME_EXE);
            }

            // Distinct removes case-only duplicates, and each path is handled inside its own try,
            // so one failure is logged and recorded and the loop moves on.
            foreach (var configPath in pathsToScan.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // Skip the "None" sentinel entirely
                    if (string.Equals(configPath, "None", StringComparison.OrdinalIgnoreCase)) continue;
                    // Skip empty entries
                    if (string.IsNullOrEmpty(configPath)) continue;

                    string fullPath = Path.GetFullPath(configPath);
                    // The art type is the last path segment: C:\art\snap gives "snap",
                    // C:\art\snap.zip gives "snap" without extension, and C:\data\history.xml
                    // keeps "history.xml" with extension.
                    string artType = new DirectoryInfo(configPath).Name;
                    
                    if (configPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || configPath.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
                    {
                        artType = Path.GetFileNameWithoutExtension(configPath);
                    }
                    else if (configPath.EndsWith(".dat", StringComparison.OrdinalIgnoreCase) || configPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        artType = Path.GetFileName(configPath);
                    }

                    // Paths whose name part comes out empty register nothing.
                    if (string.IsNullOrEmpty(artType)) continue;

                    bool isDat = configPath.EndsWith(".dat", StringComparison.OrdinalIgnoreCase) ||
                                 configPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
                    bool isArchive = configPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
                                     configPath.EndsWith(".7z",  StringComparison.OrdinalIgnoreCase);

                    // .dat, .xml, .zip and .7z paths must be existing files and anything else an
                    // existing folder; an invalid path registers nothing.
                    bool pathIsValid = isDat   ? File.Exists(fullPath)
                                     : isArchive ? File.Exists(fullPath)
                                     :             Directory.Exists(fullPath);

                    // 1. STANDARD MAME DISCOVERY
                    HashSet<string> discoveryPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (mameDataRoot != null)
                    {
                        discoveryPaths.Add(Path.Combine(mameDataRoot, artType + ".7z"));
                        discoveryPaths.Add(Path.Combine(mameDataRoot, artType + ".zip"));
                        discoveryPaths.Add(Path.Combine(mameDataRoot, "art", artType + ".7z"));
                        discoveryPaths.Add(Path.Combine(mameDataRoot, "art", artType + ".zip"));
                    }

                    // 2. PATH ISOLATION & VALIDATION
                    if (pathIsValid)
                    {
                        LogDebug($"Config path '{configPath}' is valid. Using it directly.");
                        // Baseline filenames (.dat, .xml) are treated as individual utility files and not loaded as archives.
                        if (isArchive)
                        {
                            // Path is valid: Load archives found in this UI path, ignoring MAME_EXE root
                            TryLoadArchive(artType, fullPath, configPath.EndsWith(".7z", StringComparison.OrdinalIgnoreCase));
                        }
                        else if (!isDat)
                        {
                            LogDebug($"Registering '{artType}' in Filesystem Mode.");
                            // TryAdd keeps the first folder registered for an art type, so a later
                            // path with the same last segment is not added to the directory map.
                            _directoryMaps.TryAdd(artType, fullPath);
                            
                            // Check for Child/Subset archives inside the folder
                            List<string> subsetCandidates = new List<string>();
                            // A folder may also hold an archive named after itself, e.g.
                            // C:\art\snap\snap.7z. .7z is tried before .zip, and only the first
                            // existing one is loaded as an extra source for the same art type.
                            subsetCandidates.Add(Path.Combine(fullPath, artType + ".7z"));
                            subsetCandidates.Add(Path.Combine(fullPath, artType + ".zip"));
                            
                            foreach (string candidate in subsetCandidates.Distinct(StringComparer.OrdinalIgnoreCase))
                            {
                                if (File.Exists(candidate))
                                {
                                    LogDebug($"Found SUB archive for '{artType}' at: {candidate}");
                                    TryLoadArchive(artType, candidate, candidate.EndsWith(".7z", StringComparison.OrdinalIgnoreCase));
                                    break; // subset archive found
                                }
                            }
                        }
                    }
                    else
                    {
                        LogDebug($"Config path '{configPath}' is invalid. Skipping discovery (Strict Baseline Mode).");
                    }
                }
                catch (Exception ex)
                {
                    // The message goes to the log and to StartupWarnings; anything registered for
                    // this path before the exception stays registered.
                    string warningMsg = $"Failed to initialize art path '{configPath}': {ex.Message}. It has been skipped.";
                    Logger.WriteToLog($"[ArchiveProvider] {warningMsg}");
                    StartupWarnings.Add(warningMsg);
                }
            }
            LogDebug("ArchiveProvider initialization complete.");
        }

        /// <summary>
        /// Opens the archive, rejects solid 7z files, then registers it and builds its entry map.
        /// Returns true only when this archive became the source for artType; on a false return
        /// nothing is registered.
        /// </summary>
        private bool TryLoadArchive(string artType, string archivePath, bool is7z)
        {
            IArchive archive = null;
            try
            {
                if (is7z)
                {
                    var sevenZipArchive = SevenZipArchive.Open(archivePath);
                    // Solid 7z archives are refused: the archive is disposed, a warning is
                    // recorded, and this file adds no archive source for the type.
                    if (sevenZipArchive.IsSolid)
                    {
                        string solidWarning = $"Blocked Solid Archive: {Path.GetFileName(archivePath)} was skipped. Solid archives are not supported due to extreme performance issues.";
                        Logger.WriteToLog($"[ArchiveProvider] {solidWarning}");
                        StartupWarnings.Add(solidWarning);
                        sevenZipArchive.Dispose();
                        return false;
                    }
                    archive = sevenZipArchive;
                }
                else
                {
                    archive = ZipArchive.Open(archivePath);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog($"[ArchiveProvider] Failed to open archive for '{artType}'. Error: {ex.Message}");
                archive?.Dispose();
                return false;
            }

            LogDebug($"Registering '{artType}' in Archive Mode ({Path.GetFileName(archivePath)}).");
            // TryAdd decides ownership: if another archive already holds this art type, this one
            // is disposed below and its entries are never indexed.
            if (_openArchives.TryAdd(artType, archive))
            {
                // The lock is added together with the archive so GetStream finds one for every
                // type that has a file map.
                _archiveLocks.TryAdd(artType, new object());
                var fileMap = new ConcurrentDictionary<string, IArchiveEntry>(StringComparer.OrdinalIgnoreCase);

                string prefixSlash = artType + "/";
                string prefixBackslash = artType + "\\";

                // Directory entries are skipped, so only file keys become lookup keys.
                foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                {
                    // Standard index: e.g. "folder/file.png"
                    string normalizedFullKey = entry.Key.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                    // Both slash kinds become the platform separator so keys match lookup names
                    // normalized the same way; TryAdd keeps the first entry when two keys
                    // normalize to the same string.
                    fileMap.TryAdd(normalizedFullKey, entry);

                    // Bare key indexing: support prefixless matching
                    // Example: Key "nintendo64/combined/file.png" -> also index as "combined/file.png"
                    if (entry.Key.StartsWith(prefixSlash, StringComparison.OrdinalIgnoreCase) || 
                        entry.Key.StartsWith(prefixBackslash, StringComparison.OrdinalIgnoreCase))
                    {
                        // artType.Length + 1 strips the art type plus one separator. With artType
                        // "snap", key "snap/sub/a.png" becomes "sub/a.png" and then its
                        // platform-separator form; a bare key that collides with an existing key
                        // leaves the first entry in place.
                        string bareKey = entry.Key.Substring(artType.Length + 1);
                        bareKey = bareKey.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                        if (!string.IsNullOrEmpty(bareKey))
                        {
                            fileMap.TryAdd(bareKey, entry);
                        }
                    }
                }
                // The map is published only once it is complete, so a lookup never sees a partly
                // filled map for this type.
                _archiveFileMaps.TryAdd(artType, fileMap);
                return true;
            }
            else
            {
                LogDebug($"[ArchiveProvider] Did not register '{archivePath}'. An archive for artType '{artType}' is already loaded.");
                archive.Dispose();
                return false;
            }
        }

        public bool ArchiveExists(string artType)
        {
            // True only for types with a registered archive; folder-only types return false.
            return _openArchives.ContainsKey(artType);
        }

        public bool FileExists(string artType, string assetName)
        {
            if (string.IsNullOrEmpty(artType) || string.IsNullOrEmpty(assetName)) return false;

            // The loose file is checked first, and if it is missing the archive map is still
            // consulted, so a type backed by both sources finds assets in either.
            if (_directoryMaps.TryGetValue(artType, out string dirPath))
            {
                if (File.Exists(Path.Combine(dirPath, assetName))) return true;
            }
            if (_archiveFileMaps.TryGetValue(artType, out var fileMap))
            {
                // Forward slashes become the platform separator to match the keys built in
                // TryLoadArchive.
                string normalizedAssetName = assetName.Replace('/', Path.DirectorySeparatorChar);
                return fileMap.ContainsKey(normalizedAssetName);
            }

            return false;
        }

        public Stream GetStream(string artType, string assetName)
        {
            // Returns a MemoryStream positioned at 0 that the caller owns and should dispose, or
            // null when the asset is missing or reading fails.
            if (string.IsNullOrEmpty(artType) || string.IsNullOrEmpty(assetName)) return null;

            if (_directoryMaps.TryGetValue(artType, out string dirPath))
            {
                string filePath = Path.Combine(dirPath, assetName);
                if (File.Exists(filePath))
                {
                    try
                    {
                        // Copy to MemoryStream to prevent file locks and handle closure contracts
                        var ms = new MemoryStream();
                        // FileShare.Read lets other readers open the file while it is being
                        // copied.
                        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            fs.CopyTo(ms);
                        }
                        // Rewinding is required: after CopyTo the position is at the end, and a
                        // reader would get no bytes.
                        ms.Position = 0;
                        return ms;
                    }
                    catch (Exception ex)
                    {
                        LogDebug($"Failed to open FileStream for '{filePath}': {ex.Message}");
                        return null;
                    }
                }
            }

            if (_archiveFileMaps.TryGetValue(artType, out var fileMap))
            {
                string normalizedAssetName = assetName.Replace('/', Path.DirectorySeparatorChar);

                if (fileMap.TryGetValue(normalizedAssetName, out var entry))
                {
                    object lockObj;
                    // Without a lock object the method returns null; TryLoadArchive adds one for
                    // every indexed type.
                    if (_archiveLocks.TryGetValue(artType, out lockObj))
                    {
                        // The lock covers opening, copying and closing the entry stream, so two
                        // threads reading the same archive take turns while different archives are
                        // read in parallel.
                        lock (lockObj)
                        {
                            try
                            {
                                // Stream contract is closure: gate read, copy, and entry-close safely
                                var ms = new MemoryStream();
                                using (var entryStream = entry.OpenEntryStream())
                                {
                                    entryStream.CopyTo(ms);
                                }
                                ms.Position = 0;
                                return ms;
                            }
                            catch (Exception ex)
                            {
                                // Read errors are logged only in debug mode and produce null
                                // rather than an exception.
                                LogDebug($"Failed to open stream for '{assetName}' in '{artType}' archive: {ex.Message}");
                                return null;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the last-modified UTC timestamp of an asset from its source (loose directory or archive entry).
        /// Returns null if the asset cannot be found or the entry has no timestamp.
        /// </summary>
        public DateTime? GetAssetLastWriteTime(string artType, string assetName)
        {
            if (string.IsNullOrEmpty(artType) || string.IsNullOrEmpty(assetName)) return null;

            // Path A: loose file in a configured directory
            if (_directoryMaps.TryGetValue(artType, out string dirPath))
            {
                string filePath = Path.Combine(dirPath, assetName);
                if (File.Exists(filePath))
                {
                    return new FileInfo(filePath).LastWriteTimeUtc;
                }
            }

            // Path B: archive entry
            if (_archiveFileMaps.TryGetValue(artType, out var fileMap))
            {
                string normalizedAssetName = assetName.Replace('/', Path.DirectorySeparatorChar);
                if (fileMap.TryGetValue(normalizedAssetName, out var entry))
                {
                    // The archive entry stores local time, turned into UTC here as for loose
                    // files; null when the entry carries no timestamp.
                    return entry.LastModifiedTime?.ToUniversalTime();
                }
            }

            return null;
        }

        /// <summary>
        /// Lists asset names for a type: loose files first as paths relative to the folder, then
        /// archive keys, dropping case-insensitive duplicates. Archive entries under an art-type
        /// prefix appear twice, once full and once bare, because the map holds both keys.
        /// </summary>
        public IEnumerable<string> EnumerateAssets(string artType)
        {
            if (string.IsNullOrEmpty(artType)) return Enumerable.Empty<string>();

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> results = new List<string>();

            // 1. Files from directory maps
            if (_directoryMaps.TryGetValue(artType, out string dirPath))
            {
                // A folder removed after Initialize yields no loose entries instead of an error.
                if (Directory.Exists(dirPath))
                {
                    try
                    {
                        // Return assets relative to original artType path
                        var files = Directory.EnumerateFiles(dirPath, "*.*", SearchOption.AllDirectories)
                                             .Select(fullPath => Path.GetRelativePath(dirPath, fullPath));
                        foreach (var f in files)
                        {
                            // seen.Add returns false for a name already listed, which keeps the
                            // first source's entry and its position.
                            if (seen.Add(f)) results.Add(f);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Loose files listed before the error stay in the results, and the archive
                        // keys are still added.
                        LogDebug($"Failed to enumerate loose files in '{dirPath}': {ex.Message}");
                    }
                }
            }
            
            // 2. Files from archive maps
            if (_archiveFileMaps.TryGetValue(artType, out var fileMap))
            {
                foreach (var k in fileMap.Keys)
                {
                    if (seen.Add(k)) results.Add(k);
                }
            }
            
            // The list is built eagerly, so later changes to the maps do not affect it.
            return results;
        }

        private static void LogDebug(string message)
        {
            if (_debugMode)
            {
                Logger.WriteToLog("[ArchiveProvider] " + message);
            }
        }

        /// <summary>
        /// Disposes every open archive and empties all four maps. The singleton stays usable
        /// afterwards, StartupWarnings is left as it is, and Initialize calls this first to reset
        /// state.
        /// </summary>
        public void Dispose()
        {
            LogDebug($"Disposing ArchiveProvider. Closing {_openArchives.Count} archives.");
            foreach (var archive in _openArchives.Values)
            {
                archive?.Dispose();
            }
            _openArchives.Clear();
            _archiveFileMaps.Clear();
            _directoryMaps.Clear();
            _archiveLocks.Clear();
        }
    }
}
