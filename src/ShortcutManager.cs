/*
 * Turns the shortcut settings into sets of Keys values that a pressed key combination can be
 * looked up in. The static constructor runs LoadFromSettings before any property is first read, so
 * the sets are filled from the start; calling LoadFromSettings again after the settings change
 * parses every setting anew. Each property is filled by Parse, which splits its setting on commas
 * and converts each piece with KeysConverter. A setting that is blank or holds no valid entry
 * gives an empty set, so that action simply has no shortcut.
 */
namespace IV_Play
{
    /// <summary>
    /// The keyboard shortcuts, parsed from the *_key settings. Each setting is a comma-separated
    /// list of combinations such as "Ctrl+Shift+C" or "Alt+Delete, Shift+Delete", so one action can
    /// have several keys.
    /// </summary>
    public static class ShortcutManager
    {
        /// <summary>
        /// Each set holds whole combinations, modifiers included, so a test must compare the full
        /// key data (for example Keys.Control | Keys.Shift | Keys.C), not the bare key code.
        /// </summary>
        public static HashSet<Keys> HelpKeys { get; private set; }
        public static HashSet<Keys> ToggleLogOverlayKeys { get; private set; }
        public static HashSet<Keys> ToggleConfigOverlayKeys { get; private set; }
        public static HashSet<Keys> RelinkMameKeys { get; private set; }
        public static HashSet<Keys> RefreshKeys { get; private set; }
        public static HashSet<Keys> AssetAuditKeys { get; private set; }
        public static HashSet<Keys> TogglePerfOverlayKeys { get; private set; }
        public static HashSet<Keys> FactoryResetKeys { get; private set; }
        public static HashSet<Keys> ToggleBenchmarkOverlayKeys { get; private set; }
        public static HashSet<Keys> RunBVTKeys { get; private set; }
        public static HashSet<Keys> ToggleFullscreenKeys { get; private set; }
        public static HashSet<Keys> CycleViewKeys { get; private set; }
        public static HashSet<Keys> CycleIconsKeys { get; private set; }
        public static HashSet<Keys> CycleThemeKeys { get; private set; }
        public static HashSet<Keys> CycleFavoritesKeys { get; private set; }
        public static HashSet<Keys> ToggleFavoritesKeys { get; private set; }
        public static HashSet<Keys> CopyFilteredListKeys { get; private set; }
        public static HashSet<Keys> ShowPropertiesKeys { get; private set; }
        public static HashSet<Keys> OpenFilterDialogKeys { get; private set; }
        public static HashSet<Keys> SelectRandomGameKeys { get; private set; }
        public static HashSet<Keys> CycleCommandlineKeys { get; private set; }
        public static HashSet<Keys> CycleCustomGamelistKeys { get; private set; }
        public static HashSet<Keys> ExitSoftlistOrFilterKeys { get; private set; }
        public static HashSet<Keys> CloseAppOrExitSoftlistOrFilterKeys { get; private set; }
        public static HashSet<Keys> DatPeekKeys { get; private set; }

        /// <summary>
        /// Runs once, before the first access to any member, so no caller has to load the shortcuts
        /// first.
        /// </summary>
        static ShortcutManager()
        {
            LoadFromSettings();
        }

        /// <summary>
        /// Re-reads every key set from the current settings.
        /// </summary>
        public static void LoadFromSettings()
        {
            // Every assignment stores a new set rather than clearing the old one, so code that
            // kept a reference to an earlier set goes on seeing the old keys after a reload.
            HelpKeys = Parse(SettingsManager.help_key);
            ToggleLogOverlayKeys = Parse(SettingsManager.toggle_log_overlay_key);
            ToggleConfigOverlayKeys = Parse(SettingsManager.toggle_config_overlay_key);
            RelinkMameKeys = Parse(SettingsManager.relink_mame_key);
            RefreshKeys = Parse(SettingsManager.refresh_key);
            AssetAuditKeys = Parse(SettingsManager.asset_audit_key);
            TogglePerfOverlayKeys = Parse(SettingsManager.toggle_perf_overlay_key);
            FactoryResetKeys = Parse(SettingsManager.factory_reset_key);
            ToggleBenchmarkOverlayKeys = Parse(SettingsManager.toggle_benchmark_overlay_key);
            RunBVTKeys = Parse(SettingsManager.run_bvt_key);
            ToggleFullscreenKeys = Parse(SettingsManager.toggle_fullscreen_key);
            CycleViewKeys = Parse(SettingsManager.cycle_view_key);
            CycleIconsKeys = Parse(SettingsManager.cycle_icons_key);
            CycleThemeKeys = Parse(SettingsManager.cycle_theme_key);
            CycleFavoritesKeys = Parse(SettingsManager.cycle_favorites_key);
            ToggleFavoritesKeys = Parse(SettingsManager.toggle_favorites_key);
            CopyFilteredListKeys = Parse(SettingsManager.copy_filtered_list_key);
            ShowPropertiesKeys = Parse(SettingsManager.show_properties_key);
            OpenFilterDialogKeys = Parse(SettingsManager.open_filter_dialog_key);
            SelectRandomGameKeys = Parse(SettingsManager.select_random_game_key);
            CycleCommandlineKeys = Parse(SettingsManager.cycle_commandline_key);
            CycleCustomGamelistKeys = Parse(SettingsManager.cycle_custom_gamelist_key);
            ExitSoftlistOrFilterKeys = Parse(SettingsManager.exit_softlist_or_filter_key);
            CloseAppOrExitSoftlistOrFilterKeys = Parse(SettingsManager.close_app_or_exit_softlist_filter_key);
            DatPeekKeys = Parse(SettingsManager.dat_peek_key);
        }

        /// <summary>
        /// Parses a comma-separated list of key combinations. An entry that does not parse is
        /// logged and left out, so the other keys of the same setting still work.
        /// </summary>
        private static HashSet<Keys> Parse(string setting)
        {
            // A new set on every call, so two actions never share one set.
            var keys = new HashSet<Keys>();
            // Null, empty or whitespace-only settings end here with an empty set and log nothing.
            if (string.IsNullOrWhiteSpace(setting)) return keys;

            var converter = new KeysConverter();
            // For "Alt+Delete, Shift+Delete" the split gives "Alt+Delete" and " Shift+Delete",
            // which the trim turns into two entries and two set members.
            foreach (var entry in setting.Split(','))
            {
                string combo = entry.Trim();
                // Skips the empty pieces that a trailing or doubled comma leaves, such as the
                // second piece of "F1,".
                if (combo.Length == 0) continue;
                try
                {
                    // KeysConverter throws for a name it does not know, which lands in the catch
                    // below; a combination listed twice ends up once in the set.
                    keys.Add((Keys)converter.ConvertFromString(combo)!);
                }
                catch (Exception ex)
                {
                    // Logs the whole setting along with the bad entry, so the faulty setting can
                    // be found; the loop then goes on with the next entry.
                    Logger.WriteToLog($"[Shortcuts] Could not parse key '{combo}' in '{setting}': {ex.Message}");
                }
            }
            return keys;
        }
    }
}
