/*
 * Handles mouse and keyboard input for the game list control: scrollbar dragging and paging,
 * clicks that select rows or grid cells, and clicks that cycle the view mode, the art type or the
 * DAT overlay. Each mouse handler first divides the pointer position by the DPI scale, because the
 * scrollbar and art rectangles are kept in unscaled units. The file also holds the softlist
 * helpers for sorting, grouping and weighting clones by title, letter-jump navigation across the
 * favorites and main sections, and helpers that pull special_filter tokens out of the filter text.
 * Dragging sets _isDraggingThumb and captures the mouse in OnMouseDown, moves the thumb in
 * OnMouseMove, and releases both in OnMouseUp.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IV_Play.Classes;

using System.Windows.Forms.VisualStyles;
using IV_Play.Data.Models;
using IV_Play.Data;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        /// <summary>
        /// Returning true makes WinForms deliver the key to the control's key handlers instead of
        /// treating it as a dialog or navigation key. Escape is claimed only while there is
        /// something to dismiss, and Tab only while the DAT overlay is open, so otherwise both keep
        /// their usual form behaviour.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            // Strips the modifier bits so the arrow and paging tests match with or without Shift,
            // Ctrl or Alt.
            Keys keyOnly = keyData & Keys.KeyCode;
            if (keyOnly == Keys.PageDown || keyOnly == Keys.PageUp || 
                keyOnly == Keys.Home || keyOnly == Keys.End ||
                keyOnly == Keys.Left || keyOnly == Keys.Right || 
                keyOnly == Keys.Up || keyOnly == Keys.Down)
            {
                return true;
            }

            // Peek shortcuts are compared with their modifiers included, so the whole keyData is
            // used here.
            if (ShortcutManager.DatPeekKeys.Contains(keyData))
            {
                return true;
            }

            if ((keyData & Keys.KeyCode) == Keys.Escape)
            {
                return IsTextViewFocused() || _isDatOverlayActive || _search.IsActive;
            }

            if ((keyData & Keys.KeyCode) == Keys.Tab)
            {
                return _isDatOverlayActive;
            }

            // Alt+Left is claimed only when it is a configured exit shortcut and there is a
            // softlist view, filter or overlay to leave.
            if ((keyData & Keys.Alt) == Keys.Alt && (keyData & Keys.KeyCode) == Keys.Left)
            {
                bool isExitKey = ShortcutManager.ExitSoftlistOrFilterKeys.Contains(keyData);
                bool hasContext = IsInSoftlistView || !string.IsNullOrEmpty(Filter) || _isDatOverlayActive;
                return isExitKey && hasContext;
            }

            return base.IsInputKey(keyData);
        }
        
        /// <summary>
        /// Clears the focus flag and repaints, after logging which control took focus.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            string activeCtrlName = "N/A";
            if (TopLevelControl is Form f && f.ActiveControl != null)
            {
                activeCtrlName = f.ActiveControl.Name;
            }
            
            LogDebug("Gamelist lost focus. Active control in form is now: " + activeCtrlName);
            _hasGamelistFocus = false;
            InvalidateView();
            base.OnLostFocus(e);
        }
        
        protected override void OnGotFocus(EventArgs e)
        {
            LogDebug("Gamelist got focus.");
            _hasGamelistFocus = true;
            InvalidateView();
            base.OnGotFocus(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            LogDebug($"OnMouseDoubleClick fired with button: {e.Button}.");

            float scale = GetDpiScale();
            PointF physicalPt = new PointF(e.Location.X / scale, e.Location.Y / scale);
            // When the content is taller than the client area the scrollbar is shown, so a
            // double-click on it scrolls instead of launching.
            if (_contentHeight > ClientSize.Height && _scrollbarRect.Contains(physicalPt)) return;
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left)
            {
                // Launches _multiLaunchCount instances, then resets the count to 1 so the next
                // double-click launches a single copy.
                StartGame(_multiLaunchCount);
                _multiLaunchCount = 1;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            LogDebug($"OnMouseDown fired at {e.Location}");

            float scale = GetDpiScale();
            PointF physicalPt = new PointF(e.Location.X / scale, e.Location.Y / scale);

            if (_contentHeight > ClientSize.Height)
            {
                // The thumb rectangle is refreshed before hit-testing so it matches the current
                // scroll position.
                UpdateScrollbarThumb();
                if (_scrollbarRect.Contains(physicalPt))
                {
                    if (_scrollThumbRect.Contains(physicalPt))
                    {
                        _isDraggingThumb = true;
                        // Stores where inside the thumb the press landed, so dragging keeps that
                        // same point under the pointer.
                        _dragStartOffsetY = physicalPt.Y - _scrollThumbRect.Y;
                        Capture = true;
                        InvalidateView();
                        LogDebug("Scrollbar drag started.");
                        return;
                    }
                    else
                    {
                        // A track click pages by one screen. In grid mode that is the visible
                        // height divided by the grid row height: 600 / 150 gives 4 rows. A
                        // negative count moves up.
                        int pageSize = GridViewMode ? (ClientRectangle.Height / _gridScrollRowHeight) : Rows;
                        int pageDir = (physicalPt.Y < _scrollThumbRect.Y) ? -pageSize : pageSize;
                        NavigateDown(pageDir);
                        LogDebug($"Scrollbar track click: Scrolling {pageDir} pages.");
                        return;
                    }
                }
            }

            // If the DAT overlay is open, intercept left/right clicks to control the panel instead of the gamelist
            if (_isDatOverlayActive)
            {
                if (e.Button == MouseButtons.Left)
                {
                    // A left click outside the info panel closes the overlay, and a click inside
                    // it moves to the next panel.
                    if (!_infoPanel.Bounds.Contains(e.Location))
                    {
                        ToggleDatOverlay();
                    }
                    else
                    {
                        CycleDatOverlay(forward: true);
                    }
                }
                else if (e.Button == MouseButtons.Right)
                {
                    CycleDatOverlaySize(forward: true);
                }
                
                // The click is the overlay's alone: it does not reach the view cycling and row
                // selection below.
                Focus();
                return;
            }

            try
            {
                // Suppression is lifted in the finally block, so it is undone on the early returns
                // below as well. Those returns also skip base.OnMouseDown.
                SuppressTextViewFocus(true);

                if (IsTextViewFocused())
                {
                    DeactivateTextView();
                }
                else
                {
                    // Dismiss any lingering overlays so the Gamelist can regain focus
                    if (TopLevelControl is MainForm mf) mf.DismissAllOverlays();
                    Focus();
                }

                if (e.Button == MouseButtons.Right)
                {
                    LogDebug("Right-click detected anywhere. Cycling View Mode.");
                    // A right-click cycles the view mode wherever it lands and does not change the
                    // selection.
                    CycleViewMode(1);
                    return;
                }

                if (e.Button == MouseButtons.Left && ArtType != 0 && _imageArea.Contains(physicalPt))
                {
                    LogDebug("Left-click in art area. Toggling Art Type.");
                    var newType = this.ArtType;

                    // Advances ArtType with wrap-around and stops at the first non-zero entry
                    // whose path does not end in .dat or .xml. Index 0 is passed over without
                    // stopping. With 4 paths and type 3, it tries 0, then 1, and stops at 1 if
                    // that path is a plain folder. If every non-zero path is a DAT or XML file,
                    // the loop runs Count times and comes back to the starting type.
                    for (var i = 0; i < SettingsManager.ArtPaths.Count; i++)
                    {
                        newType = (newType + 1) % SettingsManager.ArtPaths.Count;
                        if (newType != 0)
                        {
                            var path = SettingsManager.ArtPaths.ElementAtOrDefault(newType);
                            if (path == null || !Regex.IsMatch(path, @"\.(dat|xml)$", RegexOptions.IgnoreCase)) break;
                        }
                    }

                    this.ArtType = newType;
                    SettingsManager.art_type = this.ArtType;
                    UpdateCurrentArtAsync();
                }
                else if (GridViewMode)
                {
                    // A zero cell size would cause division by zero, so the click is ignored until
                    // the grid has been laid out.
                    if (_gridCellWidth <= 0 || _gridScrollRowHeight <= 0) return;
                    
                    // Maps the click to a flat index in row-major order. With cells 200 wide and
                    // 150 high, 4 columns and _scrollY 300, a click at (450, 100) gives column 2,
                    // row 2 and index 10.
                    int col = e.X / _gridCellWidth;
                    int row = (e.Y + _scrollY) / _gridScrollRowHeight;
                    int index = row * _gridColumns + col;
                    
                    if (index >= 0 && index < Count)
                    {
                        SelectedGame = GetNodeAtRow(index);
                    }
                }
                else
                {
                    // Adds the scroll offset to turn the click into a content row. Y 45, _scrollY
                    // 200 and RowHeight 20 give row 12. Rows at or past Count are ignored.
                    int rowIndex = (int)Math.Floor((double)(e.Y + _scrollY) / RowHeight);
                    if (rowIndex >= 0 && rowIndex < Count)
                    {
                        SelectedGame = GetNodeAtRow(rowIndex);
                    }
                }
            }
            finally
            {
                SuppressTextViewFocus(false);
            }

            base.OnMouseDown(e);
        }
        
        protected override void OnMouseMove(MouseEventArgs e)
        {
            float scale = GetDpiScale();
            PointF physicalPt = new PointF(e.Location.X / scale, e.Location.Y / scale);

            // Turns the thumb position into a scroll offset. With track Y 10, height 200 and thumb
            // 50, the free travel is 150. A pointer at Y 100 with drag offset 15 puts the thumb at
            // 85, which is 75 into the track, or 50%. Content 3000 high in a 600 client then
            // scrolls to 1200.
            if (_isDraggingThumb)
            {
                float trackY = _scrollbarRect.Y;
                float trackH = _scrollbarRect.Height;
                float thumbH = _scrollThumbRect.Height;
                
                float desiredThumbY = physicalPt.Y - _dragStartOffsetY;
                float availableTrack = trackH - thumbH;
                // The thumb is clamped inside the track, and a thumb that fills the whole track
                // gives 0%.
                float relativeThumbY = (availableTrack <= 0 ? trackY : Math.Clamp(desiredThumbY, trackY, trackY + availableTrack)) - trackY;
                
                float scrollPercent = availableTrack > 0 ? (relativeThumbY / availableTrack) : 0;
                int maxScroll = Math.Max(0, _contentHeight - ClientSize.Height);
                int newScrollY = (int)(scrollPercent * maxScroll);
                
                UpdateScrollbarThumb();
                // ScrollBy takes a delta, so the target offset is converted relative to the
                // current _scrollY.
                ScrollBy(newScrollY - _scrollY);
            }

            // During a drag the base handler is skipped, so MouseMove subscribers see no events
            // until the drag ends.
            if (!_isDraggingThumb)
            {
                base.OnMouseMove(e);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_isDraggingThumb)
            {
                _isDraggingThumb = false;
                // Releases the capture taken when the drag started, so mouse events go back to
                // whatever control is under the pointer.
                Capture = false;
                InvalidateView();
                LogDebug("Scrollbar drag ended.");
            }
            base.OnMouseUp(e);
        }

        [Browsable(false)]
        public Game FirstGame => GetNodeAtRow(0);

        [Browsable(false)]
        public Game NextVisibleGame => GetNodeAtRow(NextVisibleRow);

        [Browsable(false)]
        public int NextVisibleRow => (GridViewMode ? _gridScrollRowHeight : RowHeight) > 0 ? (_scrollY / (GridViewMode ? _gridScrollRowHeight : RowHeight)) : 0;

        /// <summary>
        /// Cuts the title at the first parenthesis, so "Pac-Man (World)" becomes "Pac-Man". A title
        /// that starts with "(" is returned whole, because only a position above 0 counts.
        /// </summary>
        static string GetBaseTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return "";
            int bracket = title.IndexOf('(');
            if (bracket > 0) return title.Substring(0, bracket).Trim();
            return title;
        }

        /// <summary>
        /// Finds the parent title to group a clone under by looking up SystemName + "/" + CloneOf
        /// in the softlist index. If the item, clone link or index entry is missing, it falls back
        /// through Title, Description and Name.
        /// </summary>
        private string GetSoftlistParentTitle(Game g)
        {
            var item = g.OriginalSoftlistItem;
            if (item == null) return NormalizeTitle(g.Description ?? g.Name);
            if (string.IsNullOrEmpty(item.CloneOf)) return NormalizeTitle(item.Title ?? g.Description ?? g.Name);
            
            string parentKey = item.SystemName + "/" + item.CloneOf;
            if (DatabaseManager.SoftlistIndex.TryGetValue(parentKey, out var parent))
                return NormalizeTitle(parent.Title ?? g.Description ?? g.Name);
                
            return NormalizeTitle(item.Title ?? g.Description ?? g.Name);
        }

        private bool IsSoftlistGame(Game g) => g != null && !string.IsNullOrEmpty(g.SystemName);

        /// <summary>
        /// Sorts null first. If either game is not a softlist entry, it compares descriptions only.
        /// Otherwise it orders by parent group title, then puts the parent ahead of its clones,
        /// then orders by full title, all case-insensitive in the current culture.
        /// </summary>
        private int CompareSoftlistNatural(Game x, Game y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            bool xIsSoft = IsSoftlistGame(x);
            bool yIsSoft = IsSoftlistGame(y);

            if (!xIsSoft || !yIsSoft)
                return string.Compare(NormalizeTitle(x.Description), NormalizeTitle(y.Description), StringComparison.CurrentCultureIgnoreCase);

            var xItem = x.OriginalSoftlistItem;
            var yItem = y.OriginalSoftlistItem;

            // An entry with no softlist item counts as a parent.
            bool xIsParent = xItem == null || string.IsNullOrEmpty(xItem.CloneOf);
            bool yIsParent = yItem == null || string.IsNullOrEmpty(yItem.CloneOf);

            string xGroupTitle = GetSoftlistParentTitle(x);
            string yGroupTitle = GetSoftlistParentTitle(y);

            int groupTitleCmp = string.Compare(xGroupTitle, yGroupTitle, StringComparison.CurrentCultureIgnoreCase);
            if (groupTitleCmp != 0) return groupTitleCmp;

            // Same group! Parent first
            if (xIsParent != yIsParent)
            {
                return xIsParent ? -1 : 1;
            }

            // Both parents or both clones in the same group
            string xFullTitle = NormalizeTitle(x.Description ?? x.Name);
            string yFullTitle = NormalizeTitle(y.Description ?? y.Name);
            return string.Compare(xFullTitle, yFullTitle, StringComparison.CurrentCultureIgnoreCase);
        }
        /// <summary>
        /// Groups parents under their own name and clones under the name they are cloned from.
        /// </summary>
        private static string NormalizeSoftlistGroupKey(IV_Play.Data.Models.SoftlistIndexItem item)
        {
            if (string.IsNullOrEmpty(item.CloneOf)) return item.Name;
            return item.CloneOf;
        }
        /// <summary>
        /// Gives 0 for parents and 1 to 7 for clones, and the first matching test decides. A clone
        /// titled "... (usa)" gets 1, one with "(europe" gets 2, and a clone that matches no test
        /// gets 7. Region tests read the lowercase title, while the rev/alt/set tests and the "h"
        /// test read the lowercase item name.
        /// </summary>
        private static int GetSoftlistSortWeight(IV_Play.Data.Models.SoftlistIndexItem item)
        {
            if (string.IsNullOrEmpty(item.CloneOf)) return 0;
            string cloneLower = item.Name.ToLowerInvariant();
            string titleLower = item.Title_lower ?? "";
            
            // Tier 2: Dumps with high-priority clone tags (World, USA, NTSC, Japan)
            if (titleLower.Contains("(world") || titleLower.Contains("(usa") || titleLower.Contains("(ntsc") || titleLower.Contains("(japan"))
                return 1;
                
            // Tier 3: Dumps with secondary clone tags (Europe, PAL)
            if (titleLower.Contains("(europe") || titleLower.Contains("(pal"))
                return 2;
                
            // Tier 4: Other version, revisions, and sets
            if (cloneLower.Contains("rev") || cloneLower.Contains("alt") || cloneLower.Contains("set"))
                return 3;
                
            // Tier 5: Classics collections
            if (titleLower.Contains("classics") || titleLower.Contains("collection"))
                return 4;
                
            // Tier 6: Hacks, Pirates, Unlicensed
            if (cloneLower.Contains("h") || titleLower.Contains("pirate") || titleLower.Contains("hack"))
                return 5;
                
            // Tier 7: Exclusions like e-Reader, GameCube
            if (titleLower.Contains("e-reader") || titleLower.Contains("gamecube") || titleLower.Contains("animal crossing"))
                return 6;
                
            return 7;
        }

        /// <summary>
        /// Treats a filter that mentions "nes" but not "dendy" as excluding items whose system is
        /// "dendy" or starts with "dendy_". So the filter "nes" rejects a dendy item, while "nes
        /// dendy" keeps it.
        /// </summary>
        private bool IsStrictScopeMismatch(IV_Play.Data.Models.SoftlistIndexItem item, string filter)
        {
            if (string.IsNullOrEmpty(filter)) return false;
            string f = filter.ToLowerInvariant();

            bool isNesOnly = f.Contains("nes") && !f.Contains("dendy");
            if (isNesOnly)
            {
                if (string.Equals(item.SystemName, "dendy", StringComparison.OrdinalIgnoreCase) || 
                    item.SystemName.StartsWith("dendy_", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies only when favorites and main games are shown together, with favorites in rows 0
        /// to favCount-1. With 3 favorites, Down on row 2 jumps to the first main game and Up on
        /// row 3 jumps to the last favorite. Returns true when it moved the selection.
        /// </summary>
        private bool HandleFavoritesBoundary(Keys key)
        {
            if (FavoritesMode == FavoritesMode.Favorites || FavoritesMode == FavoritesMode.Games) return false;
            
            int favCount = _favoriteGameList.Count;
            if (favCount == 0) return false;

            // Transition from Favorites to Main
            if (key == Keys.Down && SelectedRow == favCount - 1 && _mainGameList.Any())
            {
                SelectAndCenterGame(_mainGameList.First());
                return true;
            }
            // Transition from Main to Favorites
            else if (key == Keys.Up && SelectedRow == favCount && _favoriteGameList.Any())
            {
                SelectAndCenterGame(_favoriteGameList.Last());
                return true;
            }

            return false;
        }


        /// <summary>
        /// Boundary crossings between favorites and main games are handled first. After that, the
        /// letter list for the section holding the selection is used, and the other section's list
        /// is the fallback.
        /// </summary>
        public void NavigateByLetter(bool forward)
        {
            if (Count == 0) return;
            if (forward && HandleFavoritesBoundary(Keys.Down)) return;
            if (!forward && HandleFavoritesBoundary(Keys.Up)) return;

            if (IsInSoftlistView)
            {
                int favCount = _favoriteGameList.Count;
                bool isFavRow = SelectedRow < favCount;

                var primaryLetterList = isFavRow ? _favoritesLetterGames : _softlistLetterGames;
                var secondaryLetterList = isFavRow ? _softlistLetterGames : _favoritesLetterGames;

                if (!primaryLetterList.Any() && !secondaryLetterList.Any()) return;

                if (!primaryLetterList.Any())
                {
                    if (secondaryLetterList.Any())
                    {
                        int targetIdx = forward ? secondaryLetterList.First().Index : secondaryLetterList.Last().Index;
                        SelectAndCenterGame(GetNodeAtRow(targetIdx));
                    }
                    return;
                }

                Game startG = null;
                // Finds the last entry at or above the selection. With entries at rows [0, 12, 30]
                // and SelectedRow 15, this is row 12, so forward goes to 30 and backward goes to
                // 0.
                for (int i = primaryLetterList.Count - 1; i >= 0; i--)
                {
                    if (primaryLetterList[i].Index <= SelectedRow)
                    {
                        startG = primaryLetterList[i];
                        break;
                    }
                }
                // If the selection is above every entry, the first entry is used, so backward then
                // falls through to the other list.
                if (startG == null && primaryLetterList.Any()) startG = primaryLetterList[0];

                if (startG != null)
                {
                    int startIndex = primaryLetterList.IndexOf(startG);
                    int targetIndex = startIndex + (forward ? 1 : -1);
                    // Moving past either end jumps to the start or end of the other section's
                    // list. If that list is empty, it wraps within the same list.
                    if (targetIndex >= 0 && targetIndex < primaryLetterList.Count)
                    {
                        SelectAndCenterGame(primaryLetterList[targetIndex]);
                    }
                    else if (secondaryLetterList.Any())
                    {
                        SelectAndCenterGame(forward ? secondaryLetterList.First() : secondaryLetterList.Last());
                    }
                    else
                    {
                        SelectAndCenterGame(forward ? primaryLetterList.First() : primaryLetterList.Last());
                    }
                }
                else if (secondaryLetterList.Any())
                {
                    SelectAndCenterGame(forward ? secondaryLetterList.First() : secondaryLetterList.Last());
                }
                return;
            }

            // Legacy Non-Softlist Logic
            int legacyFavCount = _favoriteGameList.Count;
            bool legacyIsFavRow = SelectedRow < legacyFavCount;

            var legacyPrimaryList = legacyIsFavRow ? _favoritesLetterGames : _mainLetterGames;
            var legacySecondaryList = legacyIsFavRow ? _mainLetterGames : _favoritesLetterGames;

            if (!legacyPrimaryList.Any() && !legacySecondaryList.Any()) return;

            if (!legacyPrimaryList.Any())
            {
                if (legacySecondaryList.Any())
                {
                    int targetIdx = forward ? legacySecondaryList.First().Index : legacySecondaryList.Last().Index;
                    SelectAndCenterGame(GetNodeAtRow(targetIdx));
                }
                return;
            }

            Game legacyStartG = null;
            for (int i = legacyPrimaryList.Count - 1; i >= 0; i--)
            {
                if (legacyPrimaryList[i].Index <= SelectedRow)
                {
                    legacyStartG = legacyPrimaryList[i];
                    break;
                }
            }
            if (legacyStartG == null && legacyPrimaryList.Any()) legacyStartG = legacyPrimaryList[0];

            if (legacyStartG != null)
            {
                int startIndex = legacyPrimaryList.IndexOf(legacyStartG);
                int targetIndex = startIndex + (forward ? 1 : -1);
                if (targetIndex >= 0 && targetIndex < legacyPrimaryList.Count)
                {
                    SelectAndCenterGame(legacyPrimaryList[targetIndex]);
                }
                else if (legacySecondaryList.Any())
                {
                    SelectAndCenterGame(forward ? legacySecondaryList.First() : legacySecondaryList.Last());
                }
                else
                {
                    SelectAndCenterGame(forward ? legacyPrimaryList.First() : legacyPrimaryList.Last());
                }
            }
            else if (legacySecondaryList.Any())
            {
                SelectAndCenterGame(forward ? legacySecondaryList.First() : legacySecondaryList.Last());
            }
        }

        /// <summary>
        /// Removes a token from the filter text, then tidies the AND joins left around it. Matches
        /// of _doubleAndRegex become one " AND ", then a dangling AND at either end is cut. A
        /// filter left holding only "AND" becomes empty.
        /// </summary>
        private string CleanFilterString(string filter, string toRemove)
        {
            if (string.IsNullOrEmpty(filter)) return filter;

            string newFilter = filter.Replace(toRemove, "");
            newFilter = _doubleAndRegex.Replace(newFilter, " AND ");

            newFilter = newFilter.Trim();
            if (newFilter.StartsWith("AND ", StringComparison.OrdinalIgnoreCase)) newFilter = newFilter.Substring(4).TrimStart();
            if (newFilter.EndsWith(" AND", StringComparison.OrdinalIgnoreCase)) newFilter = newFilter.Substring(0, newFilter.Length - 4).TrimEnd();
            if (newFilter.Equals("AND", StringComparison.OrdinalIgnoreCase)) return "";

            return newFilter;
        }

        /// <summary>
        /// Finds "special_filter:&lt;tokenName&gt;=&lt;value&gt;", where the value runs up to the
        /// next space. It returns the value and rewrites the caller's filter without the token. For
        /// "special_filter:year=1990 AND nes" with tokenName "year", it returns "1990" and strips
        /// the leading AND from what remains. Returns null when there is no match or the filter is
        /// empty.
        /// </summary>
        private string ExtractToken(ref string filter, string tokenName)
        {
            if (string.IsNullOrEmpty(filter)) return null;
            var match = Regex.Match(filter, @"special_filter:" + tokenName + @"=(?<val>[^ ]+)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                filter = CleanFilterString(filter, match.Value);
                return match.Groups["val"].Value;
            }
            return null;
        }
    }
}
