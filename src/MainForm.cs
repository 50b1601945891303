using IV_Play.Classes;
using IV_Play.Data;
using IV_Play.Data.Models;
using IV_Play.Forms;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Timer = System.Windows.Forms.Timer;

namespace IV_Play
{
    public partial class MainForm : Form
    {
        public static MainForm? Instance { get; private set; }
        public GameList GetGameListControl() => _gameList;

        #region Resize and full screen

        private const int WM_SIZING = 0x0214;
        private const double ASPECT_RATIO = 2.35;

        // Resize enums
        public enum WMSZ
        {
            WMSZ_LEFT = 1,
            WMSZ_RIGHT = 2,
            WMSZ_TOP = 3,
            WMSZ_TOPLEFT = 4,
            WMSZ_TOPRIGHT = 5,
            WMSZ_BOTTOM = 6,
            WMSZ_BOTTOMLEFT = 7,
            WMSZ_BOTTOMRIGHT = 8
        }

        // Fullscreen variabless and constants
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MAXIMIZE = 0xF030;
        private const int SC_RESTORE = 0xF120;
        private const int SC_MINIMIZE = 0xF020;
        private bool _isFullscreen = false;
        private FormBorderStyle _originalBorderStyle;
        private Rectangle _originalBounds;

        // Resize RECT structure
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        #endregion

        #region Private Fields


        private readonly bool _debugMode = SettingsManager.debug_mode;
        private MameInfo _mameInfo;

        private string? _currentRandomBackgroundPath = null; // Tracks the last loaded random background path
        private bool _isReady = false; // Flag to indicate if the main form is ready for use
        private ArtCache? _artCache;
        private AssetCache? _assetCache;
        private Timer? _formFadeInTimer;
        private readonly SplashForm? _splashForm; // Hold the reference
        private bool _needsRebuild = false; //F5 Database rebuild flag
        private bool _needsAssetRebuild = false; //F5 Asset cache rebuild flag
        private bool _needsSoftlistIndexRebuild = false; // Deferred or Cold Start flag for Softlists
        private DateTime _lastGameLaunchTime = DateTime.MinValue;
        private Task? _initialLoadTask = null; // Signals if initialize form load is in progress
        private string? _themeBeforeConfig;
        private bool _isF5RefreshInProgress = false;

        // Tracker for Header Info Toasts
        private DateTime _lastThemeInfoShown = DateTime.MinValue;
        private DateTime _lastGamelistInfoShown = DateTime.MinValue;
        /// <summary>
        /// Snapshot of the settings compared by HaveFiltersChanged, each field named after its
        /// setting. The field order must match both assignments; adding a setting means changing all
        /// four places together.
        /// </summary>
        private (bool hide_clones, bool hide_nonworking, int favorites_mode, string custom_gamelist, bool non_working_overlay,
            bool GridViewMode, bool include_parents_in_filter, bool include_favorites_in_filter, bool hide_nonworking_mechanical,
            float icon_size_regular, float icon_size_large, int icon_size_mode, Font game_list_font, bool allow_grouping,
            int art_type, int art_border_width, bool audit_favorites_on_launch, bool group_softlist_favorites, bool include_softlist_in_filter) _filterSettingsState;

        //Overlays
        private bool _isFilterPanelVisible = false; // Track if filter progress panel is visible so the delay doesn't trigger after a short load
        private BenchmarkOverlayForm? _benchmarkOverlayForm; //BenchmarkOverlayForm
        private Form? _solidArchiveOverlayForm; // Solid Archive Overlay
        private Form? _favoritesAuditOverlayForm;

        // Storage for returning from fullscreen mode
        private FormWindowState _preLaunchWindowState = FormWindowState.Normal;

        #endregion

        public MainForm(SplashForm? splashForm = null, bool needsRebuild = false, bool needsAssetRebuild = false, bool needsSoftlistIndexRebuild = false)
        {
            InitializeComponent();

            Instance = this; // Set instance for centralized overlay control
            _splashForm = splashForm;
            _needsRebuild = needsRebuild;
            _needsAssetRebuild = needsAssetRebuild;
            _needsSoftlistIndexRebuild = needsSoftlistIndexRebuild;
            _debugMode = SettingsManager.debug_mode;

            this.Icon = Properties.Resources.IV_Play_Icon;
            this.Text = "IV/Play";
            this.Opacity = 0;
            this.KeyPreview = true;

            Load += MainForm_Load;
            Shown += MainForm_Shown;
            Activated += MainForm_Activated;
            ResizeEnd += MainForm_ResizeEnd;
        }

        /// <summary>
        /// Sets the running state of the application, minimizing or restoring the main window and hiding/showing the NotifyIcon accordingly.
        /// </summary>
        /// <param name="isRunning">Do you want the game to run?</param>
        public void SetGameRunningState(bool isRunning)
        {
            NotifyIcon? notifyIcon = null;
            // The notify icon is looked up by reflection under either field name, so this works
            // whether or not the designer declares one. When neither field exists, only the window
            // is hidden and shown.
            var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            var field = GetType().GetField("notifyIcon", flags) ?? GetType().GetField("notifyIcon1", flags);
            if (field != null)
            {
                notifyIcon = field.GetValue(this) as NotifyIcon;
            }

            if (isRunning)
            {
                // Store state before minimizing
                _preLaunchWindowState = WindowState;

                Hide();
                if (notifyIcon != null)
                {
                    // The NotifyIcon is not hidden while the game runs.
                    // This ensures the system tray remains responsive and understands
                    // when another application gains focus, which fixes subsequent
                    // minimization issues with the main window.
                    notifyIcon.Visible = true;
                }
            }
            else
            {
                // Restore state
                Show();

                // Force Fullscreen restoration if needed strictly
                if (_isFullscreen)
                {
                    WindowState = FormWindowState.Maximized;
                }
                else
                {
                    WindowState = _preLaunchWindowState;
                }

                Activate();
                if (notifyIcon != null) notifyIcon.Visible = false;
            }
        }

        #region Resize and Fullscreen Logic

        protected override CreateParams CreateParams
        {
            get
            {
                return base.CreateParams;
            }
        }

        /// <summary>
        /// Splits a stored last_game key into (name, context). "main/pacman" gives ("pacman",
        /// "Full"), "nes/smb" gives ("nes/smb", "softlist"), and "pacman" gives ("pacman",
        /// "favorites"). Null or empty input gives (null, null).
        /// </summary>
        private ValueTuple<string?, string?> NormalizeLastGameKey(string? raw)
        {
            if (string.IsNullOrEmpty(raw))
                return (null, null);

            // Full list key
            if (raw.StartsWith("main/", StringComparison.OrdinalIgnoreCase))
            {
                string name = raw.Substring("main/".Length);
                return (name, "Full");
            }

            // Softlist key (contains slash)
            if (raw.Contains("/"))
            {
                return (raw, "softlist");
            }

            // Favorites key
            // Ambiguous: could be plain favorite name or legacy with any weird prefix
            return (raw, "favorites");
        }

        protected override void WndProc(ref Message m)
        {
            // 1. Keep the aspect ratio while resizing with Ctrl held (WM_SIZING)
            if (m.Msg == WM_SIZING && (Control.ModifierKeys & Keys.Control) == Keys.Control)
            {
                try
                {
                    // LParam of WM_SIZING points to the drag rectangle in screen coordinates.
                    // Changing it and writing it back before base.WndProc is what makes Windows
                    // use the adjusted size.
                    var rc = Marshal.PtrToStructure<RECT>(m.LParam);
                    var width = rc.right - rc.left;
                    var height = rc.bottom - rc.top;

                    // WParam names the edge or corner being dragged. Each case keeps the dragged
                    // dimension and derives the other from ASPECT_RATIO, so the anchored edge
                    // stays put.
                    switch ((WMSZ)m.WParam.ToInt32())
                    {
                        case WMSZ.WMSZ_LEFT:
                        case WMSZ.WMSZ_RIGHT:
                            // Side drags keep the width. For example, 1175 px wide gives 1175 /
                            // 2.35 = 500 px high, and the bottom edge moves to match.
                            height = (int)(width / ASPECT_RATIO);
                            rc.bottom = rc.top + height;
                            break;
                        case WMSZ.WMSZ_TOP:
                        case WMSZ.WMSZ_BOTTOM:
                            // Top or bottom drags keep the height. For example, 400 px high gives
                            // 400 * 2.35 = 940 px wide, and the right edge moves to match.
                            width = (int)(height * ASPECT_RATIO);
                            rc.right = rc.left + width;
                            break;
                        case WMSZ.WMSZ_TOPLEFT:
                        case WMSZ.WMSZ_TOPRIGHT:
                            height = (int)(width / ASPECT_RATIO);
                            // For the top corners the height is derived from the width and the top
                            // edge moves, so the bottom edge stays anchored where the user is not
                            // dragging.
                            rc.top = rc.bottom - height;
                            break;
                        case WMSZ.WMSZ_BOTTOMLEFT:
                        case WMSZ.WMSZ_BOTTOMRIGHT:
                            height = (int)(width / ASPECT_RATIO);
                            // For the bottom corners the top edge stays anchored and the bottom
                            // edge moves to the derived height.
                            rc.bottom = rc.top + height;
                            break;
                    }
                    // fDeleteOld is true so any previous contents of the native structure are
                    // released before the adjusted rectangle is copied over it.
                    Marshal.StructureToPtr(rc, m.LParam, true);
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"Error in WndProc aspect ratio logic: {ex.Message}");
                }
                // The message must still reach the base handler after adjustment, and the early
                // return stops it being passed on a second time below.
                base.WndProc(ref m);
                return;
            }

            // 2. WM_SYSCOMMAND: maximize, restore and minimize are handled natively by the OS
            if (m.Msg == WM_SYSCOMMAND)
            {
                base.WndProc(ref m);
            }

            // Handle all other messages
            else
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Toggles between windowed and borderless fullscreen mode for the main application window.
        /// 
        /// Remarks:
        /// In fullscreen mode, the window's border is removed and the window is maximized to cover the entire screen. 
        /// When returning to windowed mode, the previous border style and window size are restored. 
        /// After toggling, the game list control receives focus to ensure proper keyboard navigation.
        /// 
        /// This is called by:
        /// - MainForm_Shown when starting in fullscreen
        /// - ProcessDialogKey (fullscreen shortcut, or the close key while fullscreen)
        /// </summary>
        private void ToggleFullscreen()
        {
            if (!_isFullscreen)
            {
                LogDebug("Entering fullscreen mode.");

                _originalBorderStyle = FormBorderStyle;
                // When the window is maximized or minimized, Bounds is not the user's window size,
                // so RestoreBounds is saved instead; leaving fullscreen puts the window back to
                // that size.
                _originalBounds = (WindowState == FormWindowState.Normal) ? Bounds : RestoreBounds;

                // This will trigger a Resize event, but we will prevent it from saving to settings
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                // Without a window manager (X11 under Mono) the state stays Normal; the window
                // then covers the screen itself.
                if (WindowState != FormWindowState.Maximized) Bounds = Screen.FromControl(this).Bounds;
                _isFullscreen = true;
            }
            else
            {
                LogDebug("Exiting fullscreen mode.");

                FormBorderStyle = _originalBorderStyle;
                // WindowState must be Normal before Bounds is assigned, otherwise the maximized
                // state would ignore the restored rectangle.
                WindowState = FormWindowState.Normal;
                Bounds = _originalBounds;
                _isFullscreen = false;
            }

            // After a major UI change like toggling fullscreen, it's critical
            // to restore focus to the game list. Using BeginInvoke ensures this
            // happens after the message queue has been processed, preventing
            // a race condition that can cause the main form to lose focus entirely.
            this.BeginInvoke(() => _gameList?.SetFocus());
        }

        /// <summary>
        /// Gets the current system DPI scaling factor as a multiplier (e.g., 1.0 = 100%, 1.25 = 125%).
        /// </summary>
        /// <returns>DPI scale factor.</returns>
        private float GetCurrentDpiScale()
        {
            using (Graphics g = this.CreateGraphics())
            {
                // 96 DPI is the 100% baseline, so 120 DPI gives 1.25 and 144 DPI gives 1.5.
                return g.DpiX / 96.0f; // Default DPI = 96, convert scale
            }
        }

