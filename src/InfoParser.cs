/*
 * Loads a DAT or XML info file into a game-name-to-text dictionary, using a JSON cache in the
 * cache folder to skip reparsing. Create checks that the source exists and reuses the cache only
 * when its stored timestamp equals the source's last write time. Otherwise it builds a derived
 * parser chosen by the file name and rewrites the cache when anything was parsed. Lookups on the
 * result return an empty string for unknown games.
 */
using System.Diagnostics;
using System.Text.Json;
using IV_Play.Classes;

namespace IV_Play;

public class InfoParser
{
    /// <summary>
    /// Populated either from the cache in Create or by the derived parser; its count decides
    /// whether a new cache is written.
    /// </summary>
    protected Dictionary<string, string> _infoDictionary = new Dictionary<string, string>();

    /// <summary>
    /// Gets whether parsed data has been loaded into the dictionary
    /// </summary>
    public bool Loaded => _infoDictionary.Count > 0;

    /// <summary>Unified helper so every DAT/XML parser can respect debug_mode.</summary>
    private static bool _debugMode = SettingsManager.debug_mode;

    /// <summary>
    /// Uses the debug flag captured once at type initialization, so toggling debug_mode afterwards
    /// does not change whether these messages are written.
    /// </summary>
    private static void LogDebug(string message)
    {
        if (_debugMode)
            Logger.WriteToLog("[IP] " + message);
    }

    /// <summary>
    /// Gets the blurb
    /// </summary>
    /// <value>The blurb</value>
    public string this[string game]
    {
        get
        {
            if (!_infoDictionary.ContainsKey(game))
                return "";

            return _infoDictionary[game];
        }
    }

    /// <summary>
    /// Determines whether the specified game is contained within the parsed Info file
    /// </summary>
    /// <param name="game">the game name to check for</param>
    /// <returns></returns>
    public bool Contains(string game) => _infoDictionary.ContainsKey(game);

    /// <summary>Basic constructor.</summary>
    protected InfoParser()
    {
    }

    /// <summary>
    /// Returns null only when the path is empty or the file is missing; a parser with no entries is
    /// still returned. Load time goes to the startup profiler on both the cache and parse paths.
    /// </summary>
    public static InfoParser Create(string datFile)
    {
        var profilerWatch = System.Diagnostics.Stopwatch.StartNew();
        InfoParser parser = null;

        if (string.IsNullOrEmpty(datFile) || !System.IO.File.Exists(datFile))
        {
            Logger.WriteToLog($"[IP] CRITICAL: Source DAT/XML file not found at configured path: {datFile}");
            return null;
        }

        // The cache name depends only on the source's base name, so e.g. history.dat maps to
        // IV-Play.history.cache whatever folder it sits in.
        string cacheFileName = $"IV-Play.{System.IO.Path.GetFileNameWithoutExtension(datFile)}.cache";
        string cacheFilePath = Path.Combine(SettingsManager.CachePath, cacheFileName);

        // --- CHECK CACHE ---
        if (System.IO.File.Exists(cacheFilePath))
        {
            try
            {
                LogDebug($"Cache found for {datFile}, checking validity.");
                string cacheJson = System.IO.File.ReadAllText(cacheFilePath);
                var cache = JsonSerializer.Deserialize<DatCache>(cacheJson);

                System.IO.FileInfo sourceFile = new System.IO.FileInfo(datFile);
                // Exact equality with the source's local last write time, so any change to that
                // time, forwards or backwards, marks the cache stale.
                if (cache != null && cache.SourceTimestamp == sourceFile.LastWriteTime)
                {
                    LogDebug($"Cache is VALID. Loading {cache.Data.Count} items from '{cacheFileName}'");
                    parser = new InfoParser();
                    foreach (var kvp in cache.Data)
                    {
                        parser._infoDictionary.Add(kvp.Key, kvp.Value);
                    }
                }
                else
                {
                    LogDebug("Cache is STALE. Source file has been modified since cache was written.");
                }
            }
            catch (Exception ex)
            {
                LogDebug($"Failed to read or deserialize cache file '{cacheFilePath}'. Error: {ex.Message}. Rebuilding cache.");
            }
        }

        // --- PARSE FULL DAT/XML ---
        if (parser == null)
        {
            // Any path containing .xml, in any letter case, goes to the XML parser; everything
            // else is treated as DAT.
            if (datFile.ToLower().Contains(".xml"))
            {
                LogDebug($"Parsing XML: {datFile}");
                parser = new XmlInfoParser(datFile);
            }
            else
            {
                LogDebug($"Parsing DAT: {datFile}");
                parser = new DatInfoParser(datFile);
            }

            // An empty parse writes no cache, so the next call parses again instead of reusing an
            // empty result.
            if (parser._infoDictionary.Count > 0)
            {
                // --- REBUILD CACHE ---
                try
                {
                    LogDebug($"Creating new cache for '{datFile}' with {parser._infoDictionary.Count} items.");
                    var cache = new DatCache { SourceTimestamp = new System.IO.FileInfo(datFile).LastWriteTime, Data = parser._infoDictionary };
                    var jsonOptions = new JsonSerializerOptions { WriteIndented = false };
                    string json = JsonSerializer.Serialize(cache, jsonOptions);
                    System.IO.File.WriteAllText(cacheFilePath, json);
                    LogDebug($"Successfully wrote new cache to {cacheFilePath}");
                }
                catch (Exception ex)
                {
                    LogDebug($"Failed to write cache file '{cacheFilePath}'. Error: {ex.Message}");
                }
            }
        }

        profilerWatch.Stop();
        StartupProfiler.AddDeferredEvent($"DAT Load ({System.IO.Path.GetFileName(datFile)})", profilerWatch.ElapsedMilliseconds);

        return parser;
    }
}
