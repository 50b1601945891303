/*
 * Turns MAME's stderr text into a short list of error messages and shows them in a modal overlay
 * centred on the owning form. The same partial class also keeps the list's scrolling and hover
 * behaviour: it recolours the scrollbar, clamps the scroll offset, and shows an info tooltip over
 * the art. It also routes clicks on the art and info overlay, toggles the text art panel and its
 * focus, and builds the Direct2D background. Painting is driven by the shared `_isDirty` flag.
 * Pointer positions are converted between pixels and DIPs with `GetDpiScale`.
 */
using IV_Play.Classes;
using SharpCompress.Archives;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        /// <summary>
        /// Works in two passes over the text. The first pass keeps the text after a "Fatal error: "
        /// or "Error: " prefix on each trimmed line, and those results are returned if there are
        /// any. Otherwise the second pass keeps lines that contain "NOT FOUND". Null or empty
        /// input, or any exception while reading, gives an empty list. For example, "  Fatal error:
        /// Required files are missing" yields "Required files are missing".
        /// </summary>
        private List<string> ParseMameErrorOutput(string stderrOutput)
        {
            if (string.IsNullOrEmpty(stderrOutput))
                return [];
            try
            {
                List<string> errorLines = [];
                using (StringReader reader = new(stderrOutput))
                {
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string trimmedLine = line.Trim();
                        // Both searches ignore case, so "Error: " also matches inside "Fatal
                        // error: ". On such a line both branches cut at the same spot: fatalIndex
                        // 0 + 13 = 13, or errorIndex 6 + 7 = 13. The fatal prefix wins only when
                        // the two occur at different places.
                        int errorIndex = trimmedLine.IndexOf("Error: ", StringComparison.OrdinalIgnoreCase);
                        int fatalIndex = trimmedLine.IndexOf("Fatal error: ", StringComparison.OrdinalIgnoreCase);
                        int indexOfError = -1;
                        if (fatalIndex != -1)
                        {
                            indexOfError = fatalIndex + "Fatal error: ".Length;
                        }
                        else if (errorIndex != -1)
                        {
                            indexOfError = errorIndex + "Error: ".Length;
                        }
                        if (indexOfError != -1)
                        {
                            // The rest of the line after the prefix becomes the message. A prefix
                            // with nothing after it trims to empty and is skipped by the next
                            // check.
                            string errorMessage = trimmedLine.Substring(indexOfError).Trim();
                            if (!string.IsNullOrEmpty(errorMessage))
                            {
                                errorLines.Add(errorMessage);
                            }
                        }
                    }
                }
                if (errorLines.Any())
                {
                    LogDebug($"Parsed {errorLines.Count} primary error lines from stderr.");
                    return errorLines;
                }
                // This fallback pass runs only when no prefixed line was found, so it appends to a
                // list that is still empty.
                using (StringReader reader = new(stderrOutput))
                {
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // The test is "> 0", not ">= 0", so a line that begins with "NOT FOUND" at
                        // index 0 is not collected.
                        if (line.IndexOf("NOT FOUND", StringComparison.OrdinalIgnoreCase) > 0)
                        {
                            errorLines.Add(line.Trim());
                        }
                    }
                }
                LogDebug($"No 'Error:' or 'Fatal error:' lines found. Returning {errorLines.Count} raw 'NOT FOUND' lines as fallback.");
                return errorLines;
            }
            catch (Exception ex)
            {
                LogDebug("Error parsing MAME error output: " + ex.Message);
                return [];
            }
        }
        /// <summary>
        /// Can be called off the UI thread: parsing runs on the caller's thread, and only the
        /// display is marshalled with BeginInvoke. The caller therefore does not wait for the modal
        /// dialog to close. Blank output, or output with no recognised lines, shows nothing.
        /// </summary>
        public void ShowMameErrorOverlayFromThread(string errorOutput)
        {
            if (string.IsNullOrWhiteSpace(errorOutput))
            {
                return;
            }
            var errorLines = ParseMameErrorOutput(errorOutput);
            if (errorLines.Any())
            {
                this.BeginInvoke(new Action(() => ShowMameErrorOverlay(errorLines)));
            }
        }
        private void ShowMameErrorOverlay(List<string> errorLines)
        {
            if (errorLines == null || !errorLines.Any())
                return;
            LogDebug($"Showing MAME error overlay for {errorLines.Count} lines.");
            // Other overlays, and any error overlay still referenced by the field, are closed
            // before the new one is built.
            DismissAllOverlays();
            _mameErrorOverlayForm?.Close();
            // A 20-pixel padding on each side insets the text box. Padding.Horizontal and
            // Padding.Vertical are therefore 40 each in the sizing below.
            Padding padding = new(20);
            _mameErrorOverlayForm = new ErrorOverlayForm
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                BackColor = Color.FromArgb(45, 45, 48),
                Owner = this.FindForm(),
                Opacity = 0.96,
                Padding = padding
            };
            // The field is cleared on close so a later call does not Close() a disposed form, and
            // focus goes back to the list; the form is disposed once ShowDialog returns.
            _mameErrorOverlayForm.FormClosed += (s, args) =>
            {
                LogDebug("MAME error overlay form closed.");
                _mameErrorOverlayForm = null;
                SetFocus();
            };
            // Sized first from the form's default client area; it is resized once the final form
            // size is known.
            RichTextBox errorTextBox = new()
            {
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ReadOnly = true,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = SettingsManager.info_font_color,
                BorderStyle = BorderStyle.None,
                Font = SettingsManager.info_font,
                Padding = new Padding(5),
                WordWrap = false,
                ScrollBars = RichTextBoxScrollBars.Both,
                Left = padding.Left,
                Top = padding.Top,
                Width = _mameErrorOverlayForm.ClientSize.Width - padding.Horizontal,
                Height = _mameErrorOverlayForm.ClientSize.Height - padding.Vertical
            };
            _mameErrorOverlayForm.Controls.Add(errorTextBox);
            // Lets through only navigation keys and Ctrl+C / Ctrl+A for copying. Every other key,
            // plain C and A included, is marked handled and its key press suppressed.
            errorTextBox.KeyDown += (s, e) =>
            {
                switch (e.KeyCode)
                {
                    case Keys.PageUp:
                    case Keys.PageDown:
                    case Keys.Home:
                    case Keys.End:
                    case Keys.Left:
                    case Keys.Up:
                    case Keys.Right:
                    case Keys.Down:
                        e.Handled = false;
                        break;
                    case Keys.C:
                    case Keys.A:
                        if (e.Control)
                        {
                            e.Handled = false;
                        }
                        else
                        {
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                        }
                        break;
                    default:
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                        break;
                }
            };
            // The text is a header, a blank line, one line per parsed message, another blank line
            // and a closing hint.
            StringBuilder sb = new();
            sb.AppendLine("MAME reported the following errors:");
            sb.AppendLine();
            foreach (string line in errorLines)
            {
                sb.AppendLine(line);
            }
            sb.AppendLine();
            sb.AppendLine("(Press ESC to close)");
            errorTextBox.Clear();
            errorTextBox.Text = sb.ToString();
            Form? owner = this.FindForm();
            if (owner != null)
            {
                // Sizing example with an owner client area of 1600x900 and a 17-pixel scrollbar.
                // The halves are 800x450 and the 80% caps are 1280x720. availableContentWidth =
                // 800-40-17-40 = 703, and fitWidth = max(100, min(703, 1183)) = 703, which is the
                // width the text is measured at. finalWidth is then clamped between 400 (half of
                // the half) and 1280. finalHeight is clamped between 225 and 720.
                int maxScreenWidth = (int)(owner.ClientSize.Width * 0.5);
                int maxScreenHeight = (int)(owner.ClientSize.Height * 0.5);
                // Max overlay size (80% of owner)
                int maxOverlayWidth = (int)(owner.ClientSize.Width * 0.8);
                int maxOverlayHeight = (int)(owner.ClientSize.Height * 0.8);
                // Account for padding and potential scrollbar widths
                int scrollbarWidth = SystemInformation.VerticalScrollBarWidth;
                int availableContentWidth = maxScreenWidth - padding.Horizontal - scrollbarWidth - 40;
                int fitWidth = Math.Max(100, Math.Min(availableContentWidth, maxOverlayWidth - padding.Horizontal - scrollbarWidth - 40));
                Size proposedSize = new(fitWidth, int.MaxValue);
                Size textSize = errorTextBox.GetPreferredSize(proposedSize);
                // The height of a four-line sample in the box's font is added to the measured text
                // height as extra vertical room.
                int lineHeight = TextRenderer.MeasureText("A\nA\nA\nA", errorTextBox.Font).Height;
                int desiredClientWidth = textSize.Width + padding.Horizontal + scrollbarWidth + 40;
                int desiredClientHeight = textSize.Height + lineHeight + padding.Vertical + SystemInformation.HorizontalScrollBarHeight + 40;
                int finalWidth = Math.Min(Math.Max(desiredClientWidth, maxScreenWidth / 2), maxOverlayWidth);
                int finalHeight = Math.Min(Math.Max(desiredClientHeight, maxScreenHeight / 2), maxOverlayHeight);
                _mameErrorOverlayForm.Size = new(finalWidth, finalHeight);
                // The text box is refitted inside the padding after the form has been resized.
                errorTextBox.Width = _mameErrorOverlayForm.ClientSize.Width - padding.Horizontal;
                errorTextBox.Height = _mameErrorOverlayForm.ClientSize.Height - padding.Vertical;
                // Centres the overlay on the owner's outer bounds, using the owner's Left and Top
                // as the origin.
                _mameErrorOverlayForm.Left = owner.Left + (owner.Width - finalWidth) / 2;
                _mameErrorOverlayForm.Top = owner.Top + (owner.Height - finalHeight) / 2;
                // A hidden owner is shown and activated first, so the modal dialog has a visible
                // parent.
                if (!owner.Visible)
                {
                    owner.Visible = true;
                    owner.Activate();
                }
                // ShowDialog blocks until the overlay closes. The using statement captured the
                // form reference on entry, so it disposes that instance even though FormClosed has
                // already nulled the field.
                using (_mameErrorOverlayForm) _mameErrorOverlayForm.ShowDialog(owner);
            }
            else
            {
                // Without an owning form, the overlay uses a fixed 500x400 size, is centred on the
                // screen and is shown without an owner.
                _mameErrorOverlayForm.Size = new(500, 400);
                _mameErrorOverlayForm.StartPosition = FormStartPosition.CenterScreen;
                errorTextBox.Width = _mameErrorOverlayForm.ClientSize.Width - padding.Horizontal;
                errorTextBox.Height = _mameErrorOverlayForm.ClientSize.Height - padding.Vertical;
                using (_mameErrorOverlayForm) _mameErrorOverlayForm.ShowDialog();
            }
        }
        /// <summary>
        /// Returns early until DirectX is ready. Otherwise the thumb colours get alpha 0.6 when
        /// idle and 0.9 when active, and the track uses a dark grey for every theme except "White"
        /// and "Sunset". The device brushes are then rebuilt and a redraw is requested.
        /// </summary>
        public void RefreshColorBrushes()
        {
            if (!_isDirectXReady)
                return;
            LogDebug("[GL] RefreshColorBrushes() called.");
            _scrollThumbColor = SettingsManager.scrollbar_thumb_color.ToColor4(0.6f);
            _scrollThumbActiveColor = SettingsManager.scrollbar_thumb_active_color.ToColor4(0.9f);
            bool isDarkTheme = SettingsManager.gamelist_theme != "White" && SettingsManager.gamelist_theme != "Sunset";
            _scrollbarTrackColor = isDarkTheme ? new(0.3f, 0.3f, 0.3f, 0.30f) : new(0.70f, 0.70f, 0.70f, 0.30f);
            LogDebug($"[RefreshColorBrushes] Syncing scrollbar colors: Track={_scrollbarTrackColor}, Thumb={_scrollThumbColor}, ActiveThumb={_scrollThumbActiveColor}");
            CreateOrUpdateDeviceDependentBrushes();
            InvalidateView();
        }
        private void GameList_MouseMove(object sender, MouseEventArgs e)
        {
            // Scrollbar handling applies only when art is shown, the content is taller than the
            // control and the pointer is inside it.
            if (ArtType != 0 && _contentHeight > ClientSize.Height && ClientRectangle.Contains(e.Location))
            {
                UpdateScrollbarThumb();
                float dpiScale = GetDpiScale();
                // Converts the pointer from pixels to DIPs to match _scrollThumbRect. At a scale
                // of 1.5, pixel (300,150) becomes (200,100).
                PointF dipLocation = new(e.Location.X / dpiScale, e.Location.Y / dpiScale);
                // While the thumb is being dragged, the move goes to the base handler and the
                // tooltip logic below is skipped.
                if (_isDraggingThumb)
                {
                    base.OnMouseMove(e);
                    return;
                }
                Cursor = _scrollThumbRect.Contains(dipLocation)
                    ? Cursors.Default
                    : Cursors.Default;
            }
            else
            {
                Cursor = Cursors.Default;
            }
            // With no art type or no art path there is nothing to describe, so a visible tooltip
            // is handed to the hide timer.
            if (ArtType == 0 || string.IsNullOrEmpty(_currentArtPathForTooltip))
            {
                if (_isArtTooltipVisible)
                {
                    _artTooltipHideTimer?.Start();
                }
                return;
            }
            const int infoBoxSize = 50;
            // _imageArea is in DIPs and is scaled to pixels. The hotspot is a 50x50-pixel square
            // in its top-right corner. For example, (100,20,400,300) at scale 1.25 becomes
            // (125,25,500,375), so the hotspot covers x 575–625 and y 25–75.
            Rectangle imagePixelArea = new((int)(_imageArea.X * GetDpiScale()), (int)(_imageArea.Y * GetDpiScale()),
                                           (int)(_imageArea.Width * GetDpiScale()), (int)(_imageArea.Height * GetDpiScale()));
            Rectangle infoButtonArea = new(imagePixelArea.Right - infoBoxSize, imagePixelArea.Top, infoBoxSize, infoBoxSize);
            if (infoButtonArea.Contains(e.Location))
            {
                // Stopping the hide timer keeps the tooltip up while the pointer stays in the
                // hotspot. The text is built only when the tooltip is not already showing.
                _artTooltipHideTimer?.Stop();
                if (!_isArtTooltipVisible)
                {
                    // A path that does not exist on disk is treated as an archive entry, so only
                    // its name and dimensions are shown.
                    var isArchiveEntry = !File.Exists(_currentArtPathForTooltip);
                    string tooltipText;
                    string resolution = "N/A";
                    if (_currentArtImage != null)
                    {
                        resolution = $"{_currentArtImage.PixelSize.Width} x {_currentArtImage.PixelSize.Height}";
                    }
                    if (isArchiveEntry)
                    {
                        var fileName = Path.GetFileName(_currentArtPathForTooltip);
                        tooltipText = $"Filename: {fileName}\n" +
                                      $"Dimensions: {resolution}\n" +
                                      $"(From Archive)";
                    }
                    else
                    {
                        // Reading file details can throw, and the tooltip then shows a fallback
                        // message instead of failing.
                        try
                        {
                            var fileInfo = new FileInfo(_currentArtPathForTooltip);
                            var fileName = fileInfo.Name;
                            var fileDate = fileInfo.LastWriteTime.ToString("MM/dd/yyyy h:mm tt");
                            var fileSize = FormatFileSize(fileInfo.Length);
                            tooltipText = $"Filename: {fileName}\n" +
                                          $"Dimensions: {resolution}\n" +
                                          $"Date: {fileDate}\n" +
                                          $"Size: {fileSize}";
                        }
                        catch (Exception ex)
                        {
                            LogDebug($"Could not get file info for tooltip: {ex.Message}");
                            tooltipText = "Error loading file info.";
                        }
                    }
                    // The tooltip is placed 15 pixels right of and 20 pixels below the pointer.
                    _artInfoTooltip?.Show(tooltipText, this, e.Location.X + 15, e.Location.Y + 20);
                    _isArtTooltipVisible = true;
                }
            }
            else if (_isArtTooltipVisible)
            {
                _artTooltipHideTimer?.Start();
            }
        }
        /// <summary>
        /// Uses 1024-based units with one decimal. 1,048,576 gives "1.0 MB", 1536 gives "1.5 KB"
        /// and 1023 gives "1023 bytes".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes >= 1024 * 1024)
            {
                return $"{(bytes / 1048576.0):0.0} MB";
            }
            if (bytes >= 1024)
            {
                return $"{(bytes / 1024.0):0.0} KB";
            }
            return $"{bytes} bytes";
        }
        /// <summary>
        /// Grid height is rows times the scroll row height, and is counted only when columns and
        /// row height are positive. List height is Count times RowHeight. _scrollY is then clamped
        /// into [0, content − client]. For example, 100 rows of 20 in a 500-pixel client give a
        /// maximum of 1500, so 1800 becomes 1500.
        /// </summary>
        internal void RecomputeContentHeight()
        {
            int gridContentHeight = (_gridColumns > 0 && _gridScrollRowHeight > 0) ? _gridRows * _gridScrollRowHeight : 0;
            _contentHeight = GridViewMode ? gridContentHeight : Count * RowHeight;
            _scrollY = Math.Max(0, Math.Min(_scrollY, Math.Max(0, _contentHeight - ClientSize.Height)));
        }
        /// <summary>
        /// Redraws only when the clamped offset actually changed. During a thumb drag it moves the
        /// thumb and renders at once; otherwise it only invalidates.
        /// </summary>
        private void ScrollBy(int deltaPixels)
        {
            int previousScrollY = _scrollY;
            int maxScroll = Math.Max(0, _contentHeight - ClientSize.Height);
            _scrollY = Math.Clamp(_scrollY + deltaPixels, 0, maxScroll);
            if (previousScrollY != _scrollY)
            {
                if (_isDraggingThumb)
                {
                    UpdateScrollbarThumb();
                    Render();
                }
                else
                {
                    InvalidateView();
                }
            }
        }
        private void _infoTextBox_GotFocus(object? sender, EventArgs e)
        {
            LogDebug("Gamelist._infoTextBox got focus.");
        }
        private void _infoTextBox_LostFocus(object? sender, EventArgs e)
        {
            LogDebug("Gamelist._infoTextBox lost focus.");
        }
        /// <summary>
        /// Marks these keys as input keys so they reach the text box's own key handling instead of
        /// being consumed as dialog or navigation keys.
        /// </summary>
        private void _infoTextBox_PreviewKeyDown(object? sender, PreviewKeyDownEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                case Keys.PageUp:
                case Keys.PageDown:
                case Keys.Home:
                case Keys.End:
                case Keys.Tab:
                case Keys.Escape:
                case Keys.Oemtilde:
                    e.IsInputKey = true;
                    break;
            }
        }
        private void Overlay_MouseDown(object? sender, MouseEventArgs e)
        {
            if (_isDatOverlayActive)
            {
#pragma warning disable CA1416
                // With the DAT overlay active, a left click outside the info panel toggles the
                // overlay and a left click inside cycles its content. A right click anywhere
                // cycles its size. Focus then returns to the list.
                if (!_infoPanel!.Bounds.Contains(e.Location) && e.Button == MouseButtons.Left)
                {
                    ToggleDatOverlay();
                }
                else
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        CycleDatOverlay(true);
                    }
                    else if (e.Button == MouseButtons.Right)
                    {
                        CycleDatOverlaySize(true);
                    }
                }