        /// <summary>
        /// Generates a unique, non-demographic hash of the current machine's ComputerName for persistence checks.
        /// </summary>
        private string GetMachineId()
        {
            using (var crc32 = new Crc32())
            {
                byte[] nameBytes = Encoding.UTF8.GetBytes(Environment.MachineName);
                byte[] hash = crc32.ComputeHash(nameBytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
        #endregion

        /// <summary>
        /// Logger for debug lines with a "[Main] " prefix
        /// </summary>
        /// <param name="message"></param>
        private void LogDebug(string message)
        {
            if (_debugMode)
            {
                Logger.LogDebug($"[Main] {message}");
            }
        }

        /// <summary>
        /// Stamps the current time to prevent grabbing focus during game launch.
        /// </summary>
        public void NotifyGameLaunching()
        {
            _lastGameLaunchTime = DateTime.Now;
        }

        #region Main form Event Handlers

        /// <summary>
        /// Main form load. Detects machine and DPI changes, applies DPI-sensitive window defaults, starts the initial load and sets the initial background.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            string currentMachineId = GetMachineId();
            // Comparison is case-insensitive, matching the lowercase hex produced by GetMachineId.
            bool isNewMachine = !SettingsManager.last_machine_id.Equals(currentMachineId, StringComparison.OrdinalIgnoreCase);

            // DPI detection
            if (!SettingsManager.force_64px_icons)
            {
                float currentDpi = GetCurrentDpiScale();
                // The 0.01 tolerance absorbs float rounding between the stored and measured scale,
                // so 1.25 versus 1.2500001 is not treated as a new DPI.
                bool isNewDpi = Math.Abs(currentDpi - SettingsManager.last_dpi_scale) > 0.01f;

                if (isNewMachine || isNewDpi)
                {
                    _needsAssetRebuild = true;
                    Logger.WriteToLog($"[Main] Forcing asset rebuild. Different Machine: {isNewMachine}, Different DPI: {isNewDpi}");
                }
            }

            // Re-apply DPI-sensitive window defaults on first run, a new machine, the stock window size or a minimized position
            bool isDefaultSize = SettingsManager.window_width == Constants.DEFAULT_WINDOW_WIDTH && SettingsManager.window_height == Constants.DEFAULT_WINDOW_HEIGHT;
            bool isMinimizedPosition = SettingsManager.window_x == -32000 || SettingsManager.window_y == -32000;
            bool applyDefaults = SettingsManager.IsFirstRun || isNewMachine || isDefaultSize || isMinimizedPosition;
            SettingsManager.ApplyDpiSensitiveDefaults(this, applyDefaults);

            _gameList.Filter = "";
            // The task is started here and awaited in MainForm_Shown, so loading overlaps the rest
            // of form setup.
            _initialLoadTask = InitialLoadAsync();
            _gameList.BackgroundImage = GetInitialBackground();
        }

        /// <summary>
        /// Main form shown event. Handles initial game selection, fade-in animation, and error messages.
        /// </summary>
        private async void MainForm_Shown(object sender, EventArgs e)
        {
            // 1. Apply bounds
            this.Bounds = new Rectangle(SettingsManager.window_x, SettingsManager.window_y, SettingsManager.window_width, SettingsManager.window_height);
            this.WindowState = SettingsManager.WindowState;

            // 2. Apply borderless fullscreen if requested in preferences
            if (SettingsManager.start_in_fullscreen)
            {
                // Ensure the window is restored before entering fullscreen
                if (this.WindowState == FormWindowState.Maximized)
                {
                    this.WindowState = FormWindowState.Normal;
                }

                ToggleFullscreen();
            }

            Logger.LogWindowGeometry(this);

            // Ensure the initial load is complete before applying controls
            if (_initialLoadTask != null)
            {
                await _initialLoadTask;
                _initialLoadTask = null;
            }

            // Ensure we don't steal focus if we are about to show a modal warning
            bool hasWarnings = ArchiveProvider.StartupWarnings.Any();

            // Set focus on the game list and initial selection
            if (!this.IsDisposed)
            {
                this.SetInitialGameSelection();
                if (!hasWarnings)
                {
                    _gameList?.SetFocus();
                }
            }

            // Fade-in animation for smooth transition
            StartFormFadeIn();

            // Show solid archive warnings found on startup
            if (hasWarnings)
            {
                LogDebug($"[Main] Displaying {ArchiveProvider.StartupWarnings.Count} solid archive warnings as an overlay.");
                ShowSolidArchiveWarningOverlay(ArchiveProvider.StartupWarnings);
            }
        }

        /// <summary>
        /// Called when startup has settled. Logs the startup timings, then starts background tasks for DAT scanning, favorites auditing, and logging system hardware.
        /// </summary>
        private void OnStartupSettled()
        {
            LogDebug("[Main] OnStartupSettled triggered.");

            // --- 🚀 Wall Clock & Profiler Results ---
            StartupProfiler.LogWallClockTime(Program.WallClockProfiler);
            StartupProfiler.SummarizeAndLog();

            // 1. Kick off deferred background tasks
            Task.Run(async () =>
            {
                // Short delay so the first paint and input are handled before DAT scanning starts
                // on the thread pool.
                await Task.Delay(100); // Allow UI to settle

                // Scan for DATs
                SettingsManager.ScanForAndAddDats();

                // Start DAT preload on the UI thread
                this.Invoke(() => _gameList.StartDatPreloadNow());

                // An F5 refresh rewrites the database and favorites flags, so the audit is skipped
                // while one is running.
                if (SettingsManager.audit_favorites_on_launch && !_isF5RefreshInProgress)
                {
                    await PerformFavoritesAuditAsync();
                }

                try
                {
                    // Grab system info
                    string systemInfoText = BenchmarkOverlayForm.GetSystemSummary(false);

                    // Log it cleanly via our Raw helper so our magic [pad] tags don't appear in the log file
                    Logger.WriteToLogRaw("\r\n" + systemInfoText);
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("[Main] Failed to log system hardware: " + ex.Message);
                }

            });
        }

        /// <summary>
        /// Sets the initial game selection based on the last selected game, or defaults to the first game in the list. Scrolls to center the selected game in the view.
        /// </summary>
        private void SetInitialGameSelection()
        {
            Game? game = null;
            string? last = SettingsManager.last_game;

            if (string.IsNullOrEmpty(last))
            {
                _gameList.SelectAndCenterGame(_gameList.FirstGame);
                return;
            }

            // Normalize
            string keyClean = last;
            string? ctx;

            if (last.StartsWith("main/", StringComparison.OrdinalIgnoreCase))
            {
                keyClean = last.Substring("main/".Length);
                ctx = "Full";
            }
            else if (last.Contains("/"))
            {
                ctx = "softlist";
            }
            else
            {
                ctx = "favorites";
            }

            switch (ctx)
            {
                case "Full":
                    LogDebug($"[SetInitialGameSelection] last_game is a main list key: '{keyClean}'");
                    game = _gameList.GetGameByName(keyClean, false);
                    break;

                case "softlist":
                    LogDebug($"[SetInitialGameSelection] last_game is a softlist key '{last}'");
                    // Softlist keys are looked up with the full "system/name" string; the second
                    // argument of GetGameByName differs between the main-list and favorites
                    // lookups.
                    game = _gameList.GetGameByName(last, true);
                    break;

                case "favorites":
                    LogDebug($"[SetInitialGameSelection] last_game is a favorites key '{keyClean}'");
                    game = _gameList.GetGameByName(keyClean, true);
                    break;
            }

            if (game == null)
            {
                LogDebug($"[SetInitialGameSelection] Fallback to first game. Raw='{last}', Context='{ctx}'");
            }

            // Any key that does not resolve, including a stale name after a MAME update, falls
            // back to the first game.
            _gameList.SelectAndCenterGame(game ?? _gameList.FirstGame);
        }

        /// <summary>
        /// Performs the initial cold or warm start load.
        /// </summary>
        /// <returns></returns>
        private async Task InitialLoadAsync()
        {
            // The list stays hidden until FinishInitialLoad has filtered it, so no empty or
            // partial list is drawn.
            _gameList.Visible = false;
            _gameList.InitializeGraphics();

            // Helper function for reporting progress to the splash form
            void progress(string message, int percent)
            {
                _splashForm?.UpdateProgress(message, percent);
            }

            Logger.LogEnvironmentSnapshot(Environment.CurrentDirectory);
            Logger.LogDisplayInformation(this);

            // --- Wire Up Events ---
            GameList.FilteringInProgress += OnFilteringInProgress;
            _gameList.DatBuilding += OnDatBuilding; // subscribe to DAT builder status updates
            _gameList.FavoritesCountChanged += OnFavoritesCountChanged; //Update window title with new fav count
            _gameList.TitleChanged += OnTitleChanged; //Update window title with new fav count

            // Initialize shared art cache BEFORE UI initialization to avoid race condition
            _artCache = new ArtCache(SettingsManager.art_cache_size_mb);
            _gameList.SetArtCache(_artCache);

            // Load all user preferences for the game list like column ordering, sorting, and visibility.
            //Will be passed on to PropertiesView if opened
            _gameList.LoadSettings(true);

            // Initialize asset cache
            _assetCache = new AssetCache();
            _gameList.SetAssetCache(_assetCache);

            // Resize slot 0 to match the atlas dimensions
            _gameList.UploadNewAtlas(_assetCache.IconAtlasBitmap);

            try
            {
                // Cold Start Condition
                if (_needsRebuild || _needsAssetRebuild || _needsSoftlistIndexRebuild) // Check if rebuild is needed based on cfg and db changes or asset cache invalidation
                {
                    // Initialize the art paths in SettingsManager based on the current settings and ROM lists
                    SettingsManager.InitializeArtPaths();

                    // Initialize the High-Performance Archive Provider with the list of art folders
                    ArchiveProvider.Instance.Initialize(SettingsManager.ArtPaths);

                    // --- Cold Start Path ---
                    LogDebug("Starting cold start workflow...");

                    // Parse ROMs and populate Machines into memory
                    XmlParser parser = new XmlParser();

                    // Parser status is shown on the splash form
                    Action<string> splashStatus = (status) => progress(status, 33);

                    // Parsing starts now and is awaited later, so the softlist parse below can run
                    // at the same time.
                    Task<(List<Machine> machines, MameInfo mameInfo)> pairingTask = parser.GetDataForRebuild(splashStatus);

                    // Parse softlists in parallel
                    Task<Dictionary<string, SoftlistIndexItem>>? slTask = null;
                    // The softlist parse only runs when its index needs rebuilding. Otherwise
                    // slTask stays null and the cached index is used.
                    if (_needsSoftlistIndexRebuild)
                    {
                        IProgress<string> slProgress = new Progress<string>(msg => Logger.LogDebug("[SLP] " + msg));
                        slTask = Task.Run(() => SoftlistParser.ParseAll(slProgress));
                    }

                    var (machines, mameInfo) = await pairingTask;

                    _mameInfo = mameInfo; // Store for window title pres

                    // Write the database while the softlists are parsed
                    Task<List<Machine>> dbWriteTask = WriteDatabaseAndMetaAsync(machines, mameInfo, progress);
                    // Task.CompletedTask stands in when there is no softlist task, so WhenAll
                    // works either way. The database write result replaces machines because it is
                    // reloaded from the database.
                    await Task.WhenAll(dbWriteTask, slTask ?? Task.CompletedTask);
                    machines = await dbWriteTask;

                    if (slTask != null)
                    {
                        var slMap = await slTask;
                        LogDebug("[InitialLoadAsync] Softlist parse done. Linking to parent machines...");
                        // Software lists with no known owning machine are parented to themselves,
                        // so ParentSystemName is never left unset.
                        foreach (var slItem in slMap.Values)
                        {
                            // SoftlistToMachineMap is filled by the database write, so linking
                            // must happen after dbWriteTask completes.
                            if (DatabaseManager.SoftlistToMachineMap.TryGetValue(slItem.SystemName, out var parent))
                            {
                                slItem.ParentSystemName = parent;
                            }
                            else
                            {
                                slItem.ParentSystemName = slItem.SystemName;
                            }
                        }
                        DatabaseManager.SoftlistIndex = slMap;
                        DatabaseManager.Instance.SaveSoftlistIndexCache();
                    }

                    // Build the icon cache if needed, otherwise load it from disk
                    if (_needsAssetRebuild)
                    {
                        IProgress<string> progressReporter = new Progress<string>(msg => progress(msg, 95));
                        // 1.0f explicitly builds a 16x16 base. Windows handles the scaling.
                        float iconScale = SettingsManager.force_64px_icons ? 1.0f : GetCurrentDpiScale();
                        // Build Cache
                        Bitmap bakedAtlas = await _assetCache.BuildAndSaveAsync(progressReporter, iconScale, machines);
                        _gameList.UploadNewAtlas(bakedAtlas);
                    }
                    else
                    {
                        // Cache is valid - just load from disk silently
                        Bitmap? loadedAtlas = await _assetCache.LoadFromCacheAsync();
                        if (loadedAtlas != null)
                        {
                            _gameList.UploadNewAtlas(loadedAtlas);
                        }
                    }

                    await FinishInitialLoad(progress, isColdStart: true);

                    OnStartupSettled(); //call the lsit of aditional task needed to run once the UI is ready and still responsive

                    // The return skips the warm path; the finally block still runs and sets the
                    // title bar.
                    return; // Cold start complete
                }

                // --- Warm Start Path ---
                LogDebug("Starting warm start workflow...");

                // Deferred work (art paths, softlists, favorites, icon atlas) runs in the background
                // while we load the database concurrently.
                Task.Run(() => RunWarmStartBackgroundAsync());

                if (DatabaseManager.AllMachines == null || !DatabaseManager.AllMachines.Any())
                {
                    await DatabaseManager.Instance.LoadAllMachinesIntoMemoryAsync();
                }

                // Favorites sync is skipped here because RunWarmStartBackgroundAsync does it and
                // then refilters.
                await FinishInitialLoad(progress, isColdStart: false, skipFavoritesSync: true);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("FATAL: " + ex.ToString());
                MessageBox.Show(this, "A fatal error occurred during startup.", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Startup cannot continue with no machine data, so the application exits after the
                // message.
                Application.Exit();
            }
            finally
            {
                // In the warm path _mameInfo is not set by parsing, so it is read from the
                // database before the title is built.
                if (_mameInfo == null)
                    _mameInfo = DatabaseManager.Instance.GetMameInfo();
                UpdateTitleBar();
            }
        }

        /// <summary>
        /// Warm start background work: art paths, softlist index, favorites sync and icon atlas load or rebuild.
        /// </summary>
        private async Task RunWarmStartBackgroundAsync()
        {
            var sw = new Stopwatch();

            sw.Restart();
            SettingsManager.InitializeArtPaths();
            ArchiveProvider.Instance.Initialize(SettingsManager.ArtPaths);
            sw.Stop();
            StartupProfiler.AddDeferredEvent("Art Path/Archive Init", sw.ElapsedMilliseconds);

            sw.Restart();
            bool softlistLoaded = DatabaseManager.Instance.LoadSoftlistIndexCache();
            sw.Stop();
            if (softlistLoaded)
            {
                StartupProfiler.AddDeferredEvent("Softlist Index Load", sw.ElapsedMilliseconds);
            }
            else
            {
                Logger.WriteToLog("[Main] Softlist cache load failed or invalid. Triggering immediate background rebuild.");
                var rebuildSw = Stopwatch.StartNew();
                // When the cached softlist index cannot be loaded, it is rebuilt on this
                // background thread and saved, so the next warm start can use the cache.
                DatabaseManager.SoftlistIndex = SoftlistParser.ParseAll(new Progress<string>(msg => Logger.LogDebug("[SLP-Warm] " + msg)));
                DatabaseManager.Instance.SaveSoftlistIndexCache();
                rebuildSw.Stop();
                StartupProfiler.AddDeferredEvent("Softlist Rebuild (Warm Fallback)", rebuildSw.ElapsedMilliseconds);
            }

            sw.Restart();
            await DatabaseManager.Instance.SyncFavoritesAsync();
            sw.Stop();
            StartupProfiler.AddDeferredEvent("Favorites Sync", sw.ElapsedMilliseconds);

            // The form may be closed or not yet have a handle while this runs on a background
            // thread; Invoke would then throw.
            if (!this.IsDisposed && this.IsHandleCreated)
            {
                this.Invoke(new Action(() =>
                {
                    _gameList.FavoritesMode = (FavoritesMode)SettingsManager.favorites_mode;
                    string lastGame = SettingsManager.last_game;
                    // Refilters after the sync, with last_game passed so the selection is kept,
                    // because the first filter ran before the favorites were synced.
                    _ = _gameList.FilterGamesAsync(lastGame, true);
                    LogDebug("[Main] Background favorites sync and UI refresh complete.");
                }));
            }

            sw.Restart();
            // A separate AssetCache is used only to check validity. An invalid cache is logged and
            // the atlas load below still runs.
            using (var cacheValidator = new AssetCache())
            {
                if (!cacheValidator.IsCacheValid(SettingsManager.icons_directory))
                {
                    Logger.WriteToLog("[Main] Asset cache invalid in background check. Rebuild may be needed next launch.");
                }
                else
                {
                    LogDebug("[Main] Asset cache confirmed valid in background.");
                }
            }

            // A null result means no usable atlas on disk, which falls through to the background
            // rebuild.
            Bitmap? cachedAtlas = await _assetCache!.LoadFromCacheAsync();
            sw.Stop();
            StartupProfiler.AddDeferredEvent("Parallel Atlas Valid+Load", sw.ElapsedMilliseconds);

            if (cachedAtlas != null)
            {
                if (!this.IsDisposed)
                {
                    this.Invoke(new Action(() =>
                    {
                        _gameList.UploadNewAtlas(cachedAtlas);
                        // The icon fade-in calls OnStartupSettled when it finishes, so warm-start
                        // deferred tasks wait for the icons.
                        _gameList.StartIconFadeIn(OnStartupSettled);
                    }));
                }
                // The return stops the rebuild below from running once a cached atlas has loaded.
                return;
            }

            sw.Restart();
            Logger.WriteToLog("[Main] Cache miss on warm start. Triggering automatic background rebuild.");
            IProgress<string> silentProgress = new Progress<string>(msg => { });
            // The warm-path rebuild always bakes at scale 1.0, unlike the cold path, which uses
            // the DPI scale unless force_64px_icons is set.
            float iconScale = 1.0f;
            Bitmap? newAtlas = await _assetCache.BuildAndSaveAsync(silentProgress, iconScale, DatabaseManager.AllMachines);
            sw.Stop();
            StartupProfiler.AddDeferredEvent("Atlas Rebuild (Background)", sw.ElapsedMilliseconds);

            if (newAtlas != null && !this.IsDisposed)
            {
                this.Invoke(new Action(() =>
                {
                    _gameList.UploadNewAtlas(newAtlas);
                    _gameList.StartIconFadeIn(OnStartupSettled);
                }));
            }
        }

        /// <summary>
        /// Final step: Scroll and Filter.
        /// </summary>
        private async Task FinishInitialLoad(Action<string, int> progress, bool isColdStart = false, bool skipFavoritesSync = false)
        {
            var sw = new System.Diagnostics.Stopwatch();

            // Empty or null data is reloaded from the database. The warm path may already have
            // loaded it, in which case this does nothing.
            if (DatabaseManager.AllMachines == null || !DatabaseManager.AllMachines.Any())
            {
                sw.Restart();
                await DatabaseManager.Instance.LoadAllMachinesIntoMemoryAsync();
                sw.Stop();
                IV_Play.Classes.StartupProfiler.AddEvent("Load All Machines (Warm)", sw.ElapsedMilliseconds);
            }

            if (!skipFavoritesSync)
            {
                sw.Restart();
                await DatabaseManager.Instance.SyncFavoritesAsync();
                sw.Stop();
                IV_Play.Classes.StartupProfiler.AddEvent("Sync Favorites (Warm)", sw.ElapsedMilliseconds);
            }
            else
            {
                LogDebug("[FinishInitialLoad] Skipping synchronous favorites sync (delegated to background).");
            }

            // After a cold start the canonical list cache must be built before the first filtering.
            if (isColdStart)
            {
                // Before filtering the UI for the first time after a big rebuild, 
                // ensure the canonical dataset is fully generated and saved to cache.
                progress?.Invoke("Verifying game list cache...", 98);
                LogDebug("[FinishInitialLoad] Cold start. Forcing canonical cache build before initial filtering.");
                await _gameList.BuildGameLists(true);
            }
            else
            {
                LogDebug("[FinishInitialLoad] Warm start. Skipping canonical cache build.");
            }

            sw.Restart();
            progress?.Invoke("Filtering game list...", 100);
            await _gameList.FilterGamesAsync();
            sw.Stop();
            IV_Play.Classes.StartupProfiler.AddEvent("Initial FilterGamesAsync (Warm)", sw.ElapsedMilliseconds);

            if (_splashForm != null && !_splashForm.IsDisposed)
            {
                // The splash form may belong to another UI thread, so it is closed through its own
                // Invoke.
                _splashForm.Invoke(new Action(_splashForm.Close));
            }

            sw.Restart();
            // Show the UI immediately. 
            _gameList.Visible = true;

            // Restore from minimized state, then raise window above all others
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
            // From here ProcessDialogKey and MainForm_Activated respond; before this they do
            // nothing custom.
            _isReady = true;
            sw.Stop();
            IV_Play.Classes.StartupProfiler.AddEvent("Show & Activate UI", sw.ElapsedMilliseconds);
            
            StartupProfiler.Stop();
        }

        /// <summary>
        /// Smoothly fades in the main form at startup.
        /// </summary>
        private void StartFormFadeIn()
        {
            // Animation speed should ideally use hardware timing, but keeping 15ms interval behavior
            var sw = Stopwatch.StartNew();
            // A 15 ms tick checks elapsed time instead of counting ticks, so the fade ends on time
            // even if ticks arrive late.
            _formFadeInTimer = new Timer { Interval = 15 };
            _formFadeInTimer.Tick += (s, e) =>
            {
                // Target 10ms total fade time. 
                // interval is 15ms. Since we want to stay CPU efficient, we use recorded elapsed time.
                double currentTime = sw.Elapsed.TotalSeconds;
                // With a 10 ms target and a 15 ms interval, the first tick usually finds progress
                // of 1.0 or more, so the form reaches full opacity in one step.
                double targetTime = 0.01; // 10ms

                double progress = currentTime / targetTime;
                if (progress >= 1.0)
                {
                    Opacity = 1.0;
                    // The timer stops itself and clears the field once opacity reaches 1.0, so it
                    // never runs again.
                    _formFadeInTimer.Stop();
                    _formFadeInTimer.Dispose();
                    _formFadeInTimer = null;
                    sw.Stop();
                }
                else
                {
                    // Linear fade is fine for 10ms as it's extremely fast
                    Opacity = progress;
                }
            };
            _formFadeInTimer.Start();
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e) { }

        /// <summary>
        /// Event handler for when the main form is activated (focused). Sets focus to the game list to preserve selection and title. Suppresses auto-focus if a game was just launched.
        /// </summary>
        private void MainForm_Activated(object sender, EventArgs e)
        {
            // Only do this if the form is fully ready.
            if (_isReady)
            {
                // Skip automatic re-focus events that occur shortly after a game was launched.
                if ((DateTime.Now - _lastGameLaunchTime).TotalSeconds < 10)
                {
                    LogDebug("MainForm activated, but a game was launched recently. Skipping SetFocus().");
                    return;
                }

                // If it's a legitimate activation (user clicked the window), proceed as normal.
                _gameList.SetFocus();
            }
        }
        /// <summary>
        /// Handles the FormClosing event of the MainForm, responsible for saving application state, user preferences, and cleaning up resources upon application exit.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // --- 🛑 Bypass Save Logic During Factory Reset ---
            // If we are currently performing a factory reset, the temp config file has ALREADY 
            // been saved to disk by Program.InitiateFactoryReset(). Saving it again here
            // would overwrite that file and restore old settings.
            if (Program.IsPerformingReset)
            {
                return;
            }
            
            Logger.LogDebug("[Main] FormClosing event fired.");
            // Save window position and size
            if (this.WindowState != FormWindowState.Minimized)
            {
                SettingsManager.WindowState = this.WindowState;
                // Maximized state is saved, but coordinates only for Normal, so restoring a
                // maximized window keeps the last normal size.
                if (this.WindowState == FormWindowState.Normal)
                {
                    SettingsManager.window_x = this.Location.X;
                    SettingsManager.window_y = this.Location.Y;
                    SettingsManager.window_width = this.Width;
                    SettingsManager.window_height = this.Height;
                }
            }

            // Save selected game
            if (_gameList.SelectedGame != null)
            {
                var selected = _gameList.SelectedGame;

                // The saved key format is what SetInitialGameSelection parses: "system/name" for
                // softlists, plain name for favorites, and "main/name" for the main list.
                if (!string.IsNullOrEmpty(selected.SystemName))
                {
                    // Softlist entry — save in "systemname/gamename" form
                    SettingsManager.last_game = selected.SystemName + "/" + selected.Name;
                }
                else
                {
                    // Main list or favorites
                    // Check which sublist the current index belongs to
                    if (selected.Index < _gameList.FavoritesCount)
                    {
                        // Favorite entry (no prefix)
                        SettingsManager.last_game = selected.Name;
                    }
                    else
                    {
                        // Main list entry — save with "main/" prefix
                        SettingsManager.last_game = "main/" + selected.Name;
                    }
                }

                LogDebug("Saving last_game as: " + SettingsManager.last_game);
            }

            // Save Machine ID and DPI
            SettingsManager.last_machine_id = GetMachineId();
            SettingsManager.last_dpi_scale = GetCurrentDpiScale();

            // Write all the settings
            SettingsManager.WriteSettingsToFile();


            // Unsubscribe from events not already cleaned up within GameList.Dispose()
            GameList.FilteringInProgress -= OnFilteringInProgress;
            _gameList.DatBuilding -= OnDatBuilding;
            _gameList.FavoritesCountChanged -= OnFavoritesCountChanged;
            _gameList.TitleChanged -= OnTitleChanged;

            // Cleanup overlay forms to remove the runtime reference holds.
            _solidArchiveOverlayForm?.Dispose();

            // Cleanup High-Performance Archive Provider and close any open ZIP streams
            ArchiveProvider.Instance.Dispose();

            // Remove towering log files that were dumped with the F2 key within the [Emu] section
            Logger.RemoveF2DumpsFromFile();
            Logger.Stop();
        }

        /// <summary>
        /// Event handler for when resizing has ended. Saves new size to user settings variables.
        /// </summary>
        private void MainForm_ResizeEnd(object? sender, EventArgs e)
        {
            // While fullscreen the bounds are the screen size, so they are not stored as the
            // window size.
            if (this.WindowState == FormWindowState.Normal && !_isFullscreen)
            {
                SettingsManager.window_width = this.Width;
                SettingsManager.window_height = this.Height;
                SettingsManager.window_x = this.Location.X;
                SettingsManager.window_y = this.Location.Y;
            }
        }

        /// <summary>
        /// Dismiss the notification panel on enter as well as focus the gamelist
        /// </summary>
        private void DismissNotificationPanel()
        {
            _lblUpdateMessage.Text = "";
            _pnlUpdateNotification.Visible = false;
            _gameList.Enabled = true;
            _gameList.SetFocus();
        }

        /// <summary>
        /// Handles keyboard input events for the form, enabling keyboard shortcuts and their actions.
        /// </summary>
        /// <param name="keyData"></param>
        /// <returns></returns>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Until loading is done, keys get only default handling, so shortcuts cannot act on a
            // half-loaded list.
            if (!_isReady)
                return base.ProcessDialogKey(keyData);

            LogDebug($"ProcessDialogKey: {keyData}");
            Keys benchmarkKey;
            // benchmark_selected_game_key is parsed on every keypress. An unparsable value falls
            // back to Ctrl+B.
            try
            {
                benchmarkKey = (Keys)new KeysConverter().ConvertFromString(SettingsManager.benchmark_selected_game_key)!;
            }
            catch
            {
                benchmarkKey = Keys.Control | Keys.B;
            }

            // The benchmark key is checked first, so it takes priority over any configured
            // shortcut with the same keys.
            if (keyData == benchmarkKey)
            {
                BenchmarkSelectedGame();
                return true;
            }

            // Alt+0..9 switches the art type
            if ((keyData & Keys.Alt) == Keys.Alt && (keyData & Keys.KeyCode) >= Keys.D0 && (keyData & Keys.KeyCode) <= Keys.D9)
            {
                int index = (int)(keyData & Keys.KeyCode) - (int)Keys.D0;
                if (index < SettingsManager.ArtPaths.Count)
                {
                    var path = SettingsManager.ArtPaths.ElementAtOrDefault(index);
                    // Paths ending in .dat or .xml are text data rather than image art, so
                    // Alt+digit does not switch to them; the key is still consumed.
                    if (path == null || !Regex.IsMatch(path, @"\.(dat|xml)$", RegexOptions.IgnoreCase))
                        _gameList.SwitchArtAndFocus(index);
                }
                return true;
            }

            // Each branch returns only when it did something. When none apply, the key goes on to
            // the later checks, where the same key may also be a close key.
            if (ShortcutManager.ExitSoftlistOrFilterKeys.Contains(keyData))
            {
                // Priority 1: Dismiss the DAT overlay if it's active.
                if (_gameList.IsDatOverlayActive)
                {
                    _gameList.ToggleDatOverlay();
                    return true;
                }

                // Priority 2: Exit the softlist view if in it.
                if (_gameList.IsInSoftlistView)
                {
                    _gameList.ExitSoftlistView();
                    return true;
                }

                // Priority 3: Clear the search filter ONLY if a filter is active.
                if (!string.IsNullOrEmpty(_gameList.Filter))
                {
                    _gameList.Filter = "";
                    return true;
                }
            }

            if (ShortcutManager.ShowPropertiesKeys.Contains(keyData))
            {
                _tsProperties_Click();
                return true;
            }

            // Shift+Tab cycles the view backwards
            if (keyData == (Keys.Shift | Keys.Tab))
            {
                if (_gameList.IsTextViewFocused())
                {
                    // In text view, deactivate back to image view
                    _gameList.DeactivateTextView();
                }
                else
                {
                    // In image view, cycle view mode backwards
                    _gameList.CycleViewMode(-1);
                }
                return true;
            }

            if (ShortcutManager.CycleViewKeys.Contains(keyData) || keyData == Keys.Tab)
            {
                if (_gameList.IsTextViewFocused())
                {
                    // In text view, deactivate back to image view
                    _gameList.DeactivateTextView();
                }
                else
                {
                    // In image view, cycle view mode forwards
                    _gameList.CycleViewMode(1);
                }
                return true;
            }

            // Block non-favorites related shortcuts if a custom gamelist is active
            bool isCustomList = !string.IsNullOrEmpty(SettingsManager.custom_gamelist);
            // Arcade is a custom gamelist name that still allows favorites shortcuts; any other
            // custom list blocks them.
            bool isArcadeMode = isCustomList && SettingsManager.custom_gamelist.Equals("Arcade", StringComparison.OrdinalIgnoreCase);

            if (ShortcutManager.CycleFavoritesKeys.Contains(keyData))
            {
                if (!isCustomList || isArcadeMode) _tsFavorites_Click();
                else LogDebug("Cycle Favorites shortcut (Alt+D) blocked in Custom Gamelist view.");
                return true;
            }

            if (ShortcutManager.CycleIconsKeys.Contains(keyData))
            {
                // This key is not blocked when a custom list is active.
                // This allows the user to switch icon sizes even in Arcade mode 
                // while still blocking the actual favorite toggling.
                CycleIconSizingPreset();
                return true;
            }

            if (ShortcutManager.CycleThemeKeys.Contains(keyData))
            {
                // Check cooldown using the toast duration setting
                var cooldown = _gameList?.ToastTimerInterval ?? 2000;

                // The first press, or a press after the toast duration has passed, only shows the
                // current theme. A press while the toast is still showing cycles the theme.
                if (_lastThemeInfoShown == DateTime.MinValue || (DateTime.Now >= _lastThemeInfoShown.AddMilliseconds(cooldown)))
                {
                    // Show String Theme Info Overlay if cooldown expired
                    // ShowToast is now self-managed (hides on new toast)
                    _gameList.ShowToast("Current Theme: " + SettingsManager.gamelist_theme);
                    _lastThemeInfoShown = DateTime.Now;
                    LogDebug($"[Main] {keyData} pressed. Cooldown expired. Showing theme info toast.");
                }
                else
                {
                    // Theme Cycling
                    // Determine direction: Delete cycles forward, other theme keys cycle backwards
                    if (keyData == Keys.Delete)
                    {
                        CycleTheme(1);
                        LogDebug($"[Main] {keyData} pressed. Cycling theme FORWARD.");
                    }
                    else
                    {
                        CycleTheme(-1);
                        LogDebug($"[Main] {keyData} pressed. Cycling theme BACKWARD.");
                    }

                    // Reset the cooldown ONLY after successfully performing a cycle action
                    _lastThemeInfoShown = DateTime.Now;
                }
                return true;
            }

            if (ShortcutManager.CopyFilteredListKeys.Contains(keyData))
            {
                _gameList.CopyFilteredListToClipboard();
                return true;
            }

            if (ShortcutManager.ToggleFavoritesKeys.Contains(keyData))
            {
                // Block toggling favorites if a custom gamelist is active
                if (!isCustomList || isArcadeMode)
                {
                    _tsFavs_Click();
                }
                else
                {
                    LogDebug("Toggle Favorite shortcut (Ctrl+D) blocked in Custom Gamelist view.");
                }
                return true;
            }

            // --- Global Shortcuts ---
            if (ShortcutManager.OpenFilterDialogKeys.Contains(keyData))
            {
                // ControlKeyPressed is cleared because the modal filter dialog takes the key-up
                // that would otherwise reset it.
                _gameList.ControlKeyPressed = false;
                filterToolStripMenuItem_Click();
                return true;
            }

            if (ShortcutManager.SelectRandomGameKeys.Contains(keyData))
            {
                _gameList.SelectRandomGame();
                return true;
            }

            if (ShortcutManager.CycleCommandlineKeys.Contains(keyData))
            {
                CycleCommandLine();
                return true;
            }

            if (ShortcutManager.CycleCustomGamelistKeys.Contains(keyData))
            {
                // Check cooldown using the toast duration setting
                var cooldown = _gameList?.ToastTimerInterval ?? 2000;

                if (_lastGamelistInfoShown == DateTime.MinValue || (DateTime.Now >= _lastGamelistInfoShown.AddMilliseconds(cooldown)))
                {
                    // Show Current List info toast if cooldown expired
                    string current = string.IsNullOrEmpty(SettingsManager.custom_gamelist) ? "Full" : SettingsManager.custom_gamelist;
                    _gameList.ShowToast("Gamelist: " + current);
                    _lastGamelistInfoShown = DateTime.Now;
                    LogDebug($"[Main] {keyData} pressed. Cooldown expired. Showing gamelist info toast.");
                }
                else
                {
                    // Gamelist Cycling
                    if ((keyData & Keys.KeyCode) == Keys.Delete)
                    {
                        CycleCustomGamelist(1);
                        LogDebug($"[Main] {keyData} pressed. Cycling gamelist FORWARD.");
                    }
                    else
                    {
                        CycleCustomGamelist(-1);
                        LogDebug($"[Main] {keyData} pressed. Cycling gamelist BACKWARD.");
                    }

                    // Reset the cooldown ONLY after successfully performing a cycle action
                    _lastGamelistInfoShown = DateTime.Now;
                }
                return true;
            }

            if (ShortcutManager.CloseAppOrExitSoftlistOrFilterKeys.Contains(keyData))
            {
                // Context-Aware Priority (Solid Archive Warning takes precedence)
                if (_solidArchiveOverlayForm != null && _solidArchiveOverlayForm.Visible)
                {
                    _solidArchiveOverlayForm.Close();
                    return true;
                }

                if (_favoritesAuditOverlayForm != null && _favoritesAuditOverlayForm.Visible)
                {
                    _favoritesAuditOverlayForm.Close();
                    return true;
                }

                if (_isFullscreen)
                {
                    ToggleFullscreen();
                    return true;
                }

                if (_pnlUpdateNotification.Visible)
                {
                    DismissNotificationPanel();
                    return true;
                }

                if (_benchmarkOverlayForm != null && _benchmarkOverlayForm.Visible)
                {
                    _benchmarkOverlayForm.Close();
                    return true;
                }

                // If any UI element consumes ESC, do not fall through to close the app
                if (_gameList.IsDatOverlayActive || _gameList.IsTextViewFocused())
                {
                    return base.ProcessDialogKey(keyData);
                }

                // Clear filter (if any) -> Exit Softlist -> Close App
                if (!string.IsNullOrEmpty(_gameList.Filter))
                {
                    _gameList.Filter = "";
                    return true;
                }

                // In a softlist view the close key leaves the view; the application only closes
                // from the main list with no filter.
                if (_gameList.IsInSoftlistView)
                {
                    _gameList.ExitSoftlistView();
                }
                else
                {
                    // Final fallback: Close the application
                    Close();
                }
                return true;
            }

            // Global Toggles (Preferences, Help, Refresh, etc.)
            if (ShortcutManager.HelpKeys.Contains(keyData))
            {
                _tsHelpForm_Click();
                return true;
            }

            if (ShortcutManager.ToggleLogOverlayKeys.Contains(keyData))
            {
                _gameList.ToggleLogOverlay();
                return true;
            }

            // ConfigForm now handles its own keyboard navigation
            if (ShortcutManager.ToggleConfigOverlayKeys.Contains(keyData))
            {
                _gameList.ToggleConfigOverlay();
                return true;
            }

            if (ShortcutManager.RelinkMameKeys.Contains(keyData))
            {
                _tsPairing_Click(this, EventArgs.Empty);
                return true;
            }

            if (ShortcutManager.RefreshKeys.Contains(keyData))
            {
                _tsRefresh_Click(this, EventArgs.Empty);
                return true;
            }
            if (ShortcutManager.AssetAuditKeys.Contains(keyData))
            {
                RunAssetAuditAsync();
                return true;
            }

            if (ShortcutManager.TogglePerfOverlayKeys.Contains(keyData))
            {
                _gameList.TogglePerformanceOverlay();
                return true;
            }

            if (ShortcutManager.FactoryResetKeys.Contains(keyData))
            {
                HandleFactoryReset();
                return true;
            }

            if (ShortcutManager.ToggleBenchmarkOverlayKeys.Contains(keyData))
            {
                ToggleBenchmarkOverlay();
                return true;
            }

            if (ShortcutManager.RunBVTKeys.Contains(keyData))
            {
                RunBVT();
                return true;
            }

            if (ShortcutManager.ToggleFullscreenKeys.Contains(keyData))
            {
                ToggleFullscreen();
                return true;
            }

            // Notification Panel Enter handling
            if (keyData == Keys.Enter && _pnlUpdateNotification.Visible)
            {
                DismissNotificationPanel();
                return true;
            }

            return base.ProcessDialogKey(keyData);
        }

        #endregion Main form Event Handlers

        #region Methods

        private void BenchmarkSelectedGame()
        {
            LogDebug("BenchmarkSelectedGame called.");
            // With no selection nothing happens, so no launch command is built and no overlay
            // opens.
            if (_gameList.SelectedGame == null) return;

            string? launchCommand = _gameList.GetLaunchCommandForSelectedGame();
            if (string.IsNullOrEmpty(launchCommand))
            {
                LogDebug("Could not construct launch command for selected game.");
                return;
            }

            // Overlays on the list are closed before the MAME path check, so a failed check still
            // leaves the list clear.
            _gameList.DismissAllOverlays();

            string mameExe = SettingsManager.MAME_EXE;
            if (string.IsNullOrEmpty(mameExe) || !File.Exists(mameExe))
            {
                MessageBox.Show(this, "MAME executable path not configured or not found.", "Benchmark Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _gameList.SetFocus();
                return;
            }

            var selectedGames = new List<string> { launchCommand };

            // Close existing benchmark overlay if open
            if (_benchmarkOverlayForm != null && !_benchmarkOverlayForm.IsDisposed) _benchmarkOverlayForm.Close();

            _benchmarkOverlayForm = new BenchmarkOverlayForm(mameExe, selectedGames);
            // Match the same sizing and centering logic as the batch benchmark overlay
            _benchmarkOverlayForm.Width = (int)(this.Width * 0.8);
            _benchmarkOverlayForm.Height = (int)(this.Height * 0.7);
            _benchmarkOverlayForm.StartPosition = FormStartPosition.Manual;
            _benchmarkOverlayForm.Left = this.Left + (this.Width - _benchmarkOverlayForm.Width) / 2;
            _benchmarkOverlayForm.Top = this.Top + (this.Height - _benchmarkOverlayForm.Height) / 2;
            _benchmarkOverlayForm.FormClosed += (s, args) =>
            {
                LogDebug("Single game benchmark overlay closed.");
                // The field is cleared on close so ToggleBenchmarkOverlay creates a new form next
                // time.
                _benchmarkOverlayForm = null; // Clear reference
                _gameList.SetFocus();
            };
            _benchmarkOverlayForm.Show(this);
        }

        /// <summary>
        /// Changes the theme by a specified direction within the Cycle Themes list
        /// </summary>
        /// <param name="direction"> 1 or -1 </param>
        private void CycleTheme(int direction = 1)
        {
            LogDebug($"[Main] CycleTheme (Direction: {direction}) called.");

            // Use the "Cycle Theme" item names specifically configured by the user
            var cycleThemes = SettingsManager.EnabledCycleThemeNames;

            if (!cycleThemes.Any())
            {
                LogDebug("[Main] CycleTheme: No themes configured for cycle in IV-Play.cfg.");
                return;
            }

            string? currentTheme = SettingsManager.gamelist_theme;

            // Find the current theme in the cycle list
            int currentIndex = cycleThemes.FindIndex(t => t.Equals(currentTheme, StringComparison.OrdinalIgnoreCase));
            // When the current theme is not in the cycle list, forward starts at index 0 and
            // backward starts at the last entry.
            if (currentIndex == -1)
            {
                currentIndex = (direction == 1) ? -1 : 0;
                LogDebug("[Main] CycleTheme: Current session theme '" + currentTheme + "' not found in cycle list. Resetting index.");
            }

            int nextIndex = currentIndex + direction;
            // Wraps at both ends. With 3 themes, forward from index 2 gives 0 and backward from
            // index 0 gives 2.
            if (nextIndex >= cycleThemes.Count)
            {
                nextIndex = 0;
            }
            if (nextIndex < 0)
            {
                nextIndex = cycleThemes.Count - 1;
            }

            string? nextTheme = cycleThemes[nextIndex];

            LogDebug($"[Main] CycleTheme: Current='{currentTheme}' (Index={currentIndex}), Next='{nextTheme}' (Index={nextIndex})");
            
            // Clear the random dynamic theme cache before applying the session theme state
            SettingsManager.ClearRandomDynamicThemeCache();
            
            // 1. Update only the session theme in memory (never persist to file during cycle)
            SettingsManager.gamelist_theme = nextTheme;

            // 2. If random themes are OFF, update the user setting in memory (not file)
            // so it persists if the user closes the app without going to Preferences.
            // (Preferences will write user_selected_theme to file when explicitly saved)
            if (!SettingsManager.random_dynamic_theme)
            {
                SettingsManager.user_selected_theme = nextTheme;
                LogDebug($"[Main] CycleTheme: Random themes are OFF. Persisting '{nextTheme}' as user_selected_theme.");
            }
            else
            {
                LogDebug($"[Main] CycleTheme: Random themes are ON. '{nextTheme}' is session-only.");
            }

            // 3. ENFORCE SUPPRESSION: This is the key. We set the mode to tell LoadSettings
            // to skip the "isSessionTheme" check that normally resets the brightness.
            SettingsManager.BrightnessOverrideMode = ThemeOverrideMode.SuppressedByCycle;
            LogDebug($"[Main] CycleTheme: Setting BrightnessOverrideMode = {nameof(ThemeOverrideMode.SuppressedByCycle)}");
            LogDebug($"[Main] CycleTheme: Applying theme '{nextTheme}' and suppressing brightness override for this update.");

            // Reload settings without forcing
            _gameList.LoadSettings(false);

            _gameList.ShowToast("Current Theme: " + nextTheme);

            _gameList.SetFocus();
        }

        private void CycleCommandLine()
        {
            LogDebug("[Main] CycleCommandLine called.");

            // History is a '|'-separated list. Split always returns at least one item, so an empty
            // history gives one empty entry rather than an empty list; it counts as empty.
            var history = SettingsManager.command_line_history
                          .Split('|')
                          .Select(s => s.Trim())
                          .ToList();

            if (!history.Any(s => s.Length > 0))
            {
                LogDebug("[Main] Command line history is empty.");

                // Create a toast for notifying the user that the command line is empty
                _gameList.ShowToast("Command Line History is Empty", Color.OrangeRed);

                return;
            }

            // Get current command line and its index
            string? currentCmd = SettingsManager.command_line_switches;
            // When the current switches are not in the history, the index is -1, so the cycle
            // starts at entry 0.
            int currentIndex = history.FindIndex(s => s.Equals(currentCmd, StringComparison.OrdinalIgnoreCase));

            // Calculate next index
            int nextIndex = (currentIndex + 1) % history.Count;
            string? nextCmd = history[nextIndex];

            // Update in memory and write on close (not cycle)
            SettingsManager.command_line_switches = nextCmd;

            LogDebug($"[Main] Cycled command line from '{currentCmd}' (Index={currentIndex}) to '{nextCmd}' (Index={nextIndex})");

            // Send confirmation the command line changed
            _gameList.ShowToast(string.IsNullOrEmpty(nextCmd) ? "Command line: [None]" : "Command line: " + nextCmd);
            _gameList.SetFocus();
        }

        /// <summary>
        /// Changes the gamelist by a specified direction within the custom gamelist and arcade options
        /// </summary>
        /// <param name="direction">1 for forward or -1 for backward</param>
        private async void CycleCustomGamelist(int direction = 1)
        {
            LogDebug($"[Main] CycleCustomGamelist (Direction: {direction}) called.");

            var custom = CustomIniParser.Parse(SettingsManager.custom_gamelist_ini);

            // Build sorted list: Full, Arcade, then Custom sorted by name
            var lists = new List<string>
            {
                "Full",
                "Arcade"
            };

            lists.AddRange(
                custom.Keys
                    .OrderBy(k => k)
                );
            string currentList = SettingsManager.custom_gamelist;
            if (string.IsNullOrEmpty(currentList)) { currentList = "Full"; }

            int currentIndex = lists.FindIndex(l => l.Equals(currentList, StringComparison.OrdinalIgnoreCase));
            // An unknown current list starts forward at index 0 and backward at the last entry, as
            // in CycleTheme.
            if (currentIndex == -1) currentIndex = (direction == 1) ? -1 : 0;

            int nextIndex = currentIndex + direction;
            if (nextIndex >= lists.Count)
            {
                nextIndex = 0;
            }
            if (nextIndex < 0)
            {
                nextIndex = lists.Count - 1;
            }

            string nextList = lists[nextIndex];
            LogDebug($"[Main] Cycling custom gamelist from '{currentList}' (Index={currentIndex}) to '{nextList}' (Index={nextIndex})");

            // Update in memory and write on close (not cycle)
            SettingsManager.custom_gamelist = (nextList == "Full") ? "" : nextList;

            await _gameList.FilterGamesAsync();

            _gameList.ShowToast("Gamelist: " + nextList);

            _gameList.SetFocus();
        }

        /// <summary>
        /// Rotates the highlighted game icon through preconfigured sizes.
        /// </summary>
        /// <remarks>
        /// Constructs the cycle dynamically from the IconScalingPresets dictionary and appends 
        /// "Custom" if the custom slider values don't match a preset.
        /// </remarks>
        private void CycleIconSizingPreset()
        {
            // 1. Dynamically build the list from SettingsManager (which controls IV-Play.cfg)
            var presets = SettingsManager.IconScalingPresets.ToList();
            // The cycle follows the order of IconScalingPresets, with "Custom" added at the end
            // when the custom sizes differ from every preset.
            var cycle = presets.Select(p => p.Key).ToList();

            // 2. Append "Custom" if the custom values don't match any of the presets
            bool isCustom = true;
            var current = (size: SettingsManager.icon_size_regular_custom, large: SettingsManager.icon_size_large_custom);

            foreach (var p in presets)
            {
                // Sizes are floats, so they are matched within 0.01 rather than compared exactly.
                if (Math.Abs(p.Value.regular - current.size) < 0.01 && Math.Abs(p.Value.large - current.large) < 0.01)
                {
                    isCustom = false;
                    break;
                }
            }
            if (isCustom) cycle.Add("Custom");

            // 3. Determine the current label by matching the active session settings
            int currentIndex = -1;
            for (int i = 0; i < presets.Count; i++)
            {
                if (Math.Abs(presets[i].Value.regular - SettingsManager.icon_size_regular) < 0.01 &&
                    Math.Abs(presets[i].Value.large - SettingsManager.icon_size_large) < 0.01)
                {
                    currentIndex = cycle.IndexOf(presets[i].Key);
                    break;
                }
            }

            // Fallback: If active values match custom ones, set index to 'Custom'
            if (currentIndex == -1 && isCustom && Math.Abs(SettingsManager.icon_size_regular - current.size) < 0.01 && Math.Abs(SettingsManager.icon_size_large - current.large) < 0.01)
            {
                currentIndex = cycle.IndexOf("Custom");
            }

            // 4. Calculate next index and extract label
            int nextIndex = (currentIndex + 1) % cycle.Count;
            string nextLabel = cycle[nextIndex];

            // 5. Update SettingsManager dynamically
            if (nextLabel == "Custom")
            {
                SettingsManager.icon_size_regular = SettingsManager.icon_size_regular_custom;
                SettingsManager.icon_size_large = SettingsManager.icon_size_large_custom;
            }
            else
            {
                var targetPreset = SettingsManager.IconScalingPresets[nextLabel];
                SettingsManager.icon_size_regular = targetPreset.regular;
                SettingsManager.icon_size_large = targetPreset.large;
            }

            // --- 🚀 Persist to disk so LoadSettings doesn't revert the icon size ---
            SettingsManager.WriteSettingsToFile();

            // Re-register shortcuts
            ShortcutManager.LoadFromSettings();

            // Capture current selection to re-center once sizes settle
            var gameToRestore = _gameList.SelectedGame;

            // 6. Apply and refresh
            _gameList.LoadSettings(true);
            _gameList.InvalidateView();

            // --- 🚀 Defer Re-centering ---
            if (gameToRestore != null)
            {
                // Row heights change during LoadSettings, so re-centering is posted to run after
                // layout has settled.
                this.BeginInvoke(() =>
                {
                    _gameList.SelectAndCenterGame(gameToRestore);
                });
            }

            _gameList.SetFocus();
        }



        /// <summary>
        /// Runs the Built-in Video Test (BVT) and streams results to a progress window.
        /// </summary>
        private async void RunBVT()
        {
            this.Cursor = Cursors.WaitCursor;

            // 1. Create the Overlay Form
            var bvtProgressForm = new Form
            {
                Text = "BVT In Progress...",
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                BackColor = Color.FromArgb(45, 45, 48),
                Owner = this,
                Opacity = 0.95,
                Width = this.Width - 16,
                Height = 300, // will update dynamically
                Padding = new Padding(20)
            };

            // 2. Create the RichTextBox
            var rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = SettingsManager.info_font_color,
                BorderStyle = BorderStyle.None,
                Font = SettingsManager.info_font,
                Padding = new Padding(10),
                Text = "Starting BVT..."
            };

            bvtProgressForm.Controls.Add(rtb);

            // 3. Positioning Logic
            if (this.WindowState != FormWindowState.Minimized)
            {
                // If main form is normal or maximized, hug the bottom edge
                bvtProgressForm.Left = this.Left + 8;
                bvtProgressForm.Top = this.Bottom;
                // The progress window sits under the main window. Its height is capped at 400 px
                // and by the space left above the bottom of the working area minus 20 px.
                bvtProgressForm.Height = Math.Min(400, Screen.FromControl(this).WorkingArea.Bottom - this.Bottom - 20);
                Logger.WriteToLog($"[BVT Progress Window] Placing Below Main: W={bvtProgressForm.Width}, H={bvtProgressForm.Height}, L={bvtProgressForm.Left}, T={bvtProgressForm.Top}");
            }
            else
            {
                // Fallback: Center on screen if main window is minimized
                var screen = Screen.FromControl(this);
                bvtProgressForm.Width = this.Width;
                bvtProgressForm.Height = screen.WorkingArea.Height / 3;
                bvtProgressForm.Left = screen.WorkingArea.Left + (screen.WorkingArea.Width - bvtProgressForm.Width) / 2;
                bvtProgressForm.Top = screen.WorkingArea.Top + (screen.WorkingArea.Height - bvtProgressForm.Height) / 2;
                Logger.WriteToLog($"[BVT Progress Window] Fallback Centered: W={bvtProgressForm.Width}, H={bvtProgressForm.Height}, L={bvtProgressForm.Left}, T={bvtProgressForm.Top}");
            }

            // 4. Force Display
            bvtProgressForm.Show(this);
            // Layout and an immediate repaint make the window show before the long BVT await
            // starts.
            bvtProgressForm.PerformLayout();
            bvtProgressForm.Update();

            // 5. Wire up progress for streaming updates to the UI.
            var progress = new Progress<string>(resultsSoFar =>
            {
                if (!rtb.IsDisposed)
                {
                    // Progress carries the full text so far, so each update replaces the box text
                    // and scrolls to the end.
                    rtb.BeginInvoke(new Action(() =>
                    {
                        rtb.Text = resultsSoFar;
                        rtb.SelectionStart = rtb.Text.Length;
                        rtb.ScrollToCaret();
                    }));
                }
            });

            string finalResults = "";
            try
            {
                // 6. Call the method in GameList. Wait for result before dismissing the progress and the gamelist UI
                finalResults = await _gameList.RunBVT(progress);
            }
            finally
            {
                bvtProgressForm?.Hide();
                bvtProgressForm?.Close();

                this.Cursor = Cursors.Default;
            }

            // 7. Log the final, complete results
            Logger.WriteToLogRaw("\r\n--- BVT RESULTS ---\r\n" + finalResults);

        }

        /// <summary>
        /// Handles the factory reset confirmation and execution.
        /// </summary>
        private void HandleFactoryReset()
        {
            if (MessageBox.Show(this,
                "This will perform a factory reset, deleting all settings and cached data.\n\nYour favorites and custom lists will be preserved.\n\nAre you sure you want to continue?",
                "Confirm Factory Reset",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                Program.InitiateFactoryReset();
            }
        }



        private async Task RebuildIconCacheAsync(List<Machine> machines)
        {
            LogDebug("Core icon cache rebuild logic started.");

            // Ensure the old atlas is completely gone from static memory to prevent OOM during rebuild
            AssetCache.Invalidate();

            // Re-instantiate the icon atlas manager to respect any changed icon scale settings
            _assetCache?.Dispose();
            _assetCache = new AssetCache();
            _gameList.SetAssetCache(_assetCache);

            // Progress messages are shown in the notification panel
            IProgress<string> progressReporter = new Progress<string>(message => UpdateOverlayMessage(message));
            float iconScale = SettingsManager.force_64px_icons ? 1.0f : GetCurrentDpiScale();
            Bitmap bakedAtlas = await _assetCache.BuildAndSaveAsync(progressReporter, iconScale, machines);

            _gameList.UploadNewAtlas(bakedAtlas);

            LogDebug("Core icon cache rebuild logic finished.");
        }

        /// <summary>
        /// Launches Notepad to open the specified file.
        /// </summary>
        /// <param name="fileName">The name of the file to open.</param>
        private void LaunchNotepad(string fileName)
        {
            LogDebug($"Attempting to launch Notepad for {fileName}");
            if (File.Exists(fileName))
            {
                try
                {
                    Process.Start("notepad.exe", fileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not open {fileName}.\nError: {ex.Message}", "File Open Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show($"Could not find {fileName}.", "File Not Found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #endregion Methods

        #region Handlers for menu options

        /// <summary>
        /// Handles the Click event for the "Filter" menu item. 
        /// Opens the filtering dialog to allow the user to filter the game list.
        /// </summary>
        private void filterToolStripMenuItem_Click()
        {
            LogDebug("filterToolStripMenuItem_Click called");

            _gameList.DismissAllOverlays();

            // If the text view is active, restore the toggle-able icon view
            if (_gameList.IsTextArtViewActive())
            {
                _gameList.DeactivateTextView();
                _gameList.UpdateCurrentArtAsync();
            }

            using (var filterDialog = new FilterDialog())
            {
                // FilterDialog.ShowDialog should preload the current filter and set its internal result flag
                if (filterDialog.ShowDialog(this, _gameList.Filter) == DialogResult.OK)
                {
                    _gameList.Filter = filterDialog.Filter;
                }
            }
        }

        /// <summary>
        /// Handles the Click event for the "Favorites" menu item.
        /// Cycles through available favorites modes
        /// </summary>
        private async void _tsFavorites_Click()
        {
            LogDebug("_tsFavorites_Click called");

            // Cycle to the next mode, wrapping around to the beginning if at the end
            if (SettingsManager.favorites_mode == 2)
                SettingsManager.favorites_mode = 0;
            else
                SettingsManager.favorites_mode += 1;

            // Persist the favorites mode in memory
            _gameList.FavoritesMode = (FavoritesMode)SettingsManager.favorites_mode;
            await _gameList.FilterGamesAsync();

        }

        /// <summary>
        /// Prompts for the MAME executable and re-links it, rebuilding lists and caches.
        /// </summary>
        private async void _tsPairing_Click(object sender, EventArgs e)
        {
            LogDebug("F4 Re-link MAME executable called.");

            using (var openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "Select MAME Executable";
                openFileDialog.Filter = "MAME Executables (*.exe)|*.exe|All Files (*.*)|*.*";
                openFileDialog.RestoreDirectory = true;

                // Set initial directory to the current MAME path if it exists
                if (!string.IsNullOrEmpty(SettingsManager.MAME_EXE) && Directory.Exists(Path.GetDirectoryName(SettingsManager.MAME_EXE)))
                {
                    openFileDialog.InitialDirectory = Path.GetDirectoryName(SettingsManager.MAME_EXE);
                }

                if (openFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    ShowOverlay("Re-linking MAME...");
                    this.Cursor = Cursors.WaitCursor;

                    // Capture current game and selection to restore
                    string? gameNameToRestore = _gameList.SelectedGame?.Name;

                    try
                    {
                        // 1. Update history and settings
                        string newMameExe = openFileDialog.FileName;
                        Logger.WriteToLog($"[Main] User re-linked MAME executable to: {newMameExe}");

                        SettingsManager.MAME_EXE = newMameExe;
                        // SetPaths derives the other paths from the new MAME folder and the
                        // settings are written before rebuilding, so the rebuild uses the new
                        // paths.
                        SettingsManager.SetPaths(Path.GetDirectoryName(newMameExe)!, true);
                        SettingsManager.WriteSettingsToFile();

                        // Re-register shortcuts
                        ShortcutManager.LoadFromSettings();

                        // 2. Clear caches to force rebuild of paths and machine lists
                        AssetCache.Invalidate();
                        _artCache!.Clear();

                        // 3. Re-parse and rebuild lists (This updates DatabaseManager.AllMachines)
                        ArchiveProvider.Instance.Initialize(SettingsManager.ArtPaths);
                        // forceRebuildCheck true makes RefreshGames compare the new executable
                        // with the stored database and reparse when needed.
                        var refreshResult = await RefreshGames(true, _gameList.SelectedGame);

                        // 4. Rebuild asset/art cache
                        await RebuildIconCacheAsync(refreshResult.AllMachines);

                        // 5. Update UI
                        _gameList.ApplyFilterResults(refreshResult.favoriteGames, refreshResult.mainGames, gameNameToRestore);
                        _gameList.StartIconFadeIn();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog($"F4 Re-link failed: {ex}");
                        MessageBox.Show(this, "An error occurred during the re-linking process.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        // The overlay and cursor are reset whether the relink worked or not.
                        HideOverlay();
                        this.Cursor = Cursors.Default;
                    }
                }
                else
                {
                    Logger.WriteToLog("[Main] MAME re-linking cancelled by user.");
                }
            }
        }

        /// <summary>
        /// Handles the Click event for the "Favs" menu item.
        /// Adds or removes the selected game from favorites.
        /// </summary>
        private async void _tsFavs_Click()
        {
            LogDebug("_tsFavs_Click called");

            // Update the game's Fav column and add/remove it from favorites.ini based upon user choice
            await _gameList.AddRemoveFavorites(_gameList.SelectedGame);
        }

        /// <summary>
        /// Handles the Click event for the "Properties" menu item.
        /// Displays the properties dialog for the currently selected game.
        /// </summary>
        private void _tsProperties_Click()
        {
            LogDebug("_tsProperties_Click called");
            if (_gameList.SelectedGame == null) return;

            //must dismiss all overlays on the game list to prevent them from getting in the way
            _gameList.DismissAllOverlays();

            using (var propertiesDialog = new PropertiesView(_gameList.SelectedGame, _gameList.BackgroundImage))
            {
                propertiesDialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Handles the Click event for the "Toggle Icons" menu item.
        /// </summary>
        /// <remarks>
        /// Handles user click to cycle icon size and scrolls current game into view
        /// </remarks>
        private void _tsToggleIcons_Click()
        {
            // Deactivate text view if active
            if (_gameList.IsTextViewFocused())
            {
                _gameList.DeactivateTextView();
            }

            LogDebug("_tsToggleIcons_Click called - Cycling Icon Size");

            var gameToRestore = _gameList.SelectedGame;

            _gameList.HandleIconSizeToggle();

            if (gameToRestore != null)
            {
                this.BeginInvoke(() =>
                {
                    _gameList.SelectAndCenterGame(gameToRestore);
                });
            }

            _gameList.SetFocus();
        }

        /// <summary>
        /// Handles the Click event for the "&lt;Help with IV/Play" menu item.
        /// Opens the IV/Play Preferences and Setup Wizard.
        /// </summary>
        private void _tsHelpForm_Click()
        {
            int initialHandleCount = Process.GetCurrentProcess().HandleCount;
            LogDebug($"SANITY CHECK: F1 pressed. Handle count BEFORE creating ConfigForm is {initialHandleCount}.");
            LogDebug("_tsHelpForm_Click called");

            _gameList.DismissAllOverlays();

            // The snapshot is taken before ConfigForm opens, so HaveFiltersChanged can later see
            // what it changed.
            _filterSettingsState = (
                SettingsManager.hide_clones,
                SettingsManager.hide_nonworking,
                SettingsManager.favorites_mode,
                SettingsManager.custom_gamelist,
                SettingsManager.non_working_overlay,
                SettingsManager.GridViewMode,
                SettingsManager.include_parents_in_filter,
                SettingsManager.include_favorites_in_filter,
                SettingsManager.hide_nonworking_mechanical,
                SettingsManager.icon_size_regular,
                SettingsManager.icon_size_large,
                SettingsManager.icon_size_mode,
                SettingsManager.game_list_font,
                SettingsManager.allow_grouping,
                SettingsManager.art_type,
                SettingsManager.art_border_width,
                SettingsManager.audit_favorites_on_launch,
                SettingsManager.group_softlist_favorites,
                SettingsManager.include_softlist_in_filter
            );

            var bg = _gameList.BackgroundImage;
            string? previousBackgroundPath = _currentRandomBackgroundPath; // Store current random background path

            // Store the user's theme before entering the config form
            _themeBeforeConfig = SettingsManager.user_selected_theme;
            LogDebug("[Main] Storing theme before config: '" + _themeBeforeConfig + "'");

            using (var configView = new ConfigForm(_mameInfo, _gameList, bg, previousBackgroundPath))
            {
                // SUBSCRIBE: Handle live preview updates during browsing
                configView.PreviewBackgroundChanged += (imagePath) =>
                {
                    // Preview changes are posted to the UI thread with BeginInvoke rather than run
                    // inline from the dialog's event.
                    this.BeginInvoke(new Action(() => UpdateMainFormBackgroundPreview(imagePath)));
                };

                var result = configView.ShowDialog(this);

                // Settings are not written here; ConfigForm handles saving file + in memory updates.
                if (result == DialogResult.OK || result == DialogResult.Yes)
                {
                    LogDebug("[Main] ConfigForm closed with OK/Yes. Reloading settings from file to ensure synchronization.");
                }

                // Runs for every result, including Cancel, which restores the state from before
                // the dialog.
                HandleConfigFormClosed(result, bg, previousBackgroundPath);
            }
        }

        /// <summary>
        /// Handles the Refresh logic, which manually invokes the same rebuild logic during cold start.
        /// </summary>
        private async void _tsRefresh_Click(object sender, EventArgs e)
        {
            ShowOverlay("Starting refresh...");
            this.Cursor = Cursors.WaitCursor;

            // --- 🛡️ Capture current selection by Name to restore after refresh ---
            string? gameNameToRestore = _gameList.SelectedGame?.Name;

            try
            {
                //F5 Rebuild Steps
                _isF5RefreshInProgress = true;

                _artCache!.Clear();
                _assetCache?.Dispose();
                _assetCache = new AssetCache();
                _gameList.SetAssetCache(_assetCache);

                // Resize should still only ever be 2048x2048 even after re-initializing the new asset cache in the new slot.
                _gameList.UploadNewAtlas(_assetCache.IconAtlasBitmap);
                SettingsManager.InitializeArtPaths();
                ArchiveProvider.Instance.Initialize(SettingsManager.ArtPaths);
                var refreshResult = await RefreshGames(true, _gameList.SelectedGame);

                // 2. Rebuild the full icon cache atlas with new data
                await RebuildIconCacheAsync(refreshResult.AllMachines);

                // 3. Refresh the active view
                // Always force a full rebuild to ensure the new database metadata 
                // is properly processed and saved to canonicalgamelist.cache.
                LogDebug("[_tsRefresh_Click] Forcing list rebuild after refresh.");
                // The list is rebuilt with saving on, so the canonical cache reflects the new
                // database before the filtered results are applied.
                await _gameList.BuildGameLists(true);
                _gameList.ApplyFilterResults(refreshResult.favoriteGames, refreshResult.mainGames, gameNameToRestore);
                _gameList.StartIconFadeIn();
            }
            catch (Exception ex)
            {
                Logger.WriteToLog($"F5 Refresh failed: {ex}");
                MessageBox.Show(this, "An error occurred during the refresh.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Cleared in finally, so an error in the refresh does not leave filtering events
                // muted.
                _isF5RefreshInProgress = false;
                HideOverlay();
                this.Cursor = Cursors.Default;
            }
        }

        private void ShowOverlay(string message)
        {
            _lblUpdateMessage.Text = message;
            _pnlUpdateNotification.Visible = true;
            // Update forces a synchronous repaint, so the message shows before the caller starts
            // blocking work.
            this.Update();
        }

        private void UpdateOverlayMessage(string message)
        {
            // Progress callbacks may come from another thread, so the label text is set through
            // BeginInvoke when needed.
            if (_lblUpdateMessage.InvokeRequired)
            {
                _lblUpdateMessage.BeginInvoke(new Action(() => _lblUpdateMessage.Text = message));
            }
            else
            {
                _lblUpdateMessage.Text = message;
            }
        }

        private void HideOverlay()
        {
            if (_pnlUpdateNotification.InvokeRequired)
            {
                _pnlUpdateNotification.BeginInvoke(new Action(() => _pnlUpdateNotification.Visible = false));
            }
            else
            {
                _pnlUpdateNotification.Visible = false;
            }
        }

        private async Task CheckForFavoriteUpdatesAsync()
        {
            string favoritesPath = SettingsManager.favorites_ini;
            MameInfo? mameInfo = DatabaseManager.Instance.GetMameInfo();
            if (mameInfo == null)
                return;

            bool fileExists = File.Exists(favoritesPath);

            // Scenario: User deleted the file but it was previously tracked
            if (!fileExists)
            {
                // A default timestamp means favorites were never synced, so a missing file then
                // clears nothing.
                if (mameInfo.FavoritesTimestamp != default)
                {
                    LogDebug("favorites.ini has been removed. Clearing all favorites.");
                    OnDatBuilding("Warning: Favorites.ini not found. Clearing synced favorites...");
                    // The warning stays on the panel for 2.5 seconds before the favorites are
                    // cleared.
                    await Task.Delay(2500); // Show warning for 2.5s
                    await DatabaseManager.Instance.ClearAllFavoritesAsync();
                    OnDatBuilding("");
                }
                return;
            }

            // Scenario: File exists, check timestamp
            var favoritesFile = new FileInfo(favoritesPath);
            // Only a favorites file newer than the stored timestamp triggers a flag update in the
            // database; otherwise only a sync runs.
            if (favoritesFile.LastWriteTime > mameInfo.FavoritesTimestamp)
            {
                LogDebug("Newer favorites.ini detected. Syncing lists...");
                OnDatBuilding("Syncing new favorites...");
                await DatabaseManager.Instance.SyncFavoritesAsync();
                DatabaseManager.Instance.UpdateFavoriteFlagsInDatabaseAsync();
                OnDatBuilding("");
            }
            else
            {
                // File is unchanged, just ensure DB is synced just in case
                await DatabaseManager.Instance.SyncFavoritesAsync();
            }
        }

        private async Task<(List<Game> favoriteGames, List<Game> mainGames, List<Machine> AllMachines)> RefreshGames(bool forceRebuildCheck, Game? gameToRestore = null)
        {
            Logger.LogDebug("[Main] RefreshGames started.");
            List<Machine> allMachines = DatabaseManager.AllMachines;

            // Without forceRebuildCheck, the machines already in memory are used, or loaded from
            // the database when empty.
            if (forceRebuildCheck)
            {
                var parser = new XmlParser();
                bool rebuildNeeded = parser.ShouldRebuildDatabase(SettingsManager.DatabasePath);
                LogDebug($"RefreshGames: Rebuild check result: {rebuildNeeded}");

                if (rebuildNeeded)
                {
                    LogDebug("[RefreshGames] Rebuild required. Starting parallel parsing...");

                    // Helper for overlay updates
                    Action<string, int> dbProgress = (message, percent) =>
                        this.OnDatBuilding($"DB: {message}");

                    // 1. Start both providers in parallel
                    Task<(List<Machine> machines, MameInfo mameInfo)> pairingTask =
                        parser.GetDataForRebuild(status => dbProgress.Invoke(status, 33));

                    Task<Dictionary<string, SoftlistIndexItem>>? slTask = null;
                    {
                        IProgress<string> slProgress = new Progress<string>(message =>
                            Logger.LogDebug("[SLP-Deferred] " + message)
                        );
                        slTask = Task.Run(() => SoftlistParser.ParseAll(slProgress));
                    }

                    // 2. Wait for Machines first so we can write the DB
                    var (machines, mameInfo) = await pairingTask;
                    allMachines = machines;
                    _mameInfo = mameInfo;

                    // 3. Kick off DB Write
                    Task<List<Machine>> dbWriteTask = WriteDatabaseAndMetaAsync(machines, mameInfo, dbProgress);

                    // 4. Wait for both to finish
                    await Task.WhenAll(dbWriteTask, slTask ?? Task.CompletedTask);
                    allMachines = await dbWriteTask;

                    // 5. Link Softlists to Parent Machines
                    if (slTask != null)
                    {
                        var slMap = await slTask;
                        LogDebug("[RefreshGames] Linking softlists to parents...");
                        foreach (var slItem in slMap.Values)
                        {
                            if (DatabaseManager.SoftlistToMachineMap.TryGetValue(slItem.SystemName, out var parent))
                            {
                                slItem.ParentSystemName = parent;
                            }
                            else
                            {
                                slItem.ParentSystemName = slItem.SystemName;
                            }
                        }
                        DatabaseManager.SoftlistIndex = slMap;
                        DatabaseManager.Instance.SaveSoftlistIndexCache();
                    }

                    // If the rebuild happened in the background, we must clear
                    // the persistent overlay panel after the work is done.
                    if (!this.IsDisposed && this.IsHandleCreated)
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            OnDatBuilding(""); // Clears the notification panel
                        }));
                    }
                }
            }

            // If no rebuild was needed, this is where we load the machines from the database.
            if (allMachines == null || !allMachines.Any())
            {
                await DatabaseManager.Instance.LoadAllMachinesIntoMemoryAsync();
                allMachines = DatabaseManager.AllMachines;
            }

            // Recalculate the filtered lists based on the new/refreshed data without updating the UI.
            var result = await _gameList.GenerateFilteredListsAsync(gameToRestore, null, false);
            UpdateTitleBar();
            Logger.LogDebug("[Main] RefreshGames finished.");
            return (result.Item1, result.Item2, allMachines);
        }

        private async Task<List<Machine>> WriteDatabaseAndMetaAsync(List<Machine> machines, MameInfo mameInfo, Action<string, int> progress)
        {
            try
            {
                // Start the database write
                progress?.Invoke("Rebuilding database...", 66);

                await DatabaseManager.Instance.RebuildDatabaseAsync(machines, mameInfo,
                    new Progress<(int current, int total)>(value =>
                    {
                        // The database write covers 66% to 100% of progress. For example, 5,000 of
                        // 20,000 rows gives 66 + 0.25 * 34 = 74. Math.Max avoids dividing by zero
                        // when total is 0.
                        int mappedProgress = 66 + (int)(((double)value.current / Math.Max(1, value.total)) * 34);
                        progress?.Invoke($"Writing to DB ({value.current:N0}/{value.total:N0})", mappedProgress);
                    }));

                // Machines are reloaded from the database after the write, so the returned list
                // matches what was stored.
                await DatabaseManager.Instance.LoadAllMachinesIntoMemoryAsync();
                machines = DatabaseManager.AllMachines;

                // Save the new metadata to mameinfo.json after a successful DB rebuild
                string json = JsonSerializer.Serialize(mameInfo);
                await File.WriteAllTextAsync(SettingsManager.DatabaseMetaPath, json);

                return machines;
            }
            catch (Exception ex)
            {
                Logger.WriteToLog($"FATAL: {ex.ToString()}");
                MessageBox.Show(this, "A fatal error occurred during the database rebuild.\n\n" + ex.Message, "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // On failure an empty list is returned. Callers then load whatever the database
                // holds.
                return new List<Machine>(); // Return an empty list to prevent further errors
            }
        }

        #endregion Handler for Menu Options

        #region Event Handlers

        /// <summary>
        /// Event handler for DAT/DB updates.
        /// </summary>
        private void OnDatBuilding(string message)
        {
            // Called from background parsing, so it re-posts itself to the UI thread. An empty
            // message hides the panel.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => OnDatBuilding(message)));
                return;
            }

            if (string.IsNullOrEmpty(message))
            {
                LogDebug("OnDatBuilding: Hiding overlay panel.");
                _pnlUpdateNotification.Visible = false;
            }
            else
            {
                LogDebug($"OnDatBuilding: Showing overlay panel with message: '{message}'");
                _lblUpdateMessage.Text = message;
                _pnlUpdateNotification.Visible = true;
            }

            this.Update(); // Ensure the UI updates immediately
        }

        /// <summary>
        /// Called from GameList during filtering AND initial favorites file build. Changes the cursor to the hourglass when true.
        /// </summary>
        private async void OnFilteringInProgress(bool inProgress)
        {
            // Checked before marshalling, so during F5 no BeginInvoke is queued at all.
            if (_isF5RefreshInProgress)
            {
                // While a full refresh is active, we do not want filtering events to 
                // toggle the modal cursor or show the small filter notification bar.
                return;
            }

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => OnFilteringInProgress(inProgress)));
                return;
            }

            this.Cursor = inProgress ? Cursors.WaitCursor : Cursors.Default;
            if (inProgress)
            {
                // The flag is cleared when filtering ends. After the 500 ms delay it shows whether
                // filtering is still running, so a quick filter never flashes the panel.
                _isFilterPanelVisible = true;
                // Delay showing the panel slightly to avoid flicker for fast filters
                await Task.Delay(500);

                if (_isFilterPanelVisible && FilteringIsStillSlow())
                {
                    _lblUpdateMessage.Text = "Filtering...";
                    _pnlUpdateNotification.Visible = true;
                    this.Update();
                }
            }
            else
            {
                _isFilterPanelVisible = false;
                _pnlUpdateNotification.Visible = false;
            }
        }

        private bool FilteringIsStillSlow()
        {
            // Lists over 5000 games or any text filter count as slow enough to show the panel.
            return _gameList.TotalGamesInView > 5000 || !string.IsNullOrEmpty(_gameList.Filter);
        }

        #endregion Event Handlers

        #region Background Logic

        private Image GetInitialBackground()
        {
            LogDebug($"[BGTrace] GetInitialBackground called. bkground_image setting is: '{SettingsManager.bkground_image}'");


            // Highest priority: Check for the explicit instruction to use the default resource.
            if (SettingsManager.bkground_image == "IVPLAY_DEFAULT")
            {
                LogDebug("[BGTrace] 'IVPLAY_DEFAULT' setting detected. Using default resource.");
                _currentRandomBackgroundPath = null; // Ensure we clear any previous random path
                return Properties.Resources.Default_Background;
            }
            else if (SettingsManager.bkground_image == "random")
            {
                LogDebug("[BGTrace] 'random' setting detected. Getting random background.");
                var result = BackgroundManager.GetRandomBackground();
                // When no random background is found, this falls through and "random" is tried as
                // a file path, which ends at the default image.
                if (result.Image != null)
                {
                    _currentRandomBackgroundPath = result.ResourceKey;
                    return result.Image;
                }
            }

            if (!string.IsNullOrEmpty(SettingsManager.bkground_image))
            {
                LogDebug($"[BGTrace] Specific image path detected: '{SettingsManager.bkground_image}'");
                if (File.Exists(SettingsManager.bkground_image))
                {
                    LogDebug("[BGTrace] File exists. Loading image.");
                    // The path is recorded before loading, so ConfigForm gets the current image
                    // path even when it is not a random pick.
                    _currentRandomBackgroundPath = SettingsManager.bkground_image;
                    try
                    {
                        // LoadImageUnlocked is used so the image file is not held open while shown
                        // as the background.
                        return IV_Play.Classes.ImageLoader.LoadImageUnlocked(SettingsManager.bkground_image)!;
                    }
                    catch (Exception ex)
                    {
                        LogDebug($"[BGTrace] Error loading image '{SettingsManager.bkground_image}': {ex.Message}");
                    }
                }
                else
                {
                    LogDebug("[BGTrace] File DOES NOT EXIST at specified path.");
                }
            }

            LogDebug($"[BGTrace] No valid image found. Falling back to default resource.");
            // Final fallback to default
            _currentRandomBackgroundPath = null; // Ensure we clear any previous random path
            return Properties.Resources.Default_Background;
        }

        /// <summary>
        /// Handles the live preview of a theme's background behind the game list.
        /// Refreshes the theme if the user cancels (null path).
        /// </summary>
        /// <param name="imagePath"></param>
        private void UpdateMainFormBackgroundPreview(string? imagePath)
        {
            // Null means the user cancelled the preview; the theme is refreshed instead of loading
            // an image.
            if (imagePath == null)
            {
                LogDebug("[Main] Received null imagePath (Cancel). Reverting background.");
                // When null is passed (user hit Cancel), we just refresh the theme.
                _gameList.RefreshThemeNow();
                return;
            }

            Image? img = null;

            // Handle the Factory Reset case which is pased as "IVPLAY_DEFAULT"
            if (imagePath == "IVPLAY_DEFAULT")
            {
                _currentRandomBackgroundPath = null;
                img = Properties.Resources.Default_Background;
            }
            else
            {
                // Standard path loading
                try
                {
                    _currentRandomBackgroundPath = imagePath;
                    img = IV_Play.Classes.ImageLoader.LoadImageUnlocked(imagePath);
                }
                catch (Exception ex)
                {
                    LogDebug($"[Main] Error loading preview image '{imagePath}': {ex.Message}");

                    // Fallback in case of error
                    img = Properties.Resources.Default_Background;
                    _currentRandomBackgroundPath = null;
                }
            }

            // Set the background on the FormList Control
            // Theme extraction is handled centrally inside the BackgroundImage property setter!
            _gameList.BackgroundImage = img;

        }

        /// <summary>
        /// Post-config-form activity including cancel, reload, and restore
        /// </summary>
        private async void HandleConfigFormClosed(DialogResult result, Image originalBackground, string? originalBackgroundPath)
        {
            LogDebug($"[Main] Config form closed with result: {result}");

            // Re-establish shortcuts provided by ConfigForm or restore existing ones
            ShortcutManager.LoadFromSettings();

            // If we pressed OK or Discard Changes, we reloaded settings in the form
            // We need to ensure the MainForm reflects the new paths (for Art Cycle)
            if (result == DialogResult.OK || result == DialogResult.Yes)
            {
                // OK or Yes may have changed the art paths, so the archive provider is
                // reinitialized for art cycling.
                ArchiveProvider.Instance.Initialize(SettingsManager.ArtPaths);
            }

            if (result == DialogResult.OK || result == DialogResult.Yes)
            {
                // Yes is the reset result. Window geometry is applied from the reset settings
                // before the full reload from file.
                if (result == DialogResult.Yes)
                {
                    LogDebug("[Main] Reset confirmed. Applying reset window geometry and forcing default background immediately.");
                    _currentRandomBackgroundPath = null;
                    _gameList.BackgroundImage = Properties.Resources.Default_Background;

                    // Reset ONLY window position/size to defaults as requested 
                    // (do not reset all of _gameList or restart the app)
                    Bounds = new Rectangle(SettingsManager.window_x, SettingsManager.window_y,
                                           SettingsManager.window_width, SettingsManager.window_height);
                    WindowState = SettingsManager.WindowState;
                    Activate();

                    LogDebug($"[Main] Applied reset window geometry: {this.Bounds}");

                    // Point of no return: Force reload of EVERYTHING including the Form bounds and Game engine settings.
                    LogDebug("[Main] Factory Reset: Reloading settings from newly created defaults.");
                    // The settings are reloaded after the geometry, so the rest of the app uses
                    // the new default file.
                    SettingsManager.ReloadFromFile();
                }
                else
                {
                    LogDebug("[Main] Config OK: Settings already in memory. Proceeding to apply them.");
                }

                Logger.LogDebug($"[Main] Config OK/Yes: Reloading settings. Current user_theme='{SettingsManager.user_selected_theme}', session_theme='{SettingsManager.gamelist_theme}', Mode='{SettingsManager.BrightnessOverrideMode}'");

                _gameList.LoadSettings(true);

                // A reset always regenerates the lists, even when every snapshotted setting
                // matches.
                if (HaveFiltersChanged() || result == DialogResult.Yes)
                {
                    LogDebug("[Main] Config OK/Yes: Filters changed or Reset confirmed. Invalidating cache and applying new filters/defaults.");

                    // Store by NAME to ensure we can find our place in the new list
                    string? gameNameToRestore = _gameList.SelectedGame?.Name;

                    // Only save the cache if no filter is active.
                    // Filtered results are a subset of the full list and should not be saved,
                    // or we'll end up with useless tiny list caches.
                    bool shouldSave = string.IsNullOrEmpty(_gameList.Filter);
                    LogDebug($"[Main] ShouldSaveCache={shouldSave} (Filter is '{_gameList.Filter}').");

                    var filteredLists = await _gameList.GenerateFilteredListsAsync(_gameList.SelectedGame, null, shouldSave);
                    var favoriteGames = filteredLists.Item1;
                    var mainGames = filteredLists.Item2;

                    _gameList.ApplyFilterResults(favoriteGames, mainGames, gameNameToRestore);
                }
                else
                {
                    LogDebug("[Main] Config OK/Yes: Filters did not change. Forcing art refresh and redraw for cosmetic changes.");

                    await _gameList.UpdateCurrentArtAsync();
                    _gameList.InvalidateView();
                }
            }
            else if (result == DialogResult.Cancel)
            {
                LogDebug("[Main] Config cancelled. Restoring pre‑ConfigForm state.");

                // Restore background
                _currentRandomBackgroundPath = originalBackgroundPath;
                // The background from before the dialog is put back, undoing any preview shown
                // during browsing.
                _gameList.BackgroundImage = originalBackground;

                // user_selected_theme was never modified during config browsing so it is already correct.
                // Reload settings to repaint with the restored background colors.
                Logger.LogDebug($"[Main] Config Cancel: Reloading settings. Restored state: user_theme='{SettingsManager.user_selected_theme}', session_theme='{SettingsManager.gamelist_theme}', mode='{SettingsManager.BrightnessOverrideMode}'");
                _gameList.LoadSettings(true);

                // Refresh the color brushes
                _gameList.RefreshColorBrushes();

                // Restore all settings
                _filterSettingsState = (
                    SettingsManager.hide_clones,
                    SettingsManager.hide_nonworking,
                    SettingsManager.favorites_mode,
                    SettingsManager.custom_gamelist,
                    SettingsManager.non_working_overlay,
                    SettingsManager.GridViewMode,
                    SettingsManager.include_parents_in_filter,
                    SettingsManager.include_favorites_in_filter,
                    SettingsManager.hide_nonworking_mechanical,
                    SettingsManager.icon_size_regular,
                    SettingsManager.icon_size_large,
                    SettingsManager.icon_size_mode,
                    SettingsManager.game_list_font,
                    SettingsManager.allow_grouping,
                    SettingsManager.art_type,
                    SettingsManager.art_border_width,
                    SettingsManager.audit_favorites_on_launch,
                    SettingsManager.group_softlist_favorites,
                    SettingsManager.include_softlist_in_filter
                );

                // Unconditionally restore scroll position and visuals
                await _gameList.UpdateCurrentArtAsync();
                _gameList.InvalidateView();
            }

            // Always restore focus to the game list when leaving the config form
            _gameList.SetFocus();
        }

        private bool HaveFiltersChanged()
        {
            // Any change among these 19 settings counts, including cosmetic ones such as icon
            // sizes, font and art border width, which all lead to the lists being regenerated.
            bool changed = _filterSettingsState.hide_clones != SettingsManager.hide_clones
                        || _filterSettingsState.hide_nonworking != SettingsManager.hide_nonworking
                        || _filterSettingsState.favorites_mode != SettingsManager.favorites_mode
                        || _filterSettingsState.custom_gamelist != SettingsManager.custom_gamelist
                        || _filterSettingsState.non_working_overlay != SettingsManager.non_working_overlay
                        || _filterSettingsState.GridViewMode != SettingsManager.GridViewMode
                        || _filterSettingsState.include_parents_in_filter != SettingsManager.include_parents_in_filter
                        || _filterSettingsState.include_favorites_in_filter != SettingsManager.include_favorites_in_filter
                        || _filterSettingsState.hide_nonworking_mechanical != SettingsManager.hide_nonworking_mechanical
                        || _filterSettingsState.icon_size_regular != SettingsManager.icon_size_regular
                        || _filterSettingsState.icon_size_large != SettingsManager.icon_size_large
                        || _filterSettingsState.icon_size_mode != SettingsManager.icon_size_mode
                        || !_filterSettingsState.game_list_font.Equals(SettingsManager.game_list_font)
                        || _filterSettingsState.allow_grouping != SettingsManager.allow_grouping
                        || _filterSettingsState.art_type != SettingsManager.art_type
                        || _filterSettingsState.art_border_width != SettingsManager.art_border_width
                        || _filterSettingsState.audit_favorites_on_launch != SettingsManager.audit_favorites_on_launch
                        || _filterSettingsState.group_softlist_favorites != SettingsManager.group_softlist_favorites
                        || _filterSettingsState.include_softlist_in_filter != SettingsManager.include_softlist_in_filter;
            LogDebug(changed ? "Filters HAVE changed." : "Filters have NOT changed.");
            return changed;
        }
        #endregion Background Logic

        private void UpdateTitleBar()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Shows only major.minor.build; the revision part is left out.
            var versionText = $"{version!.Major}.{version.Minor}.{version.Build}";
            string baseTitle = $"IV/Play {versionText}";

            // Falls back to the database when no MAME info has been set yet. With none at all,
            // only the version title is shown.
            if (_mameInfo == null)
                _mameInfo = DatabaseManager.Instance.GetMameInfo();

            if (_mameInfo == null)
            {
                this.Text = baseTitle;
                return;
            }

            Logger.LogDebug($"[Main] UpdateTitleBar Called.");

            string modeText;
            string favText = "";
            string filterText = "";

            // In favorites mode the count is the number of favorites in view and no separate
            // favorites total is added.
            if (_gameList.FavoritesMode == FavoritesMode.Favorites)
            {
                // In full-list favorites mode, TotalGamesInView is the number of favorites shown
                modeText = $"{_gameList.TotalGamesInView} Favorites";
            }
            else
            {
                // Mode/Count Text: Includes FilteredMachineCount (which is the DB-confirmed machine count)
                if (_gameList.IsInSoftlistView)
                {
                    modeText = $"{_gameList.FilteredMachineCount} Software";
                }
                else if (!string.IsNullOrEmpty(_gameList.Filter))
                {
                    modeText = $"{_gameList.FilteredMachineCount} Filtered";
                }
                else // empty filter and not in software view, so default to all games
                {
                    modeText = $"{_gameList.FilteredMachineCount} Games";
                }

                // Favorites Text: Only in modes where Fav/Count are relfected in the gamelist
                if (_gameList.FavoritesCount > 0)
                {
                    favText = $" / {_gameList.FavoritesCount} Favorites";
                }

            }

            // Filter Text: Always check for active filter
            if (!string.IsNullOrEmpty(_gameList.Filter))
            {
                filterText = " - Filter: \"" + _gameList.Filter + "\"";
            }

            // Example: "IV/Play 1.2.3 - MAME <version> (<build date>) 31000 Games / 12 Favorites -
            // Filter: "pac"".
            this.Text = $"{baseTitle} - MAME {_mameInfo.Version} ({_mameInfo.BuildDate:MM/dd/yyyy h:mm tt}) {modeText}{favText}{filterText}";
            Logger.LogDebug($"[Main]   - New Title: " + this.Text);
        }

        private void OnTitleChanged(string title)
        {
            UpdateTitleBar();
        }

        private void OnFavoritesCountChanged(int count)
        {
            UpdateTitleBar();
        }

        #region Overlay Control Methods

        public void ToggleBenchmarkOverlay()
        {
            LogDebug("ToggleBenchmarkOverlay called.");

            // When an overlay exists, the key closes it if visible or brings it forward if hidden,
            // and no new run starts.
            if (_benchmarkOverlayForm != null && !_benchmarkOverlayForm.IsDisposed)
            {
                if (_benchmarkOverlayForm.Visible)
                {
                    _benchmarkOverlayForm.Close();
                }
                else
                {
                    _benchmarkOverlayForm.Activate();
                }
                return;
            }

            // benchmark_games is comma separated; blank entries from stray commas are dropped.
            var selectedGames = SettingsManager.benchmark_games.Split(',').Select(g => g.Trim()).Where(g => !string.IsNullOrEmpty(g)).ToList();
            int durationSec = SettingsManager.benchmark_duration;

            // Warning
            DialogResult warningResult = MessageBox.Show(this,
                $"You are about to run the MAME benchmark suite.\n\n" +
                $"This will run {selectedGames.Count} games for an emulated {durationSec} seconds each.\n" +
                $"Completion time varies by system (e.g., ~11 mins on an i7-12700K).\n\n" +
                $"Do you want to proceed?",
                "Confirm Benchmark",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);


            // YesNoCancel is shown, but only Yes continues; No and Cancel both stop here.
            if (warningResult == DialogResult.Cancel || warningResult == DialogResult.No)
            {
                LogDebug("Benchmark cancelled.");
                _gameList.SetFocus();
                return;
            }

            _gameList.DismissAllOverlays();

            string mameExe = SettingsManager.MAME_EXE;
            if (string.IsNullOrEmpty(mameExe) || !File.Exists(mameExe))
            {
                MessageBox.Show(this, "MAME executable path not configured or not found.", "Benchmark Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _gameList.SetFocus();
                return;
            }

            // The game list is checked after confirmation, so an empty list is reported as an
            // error rather than starting a run.
            if (!selectedGames.Any())
            {
                MessageBox.Show(this, "No games configured for benchmark in IV-Play.cfg (benchmark_games).", "Benchmark Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _gameList.SetFocus();
                return;
            }

            _benchmarkOverlayForm = new BenchmarkOverlayForm(mameExe, selectedGames);

            _benchmarkOverlayForm.Width = (int)(this.Width * 0.8);
            _benchmarkOverlayForm.Height = (int)(this.Height * 0.7);
            _benchmarkOverlayForm.StartPosition = FormStartPosition.Manual;
            _benchmarkOverlayForm.Left = this.Left + (this.Width - _benchmarkOverlayForm.Width) / 2;
            _benchmarkOverlayForm.Top = this.Top + (this.Height - _benchmarkOverlayForm.Height) / 2;

            _benchmarkOverlayForm.FormClosed += (s, args) =>
            {
                LogDebug("Benchmark overlay closed.");
                _benchmarkOverlayForm = null;
                _gameList.SetFocus();
            };

            _benchmarkOverlayForm.Show(this);
        }

        private async Task PerformFavoritesAuditAsync()
        {
            // Yield immediately so we don't hold up anything that happens after this call in a synchronous context
            await Task.Yield();

            var auditStopwatch = System.Diagnostics.Stopwatch.StartNew();
            string favPath = SettingsManager.favorites_ini;
            LogDebug("[FavAudit] Starting audit for: " + favPath);

            if (!File.Exists(favPath))
            {
                LogDebug("[FavAudit] Audit skipped: favorites.ini not found.");
                return;
            }

            // The audit runs when either the machine list or the softlist index is loaded. With
            // neither, every entry would be wrongly marked; entries of a kind that is not loaded
            // are kept as they stand.
            bool machinesLoaded = DatabaseManager.AllMachines != null && DatabaseManager.AllMachines.Any();
            bool softlistsLoaded = DatabaseManager.SoftlistIndex != null && DatabaseManager.SoftlistIndex.Any();
            if (!machinesLoaded && !softlistsLoaded)
            {
                LogDebug("[FavAudit] Audit skipped: Neither Machine list nor Softlist Index are loaded.");
                return;
            }

            List<string> originalLines;
            try
            {
                // The file is read and written as ASCII, so non-ASCII characters become '?' when
                // it is rewritten.
                originalLines = (await File.ReadAllLinesAsync(favPath, Encoding.ASCII)).ToList();
            }
            catch (Exception ex)
            {
                LogDebug($"[FavAudit] Error reading favorites.ini: {ex.Message}");
                return;
            }

            var machineNames = new HashSet<string>(machinesLoaded ? DatabaseManager.AllMachines.Select(m => m.Name) : Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            
            // Validate main and softlist favorites
            var validatedLines = new List<string>();
            var unrecognizedEntries = new List<string>();
            bool auditModifiedFile = false;

            foreach (var line in originalLines)
            {
                var trimmedLine = line.Trim();
                if (string.IsNullOrEmpty(trimmedLine))
                    continue;

                // A leading '*' marks an entry that an earlier audit did not recognise. The star
                // is removed before lookup so the entry can be corrected if it now matches.
                bool isMarkedUnrecognized = trimmedLine.StartsWith('*');
                string pureName = isMarkedUnrecognized ? trimmedLine.Substring(1).TrimStart() : trimmedLine;

                // A line that is only '*' is kept unchanged and, being marked, is listed as
                // unrecognized.
                if (string.IsNullOrEmpty(pureName))
                {
                    validatedLines.Add(trimmedLine);
                    if (isMarkedUnrecognized) unrecognizedEntries.Add(trimmedLine);
                    continue;
                }
                if (!(pureName.Contains('/') ? softlistsLoaded : machinesLoaded))
                {
                    validatedLines.Add(trimmedLine);
                    continue;
                }

                // Check if recognized in memory
                bool isRecognized = false;
                // Names with a slash are softlist keys looked up in the softlist index; others are
                // machine names, matched case-insensitively.
                if (pureName.Contains('/'))
                {
                    isRecognized = DatabaseManager.SoftlistIndex.ContainsKey(pureName);
                }
                else
                {
                    isRecognized = machineNames.Contains(pureName);
                }

                if (isRecognized)
                {
                    validatedLines.Add(pureName);
                    if (isMarkedUnrecognized)
                    {
                        LogDebug($"[FavAudit] Corrected: {pureName}");
                        auditModifiedFile = true;
                    }
                }
                else
                {
                    // Entry is NOT in the database (Main list or Softlists). Add or keep the asterisk.
                    var markedEntry = isMarkedUnrecognized ? trimmedLine : "*" + pureName;
                    validatedLines.Add(markedEntry);
                    unrecognizedEntries.Add(markedEntry);
                    
                    if (!isMarkedUnrecognized)
                    {
                        LogDebug($"[FavAudit] Marked invalid: {pureName}");
                        auditModifiedFile = true;
                    }
                }
            }

            LogDebug("[FavAudit] Finished validating all keys.");

            // Re-sort: marked entries first, then alphabetical
            validatedLines = validatedLines
                .OrderBy(line => line.StartsWith('*') ? 0 : 1)
                .ThenBy(line => line, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The file is written when an entry changed or when trimming, dropping blank lines, or
            // re-sorting changed the line list.
            bool writeNecessary = auditModifiedFile || !originalLines.SequenceEqual(validatedLines);
            bool needsNotify = unrecognizedEntries.Any();

            auditStopwatch.Stop();
            LogDebug($"[FavAudit] Audit validation complete in {auditStopwatch.ElapsedMilliseconds}ms.");

            if (writeNecessary)
            {
                LogDebug("[FavAudit] Changes detected. Saving updated and sorted favorites.ini.");
                try
                {
                    await File.WriteAllLinesAsync(favPath, validatedLines, Encoding.ASCII);
                    // Favorite flags in the database are updated only after the file has been
                    // written successfully.
                    await DatabaseManager.Instance.UpdateFavoriteFlagsInDatabaseAsync();
                }
                catch (Exception ex)
                {
                    LogDebug($"[FavAudit] Error writing updated favorites.ini: {ex.Message}");
                }
            }
            else
            {
                LogDebug("[FavAudit] No changes needed for favorites.ini.");
            }

            // Show overlay for marked or newly invalid entries
            if (needsNotify)
            {
                LogDebug($"[FavAudit] Unrecognized entries found ({unrecognizedEntries.Count}). Showing notification overlay.");
                // The audit may finish on a thread-pool thread, so the overlay is created on the
                // UI thread.
                this.BeginInvoke(new Action(() => ShowFavoritesAuditOverlay(unrecognizedEntries)));
            }
            else
            {
                LogDebug("[FavAudit] No unrecognized entries found.");
            }

            Logger.LogDebug($"[Audit] Favorites.ini audit complete in {auditStopwatch.ElapsedMilliseconds}ms.");
        }

        private void ShowFavoritesAuditOverlay(List<string> unrecognizedEntries)
        {
            // The audit runs in the background, so the form may already be closed when this is
            // posted.
            if (this.IsDisposed || !this.IsHandleCreated) return;

            // Only one audit overlay exists at a time; its FormClosed handler clears the field.
            _favoritesAuditOverlayForm?.Close();

            var overlayForm = new Form
            {
                Text = "IV/Play Favorites Audit",
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Owner = this,
                Size = new Size(500, 300),
                Padding = new Padding(20),
                BackColor = Color.FromArgb(45, 45, 48),
                ForeColor = Color.Gainsboro,
                Opacity = 0.0,
                KeyPreview = true
            };

            var rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = SettingsManager.info_font_color,
                Font = SettingsManager.info_font ?? new Font("Consolas", 9),
                ScrollBars = RichTextBoxScrollBars.Vertical,
                WordWrap = false,
                Padding = new Padding(10)
            };

            var message = new System.Text.StringBuilder();
            message.AppendLine("Favorites Audit found unrecognized entries (marked with '*'):");
            message.AppendLine("These may be due to renamed games or incorrect entries.");
            message.AppendLine("Please review and edit your 'Favorites.ini' file.");
            message.AppendLine("Remove the asterisk and the entry if it's no longer valid.");
            message.AppendLine("--------------------------------------------------");
            message.AppendLine();

            unrecognizedEntries
                .OrderBy(line => line.StartsWith('*') ? 0 : 1)
                .ThenBy(line => line, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .ForEach(entry => message.AppendLine(entry));

            message.AppendLine();
            message.AppendLine("(Press ESC or click outside to close this notification)");

            rtb.Text = message.ToString();
            overlayForm.Controls.Add(rtb);
            _favoritesAuditOverlayForm = overlayForm;

            // Fade-in animation
            var fadeInTimer = new System.Windows.Forms.Timer { Interval = 10 };
            // Opacity rises by 0.2 every 10 ms from 0 and stops at 0.96, so the fade takes about
            // five ticks.
            double targetOpacity = 0.96;
            double opacityStep = 0.2;
            fadeInTimer.Tick += (timerSender, timerEventArgs) =>
            {
                // The overlay can close during the fade, so the timer stops itself when the form
                // is gone.
                if (overlayForm.IsDisposed)
                {
                    fadeInTimer.Stop();
                    fadeInTimer.Dispose();
                    return;
                }
                overlayForm.Opacity += opacityStep;
                if (overlayForm.Opacity >= targetOpacity)
                {
                    overlayForm.Opacity = targetOpacity;
                    fadeInTimer.Stop();
                    fadeInTimer.Dispose();
                }
            };

            // Key Handler
            overlayForm.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    fadeInTimer?.Stop();
                    fadeInTimer?.Dispose();
                    overlayForm.Close();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };

            // Mouse Click outside handler
            overlayForm.MouseDown += (s, e) =>
            {
                // Clicks on the form's padding outside the text box close it; clicks inside the
                // text box do not reach this handler.
                if (!rtb.Bounds.Contains(e.Location))
                {
                    fadeInTimer?.Stop();
                    fadeInTimer?.Dispose();
                    overlayForm.Close();
                }
            };

            // Cleanup
            overlayForm.FormClosed += (s, e) =>
            {
                fadeInTimer?.Stop();
                fadeInTimer?.Dispose();
                _gameList.SetFocus();
                _favoritesAuditOverlayForm = null;
            };

            // Position and Size
            overlayForm.Width = (int)(this.Width * 0.6);
            overlayForm.Height = (int)(this.Height * 0.5);
            overlayForm.Left = this.Left + (this.Width - overlayForm.Width) / 2;
            overlayForm.Top = this.Top + (this.Height - overlayForm.Height) / 2;

            // Boundary Checks
            var currentScreen = Screen.FromControl(this);
            if (overlayForm.Right > currentScreen.WorkingArea.Right)
                overlayForm.Left = currentScreen.WorkingArea.Right - overlayForm.Width;
            if (overlayForm.Bottom > currentScreen.WorkingArea.Bottom)
                overlayForm.Top = currentScreen.WorkingArea.Bottom - overlayForm.Height;
            if (overlayForm.Left < currentScreen.WorkingArea.Left)
                overlayForm.Left = currentScreen.WorkingArea.Left;
            if (overlayForm.Top < currentScreen.WorkingArea.Top)
                overlayForm.Top = currentScreen.WorkingArea.Top;

            overlayForm.Show(this);
            fadeInTimer.Start();
        }
        private void ShowSolidArchiveWarningOverlay(List<string> warningLines)
        {
            if (warningLines == null || !warningLines.Any()) return;

            LogDebug($"Showing Solid Archive Warning overlay for {warningLines.Count} lines.");

            // Overlays on the list are dismissed first so the warning is not hidden under them.
            _gameList.DismissAllOverlays(); // Close any existing game list overlays
            _solidArchiveOverlayForm?.Close();

            _solidArchiveOverlayForm = new Form
            {
                Text = "IV/Play Archive Warning",
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Owner = this,
                Size = new Size(500, 300), // Initial size, will be updated
                BackColor = Color.FromArgb(45, 45, 48), // Dark background outer edge
                Padding = new Padding(20),
                Opacity = 0.96,
                KeyPreview = true
            };
            _solidArchiveOverlayForm.FormClosed += (s, args) =>
            {
                LogDebug("Solid Archive overlay form closed.");
                _solidArchiveOverlayForm = null;
                _gameList.SetFocus(); // Return focus to the game list
            };

            var rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.FromArgb(20, 20, 20),  // Dark background inner area
                ForeColor = SettingsManager.info_font_color, //Faded White/Grey text
                BorderStyle = BorderStyle.None,
                Font = SettingsManager.info_font,
                Padding = new Padding(5),
                WordWrap = false,
                ScrollBars = RichTextBoxScrollBars.Both
            };
            _solidArchiveOverlayForm.Controls.Add(rtb);



            // Close on click outside the text area
            _solidArchiveOverlayForm.MouseDown += (s, e) =>
            {
                if (!rtb.Bounds.Contains(e.Location))
                {
                    _solidArchiveOverlayForm?.Close();
                }
            };

            // Handle keys: Close with ESC, ENTER or SPACE, and allow copying with Ctrl+C/A
            _solidArchiveOverlayForm.KeyDown += (s, e) =>
            {
                switch (e.KeyCode)
                {
                    case Keys.Enter:
                    case Keys.Escape:
                    case Keys.Space:
                        LogDebug("Escape/Enter pressed in Solid Archive overlay.");
                        _solidArchiveOverlayForm?.Close();
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                        break;
                    // Ctrl+C, Ctrl+A and navigation keys pass through to the read-only text box;
                    // every other key is swallowed except the three close keys.
                    case Keys.C when e.Control: // Ctrl+C
                    case Keys.A when e.Control: // Ctrl+A
                    // Explicit check for scrolling keys to ensure they always pass through
                    case Keys.Up:
                    case Keys.Down:
                    case Keys.Left:
                    case Keys.Right:
                    case Keys.PageUp:
                    case Keys.PageDown:
                    case Keys.Home:
                    case Keys.End:
                        e.Handled = false; // Allow internal RichTextBox operations
                        break;
                    default:
                        e.Handled = true;  // Suppress other key presses for a read-only feel
                        e.SuppressKeyPress = true;
                        break;
                }
            };

            var message = new System.Text.StringBuilder();
            message.AppendLine("--- SOLID ARCHIVE WARNING ---");
            message.AppendLine();
            message.AppendLine("The following solid .7z archives were detected and SKIPPED:");
            message.AppendLine("IV/Play does not support solid archives for artwork or icons,");
            message.AppendLine("as they cause severe performance issues.");
            message.AppendLine();
            message.AppendLine("To fix this, please re-compress these files as 'non-solid'.");
            message.AppendLine("--------------------------------------------------");
            message.AppendLine();

            // Clean up the list by removing full paths if necessary, using the relative key
            var uniqueWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in warningLines)
            {
                // Find the part that looks like "RelativePath" from the log string:
                // Format: ... Blocked Solid Archive: [RelativePath] was skipped (Path: ...)
                var match = Regex.Match(line, @"Blocked Solid Archive: (.+) was skipped");
                if (match.Success)
                {
                    var relativePath = match.Groups[1].Value;
                    if (uniqueWarnings.Add(relativePath))
                    {
                        message.AppendLine($"- {relativePath}");
                    }
                }
                else if (uniqueWarnings.Add(line))
                {
                    message.AppendLine(line);
                }
            }

            message.AppendLine();
            message.AppendLine("(Press ESC or Enter to close this notification)");

            rtb.Clear();
            rtb.Text = message.ToString();

            // --- 1. Size Calculation ---
            var mainForm = this.FindForm();
            if (mainForm != null)
            {
                // The width and height ceiling here is 80% of the client area and the floor is 25%
                // of it (half of 50%). For example, a 1600 px wide client gives a width between
                // 400 and 1280.
                int halfW = (int)(mainForm.ClientSize.Width * 0.5);
                int halfH = (int)(mainForm.ClientSize.Height * 0.5);

                int limitW = (int)(mainForm.ClientSize.Width * 0.8);
                int limitH = (int)(mainForm.ClientSize.Height * 0.8);

                // Calculate internal text dimensions by temporarily overriding available horizontal space
                int textAreaMaxWidth = halfW - _solidArchiveOverlayForm.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 40;
                // The measured width is at least 100 px, so the preferred-size measurement never
                // gets a collapsed width.
                var textAreaSize = new Size(Math.Max(100, Math.Min(textAreaMaxWidth, limitW - _solidArchiveOverlayForm.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 40)), int.MaxValue);
                var preferred = rtb.GetPreferredSize(textAreaSize);

                // Nine lines of the text box font are measured and added to the height as headroom
                // for the footer and spacing.
                int lineHeight = TextRenderer.MeasureText("A\nA\nA\nA\nA\nA\nA\nA\nA", rtb.Font).Height;

                // Window Chrome: Client padding + vertical scrollbar width + 40px buffer
                int desiredW = preferred.Width + _solidArchiveOverlayForm.Padding.Horizontal + SystemInformation.VerticalScrollBarWidth + 40;
                
                // Window Chrome: Client padding + extra lines of height + vertical padding + horizontal scrollbar height + 40px buffer
                int desiredH = preferred.Height + lineHeight + _solidArchiveOverlayForm.Padding.Vertical + SystemInformation.HorizontalScrollBarHeight + 40;

                // Clamps the desired size between the floor and ceiling above. For example,
                // desiredW of 300 with a 1600 px client gives 400.
                int finalW = Math.Min(Math.Max(desiredW, halfW / 2), limitW);
                int finalH = Math.Min(Math.Max(desiredH, halfH / 2), limitH);

                _solidArchiveOverlayForm.Size = new Size(finalW, finalH);
                _solidArchiveOverlayForm.Left = mainForm.Left + (mainForm.Width - finalW) / 2;
                _solidArchiveOverlayForm.Top = mainForm.Top + (mainForm.Height - finalH) / 2;
            }
            else
            {
                _solidArchiveOverlayForm.Size = new Size(600, 400);
                _solidArchiveOverlayForm.StartPosition = FormStartPosition.CenterScreen;
            }

            _solidArchiveOverlayForm.Show();
            _solidArchiveOverlayForm.Activate();
            // The text box gets focus so its key handling works while the form's KeyDown handles
            // the close keys.
            rtb.Focus(); // Ensure the RTB itself has focus to handle the keys
        }

        private async void RunAssetAuditAsync()
        {
            // Skipped during F5, because the machine list is being replaced.
            if (_isF5RefreshInProgress) return;

            LogDebug("F6 Asset Audit triggered.");
            ShowOverlay("Running asset audit...");
            this.Cursor = Cursors.WaitCursor;

            AuditResults? results = null;
            try
            {
                // Offload to background thread
                results = await Task.Run(() =>
                {
                    var auditor = new AssetAuditor(SettingsManager.SnapPath, SettingsManager.IconsPath, SettingsManager.custom_gamelist_ini);
                    return auditor.RunAudit(DatabaseManager.AllMachines);
                });
            }
            catch (Exception ex)
            {
                Logger.WriteToLog($"[AssetAudit] Audit failed: {ex.Message}");
                MessageBox.Show(this, "An error occurred during the asset audit:\n\n" + ex.Message, "Audit Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                HideOverlay();
                this.Cursor = Cursors.Default;
                _gameList.SetFocus();
            }

            // The results dialog opens only after the overlay and cursor are reset; after an
            // error, results stay null and nothing opens.
            if (results != null)
            {
                LogDebug("Asset audit complete. Showing results dialog.");
                using (var form = new AuditResultsForm(results))
                {
                    form.ShowDialog(this);
                }
            }
        }


        /// <summary>
        /// Dismisses all active overlays on the game list and the archive and favorites audit overlays
        /// </summary>
        public void DismissAllOverlays()
        {
            _gameList.DismissAllOverlays();

            if (_solidArchiveOverlayForm != null && _solidArchiveOverlayForm.Visible)
            {
                _solidArchiveOverlayForm.Close();
                // Fields are cleared here too, so a later check sees no overlay even before
                // FormClosed has run.
                _solidArchiveOverlayForm = null;
            }

            if (_favoritesAuditOverlayForm != null && _favoritesAuditOverlayForm.Visible)
            {
                _favoritesAuditOverlayForm.Close();
                _favoritesAuditOverlayForm = null;
            }
        }
        #endregion Overlay Control Methods
    }
}
