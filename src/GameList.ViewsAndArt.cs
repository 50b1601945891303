using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ComboBox = System.Windows.Forms.ComboBox;
using Graphics = System.Drawing.Graphics;
using Image = System.Drawing.Image;

// Vortice namespaces
using Vortice.DXGI;
using Vortice.Direct3D11;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Matrix4x4 = System.Numerics.Matrix4x4;
using IV_Play.Data;
using IV_Play.Data.Models;
using IV_Play.Classes;

using Microsoft.Win32;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        #region Public Commands / Methods
        public void CycleViewMode(int direction = 1)
        {
            LogDebug($"--- CycleViewMode() Start (Direction: {direction}) ---");

            // Calculate current state name for logging
            string viewName = GridViewMode ? "Grid" : ((IconSizeMode)SettingsManager.icon_size_mode).ToString() + " List";
            int artType = SettingsManager.art_type;
            string artTypeText = SettingsManager.ArtPaths.Count > 1 ? Path.GetFileName(SettingsManager.ArtPaths[1]) : "N/A";
            LogDebug($"From: View='{viewName}', ArtType={artType} (Type 1 is '{artTypeText}')");

            // A. Capture Current State (Visual State of the Selector)
            Game currentGame = this.SelectedGame;
            int targetIconSizeMode = SettingsManager.icon_size_mode;
            bool targetGridMode = SettingsManager.GridViewMode;
            int targetArtType = SettingsManager.art_type;
            bool artTypeChanged = false;

            // Capture the art type at the START of a cycle so we can restore it later
            if (!targetGridMode && _artTypeAtCycleStart == -1)
            {
                // A value of -1 means no cycle is in progress. The list's art type is stored only
                // on the first step out of a list, so later grid steps can restore it.
                _artTypeAtCycleStart = targetArtType;
                LogDebug($"Storing initial art type for cycle restore: {_artTypeAtCycleStart}");
            }

            if (direction == 1) // --- FORWARD (F12) ---
            {
                LogDebug("Cycling Forward...");

                // 1. Regular List -> Large List
                if (!targetGridMode && targetIconSizeMode == (int)IconSizeMode.Regular)
                {
                    targetIconSizeMode = (int)IconSizeMode.Large;
                    LogDebug("Transition: Regular List -> Large List");
                }
                // 2. Large List -> Grid (Art On, restore Initial Art OR Type 1)
                else if (!targetGridMode && targetIconSizeMode == (int)IconSizeMode.Large)
                {
                    targetGridMode = true;

                    // Check if user entered List mode with No Art. If so, enter Grid with No Art.
                    if (_artTypeAtCycleStart == 0)
                    {
                        targetArtType = 0;
                        LogDebug("Transition: Large List (No Art) -> Grid-None");
                    }
                    else
                    {
                        // Restore what they were using when they started cycling, or default to 1
                        targetArtType = (_artTypeAtCycleStart > 0) ? _artTypeAtCycleStart : 1;
                        artTypeChanged = true;
                        LogDebug($"Transition: Large List (Art={_artTypeAtCycleStart}) -> Grid-Art (Using Art: {targetArtType})");
                    }
                }
                // 3. Grid-Art -> Grid-None (Art Off)
                else if (targetGridMode && targetArtType != 0)
                {
                    // Store current art type so we can restore it when cycling back
                    if (targetArtType > 0) _lastArtTypeBeforeNone = targetArtType;

                    targetArtType = 0;
                    artTypeChanged = true;
                    LogDebug("Transition: Grid-Art -> Grid-None");
                }
                // 4. Grid-None -> Regular List (Cycle End)
                else
                {
                    targetGridMode = false;
                    targetIconSizeMode = (int)IconSizeMode.Regular;

                    // The cycle ends by returning to art. The art restored is the art seen in the
                    // grid before it was turned off, falling back to type 1. If the cycle started
                    // with art off, art stays off.
                    if (_artTypeAtCycleStart != 0)
                        targetArtType = _lastArtTypeBeforeNone > 0 ? _lastArtTypeBeforeNone : 1;
                    else
                        targetArtType = 0;

                    // Art is reloaded only when it becomes visible again. When art stays at 0, no
                    // reload is needed.
                    artTypeChanged = _artTypeAtCycleStart != 0;

                    LogDebug(_artTypeAtCycleStart != 0 ? $"Transition: Grid-None -> Regular List (Restoring Art: {targetArtType})" : "Transition: Grid-None -> Regular List (Keeping Art Off)");

                    // Reset cycle start since we are back to Default
                    _artTypeAtCycleStart = -1;
                }
            }
            else // --- BACKWARD (F11) ---
            {
                LogDebug("Cycling Backward...");

                // 1. Regular List -> Grid (Art Off)
                if (!targetGridMode && targetIconSizeMode == (int)IconSizeMode.Regular)
                {
                    targetGridMode = true;
                    // The grid is entered with the large icon size, so leaving the grid backward
                    // lands on Large List.
                    targetIconSizeMode = (int)IconSizeMode.Large; // Default to Large
                    if (_artTypeAtCycleStart == 0)
                    {
                        targetArtType = 0;
                        LogDebug("Transition: Regular List (No Art) -> Grid-None");
                    }
                    else {
                        // Both branches set art to 0. The flag is set only when art was on before,
                        // so the art area is cleared only in that case.
                        targetArtType = 0;
                        artTypeChanged = true;
                        LogDebug($"Transition: Regular List (Art={_artTypeAtCycleStart}) -> Grid-None");
                    }
                }
                // 2. Grid-None -> Grid-Art (Restore previous) OR Large List
                else if (targetGridMode && targetArtType == 0)
                {
                    // A cycle that began with art off skips Grid-Art going backward and drops
                    // straight to Large List. This mirrors the forward path.
                    if (_artTypeAtCycleStart == 0)
                    {
                        targetGridMode = false;
                        targetIconSizeMode = (int)IconSizeMode.Large;
                        targetArtType = 0;
                        LogDebug("Transition: Grid-None -> Large List (No Art)");

                        _artTypeAtCycleStart = -1;
                    }
                    else
                    {
                        // Restore original art
                        targetArtType = (_artTypeAtCycleStart > 0) ? _artTypeAtCycleStart : 1;
                        artTypeChanged = true;
                        LogDebug($"Transition: Grid-None -> Grid-Art (Restoring Art: {targetArtType})");
                    }
                }
                // 3. Grid-Art -> Large List
                else if (targetGridMode && targetArtType != 0)
                {
                    // The art type is left as it is, so the Large List keeps showing the grid's
                    // art.
                    targetGridMode = false; // Go to Large List
                    targetIconSizeMode = (int)IconSizeMode.Large;
                    LogDebug("Transition: Grid-Art -> Large List");

                    _artTypeAtCycleStart = -1;
                }
                // 4. Large List -> Regular List
                else
                {
                    targetIconSizeMode = (int)IconSizeMode.Regular;
                    LogDebug("Transition: Large List -> Regular List");

                    _artTypeAtCycleStart = -1;
                }
            }

            // B. Apply to Settings
            SettingsManager.icon_size_mode = targetIconSizeMode;
            SettingsManager.GridViewMode = targetGridMode;
            SettingsManager.art_type = targetArtType;

            // Calculate target state name for logging
            string newViewName = targetGridMode ? "Grid" : ((IconSizeMode)targetIconSizeMode).ToString() + " List";
            LogDebug($"To: View='{newViewName}', ArtType={targetArtType}");

            // C. Reload State (LoadSettings) -- MUST happen before layout
            LoadSettings(true);

            // Layout runs again after the content height is computed, so the second pass and the
            // scrollbar use the new height.
            RecalculateLayout();
            RecomputeContentHeight();
            RecalculateLayout();
            UpdateScrollbarThumb();

            if (artTypeChanged)
            {
                UpdateCurrentArtAsync();
            }

            InvalidateView();

            // D. Restore Selection
            if (currentGame != null)
            {
                // Selection is deferred with BeginInvoke until after this method and the queued
                // redraw. Centering then uses the finished layout.
                this.BeginInvoke(() => SelectAndCenterGame(currentGame));
            }

            SetFocus();

            LogDebug("--- CycleViewMode() End ---");
        }

        public void ActivateTextView()
        {
            if (_infoPanel.Visible)
            {
                LogDebug("Activating text view by setting ActiveControl.");
                // TabStop is turned on only while the text view is active, so Tab cannot move into
                // the hidden box.
                _infoTextBox.TabStop = true;
                this.ActiveControl = _infoTextBox;
                _infoTextBox.Select(0, 0);
            }
        }

        public void DeactivateTextView()
        {
            if (_infoPanel.Visible)
            {
                LogDebug("Deactivating text view: Hiding panel and focusing parent.");
                _infoPanel.Visible = false;
                _infoTextBox.TabStop = false;
                if (this.TopLevelControl is Form parentForm)
                {
                    parentForm.ActiveControl = this;
                }
                else
                {
                    this.Focus();
                }
            }
        }

        public void ReleaseFocusFromTextView()
        {
            if (IsTextViewFocused())
            {
                LogDebug("Releasing focus from text view.");
                _infoTextBox.TabStop = false;
                this.Focus();
            }
        }
        public bool IsTextViewFocused() => _infoTextBox.Focused;
        public void SuppressTextViewFocus(bool suppress) => _suppressTextViewFocus = suppress;

        private float GetDpiScale()
        {
            if (this.IsHandleCreated)
            {
                // DPI is divided by 96, the 100% baseline, so 144 DPI gives 1.5. Without a window
                // handle, 1.0 is used.
                using (var g = this.CreateGraphics()) { return g.DpiX / 96.0f; }
            }
            return 1.0f;
        }

        public void UploadNewAtlas(Bitmap atlas)
        {
            if (!_isDirectXReady || atlas == null) return;

            // The previous GPU atlas is released before being replaced. Cached icon rectangles are
            // then reset, since they point into the old atlas.
            _iconAtlasGpu?.Dispose();
            // Reuse your bridge to convert the new 5-pack GDI atlas to GPU
            _iconAtlasGpu = ImageLoader.GdiToD2dBitmapWithMatchingDpi(_d2dContext, atlas);
            // The non-working overlay is created once and kept across atlas uploads.
            if (_nonWorkingOverlayGpu == null)
                _nonWorkingOverlayGpu = ImageLoader.GdiToD2dBitmap(_d2dContext, Properties.Resources.nonworkingoverlay);

            InvalidateGameIconCache();
            InvalidateView();
        }

        public Task GetInitialArtLoadTask()
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // TrySetResult, which is called from the art loader. A new source is created for each
            // request, so each caller waits on its own completion.
            _initialArtLoadTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return _initialArtLoadTcs.Task;
        }

        public void SignalArtLoadCompletion()
        {
            // TrySetResult makes repeated signals harmless. Art loads call this on every success
            // and on every failure, and it does nothing when no source has been requested.
            _initialArtLoadTcs?.TrySetResult(true);
        }

        public void HandleIconSizeToggle()
        {
            int currentMode = SettingsManager.icon_size_mode;
            if (currentMode == (int)IconSizeMode.Regular)
                currentMode = (int)IconSizeMode.Large;
            else
                currentMode = (int)IconSizeMode.Regular;
            SettingsManager.icon_size_mode = currentMode;
            LoadSettings();
            RecalculateLayout();
            RecomputeContentHeight();
            UpdateScrollbarThumb();
            InvalidateView();
        }

        public void HandleViewModeToggle()
        {
            var gameToRestore = this.SelectedGame;

            // Reload all UI settings, including positioning settings, but DO NOT load the controls.
            LoadSettings();

            // Manually trigger a re-layout, a scrollbar update, and a redraw.
            RecalculateLayout();
            RecomputeContentHeight();
            UpdateScrollbarThumb();
            _layoutDirty = true; // Ensure layout is recalculated on next paint
            InvalidateView();

            // Restore the selected game after the UI updates
            if (gameToRestore != null)
            {
                this.BeginInvoke(() => SelectAndCenterGame(gameToRestore));
            }
        }

        public void SetArtCache(ArtCache artCache)
        {
            _artCache = artCache;
        }
        public void SetAssetCache(AssetCache assetCache)
        {
            _assetCache = assetCache;
        }
        public void StartIconFadeIn(Action onComplete = null)
        {
            // No animation runs. The icons become fully opaque at once, and the callback runs
            // synchronously.
            _isIconFading = false; // Opaque immediately
            _iconOpacity = 1.0f;
            InvalidateView();
            onComplete?.Invoke();
        }
        public void SearchAndSelect(string searchText, bool findNext)
        {
            LogDebug($"[SearchAndSelect] Received search for '{searchText}', findNext={findNext}");
            // Empty search text or an empty list returns without changing the selection.
            if (string.IsNullOrEmpty(searchText) || this.Count == 0) return;

            int index = FindGameIndex(searchText, findNext);
            LogDebug($"[SearchAndSelect] FindGameIndex returned {index}");
            if (index != -1)
            {
                var foundGame = GetNodeAtRow(index);
                if (foundGame != null) { SelectAndCenterGame(foundGame); }
            }
            else
            {
                LogDebug($"[SearchAndSelect] No match found for '{searchText}'.");
            }
        }

        public bool IsTextArtViewActive()
        {
            // Dat overlays are text views
            if (_isDatOverlayActive) return true;

            // ElementAtOrDefault returns null when art_type is beyond the configured paths, and a
            // null path counts as an image view.
            var artPath = SettingsManager.ArtPaths.ElementAtOrDefault(this.ArtType);
            // Regex is used to check if the path has a .dat or .xml extension
            return artPath != null && Regex.IsMatch(artPath, @"\.(dat|xml)$", RegexOptions.IgnoreCase);
        }

        public void ScrollArtText(Keys key)
        {
        }

        public void SwitchArtAndFocus(int artIndex)
        {
            // This now becomes the global single point of decision
            if (_isDatOverlayActive) ToggleDatOverlay();
            var gameToRestore = this.SelectedGame;

            // Selecting an art type exits Grid mode and returns to the regular list.
            if (artIndex > 0 && this.GridViewMode)
            {
                SettingsManager.GridViewMode = false;
                SettingsManager.icon_size_mode = (int)IconSizeMode.Regular;
            }

            SettingsManager.art_type = artIndex;
            LoadSettings();
            RecalculateLayout();
            RecomputeContentHeight();
            UpdateScrollbarThumb();
            InvalidateView();
            if (gameToRestore != null)
            {
                this.BeginInvoke(() => SelectAndCenterGame(gameToRestore));
            }
            UpdateCurrentArtAsync();
            _giveFocusToTextViewOnUpdate = IsTextArtViewActive();
        }

        private async Task DebounceArtLoadAsync()
        {
            // Cancelling the previous token means that within any burst of calls, only the last
            // one survives the delay and loads art.
            _artLoadCts?.Cancel();
            _artLoadCts = new CancellationTokenSource();
            var token = _artLoadCts.Token;

            try
            {
                // This is a 30 ms quiet period. During fast scrolling each new selection cancels
                // the wait, so art is only loaded once the selection settles.
                await Task.Delay(30, token);
                if (!token.IsCancellationRequested)
                {
                    await UpdateCurrentArtAsync();
                }
            }
            catch (TaskCanceledException)
            {
                // This is expected when scrolling quickly, no logging needed
            }
        }
        public async Task UpdateCurrentArtAsync()
        {
            if (!_isDirectXReady || this.IsDisposed) return;
            // Each call takes a new ticket. A load that finishes after a newer one has started
            // sees a different ticket and drops its result, so a slow load for an earlier
            // selection cannot overwrite art for the current one.
            long currentTicket = Interlocked.Increment(ref _artLoadTicket);

            try
            {
                var artPath = SettingsManager.ArtPaths.ElementAtOrDefault(this.ArtType);
                object result = null;
                if (artPath != null && Regex.IsMatch(artPath, @"\.(dat|xml)$", RegexOptions.IgnoreCase))
                {
                    result = await UpdateArtTextViewAsync();
                }
                else
                {
                    result = await RefreshImageAsync();
                }
                // A stale or post-dispose result is disposed here rather than stored, because
                // nothing else holds a reference to it.
                if (currentTicket != _artLoadTicket || this.IsDisposed)
                {
                    (result as IDisposable)?.Dispose(); // Clean up the newly created image
                    return; // Abort update
                }
                // Releases the pending image from an earlier load that has not yet been shown,
                // before it is replaced. This is only reached by the newest ticket.
                _nextArtImage?.Dispose();
                if (result is string)
                {
                    _nextInfoText = (string)result;
                    _nextArtImage = null; 
                }
                else if (result is Bitmap newBitmap)
                {
                    // Convert GDI Bitmap to D2D Bitmap1
                    _nextArtImage = ImageLoader.GdiToD2dBitmap(_d2dContext, newBitmap);
                    _nextInfoText = string.Empty;
                    // The GDI bitmap is no longer needed once it has been converted to a D2D
                    // bitmap, so it is released right away.
                    newBitmap.Dispose();
                }
                else
                {
                    _nextArtImage = null;
                    _nextInfoText = string.Empty;
                }

                _artChanged = true;
                InvalidateView(); 
                SignalArtLoadCompletion();
            }
            catch (Exception ex)
            {
                LogDebug($"Error in UpdateCurrentArtAsync: {ex.Message}");
                SignalArtLoadCompletion();
            }
            finally
            {
                // The tooltip path is cleared whenever no image is on screen, even after an error,
                // so the tooltip cannot describe a picture that is not shown.
                if (_currentArtImage == null) _currentArtPathForTooltip = null;
            }
        }

        private async Task<Bitmap?> RefreshImageAsync()
        {
            // Reset flags at the beginning
            _isArtFallbackActive = false;
            _isDisplayingNonWorkingSnap = false;
            _currentArtPathForTooltip = null;

            // Art type 0 means art is off, so no image is loaded.
            if (SelectedGame == null || _artCache == null || this.ArtType == 0) return null;

            string artDir = SettingsManager.ArtPaths.ElementAtOrDefault(this.ArtType);
            if (string.IsNullOrEmpty(artDir)) return null;

            bool gameIsEffectivelyNonWorking = !SelectedGame.Working;

            // In softlist view, the provider's working status is what matters
            if (IsInSoftlistView && _currentSystemProvider != null && !_currentSystemProvider.Working)
            {
                gameIsEffectivelyNonWorking = true;
            }
            // In main list view, check the parent system's working status
            else if (!string.IsNullOrEmpty(SelectedGame.SystemName))
            {
                // A working game counts as non-working when its parent system is marked not
                // working. This decides whether the placeholder snap is shown.
                var parentMachine = string.IsNullOrEmpty(SelectedGame.ParentSystemName)
                    ? null
                    : DatabaseManager.AllMachines.FirstOrDefault(m => m.Name == SelectedGame.ParentSystemName);

                if (parentMachine != null && !parentMachine.Working)
                {
                    gameIsEffectivelyNonWorking = true;
                }
            }
            Bitmap? imageToLoad = null;

            string? path = FindArtPath(artDir, SelectedGame);
            // When the chosen art folder has no file, the snap folder at index 1 is tried. The
            // second search is skipped when the chosen folder is the snap folder itself.
            var realSnapPath = SettingsManager.ArtPaths.ElementAtOrDefault(1); // Index 1 is "snap"

            if (path == null && !string.IsNullOrEmpty(realSnapPath) && artDir != realSnapPath)
            {
                path = FindArtPath(realSnapPath, SelectedGame);
                if (path != null)
                {
                    _isArtFallbackActive = true; // Set the flag
                }
            }

            if (!string.IsNullOrEmpty(path))
            {
                _currentArtPathForTooltip = path; // Store path for tooltip
                imageToLoad = await _artCache.GetAsync(path, SelectedGame);
            }

            // The non-working placeholder is used only when no real art was found.
            if (imageToLoad == null)
            {
                if (gameIsEffectivelyNonWorking)
                {
                    imageToLoad =  Properties.Resources.Nonworking_Snap;
                    _isDisplayingNonWorkingSnap = true; // Set the flag
                }
            }
            return imageToLoad;
        }
        private async Task<string> UpdateArtTextViewAsync()
        {
            string infoText = "";
            if (SelectedGame == null || this.ArtType == 0) return infoText;

            var artPath = SettingsManager.ArtPaths.ElementAtOrDefault(this.ArtType);
            if (string.IsNullOrEmpty(artPath) || !File.Exists(artPath)) return infoText;

            string? secondaryArtName = null;

            string primaryArtName;

            if (IsInSoftlistView && _currentSystemProvider != null)
            {
                // We are in a software list view (e.g., c64_flop).
                string systemName = SelectedGame.ParentSystemName;
                string cloneOf = SelectedGame.Cloneof;
                string gameName = SelectedGame.Name;

                if (!string.IsNullOrEmpty(cloneOf))
                {
                    // It's a clone, so the primary name is the PARENT's name.
                    primaryArtName = $"{systemName}/{cloneOf}";
                    // The secondary fallback is the game's own name.
                    secondaryArtName = $"{systemName}/{gameName}";
                }
                else
                {
                    // It's a parent, so the primary name is its own.
                    primaryArtName = $"{systemName}/{gameName}";
                }
            }
            else if (!string.IsNullOrEmpty(SelectedGame.SystemName))
            {
                // We are in "Most Played" or "Favorites" view.
                string systemName = SelectedGame.ParentSystemName;
                string cloneOf = SelectedGame.Cloneof;
                string gameName = SelectedGame.Name;

                if (!string.IsNullOrEmpty(cloneOf))
                {
                    // It's a clone, so the primary name is the PARENT's name.
                    primaryArtName = $"{systemName}/{cloneOf}";
                    // The secondary fallback is the game's own name.
                    secondaryArtName = $"{systemName}/{gameName}";
                }
                else
                {
                    // It's a parent, so the primary name is its own.
                    primaryArtName = $"{systemName}/{gameName}";
                }
            }
            else
            {
                // Default behavior for the main context (non-softlist, non-virtual).
                primaryArtName = SelectedGame.Cloneof ?? SelectedGame.Name;
                secondaryArtName = SelectedGame.Name;
            }

            InfoParser? parser = null;
            // The parser is chosen by whether the file path contains "mameinfo" or "history". Any
            // other text path falls through to the "File not found" message.
            bool isMameInfo = artPath.ToLower().Contains("mameinfo");
            bool isHistory = artPath.ToLower().Contains("history");

            if (isMameInfo)
            {
                // Each parser is built once, off the UI thread, and reused for later selections. A
                // path change afterwards is not picked up.
                if (_mameInfoDat == null)
                    _mameInfoDat = await Task.Run(() => InfoParser.Create(artPath));
                parser = _mameInfoDat;
            }
            else if (isHistory)
            {
                if (_historyDat == null)
                    _historyDat = await Task.Run(() => InfoParser.Create(artPath));
                parser = _historyDat;
            }

            if (parser == null)
            {
                DatBuilding?.Invoke($"Warning: {Path.GetFileName(artPath)} not found.");
                return $"File not found: {Path.GetFileName(artPath)}";
            }

            if (parser.Loaded)
            {
                // Try the primary name first (e.g., "sg1000/fantzone")
                infoText = parser[primaryArtName];

                // If not found, and we have a secondary name, try that. (e.g., "sg1000/fantzone2")
                if (string.IsNullOrEmpty(infoText) && !string.IsNullOrEmpty(secondaryArtName) && primaryArtName != secondaryArtName)
                {
                    infoText = parser[secondaryArtName];
                }

                // FINAL fallback for softlists AND Most Played/Favorites views, if still nothing, try the system entry.
                // This now correctly runs for ANY game that came from a virtual list.
                if ((IsInSoftlistView || !string.IsNullOrEmpty(SelectedGame.SystemName)) && string.IsNullOrEmpty(infoText))
                {
                    string systemName = SelectedGame.ParentSystemName;
                    infoText = parser[systemName];
                }
            }
            else
            {
                infoText = $"The required data file could not be found or loaded:\n\n{Path.GetFileName(artPath)}";
            }

            return infoText;
        }
        public void SelectRandomGame()
        {
            if (this.Count <= 0) return;
            LogDebug("SelectRandomGame() called.");

            var rand = new Random();
            // The upper bound of Next is exclusive, so the index always lies between 0 and
            // Count-1.
            int randomIndex = rand.Next(0, this.Count);
            var game = GetNodeAtRow(randomIndex);

            if (game != null)
            {
                SelectAndCenterGame(game);
            }
        }

        public void SetFocus()
        {
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                this.BeginInvoke(() =>
                {
                    // CanFocus is checked when the queued call runs, because the control may have
                    // been hidden in the meantime.
                    if (this.CanFocus)
                    {
                        this.Focus();
                    }
                });
            }
        }

        public void LoadSettings(bool allowBrightOverride = true)
        {
            Logger.LogDebug($"[GL] LoadSettings() fired. allowBrightOverride={allowBrightOverride}");
            _debugMode = SettingsManager.debug_mode;
            Logger.LogDebug($"[GL] debug_mode set to: {_debugMode}");
            // Font and art properties are skipped when running inside the designer process. Colors
            // still apply there.
            if (System.Diagnostics.Process.GetCurrentProcess().ProcessName != "devenv")
            {
                this.Font = SettingsManager.game_list_font;
                this.ShowManufacturer = SettingsManager.GameListManufacturer;
                this.ShowYear = SettingsManager.GameListYear;
                this.ArtTransparency = SettingsManager.art_opacity;
                this.BorderColor = SettingsManager.art_border_color;
                this.BorderWidth = SettingsManager.art_border_width;
                this.ArtType = SettingsManager.art_type;
                this.FavoritesMode = (FavoritesMode)SettingsManager.favorites_mode;
                this.GridViewMode = SettingsManager.GridViewMode;
                _infoTextBox.Font = SettingsManager.info_font;
                _infoTextBox.ForeColor = SettingsManager.info_font_color;
            }
            ParentColor = SettingsManager.game_list_color;
            CloneColor = SettingsManager.game_list_clone_color;
            FavoriteColor = SettingsManager.favorites_color;
            NonworkingColor = SettingsManager.game_list_nonworking_color;
            // This call comes after the colors above are set, because it adapts those values to
            // the background image.
            AdaptColorSchemeToBackground(this.BackgroundImage, allowBrightOverride);
            _layoutDirty = true;
            InvalidateView();
            Logger.LogDebug("[GL] LoadSettings() finished applying settings.");
        }

        public async Task FilterGamesAsync()
        {
            await FilterGamesAsync(BuildRestoreKey(SelectedGame));
        }

        public void ApplyFilterResults(List<Game> favoriteGames, List<Game> mainGames, string gameNameToRestore = null)
        {
            // Apply arcade-only filter to favorites in all list views
            if (!string.IsNullOrEmpty(Filter) && Filter.IndexOf("special_filter:arcade_only", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The arcade-only filter keeps favorites with no SystemName, meaning plain
                // machines rather than system/software entries.
                favoriteGames = favoriteGames.Where(g => string.IsNullOrEmpty(g.SystemName)).ToList();
            }

            _favoriteGameList = favoriteGames;
            _mainGameList = mainGames;

            // _activeGameList should always contain the games that are currently VISIBLE.
            // _currentSystemProvider holds the master list for the current system.
            _activeGameList.Clear();

            bool isFirstLoad = !_dataLoaded;
            // Clearing the selection first means that on the first load nothing is selected. After
            // that, the restored name is used, falling back to the first game.
            SelectedGame = null;

            // A filter is recorded in history only when it matched at least one game.
            if (!string.IsNullOrEmpty(Filter) && TotalGamesInView > 0)
            {
                SettingsManager.AddToFilterHistory(Filter);
            }

            RecalculateLayout();
            RecomputeContentHeight();
            UpdateScrollbarThumb();

            if (!isFirstLoad)
            {
                Game? gameToSelect = null;
                if (!string.IsNullOrEmpty(gameNameToRestore))
                {
                    gameToSelect = GetGameByName(gameNameToRestore);
                }
                gameToSelect = gameToSelect ?? FirstGame;

                if (gameToSelect != null && !this.IsDisposed && !this.Disposing)
                {
                    SelectAndCenterGame(gameToSelect);
                }
            }

            _dataLoaded = true;
            FavoritesCountChanged?.Invoke(FavoritesCount);
            TitleChanged?.Invoke(IsInSoftlistView ? $" - {_currentSystemProvider.Description}" : (!string.IsNullOrEmpty(Filter) ? " - Current Filter: " + Filter : ""));

            // Helper to collect distinct first-char groups (for letter-jump feature)
            _favoritesLetterGames.Clear();
            _mainLetterGames.Clear();
            _softlistLetterGames.Clear();

            if (_favoriteGameList.Count > 0)
            {
                // '\0' acts as a sentinel so the first game always starts a group. A game is added
                // each time the first character differs from the previous game's, so each run of
                // games sharing a first letter contributes only its first game.
                char lastFirstChar = '\0';
                foreach (var game in _favoriteGameList)
                {
                    if (game == null) continue;
                    char fc = GetFirstCharNormalized(game.Description);
                    if (fc != lastFirstChar)
                    {
                        _favoritesLetterGames.Add(game);
                        lastFirstChar = fc;
                    }
                }
            }

            if (IsInSoftlistView)
            {
                if (_mainGameList.Count > 0)
                {
                    char lastFirstChar = '\0';
                    foreach (var game in _mainGameList)
                    {
                        if (game == null) continue;
                        // Clones are skipped, so letter jumps always land on parent rows.
                        if (!game.IsParent) continue;
                        char fc = GetFirstCharNormalized(game.Description);
                        if (fc != lastFirstChar)
                        {
                            _softlistLetterGames.Add(game);
                            lastFirstChar = fc;
                        }
                    }
                }
            }
            else
            {
                if (_mainGameList.Count > 0)
                {
                    char lastFirstChar = '\0';
                    foreach (var game in _mainGameList)
                    {
                        if (game == null) continue;
                        if (!game.IsParent) continue;
                        char fc = GetFirstCharNormalized(game.Description);
                        if (fc != lastFirstChar)
                        {
                            _mainLetterGames.Add(game);
                            lastFirstChar = fc;
                        }
                    }
                }
            }

            InvalidateView();
            // Focus is queued behind the current message, so it lands after the list has been
            // rebuilt and redrawn.
            this.BeginInvoke(() => SetFocus());
        }

        /// <summary>The last background save of the favourites; each save runs after it.</summary>
        private Task _favoritesSave = Task.CompletedTask;

        public async Task AddRemoveFavorites(Game game)
        {
            if (game == null) return;
            LogDebug($"AddRemoveFavorites() called for game: {game.Name}, IsFavorite: {game.IsFavorite}");

            string favoriteKey;
            bool newFavoriteState = !game.IsFavorite;

            if (IsInSoftlistView)
            {
                // Softlist favorites use the provider's name plus the software name, for example
                // "c64_flop/name". The main-list branch below builds the same shape from
                // SystemName.
                favoriteKey = $"{_currentSystemProvider.Name}/{game.Name}";
                game.IsFavorite = newFavoriteState; // Fast, immediate UI update.
                LogDebug($"In softlist view. Key: {favoriteKey}, NewState: {newFavoriteState}");
            }
            else if (!string.IsNullOrEmpty(game.SystemName))
            {
                // This is a game from the "Most Played" or "Favorites" view.
                favoriteKey = $"{game.SystemName}/{game.Name}";
                game.IsFavorite = newFavoriteState; // Immediate UI update for this view
                LogDebug($"In main list (softlist proxy). Key: {favoriteKey}, NewState: {newFavoriteState}");
            }
            else
            {
                favoriteKey = game.Name;
                // Both the Machine record and the Game row are updated, because other views read
                // IsFavorite from the Machine objects.
                var machine = DatabaseManager.AllMachines.FirstOrDefault(m => m.Name == game.Name);
                // ALSO update the canonical machine object for consistency elsewhere.
                if (machine != null)
                {
                    machine.IsFavorite = newFavoriteState;
                    LogDebug($"Updated favorite status for {machine.Name} to {newFavoriteState} in memory (Machine).");
                }
                game.IsFavorite = newFavoriteState; // Keep the lightweight Game object in sync.
            }

            // Update the master HashSet immediately for instant UI feedback on next filter
            if (newFavoriteState) DatabaseManager.FavoriteKeys.Add(favoriteKey);
            else DatabaseManager.FavoriteKeys.Remove(favoriteKey);

            // Run the slower file I/O and DB Sync tasks in the background, one save after the
            // other. The lines are taken here, on the thread that changes the set.
            var sortedLines = DatabaseManager.FavoriteKeys.OrderBy(name => name).ToList();
            _favoritesSave = _favoritesSave.ContinueWith(async _ =>
            {
                // 1. Update INI file
                await File.WriteAllLinesAsync(SettingsManager.favorites_ini, sortedLines, Encoding.ASCII);

                // 2. Update Database
                await DatabaseManager.Instance.UpdateFavoriteFlagsInDatabaseAsync();
                LogDebug("Updated favorites.ini and triggered DB sync in the background.");
            }, TaskScheduler.Default).Unwrap();

            // --- Dynamic Refresh Logic ---
            // Refresh the list immediately instead of lazy invalidation
            string keyToFind;
            if (!string.IsNullOrEmpty(game.SystemName))
            {
                // We are viewing Favorites (or MostPlayed) and modified an item that belongs to a system (e.g. "sg1000/fantzone")
                keyToFind = $"{game.SystemName}/{game.Name}";
            }
            else
            {
                // We are in the main list and modified a master game (e.g. "invaders")
                keyToFind = game.Name;
            }

            // We use FilterGamesAsync() here to ensure all associated games (Manual Alt List + Auto Alt List) 
            // are refreshed, not just the single row that was clicked.
            await FilterGamesAsync(keyToFind, false);
        }

        public void InvalidateGameIconCache()
        {
            // Setting the rectangles to empty makes each icon look up its atlas location again on
            // the next draw.
            Action<List<Game>> InvalidateListCache = (list) =>
            {
                if (list != null)
                {
                    foreach (var game in list)
                    {
                        game.CachedIconRect = Rectangle.Empty;
                    }
                }
            };

            InvalidateListCache(_mainGameList);
            InvalidateListCache(_favoriteGameList);
            InvalidateListCache(_activeGameList);

            LogDebug("Invalidated all cached icon rectangles in game objects.");
            InvalidateView();
        }

        public string? GetLaunchCommandForSelectedGame()
        {
            if (SelectedGame == null) return null;

            // Case 1: We are IN a softlist view (e.g., c64_flop).
            if (IsInSoftlistView && _currentSystemProvider != null)
            {
                // If we are in a softlist and the game has no SystemName property,
                // check if it is the System itself (Zero Files Header).
                if (string.IsNullOrEmpty(SelectedGame.SystemName) &&
                    SelectedGame.Name.Equals(_currentSystemProvider.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return SelectedGame.Name; // Return bare system name (e.g. "a2600")
                }

                string systemName = _currentSystemProvider.Name;
                string softwareName = SelectedGame.Name;
                var swInfo = _originalSoftwareList.FirstOrDefault(s => s.Name == softwareName);
                string? requiredSoftware = swInfo?.RequiredSoftware;

                if (!string.IsNullOrEmpty(requiredSoftware))
                {
                    // Only the part of the interface after the last underscore is used as the
                    // device switch. For example, "c64_flop" gives "-flop", producing: system req
                    // -flop "name".
                    string? interfaceType = swInfo?.Interface?.Split('_').LastOrDefault();
                    if (!string.IsNullOrEmpty(interfaceType))
                        return $"{systemName} {requiredSoftware} -{interfaceType} \"{softwareName}\"";
                    return $"{systemName} {requiredSoftware} \"{softwareName}\"";
                }
                // The software name is quoted, so names containing spaces stay a single argument.
                return systemName + " \"" + softwareName + "\"";
            }

            // Case 2: A virtual softlist game (e.g., from Showing Most Played) is selected.
            if (!IsInSoftlistView && !string.IsNullOrEmpty(SelectedGame.SystemName))
            {
                // Outside a softlist, the system comes from the game's own ParentSystemName, not
                // from the current provider.
                string systemName = SelectedGame.ParentSystemName;
                string softwareName = SelectedGame.Name;
                string? requiredSoftware = SelectedGame.RequiredSoftware;
                
                if (!string.IsNullOrEmpty(requiredSoftware))
                {
                    string? interfaceType = SelectedGame.Interface?.Split('_').LastOrDefault();
                    if (!string.IsNullOrEmpty(interfaceType))
                        return $"{systemName} {requiredSoftware} -{interfaceType} \"{softwareName}\"";
                    return $"{systemName} {requiredSoftware} \"{softwareName}\"";
                }
                return systemName + " \"" + softwareName + "\"";
            }
            
            // Case 3: A regular game is selected.
            return SelectedGame.Name;
        }
        #endregion
    }
}
