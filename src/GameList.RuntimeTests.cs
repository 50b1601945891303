using System.Reflection;
using Direct2D = Vortice.Direct2D1;
using Drawing = System.Drawing;
using DXGI = Vortice.DXGI;
using Forms = System.Windows.Forms;
using Mathematics = Vortice.Mathematics;

namespace IV_Play
{
    public partial class GameList
    {
        // ============================================================================
        // RUNTIME VALIDATION
        // ============================================================================
        public async Task<bool> RunRuntimeTests()
        {
            // Focus the Game List to ensure input is correctly routed
            this.Focus();
            Thread.Sleep(300);

            // Define the exact sequence of functional tests
            var tests = new List<Func<Task<bool>>>
            {
                RunStateRestorationTest,     // Restores original game selection
                RunViewCycleTest,            // Keeps selection across view modes
                RunViewModeCycleTest,        // Restores Grid Mode
                RunThemeAsyncTest,           // Cycles through all themes
                RunScrollbarTest,            // Validates interaction
                RunFavoritesHomeEndTest,     // Verifies jump-keys
                RunCharacterJumpTest         // Verifies alpha search
            };

            foreach (var test in tests)
            {
                
                // Tests run in list order and stop at the first failure, so later checks start
                // from whatever state the earlier ones left (for example Grid Mode after
                // RunViewModeCycleTest). Each test resumes on the UI thread, as they drive the
                // control.
                if (!await test()) return false;
                
            }

            return true;
        }

        private async Task<bool> RunCharacterJumpTest()
        {
            Logger.WriteToLog("[BVT] Starting Character Jump Test...");

            // An empty list fails here, because GetNodeAtRow(0) has no row to select.
            if (this.Count == 0) return false;
            
            int initialIndex = 0;
            this.SelectAndCenterGame(this.GetNodeAtRow(initialIndex));
            await Task.Delay(50);

            _search.Search('M');
            await Task.Delay(50);
            
            // Expect to land on a game starting with 'M'
            var curr = GetNodeAtRow(SelectedRow);
            // The game that is selected after jumping to 'M' must have a name starting with M,
            // compared case-insensitively.
            bool success = curr.Name.StartsWith("M", StringComparison.OrdinalIgnoreCase);

            // Cleanup: Re-select first record to leave UI in clean state
            SelectAndCenterGame(GetNodeAtRow(initialIndex));
            return success;
        }
        
        // RESTORATION TEST: Selects a game, changes the filter, then checks the selection is restored.
        private async Task<bool> RunStateRestorationTest()
        {
            // Select a known entry.

            SelectAndCenterGame(GetGameByName("mslug"));
            await Task.Delay(100);

            var gameCheck = SelectedGame;

            if (gameCheck?.Name != "mslug")
            {
                Logger.WriteToLog($"[BVT] State Restoration Setup Failed: Could not select 'mslug'.");
                return false;
            }


            // Divert from the selected entry by filtering to working games only.

            Filter = "working only";

            // Each filter change is given 1.5 seconds to settle before the selection is checked.
            await Task.Delay(1500);

            // Clearing the filter must bring back the selection made before filtering.
            Filter = "";

            await Task.Delay(1500);

            // Check that the entry has been restored.

            return SelectedGame?.Name == "mslug";

        }

        private async Task<bool> RunFavoritesHomeEndTest()
        {
            // The two-step END/HOME behaviour is expected only when favorites are listed above the
            // games and at least one exists; otherwise a single key press must reach the edge.
            bool isFavorite = FavoritesMode == FavoritesMode.FavoritesAndGames && FavoritesCount > 0;
            
            // Setup: Select the first item.
            var targetIndex = 0;
            SelectAndCenterGame(GetNodeAtRow(targetIndex));
            await Task.Delay(100);
            
            // 1. Test END
            HandleEndKey();
            await Task.Delay(100);
            
            bool reachedEnd = true;
            if (isFavorite)
            {
                // First END must stop at the last Favorite
                bool stoppedAfterFav = SelectedRow == (FavoritesCount - 1);

                // Second END must reach the bottom of the list
                HandleEndKey();
                await Task.Delay(100);

                bool stoppedLastItem = SelectedRow == Count - 1;

                reachedEnd = stoppedAfterFav && stoppedLastItem;
            }
            else
            {
                reachedEnd = SelectedRow == Count - 1;
            }
            
            // The HOME half starts from an explicit selection of the last row, so its result does
            // not depend on where END finished.
            SelectAndCenterGame(GetNodeAtRow(Count - 1));
            await Task.Delay(100);
            HandleHomeKey();
            await Task.Delay(100);
            // 2. Test HOME
            bool reachedStart;
            if (isFavorite)
            {
                // With favorites shown first, the first HOME from the bottom must stop at the
                // first non-favorite row, which sits at index FavoritesCount; only a second HOME
                // reaches row 0.
                bool stoppedAfterFav = SelectedRow == FavoritesCount;
                
                HandleHomeKey();
                await Task.Delay(100);
                
                bool stoppedFirstItem = SelectedRow == 0;
                
                reachedStart = stoppedAfterFav && stoppedFirstItem;
            }
            else
            {
                reachedStart = SelectedRow == 0;
            }
            
            return reachedEnd && reachedStart;
        }
        
