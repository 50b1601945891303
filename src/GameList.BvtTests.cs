/*
 * Runs async UI self-checks against a live GameList. Each test drives the control through its own
 * navigation, softlist, favorites, background and toast methods, then pauses with Task.Delay so
 * repaints and async work can settle. It then reads the selection or state back and returns true
 * only when every expected value matched. The nested class keeps a reference to the control it
 * tests and is created anew for each check by the Check wrappers at the end. Failures are written
 * to the log with a [BVT] prefix.
 */
using IV_Play.Data;
using IV_Play.Data.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        private sealed partial class BuildVerificationTests
        {
            /// <summary>
            /// The control under test. Being nested, the class can read private members such as
            /// _gridColumns directly.
            /// </summary>
            private readonly GameList _gameList;

            internal BuildVerificationTests(GameList gameList) => _gameList = gameList;

            internal async Task<bool> TestBackgroundRandomizationAsync()
            {
                // Initialize runs before any draw. The check then expects five consecutive draws
                // to carry distinct ResourceKeys, so fewer than five available backgrounds must
                // fail it.
                BackgroundManager.Initialize();

                 
                // Verify Unique Picks:
                HashSet<string> drawnFilenames = new HashSet<string>();
                // Size of the uniqueness window: the test passes only if this many draws in a row
                // never repeat a key.
                int drawCount = 5;

                for (int i = 0; i < drawCount; i++)
                {
                    var result = BackgroundManager.GetRandomBackground();
                    
                    // A null image ends the test at once, before the duplicate check runs.
                    if (result.Image == null)
                    {
                        Logger.WriteToLog("[BVT] Background Logic Failure: Returned null image.");
                         
                        return false;
                    }

                    // Simulate Paint Event & Wait for visuals to settle 
                    _gameList.BackgroundImage = result.Image;
                    _gameList.InvalidateView();
                    // 400 ms per draw, so five draws take about two seconds of visible image
                    // changes.
                    await Task.Delay(400);

                    // Failure Detection: Duplicate Check
                    if (!drawnFilenames.Add(result.ResourceKey))
                    {
                        // HashSet.Add returned false because the key was already drawn. For
                        // example, keys A, B, A fail on the third draw.
                        Logger.WriteToLog($"[BVT] Background Logic Failure: Duplicate image '{result.ResourceKey}' returned within {drawCount} draws.");
                         
                        return false;
                    }
                }

                // Reached only after all draws were non-null and pairwise distinct.
                Logger.WriteToLog($"[BVT] Background Logic: Successfully drew {drawCount} unique images.");
                 
                return true;
            }

            /// <summary>
            /// Checks that End and Home stop at the favorites boundary when favorites are listed
            /// above the games. With 3 favorites and 100 rows, End from row 0 should land on row 2,
            /// then row 99. Home from row 99 should land on row 3, then row 0.
            /// </summary>
            internal async Task<bool> TestHomeEndWrapAsync()
            {
                // Boundary stops are expected only when favorites are mixed with games and at
                // least one favorite exists. Otherwise a single key press must reach the far end.
                bool mirror = _gameList.FavoritesMode == FavoritesMode.FavoritesAndGames && _gameList.FavoritesCount > 0;
                bool verifyTopHome = false;
                bool verifyBottomEnd = false;

                // --- 1. Verify Ctrl+Home ---
                _gameList.SelectAndCenterGame(_gameList.GetNodeAtRow(0));
                await Task.Delay(100); // Visual settle time

                _gameList.HandleEndKey(); // Move away from top
                await Task.Delay(100);

                if (mirror)
                {
                    // Captured before the second End press, which moves the selection on.
                    bool isFavBoundary = _gameList.SelectedRow == _gameList.FavoritesCount - 1;
                    _gameList.HandleEndKey(); // Move into favorites
                    await Task.Delay(100);

                    // Both the stop at the last favorite and the following jump to the last row
                    // must hold.
                    verifyTopHome = isFavBoundary && (_gameList.SelectedRow == _gameList.Count - 1); // Skip down into mainlist
                }
                else verifyTopHome = _gameList.SelectedRow == _gameList.Count - 1; // Skip directly into last game

                // Restart from the last row so the Home checks do not depend on where the End
                // checks left the selection.
                _gameList.SelectAndCenterGame(_gameList.GetNodeAtRow(_gameList.Count - 1));
                await Task.Delay(100);

                _gameList.HandleHomeKey(); // Move away from bottom
                await Task.Delay(100);

                if (mirror)
                {
                    // Closes the gap between Favorites and Main List
                    bool isWrapBoundary = _gameList.SelectedRow == _gameList.FavoritesCount; 
                     
                    // Row FavoritesCount is the first main-list row, the expected stop when moving
                    // up from the bottom.
                    _gameList.HandleHomeKey(); // Wrap up into Favorites
                    await Task.Delay(100);
                    
                    // Second Home from the main-list start must reach row 0.
                    verifyBottomEnd = isWrapBoundary && (_gameList.SelectedRow == 0); // Wrap up into mainlist
                }
                else verifyBottomEnd = _gameList.SelectedRow == 0; // Wrap down to first game
                
                // Both directions must pass. Nothing here restores the selection afterwards.
                return verifyTopHome && verifyBottomEnd;
            }

            /// <summary>
            /// Moves right, left, down and up from a known game and expects each pair of moves to
            /// return to the starting row.
            /// </summary>
            internal async Task<bool> TestGridArrowKeysAsync()
            {
                string targetGame = "puckman";

                _gameList.SelectAndCenterGame(_gameList.GetGameByName(targetGame, true));
                await Task.Delay(100);

                // A missing or different selection counts as a setup failure rather than a
                // navigation failure.
                if (_gameList.SelectedGame?.Name != targetGame)
                {
                    Logger.WriteToLog($"[BVT] Grid Arrow Key Setup Failed: Could not select '{targetGame}'.");
                    return false;
                }

                int initialRow = _gameList.SelectedRow;
                // When _gridColumns is not positive, a vertical step is one row, so down and up
                // repeat right and left.
                int cols = _gameList._gridColumns > 0 ? _gameList._gridColumns : 1;

                // Each move is relative to the current SelectedRow. A step that lands wrong
                // therefore shifts the targets of every later step too.
                _gameList.NavigateTo(_gameList.SelectedRow + 1);
                await Task.Delay(50);
                bool verifyRight = (_gameList.SelectedRow == initialRow + 1);

                _gameList.NavigateTo(_gameList.SelectedRow - 1);
                await Task.Delay(50);
                bool verifyLeft = (_gameList.SelectedRow == initialRow);

                _gameList.NavigateTo(_gameList.SelectedRow + cols);
                await Task.Delay(50);
                bool verifyDown = (_gameList.SelectedRow == initialRow + cols);

                _gameList.NavigateTo(_gameList.SelectedRow - cols);
                await Task.Delay(50);
                bool verifyUp = (_gameList.SelectedRow == initialRow);

                return verifyRight && verifyLeft && verifyDown && verifyUp;
            }

            /// <summary>
            /// Enters the softlist view of a known machine, leaves it, and checks that the state
            /// returned to normal.
            /// </summary>
            internal async Task<bool> TestSoftlistEnterExitAsync()
            {
                string targetGame = "a2600";

                _gameList.SelectAndCenterGame(_gameList.GetGameByName(targetGame, true));
                await Task.Delay(100);

                if (_gameList.SelectedGame?.Name != targetGame)
                {
                    Logger.WriteToLog($"[BVT] Softlist Setup Failed: Could not select '{targetGame}'.");
                    return false;
                }

                await _gameList.EnterSoftlistView(_gameList.SelectedGame);
                // 1.5 s lets the softlist view load before its flag is read.
                await Task.Delay(1500);  
                bool isInSoftlist = _gameList.IsInSoftlistView;

                await _gameList.ExitSoftlistView();
                await Task.Delay(1000);
                // Leaving must clear the softlist flag, reselect the same machine and return
                // keyboard focus to the control.
                bool focusVerified = !_gameList.IsInSoftlistView &&
                                     _gameList.SelectedGame?.Name == targetGame && 
                                     _gameList.Focused;

                return isInSoftlist && focusVerified;
            }

            /// <summary>
            /// Toggles a favorite twice, so on success the game ends unfavorited as it began.
            /// </summary>
            internal async Task<bool> TestFavoritesToggleAsync()
            {
                string targetGame = "sheriff";

                _gameList.SelectAndCenterGame(_gameList.GetGameByName(targetGame, true));
                await Task.Delay(100);

                // The game must start as a non-favorite, or the two toggles would test the reverse
                // order.
                if (_gameList.SelectedGame == null || _gameList.SelectedGame.Name != targetGame || _gameList.SelectedGame.IsFavorite)
                {
                    Logger.WriteToLog($"[BVT] Favorites Setup Failed: Could not select '{targetGame}' or it was already a favorite.");
                    return false;
                }

                await _gameList.AddRemoveFavorites(_gameList.SelectedGame);
                await Task.Delay(500);  

                // The game is looked up by name again, so the flag read reflects state after the
                // toggle.
                Game selected = _gameList.GetGameByName(targetGame, true);
                bool wasFavorited = selected != null && selected.IsFavorite;
  
                // Selecting the re-fetched game makes the second toggle act on it through
                // SelectedGame.
                _gameList.SelectAndCenterGame(selected);
                await Task.Delay(100);

                await _gameList.AddRemoveFavorites(_gameList.SelectedGame);
                await Task.Delay(500);  
 
                selected = _gameList.GetGameByName(targetGame, true);
                // A null lookup fails this step as well as a game still marked favorite.
                bool wasUnfavorited = selected != null && !selected.IsFavorite;

                return wasFavorited && wasUnfavorited;
            }

            /// <summary>
            /// Reads the private _toastActive flag by reflection, right after showing a toast and
            /// again after it should have faded.
            /// </summary>
            internal async Task<bool> TestToastAsync()
            {
                _gameList.ShowToast("BVT Test Toast");
                // The field is found by name, so renaming _toastActive makes GetField return null
                // and GetValue then throws.
                FieldInfo fieldInfo = typeof(GameList).GetField("_toastActive", BindingFlags.NonPublic | BindingFlags.Instance);
                bool toastActiveDuringDisplay = (bool)fieldInfo.GetValue(_gameList);

                // The test expects the flag to be cleared within 3.5 s of showing the toast.
                await Task.Delay(3500); // Wait so the toast fades out.

                bool toastActiveAfterFade = (bool)fieldInfo.GetValue(_gameList);

                return toastActiveDuringDisplay && !toastActiveAfterFade;
            }
        }

        // The checks RunBVT (GameList.BvtAndDat.cs) runs, joined to the tests that carry them.
        private Task<bool> CheckBagLogic() => new BuildVerificationTests(this).TestBackgroundRandomizationAsync();
        /// <summary>
        /// Each wrapper binds a fresh test object to this control, so no test state carries over
        /// between checks.
        /// </summary>
        private Task<bool> CheckGridNavigation() => new BuildVerificationTests(this).TestHomeEndWrapAsync();
        private Task<bool> CheckGridArrowKeys() => new BuildVerificationTests(this).TestGridArrowKeysAsync();
        private Task<bool> CheckSoftlistEscape() => new BuildVerificationTests(this).TestSoftlistEnterExitAsync();
        private Task<bool> CheckFavoriteToggle() => new BuildVerificationTests(this).TestFavoritesToggleAsync();
        private Task<bool> CheckToastMessages() => new BuildVerificationTests(this).TestToastAsync();
        /// <summary>
        /// The remaining checks call Run methods on GameList itself instead of the nested class.
        /// </summary>
        private Task<bool> CheckStateRestoration() => RunStateRestorationTest();
        private Task<bool> CheckListNavigation() => RunFavoritesHomeEndTest();
        private Task<bool> CheckScrollbarGeometry() => RunScrollbarTest();
        private Task<bool> CheckViewRestoration() => RunViewCycleTest();
        /// <summary>
        /// The forward and backward theme checks both run RunThemeAsyncTest.
        /// </summary>
        private Task<bool> CheckFullThemeCyclingForward() => RunThemeAsyncTest();
        private Task<bool> CheckFullThemeCyclingBackward() => RunThemeAsyncTest();
        private Task<bool> CheckGridToggle() => RunViewModeCycleTest();
    }
}
