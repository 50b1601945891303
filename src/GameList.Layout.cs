/*
 * Works out where the game list's parts sit on screen and draws the list or grid with Direct2D; it
 * also finds artwork files for a game. Layout sizes are kept in logical units (pixels divided by
 * the DPI scale) and turned back into pixels only for cell sizes and control bounds.
 * RecalculateLayout runs the steps in a fixed order: image area first, because the grid width
 * comes from _imageArea.X, then grid metrics, the scrollbar track, and the info panel bounds.
 * DrawList and DrawGrid read the _grid* fields, RowHeight and _scrollY set elsewhere. FindArtPath
 * builds an ordered list of candidate names and returns the first one found on disk or inside an
 * art archive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IV_Play.Classes;
using IV_Play.Data;
using IV_Play.Data.Models;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        /// <summary>
        /// Returns null for a null game or when no candidate exists. Candidates are probed in the
        /// order added, so earlier entries win: the most specific software path comes first and
        /// bare system or parent folders come last.
        /// </summary>
        private string? FindArtPath(string artBasePath, Game? game)
        {
            if (game == null) return null;

            var searchCandidates = new List<string>();
            string[] artExtensions = { ".png", ".jpg" };

            // Software-list view: system/software, then system/clone, then the parent machine's
            // name, its CloneOf and RomOf as flat names, and finally the system name itself.
            if (IsInSoftlistView && _currentSystemProvider != null)
            {
                string selectedSoftware = game.SystemName;
                string? parentSystemName = game.ParentSystemName;
                string softwareName = game.Name;
                // The clone name is only used as a fallback for working software; a non-working
                // clone gets no clone candidate.
                string? softwareClone = game.Working ? game.Cloneof : null;

                searchCandidates.Add(Path.Combine(artBasePath, selectedSoftware, softwareName));
                if (!string.IsNullOrEmpty(softwareClone))
                {
                    searchCandidates.Add(Path.Combine(artBasePath, selectedSoftware, softwareClone));
                }

                string? parentClone = null;
                string? parentRomOf = null;
                if (!string.IsNullOrEmpty(parentSystemName))
                {
                    // Linear scan of every machine to read the parent's clone and ROM
                    // relationships.
                    var parentMachine = DatabaseManager.AllMachines.FirstOrDefault(m => m.Name == parentSystemName);
                    if (parentMachine != null)
                    {
                        parentClone = parentMachine.CloneOf;
                        parentRomOf = parentMachine.RomOf;
                    }
                }

                if (!string.IsNullOrEmpty(parentSystemName)) searchCandidates.Add(Path.Combine(artBasePath, parentSystemName));
                if (!string.IsNullOrEmpty(parentClone)) searchCandidates.Add(Path.Combine(artBasePath, parentClone));
                if (!string.IsNullOrEmpty(parentRomOf)) searchCandidates.Add(Path.Combine(artBasePath, parentRomOf));
                searchCandidates.Add(Path.Combine(artBasePath, selectedSoftware));
            }
            else if (!string.IsNullOrEmpty(game.SystemName))
            {
                string selectedSoftware = game.SystemName;
                string? parentSystemName = game.ParentSystemName;
                string softwareName = game.Name;
                string? softwareClone = game.Working ? game.Cloneof : null;

                searchCandidates.Add(Path.Combine(artBasePath, selectedSoftware, softwareName));
                if (!string.IsNullOrEmpty(softwareClone)) searchCandidates.Add(Path.Combine(artBasePath, selectedSoftware, softwareClone));

                string? parentClone = null;
                string? parentRomOf = null;
                if (!string.IsNullOrEmpty(parentSystemName))
                {
                    var parentMachine = DatabaseManager.AllMachines.FirstOrDefault(m => m.Name == parentSystemName);
                    if (parentMachine != null) { parentClone = parentMachine.CloneOf; parentRomOf = parentMachine.RomOf; }
                }

                if (!string.IsNullOrEmpty(parentClone))
                {
                    searchCandidates.Add(Path.Combine(artBasePath, parentClone, softwareName));
                    if (!string.IsNullOrEmpty(softwareClone)) searchCandidates.Add(Path.Combine(artBasePath, parentClone, softwareClone));
                }
                if (!string.IsNullOrEmpty(parentRomOf))
                {
                    searchCandidates.Add(Path.Combine(artBasePath, parentRomOf, softwareName));
                    if (!string.IsNullOrEmpty(softwareClone)) searchCandidates.Add(Path.Combine(artBasePath, parentRomOf, softwareClone));
                }

                if (!string.IsNullOrEmpty(parentSystemName)) searchCandidates.Add(Path.Combine(artBasePath, parentSystemName));
                if (!string.IsNullOrEmpty(parentClone)) searchCandidates.Add(Path.Combine(artBasePath, parentClone));
                if (!string.IsNullOrEmpty(parentRomOf)) searchCandidates.Add(Path.Combine(artBasePath, parentRomOf));

                // A system found in DeviceToHostMap adds the host machine and its CloneOf and
                // RomOf, after the parent candidates and before the plain system folder.
                if (!string.IsNullOrEmpty(selectedSoftware) && DatabaseManager.DeviceToHostMap.TryGetValue(selectedSoftware, out string? hostMachineName))
                {
                    searchCandidates.Add(Path.Combine(artBasePath, hostMachineName));
                    var hostMachine = DatabaseManager.AllMachines.FirstOrDefault(m => m.Name == hostMachineName);
                    if (hostMachine != null)
                    {
                        if (!string.IsNullOrEmpty(hostMachine.CloneOf)) searchCandidates.Add(Path.Combine(artBasePath, hostMachine.CloneOf));
                        if (!string.IsNullOrEmpty(hostMachine.RomOf)) searchCandidates.Add(Path.Combine(artBasePath, hostMachine.RomOf));
                    }
                }
                searchCandidates.Add(Path.Combine(artBasePath, selectedSoftware));
            }
            else
            {
                searchCandidates.Add(Path.Combine(artBasePath, game.Name));
                if (game.Working)
                {
                    if (!string.IsNullOrEmpty(game.Cloneof))
                        searchCandidates.Add(Path.Combine(artBasePath, game.Cloneof));
                    if (!string.IsNullOrEmpty(game.Romof))
                        searchCandidates.Add(Path.Combine(artBasePath, game.Romof));
                }
            }

            // The archive key is the last folder name, or the file name without extension for a
            // .zip or .7z path; for example "art\snap.zip" gives "snap".
            string baseArchiveName = new DirectoryInfo(artBasePath).Name;
            if (artBasePath.EndsWith(".zip") || artBasePath.EndsWith(".7z"))
            {
                baseArchiveName = Path.GetFileNameWithoutExtension(artBasePath);
            }

            // The trailing separator stops a sibling folder such as "snapshots" from matching the
            // prefix of a base named "snap".
            string fullArchivePath = Path.GetFullPath(artBasePath) + Path.DirectorySeparatorChar;

            foreach (var candidate in searchCandidates)
            {
                // .png is tried before .jpg for each candidate, so a candidate with both files
                // returns the .png.
                foreach (var extension in artExtensions)
                {
                    string fullPath = candidate + extension;
                    if (File.Exists(fullPath)) return fullPath;

                    string fullCandidatePath = Path.GetFullPath(fullPath);
                    // Inside the archive the entry is the path relative to the art base; for
                    // example, base "art\snap" and candidate "art\snap\nes\mario.png" give
                    // "nes\mario.png". Any other path falls back to just the file name.
                    string relativeFilename = fullCandidatePath.StartsWith(fullArchivePath, StringComparison.OrdinalIgnoreCase)
                        ? fullCandidatePath.Substring(fullArchivePath.Length)
                        : Path.GetFileName(fullPath);

                    // The path returned for an archive hit is the same disk-style path built for
                    // the File.Exists probe.
                    if (ArchiveProvider.Instance.FileExists(baseArchiveName, relativeFilename))
                    {
                        return fullPath;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Forces an immediate layout recalculation and scrollbar update.
        /// Use this only when you need the layout to update instantly (e.g. on window resize).
        /// </summary>
        internal void RecalculateLayout()
        {
            // A zero-sized or disposed control, for example a minimized window, keeps its previous
            // layout.
            if (IsDisposed || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;

            // This must run before CalculateGridLayout, which reads _imageArea.X as the grid's
            // available width.
            CalculateImageArea();
            if (GridViewMode)
                CalculateGridLayout();
            else
            {
                // In list mode the grid metrics are zeroed so DrawGrid returns at once if called.
                _gridColumns = 0; _gridRows = 0; _gridCellWidth = 0; _gridCellHeight = 0; _gridScrollRowHeight = 0;
            }
            RecalculateScrollbarTrack();

            // An active DAT overlay takes precedence; the permanent info panel is only
            // repositioned when no overlay is shown.
            if (_isDatOverlayActive)
                UpdateDatOverlayBounds();
            else if (_infoPanel.Visible)
                UpdatePermanentTextViewBounds();

            // Clears the flag, which marks that the layout needs recalculating.
            _layoutDirty = false;
        }

        private void CalculateGridLayout()
        {
            // Without a DirectWrite factory or text format, no cell size can be measured, so the
            // grid is treated as empty.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0 || _dwriteFactory == null || _gridTextFormat == null)
            {
                _gridColumns = 0; _gridRows = 0; _gridCellWidth = 0; _gridCellHeight = 0; _gridScrollRowHeight = 0;
                return;
            }
            float dpiScale = GetDpiScale();
            // The icon-size settings are used as pixel sizes and divided by the DPI scale to get
            // logical units.
            float iconSize = (SettingsManager.icon_size_mode == (int)IconSizeMode.Large) ? SettingsManager.icon_size_large : SettingsManager.icon_size_regular;
            SizeF logicalIconSize = new SizeF(iconSize / dpiScale, iconSize / dpiScale);

            // Eight "M" characters serve as a sample label width, measured in DIPs within a 400×50
            // box.
            using var tempLayout = _dwriteFactory.CreateTextLayout("MMMMMMMM", _gridTextFormat, 400, 50); // Measure in DIPs
            float logicalTextWidth = tempLayout.Metrics.Width;

            float horizontal_padding = 16;
            float vertical_padding = 10;
            float logicalTextHeight = _gridTextFormat.FontSize + 4; // A bit of extra padding for text height
            // Cell height in pixels; for example, a 48 px icon at scale 1.5 is 32 logical, plus a
            // 12 pt font + 4 = 16 and padding 10 gives 58 logical, which is 87 px.
            _gridCellHeight = (int)Math.Round((logicalIconSize.Height + logicalTextHeight + vertical_padding) * dpiScale);
            _gridScrollRowHeight = _gridCellHeight;

            float logicalClientWidth = ClientSize.Width / dpiScale;
            // This width stays in logical units until the column count is known; it is converted
            // to pixels on the last line of the else branch below.
            _gridCellWidth = (int)Math.Round((Math.Max(logicalIconSize.Width, logicalTextWidth) + horizontal_padding));

            bool drawInfoPanel = (ArtType != 0 || _infoPanel.Visible);
            float availableLogicalWidth;
            float logicalScrollbarReservedWidth = 0;

            // 28 px is reserved for the scrollbar only when the content is taller than the client
            // area.
            if (_contentHeight > ClientSize.Height)
            {
                logicalScrollbarReservedWidth = 28 / dpiScale;
            }

            if (drawInfoPanel)
            {
                // With an art or info panel, the grid fills the space left of the image area,
                // whose X is its left edge.
                availableLogicalWidth = _imageArea.X;
            }
            else
            {
                availableLogicalWidth = logicalClientWidth - logicalScrollbarReservedWidth;
            }

            // A collapsed grid area still gets one column spanning the full client width in
            // pixels.
            if (availableLogicalWidth <= 0)
            {
                _gridColumns = 1;
                _gridCellWidth = ClientSize.Width; // Grid area is collapsed, use full width for the single column
            }
            else
            {
                _gridCellWidth = Math.Max(1, _gridCellWidth);
                // Worked case: 1500 px client at scale 1.5 is 1000 logical; with 96 logical cells
                // this gives 10 columns. Each cell is then widened to 1000 × 1.5 / 10 = 150 px so
                // the columns fill the width exactly.
                _gridColumns = Math.Max(1, (int)(availableLogicalWidth / _gridCellWidth));
                _gridCellWidth = (_gridColumns > 0) ? (int)(availableLogicalWidth * dpiScale / _gridColumns) : ClientSize.Width;
            }

            // Rows are rounded up, so 23 items in 10 columns give 3 rows, with the last row partly
            // filled.
            _gridRows = (Count > 0 && _gridColumns > 0) ? (int)Math.Ceiling((double)Count / _gridColumns) : 0;
        }

        private void CalculateImageArea()
        {
            // Art type 0 or a zero-sized client leaves the image area empty, which disables the
            // side panel for grid width and the overlay's image mode.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) { _imageArea = RectangleF.Empty; return; }

            var dpiScale = GetDpiScale();
            float logicalWidth = ClientSize.Width / dpiScale;
            float logicalHeight = ClientSize.Height / dpiScale;
            float logicalScrollbarReservedWidth = 0;

            if (_contentHeight > ClientSize.Height)
            {
                logicalScrollbarReservedWidth = 28 / dpiScale;
            }

            if (ArtType == 0) { _imageArea = RectangleF.Empty; return; }

            // The image panel takes the right 40% of the width. For example, 1000 logical units
            // with a 10 offset give X = 600, Y = 10, width 400 − 10 − scrollbar reserve, and
            // height h − 20.
            float imageSectionWidth = logicalWidth * 0.4f;
            float infoSectionX = logicalWidth - imageSectionWidth;
            float offset = SettingsManager.gamelist_offset_parent / dpiScale;

            _imageArea.X = infoSectionX;
            _imageArea.Y = offset;
            _imageArea.Width = Math.Max(0, imageSectionWidth - offset - logicalScrollbarReservedWidth);
            _imageArea.Height = Math.Max(0, logicalHeight - offset * 2);
        }

        private void RecalculateScrollbarTrack()
        {
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
            {
                _scrollbarRect = RectangleF.Empty;
                return;
            }

            var dpiScale = GetDpiScale();
            float logicalWidth = ClientSize.Width / dpiScale;
            float logicalHeight = ClientSize.Height / dpiScale;

            // The track is 12 px wide and sits 8 px from the right edge; for example, at scale 1.5
            // and logical width 1000 it spans X = 986.67 − 8 = 978.67 to 986.67.
            float scrollbarWidth = 12f / dpiScale;
            float rightMargin = 8f / dpiScale;
            float offset = SettingsManager.gamelist_offset_parent / dpiScale;
            float topMargin = offset;
            float bottomMargin = offset;
            // The track is inset vertically by the parent offset at both top and bottom and
            // clamped to zero on short windows.
            float scrollbarHeight = logicalHeight - topMargin - bottomMargin;

            _scrollbarRect.Width = scrollbarWidth;
            _scrollbarRect.X = logicalWidth - scrollbarWidth - rightMargin;
            _scrollbarRect.Y = topMargin;
            _scrollbarRect.Height = Math.Max(0, scrollbarHeight);
        }

        private void UpdateDatOverlayBounds()
        {
            if (!_isDatOverlayActive || IsDisposed || !IsHandleCreated || _infoTextBox == null) return;

            // The text box scroll position is read before the move and written back afterwards, so
            // resizing the overlay does not jump its text.
            POINT scrollPos = new POINT();
            SendMessage(_infoTextBox.Handle, EM_GETSCROLLPOS, IntPtr.Zero, ref scrollPos);

            _infoTextBox.SuspendLayout();
            // Scrollbars are hidden while the bounds change and re-enabled afterwards.
            _infoTextBox.ScrollBars = RichTextBoxScrollBars.None;

            float dpiScale = GetDpiScale();
            // 1. Prepare a working rectangle to hold all coordinate calculations.
            RectangleF targetBounds = new RectangleF();
            float logicalWidth = ClientSize.Width / dpiScale;
            float logicalHeight = ClientSize.Height / dpiScale;
            float basePanelWidth = logicalWidth;
            float offset = SettingsManager.gamelist_offset_parent / dpiScale;
            float margin = 8f / dpiScale;
            targetBounds.Y = offset;
            targetBounds.Height = logicalHeight - (offset * 2);

            // 2. Set the X and Width properties of the rectangle based on the current state.
            switch (_datOverlaySizeState)
            {
                case 0: // Image Mode
                    // Image mode reuses the computed image area. If art is off and that area is
                    // empty, it recomputes the same right-40% rectangle, with the same scrollbar
                    // reserve.
                    if (_imageArea.Width > 0)
                    {
                        targetBounds.X = _imageArea.X;
                        targetBounds.Width = _imageArea.Width;
                    }
                    else
                    {
                        float logicalScrollbarReservedWidth = 0;
                        if (_contentHeight > ClientSize.Height)
                        {
                            logicalScrollbarReservedWidth = 28 / dpiScale;
                        }
                        // Fallback calculation if image area is hidden
                        float datOverlayImageWidth = basePanelWidth * 0.4f;
                        targetBounds.X = basePanelWidth - datOverlayImageWidth;
                        targetBounds.Width = Math.Max(0, datOverlayImageWidth - offset - logicalScrollbarReservedWidth);
                    }
                    break;

                case 1: // Mid Mode
                    // Mid mode is 75% of the width, right-aligned with an 8 px margin.
                    targetBounds.Width = basePanelWidth * 0.75f;
                    targetBounds.X = basePanelWidth - targetBounds.Width - margin;
                    break;

                case 2: // Left Mode
                    // Left mode fills the width minus an 8 px margin on each side.
                    targetBounds.X = margin;
                    targetBounds.Width = basePanelWidth - (margin * 2);
                    break;
            }

            // 3. Clamp and convert the final rectangle to integer pixels.
            targetBounds.Width = Math.Max(0, targetBounds.Width);
            targetBounds.Height = Math.Max(0, targetBounds.Height);
            // Each edge is rounded separately and the size is taken from the differences, so the
            // right and bottom edges land on the same pixels as other rounded coordinates.
            int intX = (int)Math.Round(targetBounds.Left * dpiScale);
            int intY = (int)Math.Round(targetBounds.Top * dpiScale);
            int intRight = (int)Math.Round(targetBounds.Right * dpiScale);
            int intBottom = (int)Math.Round(targetBounds.Bottom * dpiScale);

            // Any other size state leaves X and Width at zero, which gives a zero-width panel.
            _infoPanel.Bounds = new Rectangle(intX, intY, Math.Max(0, intRight - intX), Math.Max(0, intBottom - intY));

            _infoPanel.BringToFront();
            _infoTextBox.ScrollBars = RichTextBoxScrollBars.Vertical;
            SendMessage(_infoTextBox.Handle, EM_SETSCROLLPOS, IntPtr.Zero, ref scrollPos);
            _infoTextBox.ResumeLayout(true);
            _infoPanel.Visible = true;
        }
        
        private void UpdatePermanentTextViewBounds()
        {
            if (_infoPanel.Visible && !IsDisposed && IsHandleCreated)
            {
                var dpiScale = GetDpiScale();
                // Unlike the overlay, these coordinates are truncated rather than rounded when
                // converted to pixels.
                _infoPanel.Bounds = new Rectangle((int)(_imageArea.X * dpiScale), (int)(_imageArea.Y * dpiScale), (int)(_imageArea.Width * dpiScale), (int)(_imageArea.Height * dpiScale));
                _infoPanel.BringToFront();
            }
        }

        /// <summary>
        /// A null game counts as non-working. A working game also counts as non-working when its
        /// software-list system provider is not working, or when the host machine named by
        /// ParentSystemName is not working.
        /// </summary>
        private bool IsEffectivelyNonWorking(Game? game)
        {
            if (game == null) return true;
            if (!game.Working) return true;

            if (IsInSoftlistView && _currentSystemProvider != null && !_currentSystemProvider.Working)
                return true;

            if (!IsInSoftlistView && !string.IsNullOrEmpty(game.SystemName))
            {
                Machine? hostMachine = !string.IsNullOrEmpty(game.ParentSystemName)
                    ? DatabaseManager.AllMachines.FirstOrDefault(m => m.Name == game.ParentSystemName)
                    : null;
                if (hostMachine != null && !hostMachine.Working)
                    return true;
            }
            return false;
        }

        private void DrawList(Vortice.Direct2D1.ID2D1DeviceContext g)
        {
            _gameToDrawZoomed = null;
            if (RowHeight <= 0) return;

            // _scrollY is the distance scrolled down; negating it gives the vertical offset added
            // to each row's Y.
            int scrollY = -_scrollY;
            // For example, RowHeight 20 and _scrollY 105 give first row 5, drawn at y = 100 − 105
            // = −5, partly above the top.
            int firstVisibleRow = Math.Max(0, -scrollY / RowHeight);
            // Two extra rows beyond Rows cover partly visible rows at the bottom, clamped to the
            // last item.
            int lastVisibleRow = Math.Min(Count - 1, firstVisibleRow + Rows + 2);

            for (int i = firstVisibleRow; i <= lastVisibleRow; i++)
            {
                Rectangle rowBounds = new Rectangle(0, (i * RowHeight) + scrollY, this.ClientSize.Width, RowHeight);
                Game? gameNode = GetNodeAtRow(i);

                if (gameNode != null)
                    DrawRow(g, gameNode, rowBounds);
            }
        }

        private void DrawGrid(Vortice.Direct2D1.ID2D1DeviceContext g)
        {
            _gameToDrawZoomed = null;
            if (_gridColumns <= 0 || _gridScrollRowHeight <= 0) return;

            var scrollY = -_scrollY;
            int firstVisibleRow = Math.Max(0, -scrollY / _gridScrollRowHeight);
            // One extra row covers a partly visible row at the bottom.
            int visibleRows = _gridScrollRowHeight > 0 ? (int)Math.Ceiling((double)ClientSize.Height / _gridScrollRowHeight) + 1 : 0;
            int lastVisibleRow = Math.Min(_gridRows - 1, firstVisibleRow + visibleRows);

            for (int r = firstVisibleRow; r <= lastVisibleRow; r++)
            {
                for (int c = 0; c < _gridColumns; c++)
                {
                    // Items fill the grid row by row; with 4 columns, row 2 column 3 is item 11.
                    int gameIndex = r * _gridColumns + c;
                    // Empty slots in a partly filled last row are skipped.
                    if (gameIndex >= Count) continue;

                    Game? gameNode = GetNodeAtRow(gameIndex);
                    if (gameNode != null)
                    {
                        Rectangle cellBounds = new Rectangle(c * _gridCellWidth, (r * _gridScrollRowHeight) + scrollY, _gridCellWidth, _gridCellHeight);
                        DrawGridCell(g, gameNode, cellBounds, gameIndex == SelectedRow);
                    }
                }
            }
        }

        private void DrawGridCell(Vortice.Direct2D1.ID2D1DeviceContext g, Game game, Rectangle cellBounds, bool isSelected)
        {
            var dpiScale = GetDpiScale();
            // Cell bounds arrive in pixels and are converted to DIPs for Direct2D. The clip pushed
            // here keeps the icon and text inside the cell and is popped at the end of the method.
            var cellRect = new Vortice.Mathematics.Rect(cellBounds.X / dpiScale, cellBounds.Y / dpiScale, cellBounds.Width / dpiScale, cellBounds.Height / dpiScale);
            var interpolationMode = Vortice.Direct2D1.InterpolationMode.HighQualityCubic;
            g.PushAxisAlignedClip(cellRect, Vortice.Direct2D1.AntialiasMode.PerPrimitive);

            // Selection Highlight
            if (isSelected)
            {
                Color highlight = _hasGamelistFocus ? SystemColors.Highlight : SystemColors.ControlDark;
                // The highlight is the system highlight colour when the list has focus, otherwise
                // ControlDark, with alpha set by the selection transparency percent.
                using var b = g.CreateSolidColorBrush(new Vortice.Mathematics.Color4(highlight.R / 255f, highlight.G / 255f, highlight.B / 255f, SettingsManager.selection_transparency_percent / 100f));
                g.FillRectangle(cellRect, b);
            }

            // Icon
            float iconSize = (SettingsManager.icon_size_mode == (int)IconSizeMode.Large) ? SettingsManager.icon_size_large : SettingsManager.icon_size_regular;
            SizeF logicalIconSize = new SizeF(iconSize / dpiScale, iconSize / dpiScale);
            float logicalPadding = 5;
            // The icon is centred horizontally, 5 DIPs below the top of the cell.
            float iconX = cellRect.X + (cellRect.Width - logicalIconSize.Width) / 2;
            float iconY = cellRect.Y + logicalPadding;
            var iconDestRect = new Vortice.Mathematics.Rect(iconX, iconY, logicalIconSize.Width, logicalIconSize.Height);

            if (_iconAtlasGpu != null)
            {
                Rectangle sourceAtlasRect = GetIconRectForGame(game);
                if (!sourceAtlasRect.IsEmpty)
                {
                    float opacity = _isIconFading ? _iconOpacity : 1.0f;
                    // Clone icons are dimmed by the clone transparency percent unless selected or
                    // a favorite; this multiplies any fade-in opacity already applied.
                    if (game.IsClone && !isSelected && !game.IsFavorite)
                        opacity *= (SettingsManager.clone_icon_transparency_percent / 100f);

                    // The atlas source rectangle is in pixels and is converted to DIPs here, in
                    // the same way as the cell.
                    var sourceAtlasRectF = new Vortice.Mathematics.Rect(sourceAtlasRect.X / dpiScale, sourceAtlasRect.Y / dpiScale, sourceAtlasRect.Width / dpiScale, sourceAtlasRect.Height / dpiScale);
                    g.DrawBitmap(_iconAtlasGpu, iconDestRect, opacity, interpolationMode, sourceAtlasRectF);

                    // Non-working Overlay
                    if (IsEffectivelyNonWorking(game) && SettingsManager.non_working_overlay && _nonWorkingOverlayGpu != null)
                    {
                        // The badge is 37.5% of the icon width, placed at the icon's bottom-right
                        // corner; for example, a 32 DIP icon gets a 12 DIP badge.
                        float overlaySize = logicalIconSize.Width * 0.375f;
                        var overlayBounds = new Vortice.Mathematics.Rect(iconDestRect.Right - overlaySize, iconDestRect.Bottom - overlaySize, overlaySize, overlaySize);
                        var sourceOverlayRect = new Vortice.Mathematics.Rect(0, 0, _nonWorkingOverlayGpu.Size.Width, _nonWorkingOverlayGpu.Size.Height);
                        g.DrawBitmap(_nonWorkingOverlayGpu, overlayBounds, opacity, interpolationMode, sourceOverlayRect);
                    }
                }
            }

            // Text
            var textAreaBounds = new Vortice.Mathematics.Rect(cellRect.X, iconDestRect.Bottom, cellRect.Width, cellRect.Bottom - iconDestRect.Bottom);
            string displayText = game.Name;
            // Items whose Index is below the favorites count, the leading block of the list, count
            // as favorites outside Games favorites mode and outside the software-list view.
            bool isFavoriteItem = !IsInSoftlistView && FavoritesMode != FavoritesMode.Games && game.Index < _favoriteGameList.Count;
            bool isNonWorking = IsEffectivelyNonWorking(game);

            // Determine text color
            Vortice.Direct2D1.ID2D1SolidColorBrush? textColor;
            // Colour precedence: selected first, then non-working, then favorite, then clone or
            // normal text.
            if (isSelected) textColor = _highlightTextBrush;
            else if (isNonWorking) textColor = _nonworkingTextBrush;
            else if (isFavoriteItem) textColor = _favoriteTextBrush;
            else textColor = game.IsClone ? _cloneTextBrush : _textBrush;

            if (textColor != null && _gridTextFormat != null)
            {
                g.DrawText(displayText, _gridTextFormat, textAreaBounds, textColor, Vortice.Direct2D1.DrawTextOptions.Clip);
            }
            g.PopAxisAlignedClip();
        }
    }
}
