/*
 * Holds three parts of the game list control: row geometry, a self-test run, and the DAT info
 * overlay. RunBVT saves the current settings, forces a fixed unfiltered baseline, and runs test
 * suites in order through RunTest, collecting text in the shared `results` field and failures in
 * `failedTests`. Its finally block puts the settings back and shows a results dialog sized to the
 * text. The DAT overlay gets its parsers in one of two ways: PopulateDatViews builds them on the
 * UI thread, and StartDatPreloadNow builds them in the background and hands each one back to the
 * UI thread. ToggleDatOverlay cancels any preload, then shows or hides the panel, whose text
 * UpdateDatOverlayContent finds through a chain of fallback keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IV_Play.Classes;
using IV_Play.Data.Models;

namespace IV_Play;

public partial class GameList : UserControl
{
    #region Properties
    /// <summary>
    /// Counts the rows that fully fit in the client area; integer division drops a partly visible
    /// row, so a height of 500 with RowHeight 24 gives 20. It returns 1 when RowHeight is not
    /// positive, which avoids a divide by zero.
    /// </summary>
    [Browsable(false)]
    public int Rows
    {
        get
        {
            if (RowHeight > 0)
                return ClientRectangle.Height / RowHeight;
            return 1; // Fallback
        }
    }

    /// <summary>
    /// The row height is the larger of the icon height and the font height, plus 4 pixels of
    /// padding, scaled to the current DPI. Worked example at a scale of 1.5 with a 32 pixel icon
    /// setting and a 9 point font: the icon becomes 21.33 and the font 12, so (21.33 + 4) × 1.5 =
    /// 38.
    /// </summary>
    [Browsable(false)]
    public int RowHeight
    {
        get
        {
            // This fallback is used before the DirectWrite factory exists or when no font is set.
            // It returns the font height plus 4, never below 20, so a null font gives max(20, 16 +
            // 4) = 20.
            if (_dwriteFactory == null || Font == null)
            {
                return Math.Max(20, (Font?.Height ?? 16) + 4); // Fallback
            }

            // 1. Determine target Logical (DPI-Independent) Column Height based on Icon Size Toggle
            // All measurements here come in start at 96 DPI and need to be adjusted for non-standard DPI using GetDpiScale()
            float DPIscale = GetDpiScale();
            // The setting is divided by the DPI scale so that the final multiply brings it back to
            // its stored size, while the font height stays in 96 DPI units. A point is 1/72 inch
            // and a pixel at 96 DPI is 1/96 inch, which is where the 1.3333334 factor comes from.
            float targetLogicalIconHeight = SettingsManager.icon_size_mode == (int)IconSizeMode.Large
                ? SettingsManager.icon_size_large
                : SettingsManager.icon_size_regular;
            // Factor out the Dpi Scaling
            targetLogicalIconHeight /= DPIscale;

            // 2. Calculate Font Height in Logical (DPI-Independent) pixels
            float rawFontHeight = Font.SizeInPoints * 1.3333334f;

            // 3. Determine the maximum *Logical* content height.
            float maxLogicalContentHeight = Math.Max(targetLogicalIconHeight, rawFontHeight);

            // 4. Add 4 pixels of logical padding
            float padding = 4f;
            // Padding is added in logical units before scaling, so at a scale of 2.0 the 4 pixels
            // become 8 physical pixels.
            float totalLogicalRowHeight = maxLogicalContentHeight + padding;

            // 5. Manually scale back up to physical
            return (int)Math.Round(totalLogicalRowHeight * DPIscale);
        }
    }
    #endregion Properties
    /// <summary>
    /// Runs every suite in a fixed order and returns the full report text only after the modal
    /// results dialog has closed. Because it sets the cursor, changes control properties and shows
    /// a dialog, it is meant to run on the control's UI thread. After each section header, the
    /// progress reporter receives the whole report so far, not just the new line.
    /// </summary>
    public async Task<string> RunBVT(IProgress<string> progress)
    {
        // The timing covers setup, every suite and teardown. It stops just before the report
        // footer is written, so the time spent showing the dialog is not counted.
        Stopwatch bvtStopwatch = Stopwatch.StartNew();
        this.progress = progress;
        results = new StringBuilder();
        results.AppendLine($"BVT Results - {DateTime.Now:yyyy-MM-dd h:mm:ss tt}");
        results.AppendLine("========================================");
        // These counters live in fields, so they are reset here; otherwise numbers from an earlier
        // run would carry into the final PASS/FAIL line.
        totalTests = 0;
        failedTests = 0;
        lastTestResultCount = -1;
        Logger.WriteToLogRaw("\n--- BVT START ---");

        // Snapshots every setting the run changes before any of them is touched. The finally block
        // restores from this snapshot even when a test throws.
        var originalSettings = new {
            favMode = SettingsManager.favorites_mode,
            customIni = SettingsManager.custom_gamelist,
            hideClones = SettingsManager.hide_clones,
            hideNonWorking = SettingsManager.hide_nonworking,
            hideMechanical = SettingsManager.hide_nonworking_mechanical,
            includeSoftlist = SettingsManager.include_softlist_in_filter,
            gridViewMode = this.GridViewMode,
            iconSizeMode = SettingsManager.icon_size_mode,
            groupSoftlist = SettingsManager.group_softlist_favorites,
            filter = this.Filter,
            // UI Settings to restore
            userTheme = SettingsManager.user_selected_theme,
            gameTheme = SettingsManager.gamelist_theme,
            brightOverride = SettingsManager.BrightnessOverrideMode,
            autoTheme = SettingsManager.auto_theme_on_brightness,
            bkgroundImage = SettingsManager.bkground_image
        };
        // The selection is captured before filtering rebuilds the list. Teardown finds it again by
        // name, not by reference.
        Game gameToRestoreAtEnd = this.SelectedGame; // Capture current selection
        // The current background image object is kept so teardown can reassign it directly, in
        // addition to restoring the background setting.
        originalBgImage = this.BackgroundImage;
        results.AppendLine("\n--- Suite 0: Test Setup (Forcing Canonical State) ---");
        progress?.Report(results.ToString());

        results.AppendLine("[SETUP] Saving current settings and forcing default unfiltered state...");
        progress?.Report(results.ToString());
        Logger.WriteToLog($"[BVT] SETUP: Capturing original settings and forcing full default view.");
        // When in a softlist view, this drops the system provider, the view history and the
        // software items, so the baseline filter runs over the main machine list.
        if (this.IsInSoftlistView)
        {
            Logger.WriteToLog("[BVT] Setup: Detected Softlist View. Forcing exit to Main List to ensure consistent test environment.");
            _currentSystemProvider = null; // Break the softlist link
            _viewStack.Clear();            // Clear any cycling history
            _originalSoftwareList.Clear(); // Discard the software items
        }

        // --- FORCE EXPLICIT FULL DEFAULT VIEW STATE ---
        SettingsManager.favorites_mode = (int)FavoritesMode.FavoritesAndGames; // "All (Favorites Move to Top)"
        // Baseline for every suite: no custom list, clones and non-working machines shown,
        // softlists included in filtering, list view with regular icons.
        SettingsManager.custom_gamelist = "";
        SettingsManager.hide_clones = false;
        SettingsManager.hide_nonworking = false;
        SettingsManager.hide_nonworking_mechanical = false;
        SettingsManager.include_softlist_in_filter = true;
        this.Filter = ""; // Clear active text filter

        SettingsManager.GridViewMode = false;        // Start in List View
        SettingsManager.icon_size_mode = (int)IconSizeMode.Regular; // Start with normal icons
        // ----------------------------------------------

        // Apply the forced baseline before beginning any test suites
        await FilterGamesAsync(null, false);
        // Fixed pause after applying the baseline; later steps expect the resized and reset list.
        await Task.Delay(500); // Allow resize/reset logic to settle completely

        // The wait cursor is set before the try block so that the finally block's reset to Default
        // always pairs with it.
        this.Cursor = Cursors.WaitCursor;
        try
        {
            results.AppendLine("\n--- Suite 1: Background & Theme Logic ---");
            progress?.Report(results.ToString());
            // Suite order matters, because later suites start from whatever state earlier ones
            // leave behind. Each suite adds a header to the report before its tests run.
            await RunTest("BackgroundManager: Bag Logic (Unique Draws)", () => this.CheckBagLogic());
            await RunTest("Theme: Auto-switch on Brightness", () => this.CheckThemeSwitch());
            await RunTest("Theme: Brightness Suppression (Cycle)", () => this.CheckThemeSuppression());

            results.AppendLine("\n--- Suite 2: Search & Filter Integrity ---");
            progress?.Report(results.ToString());
            await RunTest("Search: Type 'Sheriff'", () => this.CheckSearchCenter());

            results.AppendLine("\n--- Running All Filter Examples ---");
            progress?.Report(results.ToString());

            // --- Force visibility for BVT, restore in TEARDOWN ---
            results.AppendLine("[SETUP] Ensuring all games are visible for filter tests...");
            progress?.Report(results.ToString());
            Logger.WriteToLog($"[BVT] SETUP: Enabling Show Clones, Show Non-Working, Show Mechanical.");
            // Visibility is forced again here because the theme and search tests run between the
            // baseline and this point.
            SettingsManager.hide_clones = false;
            SettingsManager.hide_nonworking = false;
            SettingsManager.hide_nonworking_mechanical = false;
            SettingsManager.custom_gamelist = ""; // Start with no advanced filters
            await FilterGamesAsync();
            // ---------------------------------------------------------
            await Task.Delay(1500); // Allow all potential background reloading and messages to finish

            // Get the list of examples to run, excluding any that are covered by other suites
            var examplesToRun = FilterExamples.Library.Where(ex => ex.Category != "Hybrid Queries (Mixed Syntax)");

            // Loop thru each example and test them
            foreach (var example in examplesToRun)
            {
                // Each library example runs its own query unless one of the branches below swaps
                // both the query and the report label.
                string queryToRun = example.Query;
                string testName = $"Filter Example: {example.Description}";

                // Targeted Handlers: Hardcoded update for BVT overrides
                if (example.Query == "softlist only" || example.Query == "software only")
                {
                    // We must specify "nes" explicitly to test NES software.
                    queryToRun = "nes softlist";
                    testName = "Filter Example: Show NES software (nes softlist) [Targeted]";
                }
                else if (example.Query == "name:combat softlist only")
                {
                    // The example should now use the softlist search word.
                    queryToRun = "name:combat softlist";
                    testName = "Filter Example: Find 'combat' (software items) (name:combat softlist)";
                }
                else if (example.Query == "cps2")
                {
                    // Only the exact query "cps2" is rewritten; any other query containing that
                    // text runs unchanged.
                    queryToRun = "cps2.cpp";
                    testName = $"Filter Example: {example.Description} (Updated to 'cps2.cpp')";
                }
                else if (example.Query.Contains("NOT LIKE") && example.Query.Contains("bootleg"))
                {
                    // Any example whose query contains both "NOT LIKE" and "bootleg" is replaced
                    // by the single fixed query shown.
                    queryToRun = "nes not bootleg";
                    testName = "Filter Example: Exclusion (nes not bootleg) [Targeted]";
                }

                // --- Generalized BVT Override for F1 Toggle Suite ---
                // We must explicitly enable the toggles for this test run to get the expected, smaller result set.
                if (example.Category == "F1 Toggle Overrides")
                {
                    // Examples in the "F1 Toggle Overrides" category run with clones and
                    // non-working machines hidden. Every other category sets both back to false,
                    // so one iteration's toggles never carry into the next. The mechanical toggle
                    // is not changed inside this loop.
                    SettingsManager.hide_clones = true;
                    SettingsManager.hide_nonworking = true;
                }
                else
                {
                    // Ensure all other filter tests run with a comprehensive, unfiltered view.
                    SettingsManager.hide_clones = false;
                    SettingsManager.hide_nonworking = false;
                }
                // ----------------------------------------------------

                await RunTest(testName, () =>
                {
                    // The action only assigns the query to Filter and always returns true, so this
                    // lambda has no failure path of its own.
                    this.Filter = queryToRun;
                    return Task.FromResult(true);
                });
            }

            results.AppendLine("\n--- Running Hybrid Filter Examples ---");
            progress?.Report(results.ToString());
            // The hybrid examples were left out of the loop by category. They run here through
            // dedicated checks instead.
            await RunTest("Filter Example (Hybrid): Parent games from 1995+ (Year >= \"1995\" noclones)", () => this.CheckFilterHybridParents());
            await RunTest("Filter Example (Hybrid): Working Capcom games (manufacturer:Capcom working)", () => this.CheckFilterHybridWorking());
            await RunTest("Filter (Hybrid Special): Machines with >= 2 screens (special_filter:screens_2)", () => this.CheckFilterHybridScreens());
            await RunTest("Filter (Hybrid Special): Override All Toggles (special_filter:override_all)", () => this.CheckFilterHybridOverrideAll());

            results.AppendLine("[TEARDOWN] Restoring original filter visibility settings...");
            progress?.Report(results.ToString());
            Logger.WriteToLog($"[BVT] TEARDOWN: Restoring filter settings.");
            // This mid-run restore covers only the visibility toggles. The favorites mode and the
            // custom list stay at the baseline until the final teardown.
            SettingsManager.hide_clones = originalSettings.hideClones;
            SettingsManager.hide_nonworking = originalSettings.hideNonWorking;
            SettingsManager.hide_nonworking_mechanical = originalSettings.hideMechanical;
            SettingsManager.include_softlist_in_filter = originalSettings.includeSoftlist;
            await FilterGamesAsync();
            await Task.Delay(500);

            results.AppendLine("[TEARDOWN] Clearing active text filter...");
            progress?.Report(results.ToString());
            Logger.WriteToLog($"[BVT] TEARDOWN: Clearing active filter string.");
            // The text filter is cleared before the state restoration check, so that check starts
            // from an unfiltered list.
            this.Filter = "";
            await Task.Delay(500);

            results.AppendLine("--- Filter Example Tests Complete ---");
            progress?.Report(results.ToString());

            await RunTest("Filter: State Restoration", () => this.CheckStateRestoration());

            results.AppendLine("\n--- Suite 3: Core Navigation & View Cycling ---");
            progress?.Report(results.ToString());
            await RunTest("Navigation (List): Contextual Home and End keys", () => this.CheckListNavigation());
            await RunTest("Layout: Scrollbar Geometry & Tracking", () => this.CheckScrollbarGeometry());
            await RunTest("View Cycle: State Restoration", () => this.CheckViewRestoration());

            results.AppendLine("\n--- Theme Cycle (Full Forward/Back) ---");
            progress?.Report(results.ToString());
            await RunTest("Theme: Full Cycle Forward", () => this.CheckFullThemeCyclingForward());
            await RunTest("Theme: Full Cycle Backward", () => this.CheckFullThemeCyclingBackward());

            results.AppendLine("\n--- Gamelist Cycle (Full Forward/Back) ---");
            progress?.Report(results.ToString());
            // `allLists` holds the expected cycle order for the gamelist tests: "Full", then
            // "Arcade", then the custom list names from the INI sorted by key. With no custom
            // lists it holds only those two entries.
            var customLists = CustomIniParser.Parse(SettingsManager.custom_gamelist_ini).Keys.OrderBy(k => k).ToList();
            allLists = new List<string> { "Full", "Arcade" };
            allLists.AddRange(customLists);

            await RunTest("Gamelist: Full Cycle Forward", () => this.CheckFullGamelistCyclingForward());
            await RunTest("Gamelist: Full Cycle Backward", () => this.CheckFullGamelistCyclingBackward());

            results.AppendLine("\n--- Suite 4: Grid View Navigation ---");
            progress?.Report(results.ToString());
            await RunTest("Grid View: Switch to Grid", () => this.CheckGridToggle());
            await RunTest("Navigation (Grid): Home and End", () => this.CheckGridNavigation());
            await RunTest("Navigation (Grid): Arrow Keys", () => this.CheckGridArrowKeys());

            results.AppendLine("\n--- Suite 5: Software Lists & Exit Paths ---");
            progress?.Report(results.ToString());
            await RunTest("Softlist: Enter and Exit with Escape", () => this.CheckSoftlistEscape());

            results.AppendLine("\n--- Suite 6: Data & Configuration Integrity ---");
            progress?.Report(results.ToString());
            // Saves the display toggles into the `originalSettingsBVT` tuple field just before
            // Suite 6, so it reflects the state left by the earlier suites.
            originalSettingsBVT = (
                // Save display toggles to reset them after softlist tests
                manufact: SettingsManager.GameListManufacturer,
                year: SettingsManager.GameListYear,
                nonWork: SettingsManager.non_working_overlay,
                hideNon: SettingsManager.hide_nonworking,
                hideClon: SettingsManager.hide_clones,
                grouped: SettingsManager.allow_grouping,
                cursorName: SettingsManager.GameListName,
                gv: SettingsManager.GridViewMode, nearest: SettingsManager.art_scaling_nearest, scanlines: SettingsManager.scanlines_enabled
            );

            await RunTest("Favorites: Add and Remove", () => this.CheckFavoriteToggle());
            // These two calls must stay in this order: the first passes true to invert the boolean
            // settings, and the second passes false to restore them.
            await RunTest("Config: Visually invert boolean settings", () => this.CheckSettingsDifferenceVisual(true));
            await RunTest("Config: Visually restore boolean settings", () => this.CheckSettingsDifferenceVisual(false));
            await RunTest("Toast: Show and Auto-Dismiss", () => this.CheckToastMessages());
            // Writes the startup profile once in each of report formats 1, 2 and 3. Any exception
            // makes the test fail, and the finally block restores the user's format whether the
            // test passed or threw.
            await RunTest("Profiler: Report Formats", async () =>
            {
                var originalFormat = SettingsManager.log_report_format;
                try
                {
                    SettingsManager.log_report_format = 1;
                    StartupProfiler.SummarizeAndLog();
                    SettingsManager.log_report_format = 2;
                    StartupProfiler.SummarizeAndLog();
                    SettingsManager.log_report_format = 3;
                    StartupProfiler.SummarizeAndLog();
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    SettingsManager.log_report_format = originalFormat;
                }
            });
            await RunTest("Art: Non-Working Fallback", () => this.CheckNonWorkingArtworkFallback());

            // The 'finally' block below handles teardown safely

        }
        finally
        {
            // Runs even when a test throws, so every value in the snapshot is restored and a
            // report is always shown.
            results.AppendLine("\n--- Suite 7: Teardown & State Restoration ---");
            progress?.Report(results.ToString());
            results.AppendLine("[TEARDOWN] Restoring original view and filter settings...");
            Logger.WriteToLog($"[BVT] TEARDOWN: Restoring original settings.");
            SettingsManager.favorites_mode = originalSettings.favMode;
            SettingsManager.custom_gamelist = originalSettings.customIni;
            SettingsManager.hide_clones = originalSettings.hideClones;
            SettingsManager.hide_nonworking = originalSettings.hideNonWorking;
            SettingsManager.hide_nonworking_mechanical = originalSettings.hideMechanical;
            SettingsManager.include_softlist_in_filter = originalSettings.includeSoftlist;
            SettingsManager.GridViewMode = originalSettings.gridViewMode;
            SettingsManager.icon_size_mode = originalSettings.iconSizeMode;
            SettingsManager.group_softlist_favorites = originalSettings.groupSoftlist;
            SettingsManager.user_selected_theme = originalSettings.userTheme;
            SettingsManager.gamelist_theme = originalSettings.gameTheme;
            SettingsManager.BrightnessOverrideMode = originalSettings.brightOverride;
            SettingsManager.auto_theme_on_brightness = originalSettings.autoTheme;
            SettingsManager.bkground_image = originalSettings.bkgroundImage;
            // The image object is reassigned directly; restoring the background setting alone
            // would not put back the exact object captured at the start.
            this.BackgroundImage = originalBgImage; // Direct restoration of the visual background object
            this.Filter = originalSettings.filter;

            // CRITICAL: Apply the filter restoration
            await FilterGamesAsync(null, false);

            // Settings are reloaded only after the filter has been reapplied with the restored
            // values.
            LoadSettings(true);
            await Task.Delay(500);
            // The selection is looked up by name in the rebuilt list. If the name is no longer
            // found, FirstGame is selected instead.
            if (gameToRestoreAtEnd != null)
            {
                results.AppendLine($"[TEARDOWN] Restoring original game selection: {gameToRestoreAtEnd.Name}.");
                Logger.WriteToLog($"[BVT] TEARDOWN: Restoring selection to {gameToRestoreAtEnd.Name}.");

                // Find the restored game in the updated list and select it
                Game restored = GetGameByName(gameToRestoreAtEnd.Name, true) ?? FirstGame;
                SelectAndCenterGame(restored);
            }
            await Task.Delay(500);

            bvtStopwatch.Stop();
            results.AppendLine("\n========================================");
            results.AppendLine($"Total Run Time: {bvtStopwatch.Elapsed.TotalSeconds:F2} seconds");
            // The overall status depends only on `failedTests`, so a run with zero failures
            // reports PASS however many tests ran.
            if (failedTests == 0)
            {
                results.AppendLine("Overall Status: PASS");
            }
            else
            {
                results.AppendLine($"Overall Status: FAIL ({failedTests} issue(s))");
            }
            Logger.WriteToLogRaw("--- BVT END ---");
            this.Cursor = Cursors.Default;

            // The dialog is sized to fit the report and disposed by the using block once
            // ShowDialog returns.
            using (var frmForm = new Forms.BVTResultsForm(results.ToString()))
            {
                // The first RichTextBox on the form supplies the font used for every text
                // measurement below.
                var rtb = frmForm.Controls.OfType<RichTextBox>().First();
                var mainForm = Program.MainForm;

                // --- 1. HORIZONTAL SIZING WITH SETTINGS BUFFER ---
                var lines = results.ToString().Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
                int maxLineWidth = 0;
                foreach (string line in lines)
                {
                    var size = TextRenderer.MeasureText(line, rtb.Font);
                    if (size.Width > maxLineWidth) maxLineWidth = size.Width;
                }
                // The width is the widest line plus paddings, the scrollbar and a 100 pixel
                // margin, capped at 95% of the main form's width. When the main form is missing or
                // minimized, the cap uses the screen's working area instead. Example: a 700 pixel
                // line with 17 for the scrollbar and no padding gives 817; if the main form is 800
                // wide, the cap of 760 applies.
                int contentWidth = maxLineWidth + rtb.Padding.Horizontal + frmForm.Padding.Horizontal + SystemInformation.VerticalScrollBarWidth + 100;
                int monitorWidthLimit = (int)((mainForm != null && mainForm.WindowState != FormWindowState.Minimized ? mainForm.Width : Screen.FromControl(this).WorkingArea.Width) * 0.95);
                frmForm.Width = Math.Min(contentWidth, monitorWidthLimit);

                // --- 2. VERTICAL SANDWICH SIZING (GUARANTEES BOTTOM SLACK) ---
                // Account for any text wrapping caused by our new settings lines
                var clientSize = frmForm.ClientSize;
                // The wrap width is read after the form width is set, so lines that wrap at the
                // capped width are measured as several lines.
                int textWidthAvail = clientSize.Width - rtb.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
                int lineHeightEstimate = 0;
                // `clientSize` is reused here to hold the size of a single space. Its height is
                // the height counted for each blank line.
                clientSize = TextRenderer.MeasureText(" ", rtb.Font);
                lineHeightEstimate = clientSize.Height;

                int trueWrappedTextHeight = 0;
                foreach (var line in lines)
                {
                    if (string.IsNullOrEmpty(line))
                    {
                        trueWrappedTextHeight += lineHeightEstimate;
                    }
                    else
                    {
                        // Measuring with WordBreak inside the available width returns the wrapped
                        // height of the line, so a long line that wraps twice adds three line
                        // heights.
                        var lineSize = TextRenderer.MeasureText(line, rtb.Font, new Size(textWidthAvail, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                        trueWrappedTextHeight += lineSize.Height;
                    }
                }

                int rtbHeightPadding = rtb.Padding.Vertical;
                // The non-client height (title bar and borders) is added so that the client area,
                // not the whole window, fits the text.
                int outerFormCompensation = frmForm.Height - frmForm.ClientSize.Height;

                // 100 pixels of slack are added below the text, and the height is capped at the
                // screen's working area minus 50.
                int contentHeight = trueWrappedTextHeight + rtbHeightPadding + outerFormCompensation + 100;
                int screenHeightLimit = Screen.FromControl(mainForm ?? (Control)this).WorkingArea.Height - 50;

                frmForm.Height = Math.Min(contentHeight, screenHeightLimit);

                // --- 3. FORCE POSITION AND SHOW ---
                frmForm.StartPosition = FormStartPosition.Manual;
                // StartPosition must be Manual for the computed Location to take effect. The
                // dialog is centred over the parent form when it is visible, and on the screen
                // otherwise.
                var parent = this.FindForm() ?? Program.MainForm;
                if (parent != null && parent.WindowState != FormWindowState.Minimized)
                {
                    frmForm.Location = new Point(
                        parent.Left + (parent.Width - frmForm.Width) / 2,
                        parent.Top + (parent.Height - frmForm.Height) / 2
                    );
                }
                else
                {
                    frmForm.StartPosition = FormStartPosition.CenterScreen;
                }

                frmForm.ShowDialog(parent);
            }
        }
        return results.ToString();
    }

    /// <summary>
    /// Fills the path list only once: any existing entry makes it return, so later changes to
    /// ArtPaths are not picked up. Parsers are created on the calling thread. A path whose parser
    /// comes back null raises a warning but stays in the list, and UpdateDatOverlayContent then
    /// reports that it could not be loaded.
    /// </summary>
    private void PopulateDatViews()
    {
        if (_datViewPaths.Any()) return;
        // The match is case-insensitive and anchored at the end, so "history.DAT" and "info.xml"
        // match but "dat.txt" does not.
        _datViewPaths.AddRange(SettingsManager.ArtPaths.Where(p => Regex.IsMatch(p, @"\.(dat|xml)$", RegexOptions.IgnoreCase)));
        foreach (var path in _datViewPaths)
        {
            if (!_datParsers.ContainsKey(path))
            {
                var parser = InfoParser.Create(path);
                if (parser == null) DatBuilding?.Invoke("Warning: " + Path.GetFileName(path) + " not found.");
                else _datParsers[path] = parser;
            }
        }
    }
    /// <summary>
    /// Runs in the background without being awaited: it builds a parser for each DAT or XML path
    /// not yet in `_datParsers`. Starting it again cancels the previous run. It fills only the
    /// parser dictionary, never the overlay's path list.
    /// </summary>
    public void StartDatPreloadNow()
    {
        // Cancel any previous task that might be running
        _datPreloadCts?.Cancel();
        _datPreloadCts = new CancellationTokenSource();
        var token = _datPreloadCts.Token;

        LogDebug("[DatPreload] Starting background DAT build immediately.");

        Task.Run(() =>
        {
            try
            {
                // Check for cancellation request before starting
                if (token.IsCancellationRequested) return;

                // 1. Create a safe list of paths to avoid cross-thread issues
                var datPaths = SettingsManager.ArtPaths
                    .Where(p => Regex.IsMatch(p, @"\.(dat|xml)$", RegexOptions.IgnoreCase))
                    .ToList();

                foreach (var path in datPaths)
                {
                    // Cancellation is checked once per path. A parser that is already being built
                    // finishes, but the check after it keeps the result from being stored.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // 2. Marshall the check for existing parser back to the UI thread
                    bool alreadyLoaded = false;
                    // Invoke blocks this background thread until the UI thread has answered, so
                    // the dictionary is only read on the UI thread.
                    Invoke(() => { alreadyLoaded = _datParsers.ContainsKey(path); });

                    if (!alreadyLoaded)
                    {
                        // 3. Create the parser in the background
                        var parser = InfoParser.Create(path);

                        if (parser != null && !token.IsCancellationRequested)
                        {
                            // 4. Marshall the dictionary assignment back to the UI thread
                            this.BeginInvoke(() =>
                            {
                                if (!_datParsers.ContainsKey(path))
                                {
                                    _datParsers[path] = parser;
                                    LogDebug($"[DatPreload] Background loaded: {Path.GetFileName(path)}");
                                }
                            });
                        }
                    }
                }
                LogDebug("[DatPreload] Background processing complete.");
            }
            catch (TaskCanceledException)
            {
                LogDebug("[DatPreload] Task cancelled.");
            }
            catch (Exception ex)
            {
                // An exception stops the whole loop, so the remaining paths are left for
                // PopulateDatViews to load when the overlay is opened. Only the message is logged.
                Logger.WriteToLog($"[DatPreload] Error: {ex.Message}");
            }
        });
    }
    /// <summary>
    /// Any preload is cancelled and cleared, while parsers it has already stored are kept. Turning
    /// the overlay on fills the views synchronously and starts at the smallest size. If there are
    /// no DAT paths, the flag is flipped back and the method returns without a relayout. Turning
    /// the overlay off hides the panel and returns focus to the list.
    /// </summary>
    public void ToggleDatOverlay()
    {
        // Always cancel the preload task when the user interacts with the overlay
        _datPreloadCts?.Cancel();
        _datPreloadCts = null;

        _isDatOverlayActive = !_isDatOverlayActive;
        LogDebug($"DAT Overlay Toggled. Active: {_isDatOverlayActive}");

        if (_isDatOverlayActive)
        {
            PopulateDatViews();

            // If after populating, we have no DAT files, turn it right back off.
            if (!_datViewPaths.Any())
            {
                _isDatOverlayActive = false;
                return;
            }

            // The size resets to state 0 every time the overlay opens, whatever size it had when
            // it was last closed.
            _datOverlaySizeState = 0; // Start with the smallest size for the first reveal
            _infoPanel.Visible = true;
            _infoPanel.BringToFront();
            UpdateDatOverlayContent();
        }
        else
        {
            _infoPanel.Visible = false;
            SetFocus();
        }
        RecalculateLayout();
        InvalidateView();
    }
    /// <summary>
    /// Chooses lookup keys from the selected item. Suppose a softlist item has parent system "sys",
    /// Cloneof "a" and Name "b": the keys tried are "sys/a", then "sys/b", then "sys" alone. For a
    /// machine that clones "a", the keys are "a", then "b". For a parent machine, both keys equal
    /// its name, so the secondary lookup is skipped.
    /// </summary>
    private void UpdateDatOverlayContent()
    {
        if (!_datViewPaths.Any() || SelectedGame == null)
        {
            _infoTextBox.Text = "No DAT files available or no game selected.";
            return;
        }

        // The index is not checked here. CycleDatOverlay keeps it within range using modulo, and
        // the shown code only ever adds to the path list.
        string currentDatPath = _datViewPaths[_datOverlayCurrentDatIndex];

        // Ensure parser is loaded
        if (!_datParsers.TryGetValue(currentDatPath, out InfoParser currentParser))
        {
            _infoTextBox.Text = $"Could not load {Path.GetFileName(currentDatPath)}.";
            return;
        }

        // Default keys logic
        string primaryKey;
        string secondaryKey = null;

        string parentName = SelectedGame.ParentSystemName;
        string cloneName = SelectedGame.Cloneof;
        string itemName = SelectedGame.Name;

        if (!string.IsNullOrEmpty(SelectedGame.SystemName))
        {
            if (!string.IsNullOrEmpty(cloneName))
            {
                primaryKey = parentName + "/" + cloneName;
                secondaryKey = parentName + "/" + itemName;
            }
            else
            {
                primaryKey = parentName + "/" + itemName;
            }
        }
        else // Machine
        {
            primaryKey = cloneName ?? itemName;
            secondaryKey = itemName;
        }

        LogDebug($"[DATOverlay] Keys: Primary='{primaryKey}', Secondary='{secondaryKey}' (DAT: {Path.GetFileName(currentDatPath)})");

        // A null or empty value from the parser counts as a miss at every step of the fallback
        // chain.
        string datInfo = currentParser[primaryKey];

        // Fallback 1: If Primary key fails, try Secondary key.
        if (string.IsNullOrEmpty(datInfo) && !string.IsNullOrEmpty(secondaryKey) && primaryKey != secondaryKey)
        {
            datInfo = currentParser[secondaryKey];
            if (!string.IsNullOrEmpty(datInfo))
            {
                LogDebug($"[DATOverlay] Found entry via Secondary Key.");
            }
        }

        // Fallback 2: If still empty and we are in a softlist, try looking up the Parent Machine name.
        if (!string.IsNullOrEmpty(SelectedGame.SystemName) && string.IsNullOrEmpty(datInfo) && !string.IsNullOrEmpty(parentName))
        {
            LogDebug($"[DATOverlay] Final Fallback: Trying Parent Machine Key '{parentName}'");
            datInfo = currentParser[parentName];
        }

        // Final fallback: Provide a message if no info was found by any key.
        if (string.IsNullOrEmpty(datInfo))
        {
            datInfo = $"No entry for '{SelectedGame.Description}' found in {Path.GetFileName(currentDatPath)}.";
        }

        _infoTextBox.Text = datInfo;
        // The caret is moved to the start so each new entry is shown from the top, not at the
        // previous scroll position.
        _infoTextBox.SelectionStart = 0;
        _infoTextBox.ScrollToCaret();
    }

    /// <summary>
    /// The index wraps in both directions. With 3 files, going back from 0 gives (0 − 1 + 3) % 3 =
    /// 2. Count is added before the modulo because C#'s % keeps the sign of the left operand, so −1
    /// % 3 would be −1.
    /// </summary>
    private void CycleDatOverlay(bool forward)
    {
        if (!_datViewPaths.Any()) return;

        LogDebug($"Cycling DAT Overlay view. Forward: {forward}");
        if (forward)
        {
            _datOverlayCurrentDatIndex = (_datOverlayCurrentDatIndex + 1) % _datViewPaths.Count;
        }
        else
        {
            _datOverlayCurrentDatIndex = (_datOverlayCurrentDatIndex - 1 + _datViewPaths.Count) % _datViewPaths.Count;
        }
        UpdateDatOverlayContent();
    }

    /// <summary>
    /// The size state wraps through 0, 1 and 2: forward from 2 gives 0, and back from 0 gives 2.
    /// Only the layout is recalculated; the overlay text is left as it is.
    /// </summary>
    private void CycleDatOverlaySize(bool forward = true)
    {
        if (forward)
        {
            _datOverlaySizeState = (_datOverlaySizeState + 1) % 3;
        }
        else
        {
            _datOverlaySizeState = (_datOverlaySizeState - 1 + 3) % 3;
        }
        LogDebug($"Cycling DAT Overlay size state to: {_datOverlaySizeState}");
        RecalculateLayout();
    }
    /// <summary>
    /// The `components` container is disposed only on an explicit dispose, not from a finalizer,
    /// and the base class cleanup always runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Sets the control's name and its default 200 × 300 size. ResumeLayout(false) resumes layout
    /// without forcing an immediate layout pass.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        Name = "GameList";
        Size = new Size(200, 300);
        ResumeLayout(false);
    }
}
