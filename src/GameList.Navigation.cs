/*
 * Provides row navigation, scrolling, lookup and view switching for the game list, plus a nested
 * overlay form that closes on Escape. Rows number the favorites first and then the main list, and
 * every selection and scroll helper converts between that row index and a Game. Entering a
 * machine's software view or a family view pushes the current selection onto _viewStack and
 * rewrites _filter or the softlist state. ExitSoftlistView undoes the innermost of these layers
 * and rebuilds a key with BuildRestoreKey in the form GetGameByName parses, so the earlier
 * selection comes back. The file also holds static name, manufacturer, driver and keyword sets and
 * tag-matching helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using IV_Play.Classes;
using IV_Play.Data;
using IV_Play.Data.Models;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        /// <summary>
        /// Overlay form that closes itself when Escape is pressed anywhere in the application's
        /// message loop, not only while it has focus.
        /// </summary>
        private class ErrorOverlayForm : Form, IMessageFilter
        {
            private const int WM_KEYDOWN = 0x0100;

            /// <summary>
            /// The filter is registered at construction and stays registered until the form closes,
            /// so it sees key messages for all windows on this thread.
            /// </summary>
            public ErrorOverlayForm()
            {
                // This is the most robust way to get raw key presses globally for the app
                Application.AddMessageFilter(this);
            }

            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                // Unregistering here stops a closed form from staying in the application's filter
                // chain and reacting to later key presses.
                Application.RemoveMessageFilter(this);
                base.OnFormClosed(e);
            }

            /// <summary>
            /// Returning true consumes the Escape key-down, so other controls never receive it;
            /// every other message returns false and passes through unchanged.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == WM_KEYDOWN)
                {
                    if (m.WParam.ToInt32() == (int)Keys.Escape)
                    {
                        // Guards against closing a hidden or already disposed form that is still
                        // registered.
                        if (this.Visible && !this.IsDisposed)
                        {
                            this.Close();
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Rows run through the favorites first and then the main list. With 3 favorites, row 5
        /// maps to main list item 2; negative rows and rows past the end of both lists return null.
        /// </summary>
        internal Game GetNodeAtRow(int row)
        {
            if (row < 0) return null;

            if (row < _favoriteGameList.Count)
                return _favoriteGameList[row];

            int mainRow = row - _favoriteGameList.Count;

            if (mainRow >= _mainGameList.Count)
                return null;

            return _mainGameList[mainRow];
        }

        public void NavigateTo(int row)
        {
            if (this.Count == 0)
                return;

            // Clamps into the valid range, so with 10 rows a request for row 15 selects row 9 and
            // -3 selects row 0.
            row = Math.Max(0, Math.Min(this.Count - 1, row));
            // Returns without reassigning SelectedGame when the clamped row is already selected,
            // such as pressing Down on the last row.
            if (this.SelectedRow == row)
                return;

            this.SelectedGame = GetNodeAtRow(row);
        }

        public void NavigateDown(int rows)
        {
            // In grid view one step moves a whole grid row: with 4 columns, NavigateDown(1) from
            // row 2 goes to row 6.
            if (GridViewMode)
                NavigateTo(this.SelectedRow + _gridColumns * rows);
            else
                NavigateTo(this.SelectedRow + rows);
        }

        public void NavigateUp(int rows)
        {
            if (GridViewMode)
                NavigateTo(this.SelectedRow - _gridColumns * rows);
            else
                NavigateTo(this.SelectedRow - rows);
        }

        /// <summary>
        /// Scrolls only as far as needed to bring the row into view, aligning it to the top edge
        /// when it is above the view and to the bottom edge when it is below; rows already visible
        /// leave the scroll unchanged.
        /// </summary>
        private void ScrollTo(int row)
        {
            if (row < 0 || row >= this.Count) return;
            if (GridViewMode)
            {
                // A zero column count or row height would divide by zero below, so scrolling is
                // skipped until the layout has been measured.
                if (_gridColumns <= 0 || _gridScrollRowHeight <= 0) return;

                int requiredScrollRow = row / _gridColumns;
                int firstVisibleScrollRow = this.NextVisibleRow;
                // Only fully fitting rows count. With 100-pixel rows and a 350-pixel client area
                // visibleRows is 3, so item 17 in 4 columns (grid row 4) with grid row 0 at the
                // top scrolls to (4 - 3 + 1) * 100 = 200.
                int visibleRows = this.ClientRectangle.Height / this._gridScrollRowHeight;
                int lastVisibleScrollRow = firstVisibleScrollRow + visibleRows - 1;

                int _newScrollTo = this._scrollY;

                if (requiredScrollRow < firstVisibleScrollRow)
                    _newScrollTo = requiredScrollRow * this._gridScrollRowHeight;
                else if (requiredScrollRow > lastVisibleScrollRow)
                    _newScrollTo = (requiredScrollRow - visibleRows + 1) * this._gridScrollRowHeight;

                // ScrollBy takes a delta, so the target is turned into an offset from the current
                // _scrollY.
                if (this._scrollY != _newScrollTo)
                    this.ScrollBy(_newScrollTo - this._scrollY);
            }
            else
            {
                if (RowHeight <= 0) return;

                int firstVisibleRow = this.NextVisibleRow;
                int lastVisibleRow = firstVisibleRow + Rows - 1;

                int _newScrollTo = this._scrollY;
                if (row < firstVisibleRow)
                    _newScrollTo = row * RowHeight;
                else if (row > lastVisibleRow)
                    _newScrollTo = (row - Rows + 1) * RowHeight;


                if (this._scrollY != _newScrollTo)
                    this.ScrollBy(_newScrollTo - this._scrollY);
            }
        }
        /// <summary>
        /// Accepts three key forms: "main/name" matches a machine in the main list only,
        /// "system/software" matches software whose SystemName equals system, and a bare name
        /// matches only entries with no SystemName. Favorites are searched before the main list
        /// unless the main/ prefix turned that off.
        /// </summary>
        public Game GetGameByName(string name, bool searchFavorites = true)
        {
            if (string.IsNullOrEmpty(name)) return null;

            if (name.StartsWith("main/", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(5);
                searchFavorites = false;
            }

            Func<Game, bool> matchPredicate;

            if (name.Contains("/"))
            {
                var parts = name.Split('/');
                // A key with more than one slash, such as "a/b/c", matches nothing.
                if (parts.Length != 2) return null;

                string systemName = parts[0];
                string softwareName = parts[1];

                matchPredicate = g =>
                    !string.IsNullOrEmpty(g.SystemName) &&
                    g.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase) &&
                    g.Name.Equals(softwareName, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                matchPredicate = g =>
                    string.IsNullOrEmpty(g.SystemName) &&
                    g.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
            }

            if (searchFavorites)
                return _favoriteGameList.FirstOrDefault(matchPredicate) ?? _mainGameList.FirstOrDefault(matchPredicate);
            else
                return _mainGameList.FirstOrDefault(matchPredicate);
        }

        public void GoToLastGame()
        {
            // The saved key uses the same forms that BuildRestoreKey produces and GetGameByName
            // reads.
            string savedGame = SettingsManager.last_game;
            Game lastGame = null;
            string softwareFallback = null;

            // This prefix test is case-sensitive, while GetGameByName strips the prefix
            // case-insensitively.
            if(savedGame.StartsWith("main/"))
            {
                lastGame = GetGameByName(savedGame, searchFavorites: true);
            }
            else if (savedGame.Contains("/"))
            {
                lastGame = GetGameByName(savedGame, searchFavorites: true);
                // If the saved software is no longer listed, its system part is kept, so "nes/smb"
                // falls back to selecting the machine "nes".
                if (lastGame == null)
                    softwareFallback = savedGame.Split('/')[0];
            }
            else
            {
                lastGame = GetGameByName(savedGame, searchFavorites: true);
            }
            if (lastGame == null && !string.IsNullOrEmpty(softwareFallback))
            {
                string machineFallback = softwareFallback;
                lastGame = GetGameByName(machineFallback, searchFavorites: true);
            }

            // When neither the saved entry nor the fallback machine is found, the first game is
            // selected.
            this.SelectedGame = lastGame ?? this.FirstGame;
        }

        // Go deeper into a specific softlist family (triggered by double-click/enter on an item)
        public async Task EnterFamilyView(Game familyNode)
        {
            // Only family groups built from a softlist item can be opened.
            if (familyNode == null || !familyNode.IsFamilyGroup || familyNode.OriginalSoftlistItem == null)
                return;

            // The current selection is pushed so ExitSoftlistView can pop it and reselect it when
            // the family view is left.
            _viewStack.Push(SelectedGame);

            // These special_filter tokens are appended to any existing search text and later
            // removed by the regular expressions in ExitSoftlistView, which delete each token up
            // to the next space.
            string familyFilter = "special_filter:target_software=" + familyNode.FamilyKey;

            // The item's SystemName is preferred; SoftlistName is used only when there is no
            // original item.
            string sysName = familyNode.OriginalSoftlistItem?.SystemName ?? familyNode.SoftlistName;
            if (!string.IsNullOrEmpty(sysName))
                familyFilter += " special_filter:target_softlist=" + sysName;

            if (!string.IsNullOrEmpty(_filter))
                _filter = _filter + " " + familyFilter;
            else
                _filter = familyFilter;

            var (mainList, favList) = await GenerateFilteredListsAsync();
            ApplyFilterResults(mainList, favList);
        }

        // Go into a specific machine view
        public async Task EnterSoftlistView(Game system)
        {
            // Does nothing unless the machine is found by exact name and declares at least one
            // softlist.
            if (system == null) return;

            var machine = DatabaseManager.AllMachines.FirstOrDefault(m => m.Name == system.Name);
            if (machine == null || string.IsNullOrEmpty(machine.SoftlistNameDb)) return;

            _viewStack.Push(SelectedGame);

            // A filter already stored on the game is kept; the database value only fills an empty
            // one.
            if (string.IsNullOrEmpty(system.SoftlistFilter))
                system.SoftlistFilter = machine.SoftlistFilterDb;

            _currentSystemProvider = system;
            // Search text and region are reset, so a machine view always starts unfiltered.
            _filter = "";
            _currentMachineRegion = null;

            if (!string.IsNullOrEmpty(machine.Description))
            {
                // NTSC is checked first, so a description carrying both tags is treated as NTSC;
                // descriptions with neither leave the region null.
                if (machine.Description.Contains("(NTSC)", StringComparison.OrdinalIgnoreCase)) _currentMachineRegion = "NTSC";
                else if (machine.Description.Contains("(PAL)", StringComparison.OrdinalIgnoreCase)) _currentMachineRegion = "PAL";
            }

            LogDebug($"[EnterSoftlistView] Inferred Region for '{machine.Description}': {_currentMachineRegion}");

            // SoftlistNameDb holds pipe-separated names, so "nes|famicom_flop" gives a two-entry
            // set matched without regard to case.
            var compatibleSoftlists = new HashSet<string>(
                machine.SoftlistNameDb.Split('|'),
                StringComparer.OrdinalIgnoreCase
            );

            var softwareList = DatabaseManager.SoftlistIndex.Values
                .Where(item => compatibleSoftlists.Contains(item.SystemName))
                .ToList();

            LogDebug($"[EnterSoftlistView] Machine '{system.Name}' uses softlists: '{machine.SoftlistNameDb}'. Found {softwareList.Count} matching software items.");

            var (mainList, favList) = await GenerateFilteredListsAsync(softwareList: softwareList);
            ApplyFilterResults(mainList, favList);
        }

        /// <summary>
        /// Produces the key GetGameByName expects for restoring a selection: "system/name" for
        /// software, the bare name for a machine taken from the favorites, and "main/name" for a
        /// machine from the main list so the lookup skips favorites.
        /// </summary>
        private string BuildRestoreKey(Game g)
        {
            if (g == null) return null;
            // Re-construct the exact path for games
            if (!string.IsNullOrEmpty(g.SystemName))
                return g.SystemName + "/" + g.Name;
            // Handle machine vs main list
            if (g.IsFavoriteList)
            {
                // Machine favorites have no slash (we stripped "main/")
                // Software favorites have no slash? No, they would have "system/"
                // So if it's a favorite list item with no system, it must be a Machine.
                return g.Name;
            }
            else
            {
                return "main/" + g.Name;
            }
        }

        // --- EXIT LOGIC ---
        public async Task ExitSoftlistView()
        {
            // CASE 1: Exiting a Family View
            if (!string.IsNullOrEmpty(_filter) && _filter.Contains("special_filter:target_software="))
            {
                // Each pattern removes one token together with at most one whitespace character
                // before it, and Trim clears what remains at the ends.
                string cleanedFilter = Regex.Replace(_filter, @"\s?special_filter:target_software=[^ ]+", "").Trim();
                cleanedFilter = Regex.Replace(cleanedFilter, @"\s?special_filter:target_softlist=[^ ]+", "").Trim();

                if (string.IsNullOrWhiteSpace(cleanedFilter))
                    cleanedFilter = "";

                _filter = cleanedFilter;
                string restoreKey = null;

                // With nothing on the stack the list is still refiltered, just with no selection
                // to restore.
                if (_viewStack.Count > 0)
                {
                    Game fakeParent = _viewStack.Pop();
                    restoreKey = BuildRestoreKey(fakeParent);
                }

                await FilterGamesAsync(restoreKey, false);
                return;
            }

            // CASE 2: Exiting a Machine View
            if (IsInSoftlistView)
            {
                // With an empty stack the machine view is left unchanged and the method returns
                // without doing anything.
                if (_viewStack.Count > 0)
                {
                    // Pop the Machine (Game Object) we left
                    Game lastSystem = _viewStack.Pop();

                    // Clear State
                    _currentSystemProvider = null;
                    // All softlist-specific state is cleared before regenerating, so the rebuilt
                    // lists come from the main machine data again.
                    _currentMachineRegion = null;
                    _originalSoftwareList.Clear();
                    _softlistLetterGames.Clear();
                    _favoritesLetterGames.Clear();
                    _filter = "";

                    var (mainList, favList) = await GenerateFilteredListsAsync(gameToRestore: lastSystem);

                    string restoreKey = BuildRestoreKey(lastSystem);

                    ApplyFilterResults(mainList, favList, restoreKey);
                }
                return;
            }

            // CASE 3: Clear Search / Reset
            if (!string.IsNullOrEmpty(_filter))
            {
                // Only runs when neither special view was active; an already empty filter means
                // there is nothing to reset.
                _filter = "";
                await FilterGamesAsync(null, false);
            }
        }
        public void SelectAndCenterGame(Game game)
        {
            if (game == null) return;

            // Check if the game we want to center is already the selected game.
            if (this.SelectedGame == game)
            {
                // If it's already selected, it won't regenerate the letter list via OnSelectedGameChanged.
                // Therefore, we MUST explicitly tell the control to center it now.
                this.CenterViewOnGame(game);
            }
            else
            {
                // If it's a different game, set this flag and change the selection.
                // This will trigger OnSelectedGameChanged, which will then see the flag and perform the centering.
                _centerNextSelection = true;
                this.SelectedGame = game;
            }
        }
        /// <summary>
        /// Selects the game by its Index and scrolls so that its row sits in the middle of the
        /// client area.
        /// </summary>
        private void CenterViewOnGame(Game gameToCenter)
        {
            LogDebug($"CenterViewOnGame() called for game: {gameToCenter?.Name ?? "null"} at Index: {gameToCenter?.Index ?? -1}");
            if (gameToCenter == null) return;

            int row = gameToCenter.Index;
            if (row == -1)
            {
                // An Index of -1 means the game has no row in the current lists, so the view is
                // only repainted.
                this.InvalidateView(); // Failsafe: If something went wrong, just refresh.
                return;
            }

            this.SelectedRow = row;

            // Writes the backing field directly instead of going through SelectedGame.
            this._selectedGame = GetNodeAtRow(row);

            // Calculate the scroll target to center this row
            int clientHeight = base.ClientRectangle.Height;
            int _newScrollTo = 0;
            if (GridViewMode)
            {
                if (_gridColumns <= 0 || _gridScrollRowHeight <= 0) return;
                int scrollRow = row / _gridColumns;
                // With 100-pixel grid rows, a 400-pixel client area and item 9 in 4 columns, grid
                // row 2 gives 200 - 200 + 50 = 50.
                int gridCenter = scrollRow * _gridScrollRowHeight - (clientHeight / 2) + (_gridScrollRowHeight / 2);

                _newScrollTo = gridCenter;
            }
            else
            {
                if (this.RowHeight <= 0) return;
                // With 20-pixel rows, a 400-pixel client area and row 50 this gives 1000 - 200 +
                // 10 = 810; rows near the top give a negative target that is passed on as it is.
                int rowCenter = (row * RowHeight) - (clientHeight / 2) + (RowHeight / 2);

                _newScrollTo = rowCenter;
            }
            // Resetting _scrollY to 0 makes the following relative ScrollBy land on the absolute
            // target.
            this._scrollY = 0;
            this.ScrollBy(_newScrollTo);
        }

        /// <summary>
        /// Searches circularly from the selected row, or from the next one when findNext is set,
        /// for the first title starting with searchText, and returns that game's Index rather than
        /// its list position; -1 means no match or an empty list.
        /// </summary>
        public int FindGameIndex(string searchText, bool findNext)
        {
            LogDebug($"[FindGameIndex] Search for '{searchText}', findNext={findNext}, current row={this.SelectedRow}");
            if (string.IsNullOrEmpty(searchText) || this.Count == 0)
                return -1;

            Func<Game, bool> searchPredicate = g =>
                NormalizeTitle(g.Description).StartsWith(searchText, StringComparison.CurrentCultureIgnoreCase);

            var fullGameList = _favoriteGameList.Concat(_mainGameList).ToList();
            int currentRow = findNext ? this.SelectedRow + 1 : this.SelectedRow;
            // A start past the end wraps to 0. With 5 rows, row 3 selected and findNext set, rows
            // 4 then 0 through 3 are checked.
            if (currentRow >= fullGameList.Count || currentRow < 0)
                currentRow = 0;

            for (int i = currentRow; i < fullGameList.Count; i++)
            {
                if (searchPredicate(fullGameList[i]))
                {
                    return fullGameList[i].Index;
                }
            }

            for (int i = 0; i < currentRow; i++)
            {
                if (searchPredicate(fullGameList[i]))
                {
                    return fullGameList[i].Index;
                }
            }

            LogDebug($"[FindGameIndex] No match found for '{searchText}'.");
            return -1;
        }

        /// <summary>
        /// Matches r only as the first entry of a bracketed tag: "(USA, Europe)" matches USA, while
        /// "(Europe, USA)" does not.
        /// </summary>
        internal static bool HasRegionTag(string t, string r)
        {
            return t.IndexOf("(" + r + ")", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   t.IndexOf("(" + r + ",", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   t.IndexOf("(" + r + " ", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #region Preferred / Filtering Helpers

        // --- ARCADE GAME INCLUSION LIST (Whitelist) ---
        private static readonly HashSet<string> IncludedArcadeGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "rotr", "brkball"
        };

        /// <summary>
        /// The empty sets match nothing until entries are added.
        /// </summary>
        private static readonly HashSet<string> IncludedArcadeManufacturers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { };

        private static readonly HashSet<string> IncludedArcadeDrivers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { };

        /// <summary>
        /// The tuple sets use default tuple equality, so unlike the string sets their matches are
        /// case-sensitive.
        /// </summary>
        private static readonly HashSet<(string Manufacturer, string Driver)> IncludedArcadeCombos = new HashSet<(string, string)> { };

        private static readonly HashSet<string> IncludedDescriptionKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Trivial Pursuit"
        };

        // --- ARCADE GAME EXCLUSION LIST (Blacklist) ---
        private static readonly HashSet<string> ExcludedArcadeGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "cocean1a", "cocean6b", "jankenmn", "runpuppy", "meosism", "akamaru", "skattv", "vliner",
            "unkpacgc", "unkpacga", "koikois", "koikois2", "koikoip2", "7ordi", "quickjac", "abcheck",
            "bigbucks"
        };

        /// <summary>
        /// Manufacturer entries are compared to whole strings without regard to case.
        /// </summary>
        private static readonly HashSet<string> ExcludedArcadeManufacturers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "barcrest", "jpm", "bellfruit", "mazooma", "BFM", "ELAM", "maygay", "ace",
            "SMS Manufacturing Corp.", "electrocoin", "aristocrat", "merit", "igt",
            "nova games", "unidesa", "TAB Austria", "New Image Technologies"
        };

        /// <summary>
        /// Driver entries include a folder path as well as a file name.
        /// </summary>
        private static readonly HashSet<string> ExcludedArcadeDrivers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "barcrest", "gei.cpp", "konami/konmedal.cpp", "konami/konmedal68k.cpp", "sigma/sigmab98.cpp",
            "sega/segasp.cpp", "midway/tmaster.cpp", "misc/magicfly.cpp", "gametron/gatron.cpp"
        };

        private static readonly HashSet<(string Manufacturer, string Driver)> ExcludedArcadeCombos = new HashSet<(string, string)> {
        };

        private static readonly HashSet<string> ExcludedDescriptionKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "quiz", "poker", "trivia", "mahjong", "gambling", "fuda", "awase"
        };
        #endregion

        #region Software Loading and Filtering

        /// <summary>
        /// Matches any of the phrases as whole words in any case; the two-word forms need exactly
        /// one space between the words.
        /// </summary>
        private static readonly Regex SuppressFavoritesRegex = new Regex(
            @"\b(nofavoriteslist|no favoriteslist|noflist|nofavorites|no favorites)\b",
            RegexOptions.IgnoreCase
        );

        /// <summary>
        /// Uses the same first-entry rule as HasRegionTag.
        /// </summary>
        internal static bool HasLanguageTag(string t, string r)
        {
            return t.IndexOf("(" + r + ")", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   t.IndexOf("(" + r + ",", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   t.IndexOf("(" + r + " ", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        #endregion

        // --- FILTERING LOGIC ---

        private static readonly Regex _doubleAndRegex = new Regex(@"\s+AND\s+AND\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Uses the same first-entry rule as HasRegionTag.
        /// </summary>
        internal static bool HasTitleTag(string t, string r)
        {
            return t.IndexOf("(" + r + ")", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   t.IndexOf("(" + r + ",", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   t.IndexOf("(" + r + " ", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Both comparisons read _currentSystemProvider, which EnterSoftlistView sets and
        /// ExitSoftlistView clears, so they can only be used while a machine view is open; the
        /// first compares exactly and the second ignores case.
        /// </summary>
        private bool IsCurrentSystem(Machine m) { return m.Name == _currentSystemProvider.Name; }
        private bool IsCurrentSystemIgnoreCase(Machine m) { return m.Name.Equals(_currentSystemProvider.Name, StringComparison.OrdinalIgnoreCase); }
    }
}
