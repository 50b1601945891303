/*
 * Runs a build verification pass over the live game list and records each check as a PASS or FAIL
 * line. RunTest wraps every check: it times the check, turns exceptions into failures, updates the
 * counters and appends the line to the shared report. The checks drive the real UI and settings.
 * They cycle gamelists through SettingsManager.custom_gamelist and FilterGamesAsync, apply filter
 * strings, read a private field by reflection, feed white bitmaps to the theme logic, toggle every
 * box in ConfigForm and type a name into the search. allLists, originalBgImage and
 * originalSettingsBVT are read here but not assigned, so they must be set before the checks that
 * use them run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using IV_Play.Classes;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        /// <summary>
        /// The report of the running RunBVT (GameList.BvtAndDat.cs), shared by RunTest and the checks below.
        /// Each test leaves the list, filter and settings in the state the next one
        /// starts from, so reordering tests changes what they see. progress receives the whole
        /// accumulated report after each test, not just the latest line.
        /// </summary>
            IProgress<string>? progress = null;
            /// <summary>
            /// Alias for this, so the checks read as acting on the list under test.
            /// </summary>
            GameList gameList => this;
            /// <summary>
            /// Grows by one line per test and is never cleared here, so it holds the whole run so
            /// far.
            /// </summary>
            StringBuilder results = new StringBuilder();
            int totalTests = 0;
            int failedTests = 0;
            /// <summary>
            /// Set to -1 when no hit count applies; only TestFilter sets a real value, and RunTest
            /// resets it to -1 before each test.
            /// </summary>
            int lastTestResultCount = -1;

            async Task RunTest(string testName, Func<Task<bool>> testFunc)
            {
                // Counted before the check runs, so a check that throws is still included in the
                // total.
                totalTests++;
                bool passed = false;
                // Reset so that a test which is not a filter test does not print the previous
                // filter test's hit count.
                lastTestResultCount = -1;
                Logger.WriteToLog($"[BVT] Running test: {testName}");

                var testStopwatch = Stopwatch.StartNew();
                try
                {
                    // Any exception from the check lands in the catch below and makes the test a
                    // failure instead of stopping the run.
                    passed = await testFunc();
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog($"[BVT] ERROR in test '{testName}': {ex.Message}");

                    // Log the failing filter query from the test name
                    if (testName.StartsWith("Filter Example:"))
                    {
                        // Strips the prefix to leave the query, e.g. "Filter Example: pacman"
                        // gives "pacman".
                        var failedQuery = testName.Substring("Filter Example: ".Length);
                        Logger.WriteToLog($"[BVT] Failing filter query was likely: {failedQuery}");
                    }
                    passed = false;
                }
                testStopwatch.Stop();
                long duration = testStopwatch.ElapsedMilliseconds;

                // The ",4" right-aligns the number in four characters, e.g. 42 gives "(  42ms)";
                // longer durations simply widen the field.
                string durationString = $"({duration,4}ms)"; // Use fixed-width padding
                // Shown only when the check stored a count of zero or more, e.g. " (37 hits)".
                string hitCountString = lastTestResultCount >= 0 ? $" ({lastTestResultCount} hits)" : "";

                if (passed)
                {
                    results.AppendLine($"[PASS] {durationString} {testName}{hitCountString}");
                    Logger.WriteToLog($"[BVT] Result: PASS {durationString}{hitCountString}");
                }
                else
                {
                    results.AppendLine($"[FAIL] {durationString} {testName}{hitCountString}");
                    Logger.WriteToLog($"[BVT] Result: FAIL {durationString}{hitCountString}");
                    // The exception path also reaches here, because it leaves passed false.
                    failedTests++;
                }
                // Sends the full accumulated text rather than the latest line.
                progress?.Report(results.ToString());

                // Add a small delay to make UI changes visible
                await Task.Delay(250);
            }



            // Helper function to test filtering
            // ------------------------------------------------------------------
            async Task<bool> TestFilter(string query)
            {
                // A filter test passes only when both conditions hold: the main window title
                // contains "Filtered" and at least one game is in view. A query that parses but
                // matches nothing still fails.
                try
                {
                    // Ensure the filter text box contains the exact query
                    gameList.Filter = query;

                    // Give the filter time to apply.
                    await Task.Delay(1500); // arbitrary 1.5 s

                    // Does the window title show the filtered state?
                    bool hasCorrectControlText = Program.MainForm.Text.Contains("Filtered");
                    // Stored for RunTest, which appends it to this test's report line.
                    lastTestResultCount = gameList.TotalGamesInView; // Capture result count
                    bool actualHasResults = gameList.TotalGamesInView > 0;
                    if (!actualHasResults) { Logger.WriteToLog($"[BVT] Filter '{query}' returned ZERO results."); }
                    return hasCorrectControlText && actualHasResults;
                }
                catch (FilterParseException fpEx)
                {
                    // Parse errors are caught here and logged with the token that failed, so they
                    // reach RunTest as a plain false rather than as an exception.
                    Logger.WriteToLog($"[BVT] FilterParseException during filter test for query '{query}': {fpEx.Message} (Token: '{fpEx.FailedToken}')");
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog($"[BVT] General Exception during filter test for query '{query}': {ex.Message}");
                    return false;
                }
            }



            // ============================ 1. Gamelist Cycle ============================

            // The gamelist names to cycle through, set by RunBVT in the order of the gamelist
            // cycle; the reverse test walks the same list backwards.
            List<string> allLists;

            /// <summary>
            /// Can only fail by throwing, which RunTest records as FAIL. The list last applied, the
            /// final entry of allLists, stays active for the next test.
            /// </summary>
            async Task<bool> CheckFullGamelistCyclingForward()
            {
                foreach (var gameListName in allLists)
                {
                    // "Full" means no custom gamelist, so it is stored as an empty string.
                    SettingsManager.custom_gamelist = gameListName == "Full" ? "" : gameListName;

                    await gameList.FilterGamesAsync();

                    gameList.ShowToast($"Gamelist: {gameListName} ({gameList.TotalGamesInView})");
                    await Task.Delay(200);
                }

                return true; // If the loop completes without error
            }

            /// <summary>
            /// Same steps as the forward cycle in reverse order, which leaves the first entry of
            /// allLists active.
            /// </summary>
            async Task<bool> CheckFullGamelistCyclingBackward()
            {
                foreach (var gameListName in allLists.AsEnumerable().Reverse())
                {
                    SettingsManager.custom_gamelist = gameListName == "Full" ? "" : gameListName;

                    await gameList.FilterGamesAsync();

                    gameList.ShowToast($"Gamelist: {gameListName} ({gameList.TotalGamesInView})");
                    await Task.Delay(200);
                }

                return true; // If the loop completes without error
            }




            // ============================ 2. Non-working overlay ============================
            async Task<bool> CheckNonWorkingArtworkFallback()
            {
                // Saved so that both exit paths restore the user's filter and refilter.
                string originalFilter = gameList.Filter;
                gameList.Filter = "nonworking machines";
                await gameList.FilterGamesAsync();

                // Count is read after refiltering, so it reflects only the non-working machines.
                if (gameList.Count > 0)
                {
                    gameList.SelectAndCenterGame(gameList.GetNodeAtRow(0));
                    await Task.Delay(500);

                    // The field name must match exactly. If it does not, snapField is null, the
                    // next line throws, and RunTest records a failure without this method
                    // restoring the filter.
                    var snapField = typeof(GameList).GetField("_isDisplayingNonWorkingSnap", BindingFlags.Instance | BindingFlags.NonPublic);
                    bool isDisplayingSnap = (bool)snapField.GetValue(gameList);

                    // Restored before returning so the following tests start from the original
                    // filter.
                    gameList.Filter = originalFilter;
                    await gameList.FilterGamesAsync();
                    return isDisplayingSnap;
                }

                // Nothing to check when there are no non-working machines.
                gameList.Filter = originalFilter;
                await gameList.FilterGamesAsync();
                // With no non-working machines there is nothing to inspect, so the check passes.
                return true;
            }




            // ============================ Auto‑theme on pure‑white background ============================
            async Task<bool> CheckThemeSuppression()
            {
                // The theme is forced to "Default" first, so the check can tell whether processing
                // a white image under SuppressedByCycle changed it.
                SettingsManager.auto_theme_on_brightness = true;
                SettingsManager.BrightnessOverrideMode = ThemeOverrideMode.SuppressedByCycle;
                SettingsManager.gamelist_theme = "Default";

                // Create a pure‑white Image and feed it through the helper.
                using (var blank = new Bitmap(100, 100))
                using (var g = Graphics.FromImage(blank))
                {
                    g.Clear(Color.White);
                    // The image is disposed as soon as this block ends, so the helper's result is
                    // read from settings, not from the image.
                    gameList.AdaptColorSchemeToBackground(blank, false);
                }

                gameList.InvalidateView();
                await Task.Delay(500);
                // Passes only if the theme is still "Default" after the white background was
                // processed.
                bool resetToDefault = SettingsManager.gamelist_theme == "Default";

                return resetToDefault;
            }

            // ============================ Auto‑theme with override disabled ============================
            Image originalBgImage;

            async Task<bool> CheckThemeSwitch()
            {
                // Unlike the suppression check, gamelist_theme is not reset here, so it starts
                // from whatever the previous test left.
                SettingsManager.auto_theme_on_brightness = true;
                SettingsManager.BrightnessOverrideMode = ThemeOverrideMode.None;

                // Create a pure‑white Image and feed it through the helper.
                using (var blank = new Bitmap(100, 100))
                using (var g = Graphics.FromImage(blank))
                {
                    g.Clear(Color.White);
                    gameList.AdaptColorSchemeToBackground(blank, true);
                }

                gameList.InvalidateView();
                await Task.Delay(500);
                // Passes only if a white background under ThemeOverrideMode.None leaves the theme
                // set to "Black".
                bool resetToDefault = SettingsManager.gamelist_theme == "Black";

                // Reapplies the saved background so that later tests see the theme it produces,
                // not the white test image.
                gameList.AdaptColorSchemeToBackground(originalBgImage, true);

                return resetToDefault;
            }



            // ============================ SETTINGS DIALOG TEST ============================

            // Taken by RunBVT before the two dialog checks.
            (bool, bool, bool, bool, bool, bool, bool, bool, bool, bool) originalSettingsBVT;

            /// <summary>
            /// Opens the settings dialog owned by the main form, flips every boolean checkbox,
            /// presses OK and disposes the dialog. With invert true it passes only if all ten
            /// settings now differ from the snapshot. With invert false it passes only if all ten
            /// equal the snapshot again, as after a second flip.
            /// </summary>
            async Task<bool> CheckSettingsDifferenceVisual(bool invert)
            {
                using (var form = new ConfigForm(null, gameList, gameList.BackgroundImage, null))
                {
                    form.Show(Program.MainForm); // Test the GUI code page.
                    await Task.Delay(500);
                    form.BVT_ToggleAllBooleanCheckBoxes();
                    await Task.Delay(500);
                    form.BVT_ClickOK();
                    await Task.Delay(500);
                }

                // The dialog is already disposed at this point, so the settings are read after OK
                // has applied them.
                await Task.Delay(100); // Give settings a moment to be applied

                // Item1 to Item10 must follow the same order in which the snapshot tuple was
                // built; a single unchanged setting fails the whole check.
                bool allChanged =
                    SettingsManager.GameListManufacturer != originalSettingsBVT.Item1 &&
                    SettingsManager.GameListYear != originalSettingsBVT.Item2 &&
                    SettingsManager.non_working_overlay != originalSettingsBVT.Item3 &&
                    SettingsManager.hide_nonworking != originalSettingsBVT.Item4 &&
                    SettingsManager.hide_clones != originalSettingsBVT.Item5 &&
                    SettingsManager.allow_grouping != originalSettingsBVT.Item6 &&
                    SettingsManager.GameListName != originalSettingsBVT.Item7 &&
                    SettingsManager.GridViewMode != originalSettingsBVT.Item8 &&
                    SettingsManager.art_scaling_nearest != originalSettingsBVT.Item9 &&
                    SettingsManager.scanlines_enabled != originalSettingsBVT.Item10;

                if (invert) return allChanged;

                bool allChangedAgain =
                    SettingsManager.GameListManufacturer == originalSettingsBVT.Item1 &&
                    SettingsManager.GameListYear == originalSettingsBVT.Item2 &&
                    SettingsManager.non_working_overlay == originalSettingsBVT.Item3 &&
                    SettingsManager.hide_nonworking == originalSettingsBVT.Item4 &&
                    SettingsManager.hide_clones == originalSettingsBVT.Item5 &&
                    SettingsManager.allow_grouping == originalSettingsBVT.Item6 &&
                    SettingsManager.GameListName == originalSettingsBVT.Item7 &&
                    SettingsManager.GridViewMode == originalSettingsBVT.Item8 &&
                    SettingsManager.art_scaling_nearest == originalSettingsBVT.Item9 &&
                    SettingsManager.scanlines_enabled == originalSettingsBVT.Item10;

                return allChangedAgain;
            }



            // ============================ FILTERING BASIC TEST ============================

            Task<bool> CheckFilterHybridParents() => TestFilter("Year >= \"1995\" noclones");
            /// <summary>
            /// Each query mixes field terms, plain keywords and special_filter tokens. It passes
            /// only if it leaves at least one game in view, so the results depend on the loaded
            /// data.
            /// </summary>
            Task<bool> CheckFilterHybridWorking() => TestFilter("manufacturer:Capcom working");
            Task<bool> CheckFilterHybridScreens() => TestFilter("special_filter:screens_2");
            Task<bool> CheckFilterHybridOverrideAll() => TestFilter("pacman special_filter:override_all");



            async Task<bool> CheckSearchCenter()
            {
                // Feeds one character at a time, with short pauses, to the list's type-ahead
                // search.
                gameList._search.Search('s');
                await Task.Delay(50);
                gameList._search.Search('h');
                await Task.Delay(50);
                gameList._search.Search('e');
                await Task.Delay(50);
                gameList._search.Search('r');
                await Task.Delay(50);
                gameList._search.Search('i');
                await Task.Delay(50);
                gameList._search.Search('f');
                await Task.Delay(50);
                gameList._search.Search('f');
                // A longer wait before the selection is read.
                await Task.Delay(800);
                // A null selection gives a null name, so the check fails instead of throwing.
                return gameList.SelectedGame?.Name == "sheriff";
            }
    }
}