        private async Task<bool> RunScrollbarTest()
        {
            // Short lists count as a pass, since the thumb may not move measurably between row 0
            // and the middle.
            if (Count < 50) {  Logger.WriteToLog("[BVT] Scrollbar Test: List too short."); return true;}

            ScrollTo(0);
            UpdateScrollbarThumb();
            await Task.Delay(100);

            bool trackValid = _scrollbarRect.Height > 0 && _scrollbarRect.Width > 0;
            bool thumbValid = _scrollThumbRect.Height > 0 && _scrollThumbRect.Width > 0;
            // The thumb position is read back through reflection by field name, so renaming
            // _scrollThumbRect makes this test fail rather than fail to compile.
            FieldInfo fieldInfo = typeof(GameList).GetField("_scrollThumbRect", BindingFlags.NonPublic | BindingFlags.Instance);
            if (fieldInfo == null) { return false; }
            float startY = ((Drawing.RectangleF)fieldInfo.GetValue(this)).Y;

            ScrollTo(Count / 2);
            UpdateScrollbarThumb();
            await Task.Delay(100);

            float midY = ((Drawing.RectangleF)fieldInfo.GetValue(this)).Y;
            Logger.WriteToLog($"[BVT] Scrollbar: Y-Start={startY}, Y-Mid={midY}");

            // Scrolling from row 0 to half of Count must move the thumb down, so its Y has to
            // grow; an equal Y fails.
            return trackValid && thumbValid && midY > startY;        
        }
        
        // THEME TEST: Cycles forward AND backward through themes
        private async Task<bool> RunThemeAsyncTest()
        {
            // Forward
            foreach (var theme in SettingsManager.EnabledCycleThemeNames)
            {
                SettingsManager.gamelist_theme = theme;
                LoadSettings(true);
                ShowToast($"Testing Theme: {theme}");
                await Task.Delay(200);
                // The theme setting is read back after LoadSettings(true) to check that reloading
                // did not replace the chosen theme.
                if (SettingsManager.gamelist_theme != theme) return false;
            }

            // Backward
            foreach (string? theme in SettingsManager.EnabledCycleThemeNames.AsEnumerable().Reverse())
            {           
                SettingsManager.gamelist_theme = theme;
                LoadSettings(true);
                ShowToast($"Testing Theme: {theme}");
                await Task.Delay(200);
                if (SettingsManager.gamelist_theme != theme) return false;
            }

            return true;
        }

        // VIEW MODE CYCLE TEST: The selection must survive every view mode change
        private async Task<bool> RunViewCycleTest()
        {
            string targetGame = "sf2";
            // The second argument to GetGameByName is passed only here and not in the mslug
            // lookup.
            SelectAndCenterGame(GetGameByName(targetGame, true));
            await Task.Delay(100);

            if (SelectedGame?.Name != targetGame)
            {
                Logger.WriteToLog($"[BVT] View Cycle Setup Failed: Could not select '{targetGame}'.");
                return false;
            }

            // Five forward steps go through several view modes in turn; the selected game has to
            // stay the same after every step.
            for (int i = 0; i < 5; i++)
            {
                CycleViewMode(1);
                await Task.Delay(100);
                if (SelectedGame?.Name != targetGame) return false;
            }

            return true;
        }

        // GRID VIEW TEST: Switches to Grid Mode
        private async Task<bool> RunViewModeCycleTest()
        {	
            SettingsManager.GridViewMode = true;
            LoadSettings(true);
            InvalidateView();
            await Task.Delay(500);

            // Passes only if the reloaded settings leave the list in Grid Mode.
            return GridViewMode;
        }
    }

    public class RuntimeTestEngine
    {
        public static async Task<bool> RunValidationAsync(IV_Play.GameList gameList, BatchReport report)
        {
            try
            {
                return await gameList.RunRuntimeTests();
            }
            
            catch(Exception ex)
            {
                Logger.WriteToLog($"[BVT] exception: {ex.Message}");
                // Only an exception is recorded in the report here; a plain false result from the
                // tests is not.
                report.RecordPass(false); // Log failure
                return false;
            }
        }
    }

    /// <summary>
    /// Records the pass/fail outcome of each validation run.
    /// </summary>
    public class BatchReport
    {
        private readonly List<bool> _results = new List<bool>();

        public void RecordPass(bool passed) => _results.Add(passed);
    }
}