#pragma warning restore CA1416
                Focus();
                return;
            }
            if (e.Button == MouseButtons.Left)
            {
                LogDebug("Left-click in permanent art area. Toggling Art Type.");
                // Steps through the art types and wraps to the first; with 5 paths, type 4 becomes
                // 0. The choice is saved to settings and the art is reloaded.
                ArtType = (ArtType + 1) % SettingsManager.ArtPaths.Count;
                SettingsManager.art_type = ArtType;
                UpdateCurrentArtAsync();
            }
        }
        private void UpdateArtViewAndFocus(bool giveFocusToTextView)
        {
            LogDebug($"UpdateArtViewAndFocus called. giveFocus: {giveFocusToTextView}");
            bool isTextViewActive = IsTextArtViewActive();
            LogDebug($" - IsTextArtViewActive: {isTextViewActive}");
            // The earlier visibility is kept to decide focus. The panel only takes focus when it
            // becomes visible, and focus only comes back to the list when it hides.
            bool wasVisible = _infoPanel!.Visible;
            _infoPanel.Visible = isTextViewActive;
            LogDebug($" - Panel visibility was: {wasVisible}, is now: {_infoPanel.Visible}");
            if (isTextViewActive)
            {
                _infoTextBox!.Text = _currentInfoText;
                // The caret reset is posted with BeginInvoke so it runs after the text box has
                // taken the new text, leaving the view at the top.
                BeginInvoke(() =>
                {
                    _infoTextBox.SelectionStart = 0;
                    _infoTextBox.SelectionLength = 0;
                    _infoTextBox.ScrollToCaret();
                });
                if (giveFocusToTextView && !wasVisible && !_suppressTextViewFocus)
                {
                    ActivateTextView();
                }
                UpdatePermanentTextViewBounds();
            }
            else
            {
                // Taking the hidden box out of the tab order keeps Tab from landing on it.
                _infoTextBox!.TabStop = false;
                if (wasVisible)
                {
                    Focus();
                }
            }
        }
        private void CreateBackgroundResources()
        {
            // The previous bitmap and brush are disposed and cleared first, so each stays null
            // unless it is rebuilt below.
            _d2dBackground?.Dispose();
            _d2dBackground = null;
            _d2dBackgroundBrush?.Dispose();
            _d2dBackgroundBrush = null;
            if (base.BackgroundImage != null && _d2dContext != null)
            {
                // An image no larger than the minimum size in both dimensions is tiled; a larger
                // one is kept as a single bitmap. At most one of the two fields ends up set.
                bool shouldTile = base.BackgroundImage.Width <= SettingsManager.ResizeBgMinWidth && base.BackgroundImage.Height <= SettingsManager.ResizeBgMinHeight;
                // The converter is given a GDI+ copy of the background image, and the copy is
                // disposed when the block ends.
                using var tempBitmap = new Bitmap(base.BackgroundImage);
                var background = ImageLoader.GdiToD2dBitmapWithMatchingDpi(_d2dContext, tempBitmap);
                if (background != null)
                {
                    if (shouldTile)
                    {
                        var bitmapBrushProperties = new BitmapBrushProperties
                        {
                            ExtendModeX = ExtendMode.Wrap,
                            ExtendModeY = ExtendMode.Wrap,
                            InterpolationMode = BitmapInterpolationMode.Linear
                        };
                        _d2dBackgroundBrush = _d2dContext.CreateBitmapBrush(background, (BitmapBrushProperties?)bitmapBrushProperties, default);
                        // The brush holds the bitmap it needs, so the local reference is released
                        // here.
                        background.Dispose();
                    }
                    else
                    {
                        _d2dBackground = background;
                    }
                }
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Renders only when the view has been marked dirty.
            if (_isDirty)
            {
                Render();
            }
        }
        /// <summary>
        /// Left empty so WinForms does not erase the background before the Direct2D frame is drawn.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        { }
        private long GetGpuMemoryUsageMb()
        {
            if (_dxgiAdapter != null)
            {
                try
                {
                    // Reports current use of the adapter's local memory segment, queried for node
                    // 0, in whole megabytes. 536,870,912 bytes gives 512. A failed query or a
                    // missing adapter gives 0.
                    return (long)(_dxgiAdapter.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local).CurrentUsage / (1024 * 1024));
                }
                catch
                {
                    return 0;
                }
            }
            return 0;
        }
    }
}
