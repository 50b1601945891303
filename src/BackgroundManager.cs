/*
 * Picks background images from a configured folder in a shuffled order that shows each image once
 * before any repeats, and keeps that order across runs. Initialize scans the folder for png, jpg
 * and bmp files and sorts the paths. It then restores the remaining draw order from a JSON state
 * file or builds a new shuffle. GetRandomBackground draws from the end of that bag, saves the
 * shrunken bag after every draw and refills it when empty. The state file is tied to the folder by
 * a hash of file names and write times, so adding, removing or touching an image forces a
 * reshuffle.
 */
using System.Drawing;
using System.Linq;
using IV_Play.Properties;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using IV_Play.Classes;

namespace IV_Play;

public static class BackgroundManager
{
    /// <summary>
    /// Sorted image paths; bag entries are indices into this array, so the sort keeps a saved bag
    /// pointing at the same files on the next run.
    /// </summary>
    private static string[] _backgroundPaths;
    private static List<int> _shuffleBag;
    private static Random _random = new Random();

    private static string StateFilePath => Path.Combine(SettingsManager.CachePath, "IV-Play.Background.state.json");

    public static void Initialize()
    {
        try
        {
            var backgroundDirPath = SettingsManager.bkground_directory;
            // A relative setting is resolved against the application startup folder.
            if (!Path.IsPathRooted(backgroundDirPath))
            {
                backgroundDirPath = Path.Combine(Application.StartupPath, backgroundDirPath);
            }

            Logger.LogDebug($"[BGTrace] Initializing BackgroundManager. Scanning directory: '{backgroundDirPath}'");

            if (Directory.Exists(backgroundDirPath))
            {
                _backgroundPaths = Directory.GetFiles(backgroundDirPath, "*.*", SearchOption.TopDirectoryOnly)
                                           .Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                                                       f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                                       f.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
                                           .OrderBy(f => f) 
                                           .ToArray();
                
                Logger.WriteToLog($"[BGTrace] Found {_backgroundPaths.Length} valid background images.");

                if (_backgroundPaths.Length > 0)
                {
                    RestoreOrRefillBag();
                }
                else
                {
                    _shuffleBag = new List<int>();
                }
            }
            else
            {
                Logger.LogDebug("[BGTrace] Background directory DOES NOT EXIST.");
                _backgroundPaths = System.Array.Empty<string>();
                _shuffleBag = new List<int>();
            }
        }
        catch (Exception e)
        {
            // Any scan failure leaves the same empty state as a missing folder, so draws fall back
            // to the default background.
            Logger.WriteToLog($"Error initializing BackgroundManager: {e.Message}");
            _backgroundPaths = System.Array.Empty<string>();
            _shuffleBag = new List<int>();
        }
    }

