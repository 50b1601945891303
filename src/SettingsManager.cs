using IV_Play.Classes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace IV_Play
{
    /// <summary>
    /// Manages application settings, including their persistence, validation, and application.
    /// This class is responsible for loading, saving, and providing default values for all settings.
    /// </summary>
    public static class SettingsManager
    {
        // Represents an HSL (Hue, Saturation, Lightness) color, usually derived from RGB.
        // Hue: [0,1] -> [0°, 360°]
        // Saturation & Lightness: [0,1] -> [0%, 100%]
        private struct HslColor
        {
            public float H;
            public float S;
            public float L;
        }

        #region Settings Properties

        /// <summary>
        /// List of all available directories where MAME artwork (snapshots, cabinets, etc.) or data files are stored.
        /// </summary>
        public static List<string> ArtPaths = new List<string>();

        /// <summary>
        /// Stores predefined static themes (for the Gamelist Theme resource integration)
        /// </summary>
        public static readonly Dictionary<string, (Color Text, Color ParentOrClone, Color Favorites, Color NonWorking, Color ArtBorder, Color ScrollbarThumb)> Themes = new Dictionary<string, (Color, Color, Color, Color, Color, Color)>
        {
            // The Default entry must match the factory text colours used in ResetToDefaults and in
            // the theme_custom_colors default. GetThemeNameFromColors relies on exact ARGB
            // equality with these entries.
            ["Default"] = (Text: Color.FromArgb(209, 219, 189), ParentOrClone: Color.FromArgb(145, 170, 157), Favorites: Color.FromArgb(252, 255, 245), NonWorking: Color.Gray, ArtBorder: DefaultArtBorderColor, ScrollbarThumb: DefaultScrollbarThumbColor),
            ["Sunset"] = (Text: Color.FromArgb(255, 255, 0), ParentOrClone: Color.FromArgb(255, 128, 64), Favorites: Color.White, NonWorking: Color.FromArgb(192, 192, 192), ArtBorder: Color.FromArgb(27, 41, 90), ScrollbarThumb: Color.FromArgb(255, 255, 0)),
            ["Grayscale"] = (Text: Color.White, ParentOrClone: Color.LightGray, Favorites: Color.White, NonWorking: Color.Gray, ArtBorder: DefaultArtBorderColor, ScrollbarThumb: DefaultScrollbarThumbColor),
            ["Black"] = (Text: Color.Black, ParentOrClone: Color.Black, Favorites: Color.Black, NonWorking: Color.Black, ArtBorder: DefaultArtBorderColor, ScrollbarThumb: Color.FromArgb(0, 0, 0)),
            ["White"] = (Text: Color.White, ParentOrClone: Color.White, Favorites: Color.White, NonWorking: Color.White, ArtBorder: Color.White, ScrollbarThumb: Color.White)
        };

        /// <summary>
        /// Stores the names of the available dynamic themes which respond to background art
        /// </summary>
        public static readonly string[] AllDynamicThemeNames = { "Brightness Ladder", "Saturation Gradient", "Analogous Palette", "Dual Contrast", "Miami Pastels" };

        /// <summary>
        /// Defines predefined icon size scaling defaults for standard setups.
        /// </summary>
        public static readonly Dictionary<string, (float regular, float large)> IconScalingPresets = new Dictionary<string, (float regular, float large)>
        {
            { "Small (32 / 48px)",    (32.0f, 48.0f) }, // Ultra-compact minimalist
            { "Standard (48 / 64px)", (48.0f, 64.0f) }, // Legacy style standard
            { "Balanced (56 / 64px, Default)", (56.0f, 64.0f) }, // Current default for smooth legacy fallback
            { "Showcase (64 / 80px)", (64.0f, 80.0f) }, // Premium high visibility showcase size
            { "Oversized (80 / 96px)", (80.0f, 96.0f) }  // Retina displays / large janky icons support
        };

        /// <summary>
        /// Path to the main SQLite database.
        /// </summary>
        [Category("Paths")]
        public static string DatabasePath { get; private set; }

        /// <summary>
        /// Path to the database metadata file (used for state verification).
        /// </summary>
        public static string DatabaseMetaPath { get; private set; }

        /// <summary>
        /// Path to the icon atlas image file.
        /// </summary>
        public static string IconAtlasImagePath { get; private set; }

        /// <summary>
        /// Path to the icon atlas map JSON file.
        /// </summary>
        public static string IconAtlasMapPath { get; private set; }

        /// <summary>
        /// Path to the icon atlas hash file.
        /// </summary>
        public static string IconAtlasHashPath { get; private set; }

        /// <summary>
        /// Path to the software list favorite cache.
        /// </summary>
        public static string SoftwareFavoritesCachePath { get; private set; }

        /// <summary>
        /// Path to the software list index cache.
        /// </summary>
        public static string SoftlistIndexCachePath { get; private set; }

        /// <summary>
        /// A comma-delimited list of themes included in the manual theme cycle.
        /// </summary>
        [Category("Gamelist")]
        public static string themes_in_cycle { get; set; }

        /// <summary>
        /// A comma-delimited list of dynamic themes allowed for random override selection.
        /// </summary>
        [Category("Gamelist")]
        public static string themes_enabled_for_random { get; set; }

        /// <summary>
        /// Parses and returns a list of theme names from the comma- or pipe-delimited setting string.
        /// </summary>
        public static List<string> EnabledCycleThemeNames
        {
            get
            {
                // Commas and pipes both work as separators. Names are trimmed and duplicates are
                // dropped ignoring case. A null setting yields an empty list.
                return themes_in_cycle?.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(t => t.Trim())
                                      .Where(t => !string.IsNullOrEmpty(t))
                                      .Distinct(StringComparer.OrdinalIgnoreCase)
                                      .ToList() ?? new List<string>();
            }
        }

        /// <summary>
        /// Parses and returns a list of theme names from the comma- or pipe-delimited setting string.
        /// </summary>
        public static List<string> EnabledRandomThemeNames
        {
            get
            {
                return themes_enabled_for_random?.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(t => t.Trim())
                                              .Where(t => !string.IsNullOrEmpty(t))
                                              .Distinct(StringComparer.OrdinalIgnoreCase)
                                              .ToList() ?? new List<string>();
            }
        }

        [Category("Debug")]
        public static bool debug_mode
        {
            get => _use_verbose_logging;
            set => _use_verbose_logging = value;
        }

        [Category("Debug")]
        public static bool use_verbose_logging
        {
            get => _use_verbose_logging;
            set => _use_verbose_logging = value;
        }

        /// <summary>
        /// Indicates if the configuration file was missing on startup. If true, defaults are used.
        /// </summary>
        public static bool IsFirstRun { get; private set; }

        // Information & Path Properties

        /// <summary>
        /// The base directory for all IV/Play application data.
        /// </summary>
        public static string IVPlayDir { get; private set; }

        /// <summary>
        /// The directory holding the cache files.
        /// </summary>
        public static string CachePath { get; private set; }

        /// <summary>
        /// The fully qualified path to the configuration file.
        /// </summary>
        public static string ConfigPath { get; private set; }

        /// <summary>
        /// The resolved path to the GoImage state file.
        /// </summary>
        public static string GoImageStatePath { get; private set; }

        /// <summary>
        /// The resolved path to the primary snapshots directory.
        /// </summary>
        public static string SnapPath { get; private set; }

        /// <summary>
        /// The resolved path to the icons directory.
        /// </summary>
        public static string IconsPath { get; private set; }

        #endregion Settings Properties

        #region Theme Colors and Sizes

        // --- Default Colors for Scrollbar and Art Border ---

        /// <summary>
        /// Default Colors for Scrollbar Color #0. A property, so the Themes table above can read
        /// it while the static fields are still being initialised.
        /// </summary>
        public static Color DefaultScrollbarThumbColor => Color.FromArgb(178, 178, 178);

        /// <summary>
        /// Default Colors for Scrollbar Color #1.
        /// </summary>
        public static readonly Color DefaultScrollbarThumbActiveColor = Color.FromArgb(230, 230, 230);

        /// <summary>
        /// Default Art Border Color (a property for the same reason)
        /// </summary>
        public static Color DefaultArtBorderColor => Color.Black;

        // --- Dynamic Theme Settings & State ---

        private static readonly Color DarkerScrollbarThumbColor = Color.FromArgb(102, 102, 102);

        // --- Miscellaneous ---

        /// <summary>
        /// Default Command Lines for filter box
        /// </summary>
        public static readonly List<string> DefaultCommandLines = new List<string>
        {
            "-video d3d -hlsl_enable",
            "-artpath artwork;artwork_ingame;artwork_handheld",
            "-video bgfx -bgfx_screen_chains default -prescale 10",
            "-video bgfx -bgfx_screen_chains scanlines,scanlines -prescale 1",
            "-artpath artwork;artwork_ingame;artwork_handheld -artwork_crop"
        };

        /// <summary>
        /// Determines if and how Brightness/Random dynamic theme overrides are active.
        /// Valid values from the ThemeOverrideMode enum.
        /// </summary>
        [Category("Gamelist")]
        public static ThemeOverrideMode BrightnessOverrideMode { get; set; } = ThemeOverrideMode.None;

        /// <summary>
        /// Stores the name of the dynamic theme last chosen at random.
        /// It is persisted so that the next session's random pick avoids repeating it.
        /// </summary>
        private static string _lastUsedRandomDynamicTheme = null;

        /// <summary>
        /// Stores the dynamic theme chosen for the current session only (to stay consistent).
        /// </summary>
        internal static string _cachedRandomDynamicTheme = null;

        /// <summary>
        /// Helper flag to determine if ArtPaths need to be rewritten to the config file.
        /// </summary>
        private static bool _artPathsModified = false;

        // --- Foreground and Background Settings ---
        /// <summary>
        /// MAME Installation Path
        /// </summary>
        [Category("Paths")]
        public static string MAME_EXE { get; set; } = "";

        [Category("Paths")]
        public static string asset_directory { get; set; } = "";

        [Category("Paths")]
        public static string command_line_switches { get; set; } = "";

        [Category("Paths")]
        public static string icons_directory { get; set; } = @".\icons";

        [Category("Paths")]
        public static string bkground_directory { get; set; } = @".\bkground";

        [Category("Paths")]
        public static string art_view_folders { get; set; } = "";

        [Category("Paths")]
        public static string favorites_ini { get; set; } = "";

        [Category("Paths")]
        public static string custom_gamelist_ini { get; set; } = "";

        [Category("Gamelist")]
        public static bool include_softlist_in_filter { get; set; } = true;

        /// <summary>
        /// -32000 is the placeholder position until a real position is saved or the DPI and screen
        /// defaults compute a centred one.
        /// </summary>
        [Category("Window")]
        public static int window_x { get; set; } = -32000;

        [Category("Window")]
        public static int window_y { get; set; } = -32000;

        [Category("Window")]
        public static FormWindowState WindowState { get; set; } = FormWindowState.Normal;

        [Category("Window")]
        public static int window_width { get; set; } = Constants.DEFAULT_WINDOW_WIDTH;

        [Category("Window")]
        public static int window_height { get; set; } = Constants.DEFAULT_WINDOW_HEIGHT;

        [Category("Window")]
        public static bool start_in_fullscreen { get; set; } = false;

        [Category("Scaling")]
        public static int icon_size_mode { get; set; } = 0;

        [Category("Scaling")]
        public static float icon_size_large { get; set; } = 64;

        [Category("Scaling")]
        public static float icon_size_regular { get; set; } = 56;

        [Category("Scaling")]
        public static float icon_size_large_custom { get; set; } = 64;

        [Category("Scaling")]
        public static float icon_size_regular_custom { get; set; } = 56;

        /// <summary>
        /// Font for the game list box
        /// </summary>
        [Category("Gamelist")]
        public static Font game_list_font { get; set; } = new Font("Segoe UI", 10);

        /// <summary>
        /// Foreground color of the game list box
        /// </summary>
        [Category("Gamelist")]
        public static Color game_list_color { get; set; } = Color.FromArgb(209, 219, 189);

        [Category("Gamelist")]
        public static Color game_list_clone_color { get; set; } = Color.FromArgb(145, 170, 157);

        [Category("Gamelist")]
        public static Color favorites_color { get; set; } = Color.FromArgb(252, 255, 245);

        [Category("Gamelist")]
        public static Color game_list_nonworking_color { get; set; } = Color.Gray;

        [Category("Gamelist")]
        public static bool allow_grouping { get; set; } = true;

        [Category("Gamelist")]
        public static Color scrollbar_thumb_color { get; set; } = DefaultScrollbarThumbColor;

        [Category("Gamelist")]
        public static Color scrollbar_thumb_active_color { get; set; } = DefaultScrollbarThumbActiveColor;

        /// <summary>
        /// Controls multi-line layout visibility: Manufacturer, Year, Games.
        /// </summary>
        [Category("Gamelist")]
        public static bool GameListManufacturer { get; set; } = true;

        [Category("Gamelist")]
        public static bool GameListYear { get; set; } = true;

        [Category("Gamelist")]
        public static bool GameListName { get; set; } = true;

        /// <summary>
        /// Controls the drawing of the red cross-out overlay for non-working games.
        /// </summary>
        [Category("Gamelist")]
        public static bool non_working_overlay { get; set; } = true;

        /// <summary>
        /// Toggles between single-column list view and multi-column grid view for games list.
        /// </summary>
        [Category("Gamelist")]
        public static bool GridViewMode { get; set; } = false;

        /// <summary>
        /// Controls visibility of vertical scrollbar (physical scrollbar widget).
        /// </summary>
        [Category("Gamelist")]
        public static bool show_vertical_scrollbar { get; set; } = true;

        [Category("Gamelist")]
        public static int gamelist_offset_parent { get; set; } = 18;

        [Category("Gamelist")]
        public static int gamelist_offset_child { get; set; } = 37;

        [Category("Gamelist")]
        public static string custom_gamelist { get; set; } = "";

        [Category("Gamelist")]
        public static int selection_transparency_percent { get; set; } = 30;

        [Category("Gamelist")]
        public static int clone_icon_transparency_percent { get; set; } = 50;

        [Category("Gamelist")]
        public static float brightness_threshold { get; set; } = 0.47f;

        [Category("Gamelist")]
        public static bool include_parents_in_filter { get; set; } = false;

        [Category("Gamelist")]
        public static bool include_favorites_in_filter { get; set; } = false;

        /// <summary>
        /// Stores which dynamic theme is generated
        /// </summary>
        public static string gamelist_theme { get; set; } = "Default";

        /// <summary>
        /// Stores which theme is manually selected as a user preference
        /// </summary>
        [Category("Gamelist")]
        public static string user_selected_theme { get; set; } = "Default";

        // Pipe-separated RGB triplets for the custom theme colors.
        [Category("Gamelist")]
        public static string theme_custom_colors { get; set; } = "209,219,189|145,170,157|252,255,245|128,128,128|178,178,178|0,0,0";

        /// <summary>
        /// Contains data used to set the theme for main gamelist box
        /// </summary>
        [Category("Gamelist")]
        public static bool auto_theme_on_brightness { get; set; } = true;

        /// <summary>
        /// Contains data which enables / disables a random dynamic theme at session startup
        /// </summary>
        [Category("Gamelist")]
        public static bool random_dynamic_theme { get; set; } = true;

        // --- Artwork display settings ---
        [Category("Artwork")]
        public static int art_type { get; set; } = 1;

        [Category("Artwork")]
        public static int art_opacity { get; set; } = 100;

        [Category("Artwork")]
        public static bool art_border { get; set; } = true;

        [Category("Artwork")]
        public static Color art_border_color { get; set; } = DefaultArtBorderColor;

        [Category("Artwork")]
        public static int art_border_width { get; set; } = 16;

        [Category("Artwork")]
        public static int art_border_opacity { get; set; } = 90;

        [Category("Artwork")]
        public static int art_cache_size_mb { get; set; } = 512;

        [Category("Artwork")]
        public static bool art_scaling_nearest { get; set; } = false;

        [Category("Artwork")]
        public static bool sharpen_upscaled_icons { get; set; } = true;

        [Category("Artwork")]
        public static bool scanlines_enabled { get; set; } = false;

        [Category("Artwork")]
        public static string bkground_image { get; set; } = "random";

        [Category("Artwork")]
        public static int ResizeBgMinWidth { get; set; } = 903;

        [Category("Artwork")]
        public static int ResizeBgMinHeight { get; set; } = 800;

        [Category("Artwork")]
        public static Color background_color { get; set; } = Color.FromArgb(45, 45, 45);

        [Category("Artwork")]
        public static Font info_font { get; set; } = new Font("Consolas", 9);

        [Category("Artwork")]
        public static Color info_font_color { get; set; } = Color.Yellow;

        // --- Feature & Behavior Settings ---
        /// <summary>
        /// Determines favorites filtering behavior: 0 = None, 1 = Normal (SHIFT + MD shows favorites), 2 = Strict (only shows favorites).
        /// </summary>
        [Category("Features")]
        public static int favorites_mode { get; set; } = 1;

        [Category("Features")]
        public static int search_timeout { get; set; } = 750;

        [Category("Features")]
        public static bool hide_clones { get; set; } = false;

        [Category("Features")]
        public static bool hide_nonworking { get; set; } = false;

        [Category("Features")]
        public static bool hide_nonworking_mechanical { get; set; } = true;

        [Category("Features")]
        public static bool record_player { get; set; } = false;

        [Category("Features")]
        public static bool force_64px_icons { get; set; } = true;

        [Category("Features")]
        public static bool audit_favorites_on_launch { get; set; } = true;

        [Category("Features")]
        public static string benchmark_games { get; set; } = "blitz,crusnusa,cubeqst,cyvern,dkong,drivedge,gauntleg,gnbarich,gradius4,gtfore06,harddriv,kidniki,kof98,mario,mk4,pacman,pinkswts,pong,propcycl,radikalb,roadblst,robotron,rvschool,scud,sf2,sfa2,sfiii,slrasslt,spacfury,starblad,starsldr,sushibar,tekken,tekken3,vf2,vfkids";

        [Category("Features")]
        public static int benchmark_duration { get; set; } = 90;

        [Category("Features")]
        public static bool group_softlist_favorites { get; set; } = true;

        // Toggle between the unified (instant) and the hardened (legacy-ready) softlist grouping
        [Category("Features")]
        public static bool enable_legacy_softlist_grouping { get; set; } = false;

        // --- Concurrency & Startup Settings ---
        [Category("Features")]
        public static bool AllowConcurrentInstances { get; set; } = true;

        [Category("Features")]
        public static bool ForceWindowedOnLaunch { get; set; } = false;

        // --- Misc Settings ---
        [Category("Misc")]
        public static string last_game { get; set; } = "";

        [Category("Misc")]
        public static string last_machine_id { get; set; } = ""; // Stores the last selected game for persistence

        [Category("Misc")]
        public static float last_dpi_scale { get; set; } = 1.0f; // Stores the DPI scale for the last save

        [Category("Misc")]
        public static string filter_history { get; set; } = "";

        [Category("Misc")]
        public static string command_line_history { get; set; } = "";

        // --- Debug Options ---

        // Backing field shared by debug_mode and use_verbose_logging
        private static bool _use_verbose_logging = true;

        [Category("Debug")]
        public static bool dx_debug_layer { get; set; } = false;

        [Category("Debug")]
        public static bool use_fast_fingerprint_check { get; set; } = true;

        [Category("Debug")]
        public static int log_report_format { get; set; } = 1; // 1 = Tabular, 2 = BarChart

        [Category("Key Bindings")]
        public static string cycle_icons_key { get; set; } = "Alt+I";

        [Category("Key Bindings")]
        public static string cycle_theme_key { get; set; } = "Insert, Delete";

        [Category("Key Bindings")]
        public static string cycle_view_key { get; set; } = "Alt+P, Tab";

        [Category("Key Bindings")]
        public static string dat_peek_key { get; set; } = "Oemtilde, Oem8";

        [Category("Key Bindings")]
        public static string cycle_favorites_key { get; set; } = "Alt+D";

        [Category("Key Bindings")]
        public static string help_key { get; set; } = "F1";

        [Category("Key Bindings")]
        public static string toggle_log_overlay_key { get; set; } = "F2";

        [Category("Key Bindings")]
        public static string toggle_config_overlay_key { get; set; } = "F3";

        [Category("Key Bindings")]
        public static string relink_mame_key { get; set; } = "F4";

        [Category("Key Bindings")]
        public static string refresh_key { get; set; } = "F5";

        [Category("Key Bindings")]
        public static string asset_audit_key { get; set; } = "F6";

        [Category("Key Bindings")]
        public static string toggle_perf_overlay_key { get; set; } = "F7";

        [Category("Key Bindings")]
        public static string factory_reset_key { get; set; } = "F8";

        [Category("Key Bindings")]
        public static string toggle_benchmark_overlay_key { get; set; } = "F9";

        [Category("Key Bindings")]
        public static string run_bvt_key { get; set; } = "F10";

        [Category("Key Bindings")]
        public static string toggle_fullscreen_key { get; set; } = "F11";

        [Category("Key Bindings")]
        public static string copy_filtered_list_key { get; set; } = "Ctrl+Shift+C";

        [Category("Key Bindings")]
        public static string show_properties_key { get; set; } = "Alt+Enter";

        [Category("Key Bindings")]
        public static string toggle_favorites_key { get; set; } = "Ctrl+D";

        [Category("Key Bindings")]
        public static string open_filter_dialog_key { get; set; } = "Ctrl+F, Ctrl+E";

        [Category("Key Bindings")]
        public static string select_random_game_key { get; set; } = "Ctrl+R";

        [Category("Key Bindings")]
        public static string exit_softlist_or_filter_key { get; set; } = "Alt+Left";

        [Category("Key Bindings")]
        public static string close_app_or_exit_softlist_filter_key { get; set; } = "Escape";

        [Category("Key Bindings")]
        public static string cycle_commandline_key { get; set; } = "Ctrl+Shift+L";

        [Category("Key Bindings")]
        public static string cycle_custom_gamelist_key { get; set; } = "Alt+Delete, Alt+Insert, Shift+Delete, Shift+Insert";

        [Category("Key Bindings")]
        public static string benchmark_selected_game_key { get; set; } = "Ctrl+B";

        #endregion Theme Colors and Sizes

        static SettingsManager()
        {
            // This folder is created during static initialization, so touching any member creates
            // it.
            string playDir = Path.Combine(Application.StartupPath, "IV-Play");
            Directory.CreateDirectory(playDir);
            IVPlayDir = playDir;
            CachePath = IVPlayDir;

            asset_directory = "";
            // Initialize always with the full set of dynamic theme names
            themes_in_cycle = string.Join(",", Themes.Keys.Concat(AllDynamicThemeNames).Distinct(StringComparer.OrdinalIgnoreCase));
            // Miami Pastels stays in the manual cycle but is kept out of random selection by
            // default.
            themes_enabled_for_random = string.Join(",", AllDynamicThemeNames.Where(t => t != "Miami Pastels"));
        }

        /// <summary>
        /// Checks the Windows registry to determine if the OS is in dark mode.
        /// </summary>
        /// <returns>True if Windows is in Dark Mode, false otherwise.</returns>
        public static bool IsWindowsInDarkMode()
        {
            try
            {
                const string path = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
                // 0 = Dark Mode, 1 = Light Mode
                int? isLight = (int?)Microsoft.Win32.Registry.GetValue(path, "AppsUseLightTheme", 1);
                return isLight == 0;
            }
            catch { return false; } // Fallback to Light Mode if registry is inaccessible
        }

        public static MameFingerprint FingerprintMame(string exePath)
        {
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                return null;

            FileInfo fi = new FileInfo(exePath);

            // Hash only when explicitly requested (to keep startup snappy)
            string sha1 = "";
            // With fast fingerprinting, which is the default, only size and last-write time
            // identify the executable, and Sha1 stays an empty string.
            if (!use_fast_fingerprint_check)
            {
                using (SHA1 sha = SHA1.Create())
                using (FileStream fs = File.OpenRead(exePath))
                    sha1 = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }

            return new MameFingerprint
            {
                Path = exePath,
                Size = fi.Length,
                LastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks,
                Sha1 = sha1
            };
        }

        public static void ReloadFromFile()
        {
            // The override mode always starts as None after a load. It is never persisted, because
            // WriteSettingsToFile skips it.
            BrightnessOverrideMode = ThemeOverrideMode.None; // Reset mode on settings load
            LogDebug("[ReloadFromFile] Reset BrightnessOverrideMode to None.");

            ConfigPath = Path.Combine(Application.StartupPath, "IV-Play.cfg");

            // Reset settings with default values at startup
            scrollbar_thumb_color = DefaultScrollbarThumbColor;
            scrollbar_thumb_active_color = DefaultScrollbarThumbActiveColor;
            art_border_color = DefaultArtBorderColor;

            var readValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(ConfigPath))
            {
                IsFirstRun = false;
                // The file is read and written as UTF-8, so non-ASCII characters in paths or
                // values round-trip.
                var lines = File.ReadAllLines(ConfigPath, System.Text.Encoding.UTF8);
                foreach (var line in lines)
                {
                    // Only lines starting with ';' are comments. A ';' later in a line belongs to
                    // the value.
                    if (line.StartsWith(";") || string.IsNullOrWhiteSpace(line)) continue;
                    // The line is split on the first '=' only, so values may themselves contain
                    // '='. Lines without '=' are ignored. A repeated key keeps its last value.
                    var parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        readValues[parts[0].Trim()] = parts[1].Trim();
                    }
                }
                LogDebug($"[ReloadFromFile] Read {readValues.Count} settings from {ConfigPath}");
            }
            else { IsFirstRun = true; LogDebug($"[ReloadFromFile] {ConfigPath} not found. Using defaults."); ResetToDefaults(); }

            // Determine and set the active IVPlayDir (sandbox path) based on loaded config
            string path = string.Empty;
            bool userPathSupplied = false;
            string userPath = readValues.GetValueOrDefault("asset_directory", "");

            if (!string.IsNullOrWhiteSpace(userPath))
            {
                // This flag records only that a user path was supplied. It does not record that
                // the path passed the check. The final log also tests asset_directory to tell the
                // two cases apart.
                userPathSupplied = true;
                // Validate and use the user-defined path
                try
                {
                    // Writability is tested by creating and deleting a randomly named file. Any
                    // failure, such as no permission, an invalid path or a locked drive, falls
                    // back to the default folder under the startup path.
                    Directory.CreateDirectory(userPath); // Test path writability and existence
                    string testFile = Path.Combine(userPath, Path.GetRandomFileName());
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);

                    path = userPath;
                    asset_directory = userPath; // Keep setting as loaded/validated
                    LogDebug($"[ReloadFromFile] Successfully validated user-defined asset directory: '{userPath}'");
                }
                catch (Exception ex)
                {
                    // Fallback to default on failure
                    Logger.WriteToLog($"[SM] WARNING: Could not use configured asset_directory '{userPath}'. Error: {ex.Message}. Using default path.");
                    path = GetDefaultAssetPath();
                    asset_directory = ""; // Clear the invalid path from settings
                }
            }
            else
            {
                // No user path set, use default
                path = GetDefaultAssetPath();
                asset_directory = ""; // Ensure setting is clear
                LogDebug($"[ReloadFromFile] User asset directory not set. Using default path.");
            }

            // All cache file paths hang off this directory. It must be set before any of the paths
            // below are combined.
            IVPlayDir = path;
            CachePath = IVPlayDir;

            DatabasePath = Path.Combine(CachePath, "IV-Play.db");
            DatabaseMetaPath = Path.Combine(CachePath, "IV-Play.db.meta.json");
            IconAtlasImagePath = Path.Combine(CachePath, "IV-Play.icon.atlas.png");
            IconAtlasMapPath = Path.Combine(CachePath, "IV-Play.icon.map.json");
            IconAtlasHashPath = Path.Combine(CachePath, "IV-Play.icon.atlas.hash");
            SoftwareFavoritesCachePath = Path.Combine(IVPlayDir, "IV-Play.SoftListFavorites.cache");
            SoftlistIndexCachePath = Path.Combine(IVPlayDir, "IV-Play.SoftlistIndex.cache");

            // --- AUTHORITATIVE OVERRIDE OF CORE FILE PATHS ---
            // These .ini files must always reside in the application startup directory.
            favorites_ini = Path.Combine(Application.StartupPath, "Favorites.ini");
            custom_gamelist_ini = Path.Combine(Application.StartupPath, "IV-Play.Custom.ini");

            // Helper Func to read from our temp dictionary
            Func<string, string, string> readFromFile = (key, defaultValue) => readValues.ContainsKey(key) ? readValues[key] : defaultValue;

            // --- CORE SETTINGS LOAD ---

            // --- Paths ---

            MAME_EXE = readFromFile("MAME_EXE", "");
            command_line_switches = readFromFile("command_line_switches", "");
            icons_directory = readFromFile("icons_directory", @".\icons");
            bkground_directory = readFromFile("bkground_directory", @".\bkground");
            art_view_folders = readFromFile("art_view_folders", "");
            custom_gamelist = readFromFile("custom_gamelist", "");

            // Theme State Logic
            user_selected_theme = readFromFile("user_selected_theme", "Default");
            theme_custom_colors = readFromFile("theme_custom_colors", "209,219,189|145,170,157|252,255,245|128,128,128|178,178,178|0,0,0");

            // Construct default strings for "Magic cookie" validation
            string allDynamicDefault = string.Join(",", Themes.Keys.Concat(AllDynamicThemeNames).Distinct(StringComparer.OrdinalIgnoreCase));
            string safeDynamicDefault = string.Join(",", AllDynamicThemeNames.Where(t => t != "Miami Pastels"));

            themes_in_cycle = readFromFile("themes_in_cycle", allDynamicDefault);
            themes_enabled_for_random = readFromFile("themes_enabled_for_random", safeDynamicDefault);

            benchmark_games = readFromFile("benchmark_games", "blitz,crusnusa,cubeqst,cyvern,dkong,drivedge,gauntleg,gnbarich,gradius4,gtfore06,harddriv,kidniki,kof98,mario,mk4,pacman,pinkswts,pong,propcycl,radikalb,roadblst,robotron,rvschool,scud,sf2,sfa2,sfiii,slrasslt,spacfury,starblad,starsldr,sushibar,tekken,tekken3,vf2,vfkids");

            last_game = readFromFile("last_game", "");
            last_machine_id = readFromFile("last_machine_id", "");
            filter_history = readFromFile("filter_history", "");
            command_line_history = readFromFile("command_line_history", string.Join("|", DefaultCommandLines));

            // The default is null rather than empty, so "never picked" stays distinct. If the key
            // is present but empty, the value is an empty string, which
            // GetNextRandomDynamicThemeForSession also treats as no previous pick.
            _lastUsedRandomDynamicTheme = readFromFile("_last_random_dynamic_theme", null);
            LogDebug($"[ReloadFromFile] Loaded _lastUsedRandomDynamicTheme: '{_lastUsedRandomDynamicTheme ?? "null"}'");

            // --- Key Bindings ---
            cycle_icons_key = readFromFile("cycle_icons_key", "Alt+I");
            cycle_theme_key = readFromFile("cycle_theme_key", "Insert, Delete");
            cycle_view_key = readFromFile("cycle_view_key", "Alt+P, Tab");
            dat_peek_key = readFromFile("dat_peek_key", "Oemtilde, Oem8");
            help_key = readFromFile("help_key", "F1");
            toggle_log_overlay_key = readFromFile("toggle_log_overlay_key", "F2");
            toggle_config_overlay_key = readFromFile("toggle_config_overlay_key", "F3");
            relink_mame_key = readFromFile("relink_mame_key", "F4");
            refresh_key = readFromFile("refresh_key", "F5");
            asset_audit_key = readFromFile("asset_audit_key", "F6");
            toggle_perf_overlay_key = readFromFile("toggle_perf_overlay_key", "F7");
            factory_reset_key = readFromFile("factory_reset_key", "F8");
            toggle_benchmark_overlay_key = readFromFile("toggle_benchmark_overlay_key", "F9");
            run_bvt_key = readFromFile("run_bvt_key", "F10");
            toggle_fullscreen_key = readFromFile("toggle_fullscreen_key", "F11");
            copy_filtered_list_key = readFromFile("copy_filtered_list_key", "Ctrl+Shift+C");
            show_properties_key = readFromFile("show_properties_key", "Alt+Enter");
            toggle_favorites_key = readFromFile("toggle_favorites_key", "Ctrl+D");
            cycle_favorites_key = readFromFile("cycle_favorites_key", "Alt+D");
            open_filter_dialog_key = readFromFile("open_filter_dialog_key", "Ctrl+F, Ctrl+E");
            select_random_game_key = readFromFile("select_random_game_key", "Ctrl+R");
            exit_softlist_or_filter_key = readFromFile("exit_softlist_or_filter_key", "Alt+Left");
            close_app_or_exit_softlist_filter_key = readFromFile("close_app_or_exit_softlist_filter_key", "Escape");
            cycle_commandline_key = readFromFile("cycle_commandline_key", "Ctrl+Shift+L");
            cycle_custom_gamelist_key = readFromFile("cycle_custom_gamelist_key", "Alt+Delete, Alt+Insert, Shift+Delete, Shift+Insert");
            benchmark_selected_game_key = readFromFile("benchmark_selected_game_key", "Ctrl+B");

            // Dynamically apply settings based on the [Category("...")] attribute.
            //
            // This approach uses reflection to discover which settings to load and knows
            // how to handle them based on their C# Type and their Category.
            foreach (var prop in (
                from p in typeof(SettingsManager).GetProperties()
                where p.CanWrite // Skip get-only properties
                      && p.Name != "themes_in_cycle" 
                      && p.Name != "themes_enabled_for_random"
                select p).ToList())
            {
                // Skip Key Bindings category; they are strictly bound by their exact property names in the file
                if (prop.IsDefined(typeof(CategoryAttribute), false))
                {
                    var catAttr = prop.GetCustomAttributes(typeof(CategoryAttribute), false).First() as CategoryAttribute;
                    if (catAttr.Category == "Key Bindings") continue;
                }

                if (readValues.TryGetValue(prop.Name, out string value))
                {
                    try
                    {
                        // Every case explicitly casts the string to the correct type and sets the property.

                        // STRING-LIKE SETTINGS (Do not cast)
                        // String settings are assigned explicitly in the initial file-read above,
                        // so the dynamic parser skips every property whose PropertyType is string.
                        if (prop.PropertyType == typeof(string))
                            continue;

                        if (prop.Name.Equals("rotate_background", StringComparison.OrdinalIgnoreCase)) continue;

                        if (prop.Name.Equals("DatabasePath", StringComparison.OrdinalIgnoreCase)) continue;
                        if (prop.Name.Equals("SoftwareFavoritesCachePath", StringComparison.OrdinalIgnoreCase)) continue;
                        if (prop.Name.Equals("SoftlistIndexCachePath", StringComparison.OrdinalIgnoreCase)) continue;

                        // We strictly manage scrollbar_thumb_active_color in ApplyThemeDerivedColors (derivation).
                        if (prop.Name.Equals("scrollbar_thumb_active_color", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Debug settings are handled by its own private loader.
                        if (prop.Name.Equals("debug_mode", StringComparison.OrdinalIgnoreCase)) continue;

                        // In Custom mode, the thumb and border colours come from the six-part
                        // theme_custom_colors string. A separate key in the file must not override
                        // them. This relies on user_selected_theme having been read before this
                        // loop runs.
                        if (user_selected_theme == "Custom")
                        {
                            // In Custom mode, the text-triplet defines these. Do NOT let the config read override derivations.
                            if (prop.Name == "scrollbar_thumb_color" || prop.Name == "art_border_color")
                                continue;
                        }

                        // Dynamically handles geneeric typesfor all Fonts and numeric Enums.
                        if (prop.PropertyType == typeof(Font))
                        {
                            // Font object instantiation smooths reallocating an exact duplication post-clone,
                            // or disposing if the parsed font object matches existing identity.
                            Font parsedFont = (Font)CastHelper(prop.PropertyType, value);
                            Font currentFont = (Font)prop.GetValue(null);

                            if (currentFont == null || !parsedFont.Equals(currentFont))
                            {
                                currentFont?.Dispose();
                                prop.SetValue(null, parsedFont);
                            }
                            else
                            {
                                parsedFont.Dispose();
                            }
                        }
                        else
                        {
                            prop.SetValue(null, CastHelper(prop.PropertyType, value));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A value that fails to parse keeps whatever the property already held,
                        // either its initializer or an earlier reset. One bad line never aborts
                        // the whole load.
                        LogDebug($"[ReloadFromFile] Could not parse setting '{prop.Name}' with value '{value}'. Using default. Error: {ex.Message}");
                    }
                }
            }

            // BEGIN: BACKWARD AND FORWARD COMPATIBILITY CHECKS WITH MAGIC COOKIES

            if (readValues.TryGetValue("use_verbose_logging", out string verboseLoggingVal))
            {
                if (bool.TryParse(verboseLoggingVal, out bool v)) use_verbose_logging = v;
            }
            else if (readValues.TryGetValue("debug_mode", out string oldDebugVal))
            {
                if (bool.TryParse(oldDebugVal, out bool v)) use_verbose_logging = v;
            }

            if (readValues.TryGetValue("enable_legacy_softlist_grouping", out string softListLegacyVal))
            {
                if (bool.TryParse(softListLegacyVal, out bool sl)) enable_legacy_softlist_grouping = sl;
            }

            // END: BACKWARD AND FORWARD COMPATIBILITY CHECKS WITH MAGIC COOKIES

            // 1. Initialize background settings from readValues
            bkground_image = readFromFile("bkground_image", "random");

            // 2. Start the session theme from the user's preference
            gamelist_theme = user_selected_theme;
            LogDebug($"[ReloadFromFile] Initial state: user_selected_theme='{user_selected_theme}', gamelist_theme='{gamelist_theme}', theme_custom_colors='{theme_custom_colors}'");

            // A Custom theme with an empty colour string skips this branch. ApplyTheme("Custom")
            // then falls through to the Default colours.
            if (gamelist_theme == "Custom" && !string.IsNullOrEmpty(theme_custom_colors))
            {
                try
                {
                    var colorParts = theme_custom_colors.Split('|');

                    // Expect 6 parts (FG, Clone, FAV, UN, THUMB, BORDER)
                    if (colorParts.Length >= 6)
                    {
                        game_list_color = ParseColor(colorParts[0]);
                        game_list_clone_color = ParseColor(colorParts[1]);
                        favorites_color = ParseColor(colorParts[2]);
                        game_list_nonworking_color = ParseColor(colorParts[3]);
                        scrollbar_thumb_color = ParseColor(colorParts[4]);
                        art_border_color = ParseColor(colorParts[5]);
                        LogDebug($"[ReloadFromFile] Restored 6 custom colors from theme_custom_colors: {theme_custom_colors}");
                    }
                    // Fallback for existing 4-color strings (Migration)
                    else if (colorParts.Length == 4)
                    {
                        game_list_color = ParseColor(colorParts[0]);
                        game_list_clone_color = ParseColor(colorParts[1]);
                        favorites_color = ParseColor(colorParts[2]);
                        game_list_nonworking_color = ParseColor(colorParts[3]);

                        // Load specific settings if they exist, else Defaults
                        string defaultThumb = $"{DefaultScrollbarThumbColor.R},{DefaultScrollbarThumbColor.G},{DefaultScrollbarThumbColor.B}";
                        string defaultBorder = $"{DefaultArtBorderColor.R},{DefaultArtBorderColor.G},{DefaultArtBorderColor.B}";

                        scrollbar_thumb_color = ParseColor(readFromFile("scrollbar_thumb_color", defaultThumb));
                        art_border_color = ParseColor(readFromFile("art_border_color", defaultBorder));

                        // Update in-memory CSV for consistency
                        LogDebug($"[ReloadFromFile] Restored 4 custom text colors from OLD format. Loaded thumb ({scrollbar_thumb_color}) and border ({art_border_color}) separately/from defaults.");

                        theme_custom_colors = $"{colorParts[0]}|{colorParts[1]}|{colorParts[2]}|{colorParts[3]}|{scrollbar_thumb_color.R},{scrollbar_thumb_color.G},{scrollbar_thumb_color.B}|{art_border_color.R},{art_border_color.G},{art_border_color.B}";
                        LogDebug($"[ReloadFromFile] Upgraded in-memory theme_custom_colors to 6-part format.");
                    }
                    else
                    {
                        // If parts are invalid, force fallback to Default
                        LogDebug($"[ReloadFromFile] Invalid theme_custom_colors format. Falling back to Default. Value: {theme_custom_colors}");
                        // Throwing sends the two-part, three-part and other malformed cases into
                        // the same catch. That catch resets both the session theme and the user
                        // preference to Default.
                        throw new FormatException("Invalid theme_custom_colors format");
                    }
                }
                catch (Exception ex)
                {
                    LogDebug($"[ReloadFromFile] Error parsing custom colors: {ex.Message}. Falling back to Default.");
                    ApplyTheme("Default"); // ApplyTheme also handles user_selected_theme if "Default" is a valid static theme
                    gamelist_theme = "Default"; // Ensure session theme also falls back
                    user_selected_theme = "Default"; // Ensure user preference also falls back
                }
            }
            else
            {
                // This handles BOTH static themes AND dynamic ones (it applies the text triplet, and the derivation rules later override the border/thumb).
                ApplyTheme(gamelist_theme);
                LogDebug($"[ReloadFromFile] Applied non-custom theme '{gamelist_theme}' base colors (text/border/thumb for static).");
            }

            // On first run, write the config file so the defaults are persisted
            if (IsFirstRun)
            {
                WriteSettingsToFile();
            }

            // --- Initialization of ArtPaths ---
            ArtPaths.Clear();
            // Index 0 of ArtPaths is always the "None" placeholder. Every consumer skips the first
            // entry when treating the list as real paths.
            ArtPaths.Add("None");

            if (!string.IsNullOrEmpty(art_view_folders))
            {
                // art_view_folders is pipe-separated. Empty segments from leading, trailing or
                // doubled pipes are dropped.
                var foldersFromConfig = art_view_folders.Split(new[] { '|' }, StringSplitOptions.None)
                                                        .Where(s => !string.IsNullOrEmpty(s));
                ArtPaths.AddRange(foldersFromConfig);
            }

            // Log final path configuration for debug
            if (userPathSupplied && !string.IsNullOrEmpty(asset_directory))
            {
                Logger.WriteToLog($"[SM] Using user-defined asset path: '{path}'");
            }
            else
            {
                Logger.LogDebug($"[SM] Using default asset path: '{path}'. Set 'asset_directory' in IV-Play.cfg to override.");
            }

            // These path definitions are now handled dynamically
            ResolveAssetPaths();

            // --- Establish MAME Context (Crucial for Proper Art Path Defaults) ---
            // If MAME_EXE was successfully loaded/validated from the file,
            // call SetPaths to ensure the ArtPaths list is populated with standard defaults relative to the MAME directory.
            if (!string.IsNullOrEmpty(MAME_EXE) && File.Exists(MAME_EXE))
            {
                string mameDir = Path.GetDirectoryName(MAME_EXE);
                // Ensure default paths are established immediately after reading user settings.
                SetPaths(mameDir, false);
            }

            LogDebug($"[ReloadFromFile] Finished.");
        }

        public static void InitializeArtPaths()
        {
            // Deep scan on launch
            LogDebug($"[InitializeArtPaths] Starting art path discovery and validation...");

            ValidateArtPaths(); // Remove any that were deleted (disk check)

            SortArtPaths();

            ResolveAssetPaths();

            LogDebug($"[InitializeArtPaths] Finished.");
        }

        /// <summary>
        /// Removes entries from ArtPaths whose file or folder no longer exists on disk.
        /// </summary>
        private static void ValidateArtPaths()
        {
            var pathsToRemove = new List<string>();

            // Skip(1) leaves the "None" placeholder out of the disk check. Relative entries are
            // resolved against the current working directory.
            foreach (var relativePath in ArtPaths.Skip(1))
            {
                string absolutePath = Path.GetFullPath(relativePath);
                if (!File.Exists(absolutePath) && !Directory.Exists(absolutePath))
                {
                    pathsToRemove.Add(relativePath);
                    LogDebug($"[ValidateArtPaths] Stale path '{relativePath}' not found. Removing from list.");
                }
            }

            if (pathsToRemove.Any())
            {
                // All matching entries are removed, so duplicates of a stale path go too. Setting
                // the modified flag makes the next save rewrite art_view_folders.
                ArtPaths.RemoveAll(p => pathsToRemove.Contains(p));
                _artPathsModified = true;
            }
        }

        /// <summary>
        /// Sorts the ArtPaths list into a logical order based on a priority system.
        /// </summary>
        private static void SortArtPaths()
        {
            // The final sorted list will be stored here.
            var sortedList = ArtPaths.Skip(1).ToList();

            // Define a strict priority system for known folder types.
            var artOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) // Case-insensitive for robustness
            {
                {"snap", 1},
                {"flyers", 2},
                {"cabinets", 3},
                {"cpanel", 4},
                {"marquees", 5},
                {"pcb", 6},
                {"titles", 7},
                {"bosses", 8},
                {"ends", 9},
                {"gameover", 10},
                {"logo", 11},
                {"scores", 12},
                {"select", 13},
                {"versus", 14},
                {"howto", 15},
                {"warning", 16},
                {"artpreview", 17}
            };

            // --- Step 1: Remove icon folders AND De-dupe ---
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var processedPaths = new List<string>();

            foreach (var path in sortedList)
            {
                // The HashSet is case-insensitive, so "Snap" and "snap" count as one entry and the
                // first spelling is kept.
                if (seenPaths.Add(path))
                {
                    // Remove any path that matches the configured directory icons_directory
                    if (path.Equals(icons_directory, StringComparison.OrdinalIgnoreCase))
                    {
                        LogDebug($"[SortArtPaths] Removing '{path}' (matches configured icons_directory).");
                        _artPathsModified = true;
                        continue;
                    }

                    // For a path ending in a separator, GetFileNameWithoutExtension returns an
                    // empty string. DirectoryInfo.Name then supplies the last folder name.
                    string folderName = Path.GetFileNameWithoutExtension(path)?.ToLower();
                    if (string.IsNullOrEmpty(folderName))
                    {
                        folderName = new DirectoryInfo(path).Name.ToLower();
                    }

                    // Restrict if isolated identifier matches "icons"
                    if (folderName.Equals("icons", StringComparison.OrdinalIgnoreCase))
                    {
                        LogDebug($"[SortArtPaths] Removing '{path}' (name resolves to 'icons').");
                        _artPathsModified = true;
                        continue;
                    }

                    processedPaths.Add(path);
                }
            }

            // --- Step 2: Sort the cleaned list ---
            var finalSortedList = processedPaths
                .OrderBy(path =>
                {
                    string folderName = Path.GetFileNameWithoutExtension(path)?.ToLower();
                    if (string.IsNullOrEmpty(folderName))
                    {
                        folderName = new DirectoryInfo(path).Name.ToLower();
                    }

                    // DAT and XML files sort after custom folders, which use 40000, and after the
                    // known art folders, which use 1 to 17. This suffix test is case-sensitive,
                    // unlike the one in ResolveAssetPaths.
                    if (path.EndsWith(".dat") || path.EndsWith(".xml"))
                    {
                        return 50000; // Large numbers push to the end
                    }

                    if (artOrder.TryGetValue(folderName, out int priority))
                    {
                        return priority;
                    }

                    return 40000; // Custom Artwork Folders
                })
                .ThenBy(path => path) // Alphabetical sort within the same priority group
                .ToList();

            // --- Step 3: Finalize the clean state of the ArtPaths list ---
            ArtPaths.Clear();
            ArtPaths.Add("None");
            ArtPaths.AddRange(finalSortedList);

            // The flag is left set here. WriteSettingsToFile clears it after the next save.
            if (_artPathsModified)
            {
                art_view_folders = string.Join("|", ArtPaths.Skip(1));
            }

            LogDebug($"[SM] ArtPaths list sorted and cleaned.");
        }

        /// <summary>
        /// Sets the default IV/Play asset path to the application startup directory.
        /// </summary>
        private static string GetDefaultAssetPath()
        {
            string defaultPath = Path.Combine(Application.StartupPath, "IV-Play");
            Directory.CreateDirectory(defaultPath);
            return defaultPath;
        }

        /// <summary>
        /// Resolves the paths for GoImageState, Icons, and Snap directories based on the current ArtPaths and settings.
        /// </summary>
        private static void ResolveAssetPaths()
        {
            // Resolve critical asset paths at the end of initialization
            GoImageStatePath = Path.Combine(IVPlayDir, "IV-Play.GoImage.state.json");

            // IconsPath follows the master global configuration explicitly
            IconsPath = icons_directory;

            // The first entry whose last folder name is "snap" wins. The "None" placeholder never
            // matches, so the result is null when no snap folder is listed.
            SnapPath = ArtPaths.FirstOrDefault(p =>
            {
                if (string.IsNullOrEmpty(p) ||
                    p.EndsWith(".dat", StringComparison.OrdinalIgnoreCase) ||
                    p.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    return false;

                string folderName = Path.GetFileNameWithoutExtension(p)?.ToLower();
                if (string.IsNullOrEmpty(folderName))
                {
                    folderName = new DirectoryInfo(p).Name.ToLower();
                }
                return folderName == "snap";
            });

            // Fallback to hardcoded path if not in the list
            if (string.IsNullOrEmpty(SnapPath) && MameExeFound())
            {
                SnapPath = Path.Combine(Path.GetDirectoryName(MAME_EXE), "snap");
            }

            Logger.LogDebug($"[SM] Resolved Asset Paths: State='{GoImageStatePath}', Icons='{IconsPath}', Snap='{SnapPath}'");
        }

        /// <summary>
        /// Applies session-only random theme override at startup. Must be called AFTER initial settings load and curated default.
        /// </summary>
        public static void ApplyInitialRandomTheme()
        {
            // The random pick runs at most once per session. A cached choice is kept until
            // ClearRandomDynamicThemeCache resets it.
            if (random_dynamic_theme && _cachedRandomDynamicTheme == null)
            {
                // Run randomization once for this session, avoiding the last saved choice
                gamelist_theme = GetNextRandomDynamicThemeForSession();
                LogDebug($"[ApplyInitialRandomTheme] Random Dynamic Theme override applied ONCE at startup. Session theme set to: '{gamelist_theme}'.");
            }
            else if (_cachedRandomDynamicTheme != null)
            {
                LogDebug($"[ApplyInitialRandomTheme] Skipping, random theme '{_cachedRandomDynamicTheme}' already cached for session.");
            }
            else
            {
                LogDebug($"[ApplyInitialRandomTheme] Skipping, random_dynamic_theme is false.");
            }
        }

        /// <summary>
        /// Clears the cached random dynamic theme choice, forcing regeneration on next refresh.
        /// Called only by F5/Refresh or similar user actions.
        /// </summary>
        public static void ClearRandomDynamicThemeCache()
        {
            _cachedRandomDynamicTheme = null;
            LogDebug($"[ClearRandomDynamicThemeCache] Startup randomization cache cleared by user action.");
        }

        /// <summary>
        /// Releases unmanaged GDI+ resources held by mutable font objects to prevent OutOfMemoryException.
        /// </summary>
        public static void Cleanup()
        {
            // After this call both fonts are disposed but still referenced. WriteSettingsToFile
            // falls back to "Segoe UI, 10pt" if converting a disposed font throws.
            game_list_font?.Dispose();
            info_font?.Dispose();
        }

        private static void LogDebug(string message)
        {
            // Verbose logging is controlled by the shared debug_mode / use_verbose_logging flag.
            // While settings are loading, the flag may still hold its earlier value.
            if (debug_mode)
            {
                Logger.WriteToLog($"[SM] {message}");
            }
        }

        /// <summary>
        /// Applies pre-defined or custom themes based on the provided name.
        /// </summary>
        public static void ApplyTheme(string themeName)
        {
            // 1. Handle "Custom" theme (parse user's 6-part string)
            if (string.Equals(themeName, "Custom", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var colorParts = theme_custom_colors.Split('|');
                    // Only "Custom" with six or more parts returns early. A short string or a
                    // parse error falls through to the Default handling below. "Custom" is not a
                    // key in Themes, so it lands in the unknown-name branch.
                    if (colorParts.Length >= 6)
                    {
                        game_list_color = ParseColor(colorParts[0]);    // Manual User Overrides Win
                        game_list_clone_color = ParseColor(colorParts[1]);
                        favorites_color = ParseColor(colorParts[2]);
                        game_list_nonworking_color = ParseColor(colorParts[3]);
                        scrollbar_thumb_color = ParseColor(colorParts[4]);
                        art_border_color = ParseColor(colorParts[5]);

                        LogDebug($"[ApplyTheme] Applied 'Custom' theme colors from theme_custom_colors: {theme_custom_colors}");
                        return; // Success! Custom colors loaded.
                    }
                    else
                    {
                        LogDebug($"[ApplyTheme] Invalid 'Custom' theme string format '{theme_custom_colors}'. Falling back to Default.");
                    }
                }
                catch (Exception ex)
                {
                    LogDebug($"[ApplyTheme] Error parsing 'Custom' theme string: {ex.Message}. Falling back to Default.");
                }
                // Fall through to "Default" fallback logic below
            }

            // 2. Handle Predefined Static Themes
            if (Themes.TryGetValue(themeName, out var theme))
            {
                // Apply text color triplet
                game_list_color = theme.Text;
                game_list_clone_color = theme.ParentOrClone;
                favorites_color = theme.Favorites;
                game_list_nonworking_color = theme.NonWorking;

                // Navigational elements stay locked to their defined constants
                art_border_color = theme.ArtBorder;
                scrollbar_thumb_color = theme.ScrollbarThumb;

                LogDebug($"[ApplyTheme] Applied static theme '{themeName}' text, border, and thumb colors.");
                return;
            }

            // 3. Handle Dynamic Themes
            if (AllDynamicThemeNames.Any(t => t.Equals(themeName, StringComparison.OrdinalIgnoreCase)))
            {
                // Text colors remain dynamically generated later by DynamicThemeGenerator.
                // Scrollbar thumb and art border colors are derived in ApplyThemeDerivedColors.
                LogDebug($"[ApplyTheme] Dynamic theme '{themeName}' detected. Generator will be applied in ApplyThemeDerivedColors.");
                return;
            }

            // 4. Unknown theme name - Emergency Fallback to Default
            LogDebug($"[ApplyTheme] Unknown/Invalid theme name '{themeName}'. Applying fallback 'Default' theme text, border, and thumb colors.");

            // Only the local variable is reassigned. gamelist_theme and user_selected_theme keep
            // the unknown name.
            themeName = "Default";
            var definedTheme = Themes["Default"];
            game_list_color = definedTheme.Text;
            game_list_clone_color = definedTheme.ParentOrClone;
            favorites_color = definedTheme.Favorites;
            game_list_nonworking_color = definedTheme.NonWorking;

            art_border_color = definedTheme.ArtBorder;
            scrollbar_thumb_color = definedTheme.ScrollbarThumb;
        }

        /// <summary>
        /// Re-evaluates the current theme state against background brightness and dominant color to apply/update dynamic themes.
        /// </summary>
        public static void ApplyThemeDerivedColors(float backgroundBrightness, Color dominantColor, bool allowBrightOverride = true)
        {
            string themeToApply;
            ThemeOverrideMode mode = BrightnessOverrideMode;

            string currentUserPref = user_selected_theme; // Example: "Default"
            string currentSessionTheme = gamelist_theme; // Example: ""

            LogDebug($"--- ApplyThemeDerivedColors START ---");
            LogDebug($"Input: Brightness={backgroundBrightness:F4}, Dominant={dominantColor}, AllowBrightOverride={allowBrightOverride}");
            LogDebug($"Current State: UserPref='{currentUserPref}', Session='{currentSessionTheme}', CustomStr='{theme_custom_colors}', Mode={mode}, CachedRandom='{_cachedRandomDynamicTheme}'");

            LogDebug($"[ThemeLogic] >>> Entering check block. Mode = {mode}");

            // --- Determine Effective Theme Based on Priority ---

            if (mode == ThemeOverrideMode.SuppressedByCycle)
            {
                themeToApply = currentSessionTheme;
                LogDebug($"[ThemeLogic] Mode=SuppressedByCycle. Using session theme: '{themeToApply}'. Brightness/Random/!allowBrightOverride checks skipped.");
            }
            else if (mode == ThemeOverrideMode.SuppressedByUser)
            {
                themeToApply = currentUserPref;
                LogDebug($"[ThemeLogic] Mode=SuppressedByUser. Using user-selected theme: '{themeToApply}'. Brightness/Random/!allowBrightOverride checks skipped.");
            }
            else if (!allowBrightOverride)
            {
                themeToApply = currentUserPref;
                LogDebug($"[ThemeLogic] Brightness override disallowed (allowBrightOverride=false). Using user-selected theme: '{themeToApply}'.");
            }
            else if (auto_theme_on_brightness && backgroundBrightness >= brightness_threshold)
            {
                themeToApply = "Black"; // Use the static Black theme definition.
                LogDebug($"[ThemeLogic] Brightness {backgroundBrightness:F4} >= {brightness_threshold}. Overriding effective theme to Black (session only). Mode remains None.");
            }
            else if (_cachedRandomDynamicTheme != null)
            {
                // Only apply random *dynamic* theme if no brightness override is active
                themeToApply = _cachedRandomDynamicTheme;
                LogDebug($"[ThemeLogic] Random dynamic theme override in effect: '{themeToApply}'. Mode remains None.");
            }
            else
            {
                themeToApply = currentUserPref ?? "Default"; // User preference is the lowest priority
                LogDebug($"[ThemeLogic] Using user preference theme: '{themeToApply}'. Mode remains None.");
            }

            // --- Apply Colors (Static or Dynamic) ---
            if (AllDynamicThemeNames.Any(t => t.Equals(themeToApply, StringComparison.OrdinalIgnoreCase)))
            {
                // Handle dynamic theme generation
                try
                {
                    // Dynamic palettes only supply the four text colours. The thumb and border
                    // colours are derived from the clone colour just below.
                    var (fav, parent, clone, nonWorking) = Classes.DynamicThemeGenerator.GeneratePalette(themeToApply, dominantColor);
                    game_list_color = parent;
                    game_list_clone_color = clone;
                    favorites_color = fav;
                    game_list_nonworking_color = nonWorking;

                    // LADDER / SATURATION REMAP
                    // Map ParentOrClone -> Scroll Handle and ParentOrClone -> Border
                    var cloneHsl = RgbToHsl(game_list_clone_color);
                    // The thumb is lighter than the clone colour and the border darker. For a
                    // clone colour with L = 0.5, the thumb gets L = 0.6 and the border gets L =
                    // 0.25. Saturation is also reduced by 20% and 40%. The clamps keep the thumb
                    // visible, between 0.1 and 0.9, and the border dark, at 0.5 or below.
                    float thumbL = Math.Clamp(cloneHsl.L * 1.2f, 0.1f, 0.9f);
                    float borderL = Math.Clamp(cloneHsl.L * 0.5f, 0.0f, 0.5f);
                    scrollbar_thumb_color = HslToRgb(cloneHsl.H, cloneHsl.S * 0.8f, thumbL);
                    art_border_color = HslToRgb(cloneHsl.H, cloneHsl.S * 0.6f, borderL);

                    LogDebug($"[ThemeLogic] Applied dynamically generated text colors for '{themeToApply}'. Derived Thumb: {scrollbar_thumb_color}, Border: {art_border_color}");
                }
                catch (Exception ex)
                {
                    // Emergency fallback if dynamic generation fails unexpectedly
                    LogDebug($"[ThemeLogic] Error generating dynamic palette for '{themeToApply}': {ex.Message}. Falling back to Default.");
                    ApplyTheme("Default");
                    themeToApply = "Default"; // Update name for final log consistency
                }
            }
            else
            {
                // For static and custom themes, ApplyTheme handles the text color assignment
                ApplyTheme(themeToApply);
                LogDebug($"[ThemeLogic] Applied static/custom theme colors for '{themeToApply}'.");
            }

            // Update the session theme to the one currently applied (this has no impact on brightness override mode)
            gamelist_theme = themeToApply;

            LogDebug($"[ThemeLogic] Final effective gamelist_theme set to: '{gamelist_theme}'. Mode remains {BrightnessOverrideMode}");

            // --- Always derive scroll bar thumb active color from the thumb property ---
            var hsl = RgbToHsl(scrollbar_thumb_color);

            // LIGHTER THUMB: Increase Lightness by 15%, clamped to [5%, 95%]
            float newL = Math.Clamp(hsl.L * 1.15f, 0.05f, 0.95f);

            // Example: the default thumb (178,178,178) has L = 0.698. Scaling by 1.15 gives 0.803,
            // which produces an active thumb of (204,204,204). Hue and saturation are kept, so
            // only the brightness changes.
            scrollbar_thumb_active_color = HslToRgb(hsl.H, hsl.S, newL);
            LogDebug($"[ThemeLogic] Final Thumb Color: {scrollbar_thumb_color}, Derived Active Thumb: {scrollbar_thumb_active_color}");
            LogDebug($"[ThemeLogic] Final Border Color: {art_border_color}");

            LogDebug($"--- ApplyThemeDerivedColors END ---");
        }

        /// <summary>
        /// Converts an RGB color to an HSL representation.
        /// </summary>
        private static HslColor RgbToHsl(Color color)
        {
            float r = color.R / 255f;
            float g = color.G / 255f;
            float b = color.B / 255f;
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            float h = 0, s = 0, l = (max + min) / 2f;
            // Equal channels mean a grey, so hue and saturation are both zero. This also keeps d
            // from being zero in the division below.
            if (max == min)
            {
                h = s = 0f;
            }
            else
            {
                float d = max - min;
                // Saturation is scaled by the chroma range. The denominator switches at L = 0.5 so
                // that S stays within [0,1] for both dark and light colours.
                s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
                if (max == r)
                    h = (g - b) / d + (g < b ? 6f : 0f);
                else if (max == g)
                    h = (b - r) / d + 2f;
                else if (max == b)
                    h = (r - g) / d + 4f;
                h /= 6f;
            }
            // This folds the hue back into [0,1], so callers can pass H straight to HslToRgb.
            h = h < 0f ? h + 1f : h % 1f; // Ensure hue is in [0,1]
            return new HslColor { H = h, S = s, L = l };
        }

        /// <summary>
        /// Converts an HSL color to an RGB representation.
        /// </summary>
        private static Color HslToRgb(float h, float s, float l)
        {
            float r, g, b;
            // With zero saturation all three channels equal the lightness. For example, L = 0.8027
            // gives (int)(0.8027 * 255) = 204 for R, G and B.
            if (s == 0f)
            {
                r = g = b = l;
            }
            else
            {
                Func<float, float, float, float> hue2rgb = (p, q, t) =>
                {
                    // Hue offsets of +1/3 and -1/3 can fall outside [0,1], so t is wrapped first.
                    // The piecewise ramps below rely on t being in that range.
                    t = t < 0f ? t + 1f : t % 1f;
                    if (t < 1f / 6f) return p + (q - p) * 6f * t;
                    if (t < 1f / 2f) return q;
                    if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
                    return p;
                };
                float q2 = l < 0.5f ? l * (1f + s) : l + s - l * s;
                float p2 = 2f * l - q2;
                r = hue2rgb(p2, q2, h + 1f / 3f);
                g = hue2rgb(p2, q2, h);
                b = hue2rgb(p2, q2, h - 1f / 3f);
            }
            // Final precaution: clamp values before RGB conversion
            r = Math.Clamp(r, 0f, 1f);
            g = Math.Clamp(g, 0f, 1f);
            b = Math.Clamp(b, 0f, 1f);
            // The cast truncates instead of rounding. A channel of 0.999 becomes 254, so a round
            // trip through HSL can shift a channel down by one.
            return Color.FromArgb(255, (int)(r * 255), (int)(g * 255), (int)(b * 255));
        }

        /// <summary>
        /// Safely parses a CSV string (e.g., "255, 255, 0") into a Color object.
        /// Returns White on failure.
        /// </summary>
        public static Color ParseColor(string s)
        {
            var parts = s.Split(',');

            // The value must be exactly three comma-separated integers, and each integer is
            // trimmed by int.TryParse. For example, "255, 255, 0" parses, while "255,255" or
            // "a,b,c" return White.
            if (parts.Length == 3 &&
                int.TryParse(parts[0], out int r) &&
                int.TryParse(parts[1], out int g) &&
                int.TryParse(parts[2], out int b))
            {
                // Clamp values to valid RGB range [0,255]
                r = Math.Clamp(r, 0, 255);
                g = Math.Clamp(g, 0, 255);
                b = Math.Clamp(b, 0, 255);
                return Color.FromArgb(255, r, g, b);
            }

            // CRITICAL LOGGING
            LogDebug($"[ParseColor] Failed to parse color string '{s}'. Returning White.");

            return Color.White;
        }

        /// <summary>
        /// Compares the current text colors against the predefined themes and returns the matching theme name, or "Custom".
        /// </summary>
        private static string GetThemeNameFromColors()
        {
            var currentColors = (
                Text: game_list_color,
                ParentOrClone: game_list_clone_color,
                Favorites: favorites_color,
                NonWorking: game_list_nonworking_color
            );

            // Only the four text colours are compared. Thumb and border are ignored, and the first
            // static theme in declaration order that matches wins.
            foreach (var theme in Themes)
            {
                if (theme.Value.Text.ToArgb() == currentColors.Text.ToArgb() &&
                    theme.Value.ParentOrClone.ToArgb() == currentColors.ParentOrClone.ToArgb() &&
                    theme.Value.Favorites.ToArgb() == currentColors.Favorites.ToArgb() &&
                    theme.Value.NonWorking.ToArgb() == currentColors.NonWorking.ToArgb())
                {
                    return theme.Key;
                }
            }
            return "Custom";
        }

        /// <summary>
        /// Public entrypoint that triggers the static initialization.
        /// </summary>
        public static void Init() { }

        /// <summary>
        /// Checks if the configured MAME executable exists on disk.
        /// </summary>
        public static bool MameExeFound()
        {
            return !string.IsNullOrEmpty(MAME_EXE) && File.Exists(MAME_EXE);
        }

        /// <summary>
        /// Checks the configured MAME directory for any valid DAT/XML files (like history.dat)
        /// and adds them to the ArtPaths list automatically if not present.
        /// </summary>
        public static void ScanForAndAddDats()
        {
            if (!MameExeFound()) return;

            string mameDir = Path.GetDirectoryName(MAME_EXE);
            var foundDats = new List<string>();

            LogDebug($"[ScanForAndAddDats] Scanning MAME directory structure for history.xml/history.dat...");
            // The search is recursive over the whole MAME folder tree. history.xml is preferred
            // over history.dat, and only the first match of each file is used.
            string foundHistory = Directory.GetFiles(mameDir, "history.xml", SearchOption.AllDirectories).FirstOrDefault();
            if (string.IsNullOrEmpty(foundHistory))
            {
                foundHistory = Directory.GetFiles(mameDir, "history.dat", SearchOption.AllDirectories).FirstOrDefault();
            }

            if (!string.IsNullOrEmpty(foundHistory))
            {
                foundDats.Add(foundHistory.AsRelativePath());
            }
            else
            {
                LogDebug($"[ScanForAndAddDats] No history.xml or history.dat found in directory structure.");
            }

            LogDebug($"[ScanForAndAddDats] Scanning MAME directory structure for mameinfo.dat...");
            string foundMameInfo = Directory.GetFiles(mameDir, "mameinfo.dat", SearchOption.AllDirectories).FirstOrDefault();
            if (!string.IsNullOrEmpty(foundMameInfo))
            {
                foundDats.Add(foundMameInfo.AsRelativePath());
            }
            else
            {
                LogDebug($"[ScanForAndAddDats] No mameinfo.dat found in directory structure.");
            }

            if (!foundDats.Any()) return;

            bool madeChanges = false;
            foreach (string datPath in foundDats)
            {
                string relativePath = datPath.AsRelativePath();

                // Skip paths already in the list
                if (!ArtPaths.Any(p => p.Equals(relativePath, StringComparison.OrdinalIgnoreCase)))
                {
                    LogDebug($"[ScanForAndAddDats] Auto-adding found DAT file: {relativePath}");
                    ArtPaths.Add(relativePath);
                    madeChanges = true;
                }
            }

            // New DAT files are saved immediately, so they survive even if the session ends
            // without another save.
            if (madeChanges)
            {
                art_view_folders = string.Join("|", ArtPaths.Skip(1));
                WriteSettingsToFile();
                LogDebug($"[ScanForAndAddDats] Updated settings file with auto-added DATs.");
            }
        }

        /// <summary>
        /// Adds a successfully opened filter to the top of the history, ensuring no duplicates and a max of three entries.
        /// </summary>
        public static void AddToFilterHistory(string successfulFilter)
        {
            if (string.IsNullOrWhiteSpace(successfulFilter))
                return;

            // The history holds at most three pipe-separated filters, newest first, with
            // case-insensitive duplicates removed. A filter text containing '|' is split into
            // separate entries on the next read.
            var history = filter_history.Split('|', StringSplitOptions.RemoveEmptyEntries)
                                        .Select(f => f.Trim())
                                        .ToList();

            // Remove any existing instance of the filter to avoid duplicates, then insert at the top.
            history.RemoveAll(f => f.Equals(successfulFilter, StringComparison.OrdinalIgnoreCase));
            history.Insert(0, successfulFilter);

            // Keep only the top three entries.
            var trimmedHistory = history.Take(Constants.FILTER_HISTORY_COUNT);
            filter_history = string.Join("|", trimmedHistory);
        }

        public static void AddToCommandLineHistory(string commandLine)
        {
            var history = command_line_history
                .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

            if (!string.IsNullOrWhiteSpace(commandLine))
            {
                history.RemoveAll(x => x.Equals(commandLine, StringComparison.OrdinalIgnoreCase));
                history.Insert(0, commandLine);
            }

            // The defaults are removed and then appended at the end. The result is up to five user
            // command lines followed by all five defaults, so the defaults are always present and
            // never move.
            foreach (var def in DefaultCommandLines)
                history.RemoveAll(x => x.Equals(def, StringComparison.OrdinalIgnoreCase));

            // Trimming happens after the defaults are removed, so the five-entry limit counts only
            // user-entered lines.
            if (history.Count > 5)
                history = history.Take(5).ToList();

            history.AddRange(DefaultCommandLines);
            command_line_history = string.Join("|", history);
        }

        /// <summary>
        /// Detects the current DPI and sets appropriate default icon pack sizes.
        /// </summary>
        /// <param name="owner">The parent form or control to query for DPI.</param>
        private static void SetIconSizesForCurrentDpi(IWin32Window owner)
        {
            float dpiScale = 1.0f;
            if (owner != null)
            {
                using (var g = Graphics.FromHwnd(owner.Handle))
                {
                    // 96 DPI is the 100% baseline. 120 DPI gives 1.25 and gets the small pack, 144
                    // gives 1.5 and 192 gives 2.0.
                    dpiScale = g.DpiX / 96.0f;
                }
            }

            // Extra Large (80/96px) for 4K/High DPI
            if (dpiScale >= 2.0f) // 192 DPI and above
            {
                Logger.WriteToLog("[SM] High DPI detected (>=192). Setting large icon pack as default.");
                icon_size_regular = 80;
                icon_size_large = 96;
            }
            // Standard (56/64px) for Laptops/1080p
            else if (dpiScale >= 1.5f) // 144 DPI and above
            {
                Logger.WriteToLog("[SM] Medium DPI detected (>=144). Setting standard icon pack as default.");
                icon_size_regular = 56;
                icon_size_large = 64;
            }
            // Compact (32/48px) for 800x600
            else
            {
                Logger.WriteToLog("[SM] Standard DPI detected (<144). Setting small icon pack as default.");
                icon_size_regular = 32;
                icon_size_large = 48;
            }

            // Also set the custom defaults using the base 100% values
            icon_size_regular_custom = 56;
            icon_size_large_custom = 64;
        }

        /// <summary>
        /// Applies settings that are sensitive to the current screen DPI (e.g., window geometry and default icon scaling).
        /// </summary>
        public static void ApplyDpiSensitiveDefaults(IWin32Window owner, bool setWindowGeometry = true)
        {
            // owner.Handle is used below without a null check, so owner must not be null here.
            // ResetToDefaults only calls this with a non-null owner.
            Screen currentScreen = Screen.FromControl(owner as Control ?? Form.ActiveForm);
            float dpi = 96.0f;
            using (var g = Graphics.FromHwnd(owner.Handle))
            {
                dpi = g.DpiX;
            }

            // Icon sizes are only replaced on first run. Sizes the user has chosen survive later
            // DPI changes.
            if (IsFirstRun)
            {
                SetIconSizesForCurrentDpi(owner);
            }

            if (setWindowGeometry)
            {
                // Scale window size based on DPI
                float scale = dpi / 96f;
                // Example at 144 DPI: the scale is 1.5, giving 1522 × 648 (1015 × 1.5 = 1522.5,
                // truncated). The window is then centred in the working area, which excludes the
                // taskbar.
                window_width = (int)(Constants.DEFAULT_WINDOW_WIDTH * scale);
                window_height = (int)(Constants.DEFAULT_WINDOW_HEIGHT * scale);

                // Center the window on the current screen
                window_x = currentScreen.WorkingArea.Left + (currentScreen.WorkingArea.Width - window_width) / 2;
                window_y = currentScreen.WorkingArea.Top + (currentScreen.WorkingArea.Height - window_height) / 2;
            }

            Logger.LogDebug($"[SM] Applied DPI-sensitive logic for {dpi} DPI. Set geometry: {setWindowGeometry}.");
        }

        /// <summary>
        /// Resets all settings to their factory defaults.
        /// Preserves essential system state like the MAME executable and the last game.
        /// </summary>
        public static void ResetToDefaults(IWin32Window owner = null)
        {
            LogDebug("[ResetToDefaults] Called.");

            // --- Preserve Critical System State: DO NOT CLEAR THESE ---
            string currentMameExe = MAME_EXE;
            string currentLastGame = last_game;

            // --- GENERAL & PATH DEFAULTS ---
            asset_directory = "";
            command_line_switches = "";
            icons_directory = @".\icons";
            bkground_directory = @".\bkground";
            favorites_ini = Path.Combine(Application.StartupPath, "Favorites.ini");
            custom_gamelist_ini = Path.Combine(Application.StartupPath, "IV-Play.Custom.ini");

            WindowState = FormWindowState.Normal;
            start_in_fullscreen = false;

            SetIconSizesForCurrentDpi(owner);
            icon_size_mode = 0;
            // The old font objects are replaced without being disposed here.
            game_list_font = new Font("Segoe UI", 10);
            info_font = new Font("Consolas", 9);
            info_font_color = Color.Yellow;
            allow_grouping = true;

            GameListManufacturer = true;
            GameListYear = true;
            GameListName = true;
            non_working_overlay = true;
            GridViewMode = false;
            show_vertical_scrollbar = true;
            gamelist_offset_parent = 18;
            gamelist_offset_child = 37;
            custom_gamelist = "";
            favorites_mode = 1;

            scrollbar_thumb_color = DefaultScrollbarThumbColor;
            scrollbar_thumb_active_color = DefaultScrollbarThumbActiveColor;

            brightness_threshold = 0.47f;

            gamelist_theme = "Default"; // Reset session focused theme
            user_selected_theme = "Default"; // Reset user preference
            LogDebug($"[ResetToDefaults] Themes reset: user='{user_selected_theme}', session='{gamelist_theme}'");

            // Ensure theme_custom_colors defaults to a valid 6-part string for "Custom" theme fallback.
            theme_custom_colors = "209,219,189|145,170,157|252,255,245|128,128,128|178,178,178|0,0,0";
            LogDebug($"[ResetToDefaults] theme_custom_colors reset to default: {theme_custom_colors}");

            // Reset text optical properties directly to Factory Defaults
            game_list_color = Color.FromArgb(209, 219, 189);  // Default Text
            game_list_clone_color = Color.FromArgb(145, 170, 157); // Default Parent/Clone
            favorites_color = Color.FromArgb(252, 255, 245); // Default Favorites
            game_list_nonworking_color = Color.Gray; // Default NonWorking

            scrollbar_thumb_color = DefaultScrollbarThumbColor;
            art_border_color = DefaultArtBorderColor; // Default Art Border

            auto_theme_on_brightness = true;
            random_dynamic_theme = true;      // Default is TRUE
            _cachedRandomDynamicTheme = null; // Ensure cache is clear
            BrightnessOverrideMode = ThemeOverrideMode.None; // Reset internal mode
            _lastUsedRandomDynamicTheme = null; // Also reset the persisted choice

            string allDynamicDefault = string.Join(",", Themes.Keys.Concat(AllDynamicThemeNames).Distinct(StringComparer.OrdinalIgnoreCase));
            string safeDynamicDefault = string.Join(",", AllDynamicThemeNames.Where(t => t != "Miami Pastels"));
            themes_in_cycle = allDynamicDefault;
            themes_enabled_for_random = safeDynamicDefault;

            art_type = 1;
            art_opacity = 100;
            art_border = true;

            art_border_width = 16;
            art_border_opacity = 90;

            art_cache_size_mb = 512;
            art_scaling_nearest = false;
            sharpen_upscaled_icons = true;
            scanlines_enabled = false;
            bkground_image = "random";
            ResizeBgMinWidth = 903;

            ResizeBgMinHeight = 800;
            background_color = Color.FromArgb(45, 45, 45);
            search_timeout = 750;
            hide_clones = false;
            hide_nonworking = false;
            hide_nonworking_mechanical = true; // Default to true
            include_parents_in_filter = false;
            include_favorites_in_filter = false;
            include_softlist_in_filter = true; // Default to true
            filter_history = "";
            command_line_history = string.Join("|", DefaultCommandLines);
            record_player = false;
            force_64px_icons = true;
            benchmark_games = "blitz,crusnusa,cubeqst,cyvern,dkong,drivedge,gauntleg,gnbarich,gradius4,gtfore06,harddriv,kidniki,kof98,mario,mk4,pacman,pinkswts,pong,propcycl,radikalb,roadblst,robotron,rvschool,scud,sf2,sfa2,sfiii,slrasslt,spacfury,starblad,starsldr,sushibar,tekken,tekken3,vf2,vfkids";
            benchmark_duration = 90;

            audit_favorites_on_launch = true;
            group_softlist_favorites = true;       // Grouping enabled by default
            enable_legacy_softlist_grouping = false; // Legacy grouping disabled by default

            // Logging defaults
            use_verbose_logging = true;
            AllowConcurrentInstances = true;
            ForceWindowedOnLaunch = false;
            dx_debug_layer = false;
            use_fast_fingerprint_check = true;

            last_machine_id = "";
            last_dpi_scale = 1.0f;
            log_report_format = 1; // Default to Tabular

            cycle_icons_key = "Alt+I";
            cycle_theme_key = "Insert, Delete";
            cycle_view_key = "Alt+P, Tab";
            dat_peek_key = "Oemtilde, Oem8";
            help_key = "F1";
            toggle_log_overlay_key = "F2";
            toggle_config_overlay_key = "F3";
            relink_mame_key = "F4";
            refresh_key = "F5";
            asset_audit_key = "F6";
            toggle_perf_overlay_key = "F7";
            factory_reset_key = "F8";
            toggle_benchmark_overlay_key = "F9";
            run_bvt_key = "F10";
            toggle_fullscreen_key = "F11";
            copy_filtered_list_key = "Ctrl+Shift+C";
            show_properties_key = "Alt+Enter";
            toggle_favorites_key = "Ctrl+D";
            cycle_favorites_key = "Alt+D";
            open_filter_dialog_key = "Ctrl+F, Ctrl+E";
            select_random_game_key = "Ctrl+R";
            exit_softlist_or_filter_key = "Alt+Left";
            close_app_or_exit_softlist_filter_key = "Escape";
            cycle_commandline_key = "Ctrl+Shift+L";
            cycle_custom_gamelist_key = "Alt+Delete, Alt+Insert, Shift+Delete, Shift+Insert";
            benchmark_selected_game_key = "Ctrl+B";

            // If an owner was passed, apply the intelligent DPI-aware defaults.
            // Otherwise, just set a safe screen-based fallback size.
            if (owner != null)
            {
                // With an owner, the DPI-aware path sets the icon sizes again on first run, and
                // always sets the window geometry.
                ApplyDpiSensitiveDefaults(owner, true);
            }
            else
            {
                SetScreenBasedOnResolution();
            }

            // Applying Default last makes the text, thumb and border colours match the Default
            // theme entry, whatever was set above.
            ApplyTheme("Default"); // Reset theme/colors to their defaults.

            // Restore preserved critical state
            MAME_EXE = currentMameExe;
            last_game = currentLastGame;

            // Re-run SetPaths to ensure the ArtPaths list (main path) is correctly set up
            // based on the preserved MAME_EXE, preventing logic failure downstream (like asset audit).
            if (!string.IsNullOrEmpty(MAME_EXE) && File.Exists(MAME_EXE))
            {
                string mameDir = Path.GetDirectoryName(MAME_EXE);
                // This call ensures ArtPaths is correctly initialized relative to the MAME executable
                SetPaths(mameDir, true);
            }

            LogDebug($"[ResetToDefaults] Finished.");
        }

        /// <summary>
        /// Sets default window width/height based on screen resolution tiers.
        /// </summary>
        private static void SetScreenBasedOnResolution()
        {
            Logger.LogDebug("[SM] SetScreenBasedOnResolution() called as fallback.");

            Screen screen = Screen.PrimaryScreen;

            // Get DPI scale factor
            float dpi = 96f; // Default for 100% scaling
            try
            {
                // Passing a zero handle measures the desktop DPI. Any failure keeps the 96 DPI
                // baseline, which is a scale of 1.0.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    dpi = g.DpiX;
                }
            }
            catch { /* Ignore errors, fallback to 96f */ }

            // Scale window size based on DPI
            float scale = dpi / 96f;
            window_width = (int)(Constants.DEFAULT_WINDOW_WIDTH * scale);
            window_height = (int)(Constants.DEFAULT_WINDOW_HEIGHT * scale);

            // Center the window on the current screen
            window_x = screen.WorkingArea.Left + (screen.WorkingArea.Width - window_width) / 2;
            window_y = screen.WorkingArea.Top + (screen.WorkingArea.Height - window_height) / 2;

            Logger.LogDebug($"[SM] Screen-based default size set to {window_width}x{window_height} at {window_x},{window_y} with scale {scale:F2}");
        }

        public static void WriteSettingsToFile()
        {
            // Rewrites the whole file from the in-memory settings.
            LogDebug($"[WriteSettingsToFile] Writing settings to: {ConfigPath}");

            // Only properties with a Category and a public setter are written. The path properties
            // without a Category never reach the file.
            var settingsByCategory = (
                from p in typeof(SettingsManager).GetProperties()
                where p.IsDefined(typeof(CategoryAttribute), false)
                  && p.Name != "DatabasePath"
                  && p.Name != "SoftwareFavoritesCachePath"
                  && p.Name != "SoftlistIndexCachePath"
                  && p.GetSetMethod() != null
                let catAttr = p.GetCustomAttributes(typeof(CategoryAttribute), false).First() as CategoryAttribute
                let category = catAttr.Category
                group new { Prop = p, Cat = category } by category into g
                orderby g.Key
                select g
            );

            // Everything is written to a temporary file first. If writing fails, the existing
            // config is left as it was and the temporary file is removed.
            string tempPath = ConfigPath + ".tmp";

            try
            {
                using (var writer = new StreamWriter(tempPath, false, new System.Text.UTF8Encoding(false)))
                {
                    writer.WriteLine("; IV/Play Configuration File");

                    // Sync ArtPaths if they were modified
                    if (_artPathsModified)
                    {
                        SortArtPaths(); // Trigger a sort/clean before write to capture folder Add/Delete modifications
                        art_view_folders = string.Join("|", ArtPaths.Skip(1));
                        LogDebug($"[WriteSettingsToFile] Rebuilding art_view_folders from modified ArtPaths list: {art_view_folders}");
                        _artPathsModified = false;
                    }

                    // 1. Write Key Bindings Category FIRST
                    var keyBindingsGroup = settingsByCategory.Where(g => g.Key == "Key Bindings").FirstOrDefault();
                    if (keyBindingsGroup != null)
                    {
                        writer.WriteLine($"\n; --- {keyBindingsGroup.Key} ---");
                        writer.WriteLine("; Examples: Ctrl+F, Ctrl+E or Alt+Left");
                        writer.WriteLine("; Valid Modifiers: Ctrl, Shift, Alt");
                        writer.WriteLine("; Valid Keys: Letters (A-Z), Numbers (D0-D9), F-Keys (F1-F24),");
                        writer.WriteLine(";             Navigation (Home, End, PgUp, PgDn, Left, Right, Up, Down),");
                        writer.WriteLine(";             Other (Escape, Enter, Tab, Space, Back, Delete, Insert),");
                        writer.WriteLine(";             OEM Keys (Oemtilde, Oemcomma, OemPeriod, OemQuestion, Oem8, etc.)");

                        foreach (var prop in keyBindingsGroup.OrderBy(s => s.Prop.Name))
                        {
                            // Always read fresh value from live memory
                            string propValue = prop.Prop.GetValue(null)?.ToString() ?? "";
                            writer.WriteLine($"{prop.Prop.Name}={propValue}");
                        }
                    }

                    // 2. Loop through all other categories dynamically
                    foreach (var group in settingsByCategory)
                    {
                        if (group.Key.Equals("Key Bindings", StringComparison.OrdinalIgnoreCase))
                            continue; // Already written above

                        writer.WriteLine($"\n; --- {group.Key} ---");
                        if (group.Key.Equals("Debug", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine("; log_report_format: 1=Tabular (Default), 2=BarChart (Verbose)");
                        }
                        foreach (var prop in group.OrderBy(s => s.Prop.Name))
                        {
                            bool isCustomTheme = user_selected_theme == "Custom";

                            // These are runtime-derived or alias values. BrightnessOverrideMode
                            // resets to None on every load, the active thumb colour is derived,
                            // and debug_mode shares its flag with use_verbose_logging.
                            if (prop.Prop.Name == "scrollbar_thumb_active_color" ||
                                prop.Prop.Name == "BrightnessOverrideMode" ||
                                prop.Prop.Name == "debug_mode")
                            {
                                continue;
                            }

                            // If theme is Custom, text-triplet handles these, no override logic
                            if (isCustomTheme && (prop.Prop.Name == "scrollbar_thumb_color" || prop.Prop.Name == "art_border_color"))
                            {
                                // This inner check is always true for these two names, so both are
                                // always skipped in Custom mode.
                                if (prop.Prop.Name != "themes_in_cycle" && prop.Prop.Name != "themes_enabled_for_random")
                                {
                                    LogDebug($"[WriteSettingsToFile] Skipping separate write for '{prop.Prop.Name}' because theme is Custom.");
                                    continue;
                                }
                            }

                            // When Custom theme, always write theme_custom_colors
                            if (prop.Prop.Name == "theme_custom_colors" && isCustomTheme)
                            {
                                LogDebug($"[WriteSettingsToFile] Theme is Custom. Writing existing theme_custom_colors: {theme_custom_colors}");
                                // Note: Its value (triplet currently set in RAM) is read normally by GetValue below and correctly written.
                            }

                            // Read the current value from memory via reflection
                            object propValueObj = prop.Prop.GetValue(null);

                            string valueToWrite;
                            if (propValueObj is Font fontValue)
                            {
                                // Protects this section from hard crashes if FontConverter conversion fails
                                try
                                {
                                    valueToWrite = new FontConverter().ConvertToString(fontValue);
                                }
                                catch (ArgumentException)
                                {
                                    // Fallback to a valid default font string if the active Font is disposed
                                    valueToWrite = "Segoe UI, 10pt";
                                }
                            }
                            else if (propValueObj is Color colorValue)
                            {
                                // Colours are written as "R,G,B" without alpha, which is the
                                // format ParseColor reads back.
                                valueToWrite = $"{colorValue.R},{colorValue.G},{colorValue.B}";
                            }
                            else
                            {
                                // The invariant culture, as CastHelper reads it back ("0.47" in any locale).
                                valueToWrite = Convert.ToString(propValueObj, CultureInfo.InvariantCulture) ?? "";
                            }

                            // The on-disk key name is mapped here; everything else is written
                            // under its property name.
                            string finalKeyName = prop.Prop.Name == "themes_enabled_for_cycle"
                                ? "themes_in_cycle"
                                : prop.Prop.Name;

                            writer.WriteLine($"{finalKeyName}={valueToWrite}");
                        }
                    }

                    writer.WriteLine("\n; --- Internal ---"); // Add a header for clarity
                    // This key is written in a section of its own, outside the reflection loop. It
                    // keeps the random-theme history across sessions.
                    writer.WriteLine($"_last_random_dynamic_theme={_lastUsedRandomDynamicTheme}");
                    LogDebug($"[WriteSettingsToFile] Writing _last_random_dynamic_theme='{_lastUsedRandomDynamicTheme}'");
                }

                // Swap files to ensure atomic write safety
                File.Delete(ConfigPath);
                File.Move(tempPath, ConfigPath);

                LogDebug($"[WriteSettingsToFile] Finished writing settings to file.");
            }
            catch (Exception ex)
            {
                // Clean up stray temporary file if writing fails midway
                LogDebug($"[WriteSettingsToFile] Error writing settings to file: {ex.Message}");
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        private static object CastHelper(Type type, string value)
        {
            try
            {
                if (type.IsEnum)
                    return Enum.Parse(type, value, true); // This handles any Enum, e.g., ThemeOverrideMode
                if (type == typeof(Color))
                    return ParseColor(value);
                if (type == typeof(Font))
                    return new FontConverter().ConvertFromString(value);
                if (type == typeof(bool))
                    return bool.Parse(value);
                if (type == typeof(int))
                    return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);

                // Floats and other types are parsed with the invariant culture, so "0.47" reads
                // the same in any locale.
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog($"[SM] CastHelper failed for type '{type.Name}' with value '{value}'. Error: {ex.Message}");
                // The error is logged here and rethrown, so the caller's catch keeps the previous
                // value.
                throw;
            }
        }

        /// <summary>
        /// Configures the locations of MAME art and icon folders.
        /// </summary>
        /// <param name="mameDir">MAME application directory.</param>
        /// <param name="forceRefresh">Only updates icon/art paths if forced to.</param>
        public static void SetPaths(string mameDir, bool forceRefresh = false)
        {
            Logger.WriteToLog($"[SM] SetPaths called with MAME directory: '{mameDir}', ForceRefresh: {forceRefresh}");

            // An invalid MAME folder clears the art list back to just "None" and restores the
            // relative default icon and background folders.
            if (string.IsNullOrEmpty(mameDir) || !Directory.Exists(mameDir))
            {
                Logger.WriteToLog("[SM] SetPaths Warning: Input MAME directory is invalid or does not exist. Aborting path setup.");
                art_view_folders = "";
                ArtPaths.Clear();
                ArtPaths.Add("None");
                icons_directory = @".\icons"; // Reset icons_directory to base default
                bkground_directory = @".\bkground"; // Reset bkground_directory to base default
                return;
            }

            if (forceRefresh)
            {
                // Clear at the start if we're forcing a refresh
                art_view_folders = "";
                ArtPaths.Clear();
                ArtPaths.Add("None");
            }

            // An empty art_view_folders triggers the standard folder set, either because it was
            // never configured or because a forced refresh cleared it.
            if (string.IsNullOrEmpty(art_view_folders)) // This is the trigger for the default path setup
            {
                // 1. Clear the list, setting 'None' as the only initial entry
                ArtPaths.Clear();
                ArtPaths.Add("None");

                // 2. Add all standard primary MAME art folders relative to the given mameDir
                ArtPaths.Add(Path.Combine(mameDir, "snap").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "flyers").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "cabinets").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "cpanel").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "marquees").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "pcb").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "titles").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "bosses").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "ends").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "gameover").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "logo").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "scores").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "select").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "versus").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "howto").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "warning").AsRelativePath());
                ArtPaths.Add(Path.Combine(mameDir, "artpreview").AsRelativePath());

                // Pruning happens before DAT scanning. Missing standard folders are dropped, but
                // DAT files found by the scan are not checked again.
                ValidateArtPaths(); // First prune any stale paths

                ScanForAndAddDats(); // Scan for DAT files

                // 3. Update the settings string to save this new default state
                art_view_folders = string.Join("|", ArtPaths.Skip(1));

                LogDebug($"[SetPaths] Populated ArtPaths with standard defaults (validated): {art_view_folders}");
            }
            else
            {
                // 3. Load ALL folders from the saved art_view_folders string into ArtPaths
                ArtPaths.Clear();
                ArtPaths.Add("None");
                ArtPaths.AddRange(art_view_folders.Split('|').Where(s => !string.IsNullOrEmpty(s)));
            }

            // --- Update or Reset Icons Directory
            var relativeMameDir = mameDir.AsRelativePath();
            // Icon and background folders are only re-pointed when forced, or while they still
            // hold the relative default. A user-chosen folder is preserved.
            if (forceRefresh || icons_directory == @".\icons")
            {
                icons_directory = Path.Combine(relativeMameDir, "icons");
                LogDebug($"[SetPaths] icons_directory updated to: '{icons_directory}' (ForceRefresh={forceRefresh})");
            }
            else
            {
                LogDebug($"[SetPaths] Preserving existing icons_directory: '{icons_directory}'");
            }

            // --- Update or Reset Background Directory
            if (forceRefresh || bkground_directory == @".\bkground")
            {
                bkground_directory = Path.Combine(relativeMameDir, "bkground");
                LogDebug($"[SetPaths] bkground_directory updated to: '{bkground_directory}' (ForceRefresh={forceRefresh})");
            }
            else
            {
                LogDebug($"[SetPaths] Preserving existing bkground_directory: '{bkground_directory}'");
            }

            // --- Resolve asset paths after ArtPaths are finalized
            ResolveAssetPaths();
            // The archive provider is re-initialized after ArtPaths is final, so it sees the same
            // list, including the "None" entry.
            ArchiveProvider.Instance.Initialize(ArtPaths);

            Logger.WriteToLog($"[SM] SetPaths finished. ArtFolders='{art_view_folders}', Icons='{icons_directory}', Backgrounds='{bkground_directory}'");
        }

        /// <summary>
        /// Returns a random enabled dynamic theme for the current session, avoiding the last-used one
        /// when possible. Stores the chosen theme so the next session can avoid repeating it.
        /// </summary>
        private static string GetNextRandomDynamicThemeForSession()
        {
            var availableThemes = EnabledRandomThemeNames;
            if (!availableThemes.Any())
            {
                LogDebug($"[GetNextRandomDynamicTheme] No ENABLED dynamic themes for randomization available, returning 'Default'.");
                _lastUsedRandomDynamicTheme = null;
                _cachedRandomDynamicTheme = null;
                return "Default"; // Fallback
            }
            // With a single enabled theme, no repeat can be avoided, so it is always chosen.
            if (availableThemes.Count == 1)
            {
                string singleDynamicTheme = availableThemes[0];
                LogDebug($"[GetNextRandomDynamicTheme] Only one ENABLED dynamic theme ('{singleDynamicTheme}') available for randomization.");
                _lastUsedRandomDynamicTheme = singleDynamicTheme;
                _cachedRandomDynamicTheme = singleDynamicTheme;
                return singleDynamicTheme;
            }

            var possibleThemes = availableThemes;

            // If a last theme was used AND it's one of the enabled dynamic themes, exclude it so we don't repeat
            if (!string.IsNullOrEmpty(_lastUsedRandomDynamicTheme) && availableThemes.Any(t => t.Equals(_lastUsedRandomDynamicTheme, StringComparison.OrdinalIgnoreCase)))
            {
                // The check above ignores case, but this filter is case-sensitive. If the stored
                // name differs only in case, nothing is excluded.
                possibleThemes = availableThemes.Where(t => t != _lastUsedRandomDynamicTheme).ToList();
                if (!possibleThemes.Any())
                {
                    LogDebug($"[GetNextRandomDynamicTheme] Filtering out '{_lastUsedRandomDynamicTheme}' left no options. Choosing from all ENABLED dynamic themes for randomization.");
                    possibleThemes = availableThemes;
                }
                else
                {
                    LogDebug($"[GetNextRandomDynamicTheme] Excluded last used theme '{_lastUsedRandomDynamicTheme}' from choices for randomization.");
                }
            }

            var rand = new Random();
            // Random.Next(n) returns a value from 0 to n-1, so any remaining theme can be chosen.
            // With five enabled themes and the last one excluded, each of the other four has a 1
            // in 4 chance.
            string chosenTheme = possibleThemes[rand.Next(possibleThemes.Count)];
            _lastUsedRandomDynamicTheme = chosenTheme;

            LogDebug($"[GetNextRandomDynamicTheme] Chose '{chosenTheme}'. This will be saved as the last used theme.");

            _cachedRandomDynamicTheme = chosenTheme;

            return chosenTheme;
        }

        /// <summary>
        /// Replaces an entry in the ArtPaths list with the relative form of a newly discovered path
        /// and marks the art paths for saving. Also updates icons_directory if it matches the old path.
        /// </summary>
        /// <param name="oldRelativePath">The original relative path in the list.</param>
        /// <param name="newDiscoveredPath">The newly discovered absolute path (DAT/Folder of same name).</param>
        public static void UpdateArtPath(string oldRelativePath, string newDiscoveredPath)
        {
            try
            {
                string newRelativePath = newDiscoveredPath.AsRelativePath();
                LogDebug($"[UpdateArtPath] Request to replace '{oldRelativePath}' with '{newRelativePath}' (from '{newDiscoveredPath}')");

                // Find and replace the old path in the in-memory ArtPaths list
                int index = ArtPaths.FindIndex(p => p.Equals(oldRelativePath, StringComparison.OrdinalIgnoreCase));
                if (index != -1)
                {
                    LogDebug($"[UpdateArtPath] Found and replaced '{oldRelativePath}' in ArtPaths list.");
                    ArtPaths[index] = newRelativePath;
                    _artPathsModified = true;
                }
                else
                {
                    LogDebug($"[UpdateArtPath] Could not find '{oldRelativePath}' in ArtPaths list. It may have already been updated.");
                }

                // Check if this path was the current active icons_directory
                if (icons_directory.Equals(oldRelativePath, StringComparison.OrdinalIgnoreCase))
                {
                    icons_directory = newRelativePath;
                    _artPathsModified = true;
                    LogDebug($"[UpdateArtPath] icons_directory was also updated to '{newRelativePath}'.");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("[SM] Failed to update art path in settings: " + ex.Message);
            }
        }
    }
}
