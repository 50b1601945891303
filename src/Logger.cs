/*
 * Collects timestamped log lines in memory and appends them to a log file in batches. Start
 * truncates the file with a session header and starts a 30-second timer. Every write adds to a
 * locked buffer; reaching 250 entries or a timer tick hands a copy to a background append.
 * FlushNow, Stop and RemoveF2DumpsFromFile write synchronously. File access is serialized by a
 * separate lock so background and synchronous appends do not interleave, and Stop must run at exit
 * to write whatever is still buffered.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Linq;

namespace IV_Play;

public static class Logger
{
    private static readonly string FileName = "IV-Play.log.txt";

    private static readonly List<string> _logBuffer = new List<string>();
    private static readonly object _bufferLock = new object();

    private static readonly object _fileLock = new object();

    private static System.Threading.Timer _flushTimer;
    /// <summary>
    /// Only the most recently started background append; Stop waits on it before the final flush.
    /// </summary>
    private static Task _pendingAppend = Task.CompletedTask;
    private const int FLUSH_THRESHOLD = 250;
    private const int FLUSH_INTERVAL_SECONDS = 30;

    public static bool IsStartupLoggingActive { get; set; } = true;

    /// <summary>
    /// Falls back to an IV-Play folder beside the executable, created on demand, when no config
    /// directory is set.
    /// </summary>
    public static string LogFilePath
    {
        get
        {
            string configDir = SettingsManager.IVPlayDir;
            if (string.IsNullOrEmpty(configDir)) 
            {
                configDir = Path.Combine(Application.StartupPath, "IV-Play");
                Directory.CreateDirectory(configDir);
            }
            return Path.Combine(configDir, FileName);
        }
    }

    #region Public Methods

    public static void Start()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
            var header = $"{DateTime.Now:hh:mm:ss.fff tt}: --- New Session Started ---\r\n";
            if (SettingsManager.MameExeFound())
            {
                var fileInfo = new FileInfo(SettingsManager.MAME_EXE);
                header += $"{fileInfo.LastWriteTime:yyyy-MM-dd hh:mm:ss tt}: MAME EXE Timestamp ({Path.GetFileName(SettingsManager.MAME_EXE)})\r\n";
            }
            // WriteAllText replaces the previous session's log rather than appending to it.
            File.WriteAllText(LogFilePath, header);
        }
        catch (Exception e)
        {
            Console.WriteLine($"Failed to initialize logger: {e.Message}");
        }

        // The timer is created even if the header write failed, so buffered lines are still
        // flushed periodically.
        _flushTimer = new System.Threading.Timer(
            _ => Flush(false),
            null,
            TimeSpan.FromSeconds(FLUSH_INTERVAL_SECONDS),
            TimeSpan.FromSeconds(FLUSH_INTERVAL_SECONDS)
        );
    }

    public static void Stop()
    {
        // Stopping the timer first means the final synchronous flush is the last write from here
        // before exit; a background append still pending is waited for before it.
        _flushTimer?.Change(Timeout.Infinite, 0);
        _flushTimer?.Dispose();
        _pendingAppend.Wait();
        Flush(true);
    }

    public static void LogDisplayInformation(Form mainForm)
    {
        if (!IsStartupLoggingActive) return;
        WriteToLog("--- Display Information ---");
        try
        {
            float dpiX, dpiY;
            using (var graphics = mainForm.CreateGraphics()) { dpiX = graphics.DpiX; dpiY = graphics.DpiY; }
            WriteToLog($"Main Form DPI: {dpiX} (X), {dpiY} (Y)");
            foreach (var screen in Screen.AllScreens)
            {
                var bounds = screen.Bounds;
                WriteToLog($"Screen: {screen.DeviceName} ({bounds.Width}x{bounds.Height})");
                WriteToLog($"  - Primary: {screen.Primary}");
                WriteToLog($"  - Working Area: {screen.WorkingArea}");
            }
        }
        catch (Exception ex)
        {
            WriteToLog("Could not retrieve display information: " + ex.Message);
        }
        WriteToLog("---------------------------");
    }

    public static void LogWindowGeometry(Form mainForm)
    {
        if (!IsStartupLoggingActive) return;
        if (mainForm != null)
        {
            WriteToLog("--- Window Geometry ---");
            WriteToLog($"Initial State     : {mainForm.WindowState}");
            WriteToLog($"Initial Location  : X={mainForm.Location.X}, Y={mainForm.Location.Y}");
            WriteToLog($"Initial Dimensions: Width={mainForm.Width}, Height={mainForm.Height}");
            WriteToLog("-----------------------");
        }
    }

    public static void LogEnvironmentSnapshot(string workingDirectory)
    {
        if (!IsStartupLoggingActive) return;
        var mameExePath = SettingsManager.MAME_EXE;
        // With no MAME path this reports Not Set joined with roms.
        var romsPath = Path.Combine(!string.IsNullOrEmpty(mameExePath) ? Path.GetDirectoryName(mameExePath) : "Not Set", "roms");

        WriteToLog("--- Environment Snapshot ---");
        WriteToLog("Working Directory : " + workingDirectory);
        WriteToLog("Asset/Config Path : " + SettingsManager.CachePath);
        WriteToLog("MAME Executable   : " + mameExePath);
        WriteToLog("ROMs Path         : " + romsPath);
        WriteToLog("Favorites File    : " + SettingsManager.favorites_ini);
        WriteToLog("Config File       : " + SettingsManager.ConfigPath);

        WriteToLog("Art & DAT Paths:");
        // The first art path is skipped; with one or none, the section says none are configured.
        if (SettingsManager.ArtPaths.Count > 1)
        {
            foreach (var path in SettingsManager.ArtPaths.Skip(1))
            {
                WriteToLog($"  - {path}");
            }
        }
        else
        {
            WriteToLog("  - None configured.");
        }
        WriteToLog("--------------------------");
    }

    private static readonly string F2_STATE_DUMP_START_MARKER = "--- F2_STATE_DUMP_START ---";
    private static readonly string F2_STATE_DUMP_END_MARKER = "--- F2_STATE_DUMP_END ---";

    /// <summary>
    /// The dump is framed by raw marker lines so RemoveF2DumpsFromFile can find it later. The
    /// display and geometry sections write nothing once IsStartupLoggingActive is false, while the
    /// GameList section is always written.
    /// </summary>
    public static void LogCurrentStateSnapshot(GameList gameList)
    {
        // The line break sits inside one entry, giving a blank line then a marker line that
        // matches the marker exactly after ReadAllLines.
        WriteToLogRaw($"\r\n{F2_STATE_DUMP_START_MARKER}");
        
        WriteToLogRaw("--- F2 Keypress: Current State Dump ---");
        
        LogEnvironmentSnapshot(Environment.CurrentDirectory);
        
        LogDisplayInformation(Program.MainForm);
        LogWindowGeometry(Program.MainForm);

        WriteToLog("--- GameList State ---");
        WriteToLog($"Filter           : '{gameList.Filter}'");
        WriteToLog($"Selected Game    : '{gameList.SelectedGame?.Description ?? "None"}' ({gameList.SelectedGame?.Name ?? "N/A"})");
        WriteToLog($"Total Games      : {gameList.TotalGamesInView}");
        WriteToLog($"Favorites Count  : {gameList.FavoritesCount}");
        WriteToLog($"Favorites Mode   : {gameList.FavoritesMode}");
        WriteToLog($"Grid View        : {gameList.GridViewMode}");
        WriteToLog($"Icon Size Mode   : {(IconSizeMode)SettingsManager.icon_size_mode}");
        WriteToLog($"Scroll Position  : {gameList.AutoScrollPosition.Y}");
        WriteToLog("--------------------------");

        WriteToLogRaw(F2_STATE_DUMP_END_MARKER);
    }

    public static void RemoveF2DumpsFromFile()
    {
        try
        {
            // Buffered lines are written first so dumps still held in memory are also found and
            // removed.
            Flush(true);

            lock (_fileLock)
            {
                if (!File.Exists(LogFilePath))
                    return;

                var lines = File.ReadAllLines(LogFilePath).ToList();
                
                while (true)
                {
                    // Markers must match whole lines; each pass removes one start-to-end block
                    // inclusive. A start marker with no later end marker stops the loop and leaves
                    // the rest in place.
                    int startIndex = lines.IndexOf(F2_STATE_DUMP_START_MARKER);
                    if (startIndex == -1)
                        break;

                    int endIndex = lines.IndexOf(F2_STATE_DUMP_END_MARKER, startIndex);
                    if (endIndex == -1)
                        break;

                    lines.RemoveRange(startIndex, endIndex - startIndex + 1);
                }

                File.WriteAllLines(LogFilePath, lines);
            }
        }
        catch (Exception ex)
        {
            // Errors are queued in the log buffer instead of being thrown to the caller.
            Logger.LogDebug($"Could not clean F2 dumps from log file: {ex.Message}");
        }
    }

    public static void LogDebug(string message)
    {
        if (SettingsManager.debug_mode)
            WriteToLog(message);
    }

    public static void WriteToLog(string message)
    {
        // Line breaks are removed so each entry stays one timestamped line; for example a\r\nb
        // becomes a b.
        var cleanMessage = message.Replace("\r", "").Replace("\n", " ");
        lock (_bufferLock)
        {
            _logBuffer.Add(DateTime.Now.ToString("hh:mm:ss.fff tt") + ": " + cleanMessage);
            if (_logBuffer.Count >= FLUSH_THRESHOLD)
            {
                // Flush takes _bufferLock again; C# locks are reentrant on the same thread, so
                // calling it while holding the lock does not deadlock.
                Flush(false);
            }
        }
    }

    public static void WriteToLog(Exception exception)
    {
        WriteToLog(exception.Message + " " + exception.StackTrace);
    }

    public static void WriteToLogRaw(string message)
    {
        lock (_bufferLock)
        {
            // No timestamp or newline cleanup, so marker text reaches the file verbatim.
            _logBuffer.Add(message);
            if (_logBuffer.Count >= FLUSH_THRESHOLD)
            {
                Flush(false);
            }
        }
    }

    public static void FlushNow()
    {
        Flush(true);
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// Swaps the buffer out under _bufferLock and writes the copy outside it, so threads logging
    /// meanwhile are not blocked by file I/O. With isFinal the append runs on the calling thread;
    /// otherwise a Task does it. Write errors are discarded.
    /// </summary>
    private static void Flush(bool isFinal)
    {
        List<string> tempBuffer;
        lock (_bufferLock)
        {
            if (_logBuffer.Count == 0) return;
            tempBuffer = new List<string>(_logBuffer);
            _logBuffer.Clear();
        }

        if (tempBuffer.Count > 0)
        {
            if (isFinal)
            {
                try
                {
                    lock (_fileLock)
                    {
                        File.AppendAllLines(LogFilePath, tempBuffer);
                    }
                }
                catch { }
            }
            else
            {
                _pendingAppend = Task.Run(() =>
                {
                    try
                    {
                        lock (_fileLock)
                        {
                            File.AppendAllLines(LogFilePath, tempBuffer);
                        }
                    }
                    catch { }
                });
            }
        }
    }

    #endregion
}