    /// <summary>
    /// Hashes every image's file name followed by its UTC last-write ticks, in path order, into 64
    /// uppercase hex digits; with no images it returns the literal EMPTY.
    /// </summary>
    private static string ComputeDirectoryFingerprint()
    {
        if (_backgroundPaths == null || _backgroundPaths.Length == 0) return "EMPTY";

        var sb = new StringBuilder();
        foreach (var path in _backgroundPaths)
        {
            sb.Append(Path.GetFileName(path));
            try 
            { 
                // UTC Ticks ensures timezone independence
                sb.Append(File.GetLastWriteTimeUtc(path).Ticks); 
            } 
            catch { }
        }
        using (var sha256 = SHA256.Create())
        {
            byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }

    private static void RestoreOrRefillBag()
    {
        var currentFingerprint = ComputeDirectoryFingerprint();
        bool isValidRestore = false;

        if (File.Exists(StateFilePath))
        {
            try
            {
                var json = File.ReadAllText(StateFilePath);
                var state = JsonSerializer.Deserialize<BackgroundState>(json);

                // A saved empty list fails this test too, so it leads to a fresh shuffle.
                if (state != null && state.DirectoryFingerprint == currentFingerprint && state.RemainingIndices != null && state.RemainingIndices.Count > 0)
                {
                    // Rejects indices beyond the current array, e.g. a saved 4 when only 4 images
                    // exist (valid 0 to 3).
                    if (state.RemainingIndices.Max() < _backgroundPaths.Length)
                    {
                        _shuffleBag = state.RemainingIndices;
                        Logger.WriteToLog($"[BGTrace] Restored shuffle bag from disk. {_shuffleBag.Count} images remaining in rotation.");
                        isValidRestore = true;
                    }
                }
                else
                {
                    Logger.WriteToLog("[BGTrace] Background folder changed or state file invalid. Forcing reshuffle.");
                }
            }
            catch (Exception e) 
            { 
                // Unreadable or malformed JSON is only logged; isValidRestore stays false, so a
                // reshuffle follows.
                Logger.LogDebug($"[BGTrace] Error reading state file: {e.Message}"); 
            }
        }

        if (!isValidRestore)
        {
            RefillShuffleBag();
        }
    }

    /// <summary>
    /// Fisher-Yates shuffle of 0 to N-1: n walks down from the end and each slot swaps with a
    /// random slot at or before it. For 3 images the bag [0,1,2] might become [2,0,1], drawn as 1,
    /// then 0, then 2.
    /// </summary>
    private static void RefillShuffleBag()
    {
        _shuffleBag = Enumerable.Range(0, _backgroundPaths.Length).ToList();
        int n = _shuffleBag.Count;
        while (n > 1) {
            n--;
            int k = _random.Next(n + 1);
            int value = _shuffleBag[k];
            _shuffleBag[k] = _shuffleBag[n];
            _shuffleBag[n] = value;
        }
        Logger.LogDebug($"[BGTrace] Shuffle bag refilled and randomized. Count: {_shuffleBag.Count}");
        
        SaveState();
    }

    private static void SaveState()
    {
        try
        {
            if (_shuffleBag == null) return;

            var state = new BackgroundState
            {
                DirectoryFingerprint = ComputeDirectoryFingerprint(),
                RemainingIndices = _shuffleBag
            };
            var json = JsonSerializer.Serialize(state);
            File.WriteAllText(StateFilePath, json);
        }
        catch (Exception e) 
        { 
            Logger.LogDebug($"[BGTrace] Failed to save background state: {e.Message}"); 
        }
    }

    private class BackgroundState
    {
        public string DirectoryFingerprint { get; set; }
        public List<int> RemainingIndices { get; set; }
    }

    public static (Image Image, string ResourceKey) GetRandomBackground()
    {
        // An empty list makes every call rescan, so images added later are picked up.
        if (_backgroundPaths == null || _backgroundPaths.Length == 0) Initialize();

        if (_backgroundPaths.Length > 0)
        {
            if (_shuffleBag == null || _shuffleBag.Count == 0)
            {
                Logger.LogDebug("[BGTrace] Shuffle bag empty. Refilling...");
                RefillShuffleBag();
            }

            int randomIndex = _shuffleBag[_shuffleBag.Count - 1];
            _shuffleBag.RemoveAt(_shuffleBag.Count - 1);
            
            // Saved after each draw so the next launch resumes with the images not yet shown.
            SaveState();

            string selectedPath = _backgroundPaths[randomIndex];
            
            Logger.WriteToLog($"[BGTrace] Selected background index {randomIndex}: '{Path.GetFileName(selectedPath)}'. Remaining in bag: {_shuffleBag.Count}");
            
            // The file path is returned as the resource key; the fallback below uses a fixed key.
            return (ImageLoader.LoadImageUnlocked(selectedPath), selectedPath);
        }

        Logger.WriteToLog("[BGTrace] No backgrounds found, returning default resource.");
        return (Resources.Default_Background, "IVPLAY_DEFAULT");
    }
}
