/*
 * Derives the list's colour scheme from the background image, builds and tears down the Direct2D
 * drawing target, draws each frame, and turns key presses into navigation, search, overlay control
 * and game launches. AdaptColorSchemeToBackground reduces the background to one average colour,
 * lets SettingsManager pick theme colours from it, copies them into the text and scrollbar colour
 * fields, and then rebuilds the brushes that Render uses. Render does nothing until DirectX is
 * ready; it swaps in pending art, draws between BeginDraw and EndDraw, presents, and calls
 * InitializeDirectX again when the device is lost. OnKeyDown sends keys first to open overlays,
 * then to the text view, then to list handling, and OnKeyUp resets the GC mode, the Control flag
 * and the multi-launch count.
 */
using IV_Play.Classes;
using IV_Play.Properties; // Make sure this is included for Properties.Resources
using System;
using System.Drawing;
using System.Runtime;
using System.Text;
using System.Windows.Forms;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using DrawingPoint = System.Drawing.Point;


namespace IV_Play
{
    public partial class GameList : UserControl
    {
        /// <summary>
        /// Reduces an image to one opaque average colour. It returns
        /// SettingsManager.background_color for a null image, for a zero-sized sample or on any
        /// failure. It returns Color.Transparent as a marker when the image is the default
        /// background resource.
        /// </summary>
        private System.Drawing.Color GetDominantColorFromImage(System.Drawing.Image img)
        {
            // With no image there is nothing to sample, so the configured background colour stands
            // in.
            if (img == null)
            {
                return SettingsManager.background_color;
            }

            // *** Check if the image is the specific DEFAULT background instance ***
            if (img == Properties.Resources.Default_Background)
            {
                // This is reached only when img is the very object held by the resource, because
                // == on Image compares references. AdaptColorSchemeToBackground tests for
                // Transparent, and a computed average can never equal it because the average is
                // built with full alpha.
                LogDebug("Using default background, dominant color calculation skipped (will use static 'Default' theme).");
                return System.Drawing.Color.Transparent; // Return Transparent to signal default
            }
            // --- End Default Background Check ---

            long sumR = 0, sumG = 0, sumB = 0;
            int count = 0;
            // These are declared outside the try so that the pixel count can still be computed
            // after the scaled bitmap has been disposed.
            int width = 0, height = 0;
            try
            {
                // Use a small size for performance calculation of sample background art
                using (var tmp = new Bitmap(img, new Size(32, 32)))
                {
                    // The Bitmap(Image, Size) constructor stretches the image to 32x32. That gives
                    // 1024 pixels, so GetPixel stays cheap whatever the source size is.
                    width = tmp.Width; height = tmp.Height;
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            var c = tmp.GetPixel(x, y);
                            // Only red, green and blue are summed, and alpha is ignored. Each sum
                            // is at most 255 * 1024 = 261,120.
                            sumR += c.R;
                            sumG += c.G;
                            sumB += c.B;
                        }
                    }
                }
                int ptCount = width * height;
                // This guards the division below against an empty sample.
                if (ptCount == 0) return SettingsManager.background_color;
                // For example, if every sampled pixel were (200,100,50), the sums would be
                // 204,800, 102,400 and 51,200, and dividing each by 1024 gives back (200,100,50).
                // FromArgb with three components sets alpha to 255.
                return System.Drawing.Color.FromArgb((int)(sumR / ptCount), (int)(sumG / ptCount), (int)(sumB / ptCount));
            }
            catch (Exception ex)
            {
                // Catch exceptions during GetPixel or Bitmap creation
                LogDebug($"Error calculating dominant color: {ex.Message}. Using SettingsManager.background_color.");
                // A failure in scaling or reading pixels falls back to the configured colour, so
                // theme adaptation still has a colour to work from.
                return SettingsManager.background_color; // Fallback on error
            }
        }

        /// <summary>
        /// Picks the whole theme from the background. The default image gets the static Default
        /// theme and its fixed scrollbar and border colours. Any other image passes its average
        /// colour and brightness to SettingsManager.ApplyThemeDerivedColors. Either way, the four
        /// text colours and the scrollbar colours are then copied from SettingsManager, and
        /// CreateOrUpdateDeviceDependentBrushes runs last so the brushes pick up the new values.
        /// </summary>
        public void AdaptColorSchemeToBackground(System.Drawing.Image backgroundImage, bool allowBrightOverride = true)
        {
            LogDebug($"[AdaptColorScheme] Executing... allowBrightOverride={allowBrightOverride}");
            System.Drawing.Color backgroundColorDrawing = GetDominantColorFromImage(backgroundImage);
            // GetBrightness is the HSL lightness (max + min) / 2 / 255. For (200,100,50) that is
            // 250 / 2 / 255, about 0.49. The default-background marker is treated as brightness 0.
            float brightness = (backgroundColorDrawing == System.Drawing.Color.Transparent) ? 0 : backgroundColorDrawing.GetBrightness();
            bool isDefaultBackground = (backgroundColorDrawing == System.Drawing.Color.Transparent);
            // --- Apply Theme Logic ---
            if (isDefaultBackground)
            {
                // Scenario: Default background image
                LogDebug("[AdaptColorScheme] Using default background. Applying static 'Default' theme and derived colors.");
                // ApplyTheme sets the Default colours first, and the lines after it also record
                // Default as both the session theme and the user-selected theme.
                SettingsManager.ApplyTheme("Default"); // Set internal state including game_list_color etc.
                SettingsManager.gamelist_theme = "Default";
                SettingsManager.user_selected_theme = "Default";

                // Explicitly set theme colors for Default state
                SettingsManager.scrollbar_thumb_color = SettingsManager.DefaultScrollbarThumbColor;
                SettingsManager.scrollbar_thumb_active_color = SettingsManager.DefaultScrollbarThumbActiveColor;
                SettingsManager.art_border_color = SettingsManager.DefaultArtBorderColor;

                 LogDebug("[AdaptColorScheme] Applied DEFAULT scrollbar thumb and art border colors for default theme.");
            }
            else
            {
                // Scenario: Actual custom background image with content
                LogDebug($"[AdaptColorScheme] Calling SettingsManager.ApplyThemeDerivedColors with brightness {brightness:F4} and allowBrightOverride={allowBrightOverride}.");
                // allowBrightOverride is passed through unchanged. RefreshThemeNow passes true,
                // and other callers may pass false.
                SettingsManager.ApplyThemeDerivedColors(brightness, backgroundColorDrawing, allowBrightOverride);
            }
            // --- Gamelist Text Color Override / Fallback ---
            this.ParentColor = SettingsManager.game_list_color;
            // Like ParentColor on the line above, these copies run after either branch. The list
            // text therefore follows whatever colours SettingsManager now holds, including any
            // that ApplyThemeDerivedColors changed.
            this.CloneColor = SettingsManager.game_list_clone_color;
            this.FavoriteColor = SettingsManager.favorites_color;
            this.NonworkingColor = SettingsManager.game_list_nonworking_color;

            LogDebug($"[AdaptColorScheme] Final text colors set: Parent={this.ParentColor}, Clone={this.CloneColor}, Fav={this.FavoriteColor}, NonW={this.NonworkingColor} (Session Theme: {SettingsManager.gamelist_theme})");

            // --- Set Final Scrollbar Colors (using result of theme logic) ---
            this._scrollThumbColor = SettingsManager.scrollbar_thumb_color.ToColor4(0.6f);
            this._scrollThumbActiveColor = SettingsManager.scrollbar_thumb_active_color.ToColor4(0.90f);

            // Calculate track color based on brightness
            bool needsLightTrack = true; // Default track for dark themes
            // The track turns dark only for a custom image whose average brightness reaches
            // brightness_threshold. The default background has brightness 0 and is also excluded
            // explicitly, so it keeps the light track.
            if (!isDefaultBackground && brightness >= SettingsManager.brightness_threshold)
            {
                needsLightTrack = false; // Use dark track for light themes
            }
            // Explicitly check if the current theme name is White for overriding track
            if (SettingsManager.gamelist_theme == "White")
            {
                // This check runs after the brightness test, so a session theme named White forces
                // the dark track whatever the measured brightness is.
                needsLightTrack = false;
            }

             // Both tracks have alpha 0.3 and differ only in grey level: 0.3 on dark backgrounds
             // and 0.7 on light ones.
             _scrollbarTrackColor = needsLightTrack ? new Color4(0.3f, 0.3f, 0.3f, 0.3f) : new Color4(0.7f, 0.7f, 0.7f, 0.3f);

             LogDebug($"[AdaptColorScheme] Final scrollbar colors: Track={_scrollbarTrackColor}, Thumb={_scrollThumbColor}, ActiveThumb={_scrollThumbActiveColor}");

            // --- Log the FINAL Border Color (from SettingsManager) ---
             LogDebug($"[AdaptColorScheme] Final border color (to be used by brush): {SettingsManager.art_border_color}");
             // art_border_opacity is stored as a percentage, so a stored 80 is logged as 0.80.
             LogDebug($"[AdaptColorScheme] Final border opacity: {SettingsManager.art_border_opacity / 100.0f:F2}"); // Log derived opacity

            // Recreate brushes that depend on these settings
            CreateOrUpdateDeviceDependentBrushes();
            LogDebug("[AdaptColorScheme] Finished.");
        }


        /// <summary>
        /// Re-runs theme adaptation for the current BackgroundImage, with bright overrides allowed.
        /// </summary>
        public void RefreshThemeNow()
        {
            AdaptColorSchemeToBackground(this.BackgroundImage, true);
            // The colour logic only changes fields and brushes, so a repaint has to be requested
            // before anything visible changes.
            this.Invalidate(); // Force repaint after color logic
        }

        /// <summary>
        /// Wraps swap-chain buffer 0 in a Direct2D bitmap, makes it the device context's target at
        /// desktop DPI, and then rebuilds the colour brushes. It needs the swap chain, factory and
        /// context to exist already.
        /// </summary>
        private void CreateDeviceDependentResources()
        {
            // Without a swap chain there is no back buffer to draw into, so the target and brushes
            // are left untouched.
            if (_swapChain is null) return;

            // The texture and surface wrappers are disposed when the using blocks end, once the
            // Direct2D bitmap has been created from them.
            using (var backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0))
            using (var dxgiSurface = backBuffer.QueryInterface<IDXGISurface>())
            {
                // The desktop DPI is used for both the bitmap and the context, so the two agree on
                // how device-independent units map to pixels.
                _d2dFactory.GetDesktopDpi(out float dpiX, out float dpiY);
                // B8G8R8A8 with premultiplied alpha is the pixel layout Direct2D needs for a DXGI
                // surface target. Target with CannotDraw makes the bitmap usable as a render
                // target but not as a source for drawing.
                var bitmapProps = new BitmapProperties1(
                    new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
                    dpiX, dpiY, BitmapOptions.Target | BitmapOptions.CannotDraw);

                _d2dTargetBitmap = _d2dContext.CreateBitmapFromDxgiSurface(dxgiSurface, bitmapProps);
                if (_d2dContext != null)
                {
                    _d2dContext.Target = _d2dTargetBitmap;
                    // After this call, the context reads every drawing coordinate as
                    // device-independent units at this DPI. This is why Render divides ClientSize
                    // by the DPI scale.
                    _d2dContext.SetDpi(dpiX, dpiY);
                }
            }
            // The brushes come from the context, so they are rebuilt after the new target is in
            // place.
            CreateOrUpdateDeviceDependentBrushes();
        }

        /// <summary>
        /// Releases every DirectX and DirectWrite object and marks rendering as unavailable. The
        /// _isDisposed flag makes any repeat call a no-op.
        /// </summary>
        private void DisposeDirectX()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            // Clearing this first makes Render return at its guard while the objects below are
            // being released.
            _isDirectXReady = false;

            _artCache?.Dispose();
            _assetCache?.Dispose();

            // Each field is set to null after disposal, so the null-conditional checks elsewhere
            // skip it instead of touching a released object.
            _highlightTextBrush?.Dispose(); _highlightTextBrush = null;
            _textBrush?.Dispose(); _textBrush = null;
            _cloneTextBrush?.Dispose(); _cloneTextBrush = null;
            _favoriteTextBrush?.Dispose(); _favoriteTextBrush = null;
            _nonworkingTextBrush?.Dispose(); _nonworkingTextBrush = null;
            _borderBrush?.Dispose(); _borderBrush = null;
            _horizontalScanlineBrush?.Dispose(); _horizontalScanlineBrush = null;
            _verticalScanlineBrush?.Dispose(); _verticalScanlineBrush = null;
            _scrollbarTrackBrush?.Dispose(); _scrollbarTrackBrush = null;
            _scrollThumbBrush?.Dispose(); _scrollThumbBrush = null;
            _scrollThumbActiveBrush?.Dispose(); _scrollThumbActiveBrush = null;

            _textFormat?.Dispose(); _textFormat = null;
            _textFormatRight?.Dispose(); _textFormatRight = null;
            _gridTextFormat?.Dispose(); _gridTextFormat = null;
            _perfTextFormat?.Dispose(); _perfTextFormat = null;
            _perfTextBrush?.Dispose(); _perfTextBrush = null;
            _perfTextBackgroundBrush?.Dispose(); _perfTextBackgroundBrush = null;
            _toastTextFormat?.Dispose(); _toastTextFormat = null;
            // These are the art shown now and the art waiting to be swapped in by Render. Both
            // belong to this control.
            _currentArtImage?.Dispose(); _currentArtImage = null;
            _nextArtImage?.Dispose(); _nextArtImage = null;
            _iconAtlasGpu?.Dispose(); _iconAtlasGpu = null;
            _nonWorkingOverlayGpu?.Dispose(); _nonWorkingOverlayGpu = null;
            _d2dBackground?.Dispose(); _d2dBackground = null;
            _d2dBackgroundBrush?.Dispose(); _d2dBackgroundBrush = null;

            // The context's target is detached before the target bitmap is disposed, so the
            // context no longer refers to it.
            if (_d2dContext != null) _d2dContext.Target = null;
            _d2dTargetBitmap?.Dispose(); _d2dTargetBitmap = null;
            // Release runs from dependent to owner: context before device, Direct2D and
            // DirectWrite factories next, then swap chain, Direct3D context, adapter and finally
            // the Direct3D device.
            _d2dContext?.Dispose(); _d2dContext = null;
            _d2dDevice?.Dispose(); _d2dDevice = null;
            _dwriteFactory?.Dispose(); _dwriteFactory = null;
            _d2dFactory?.Dispose(); _d2dFactory = null;
            _swapChain?.Dispose(); _swapChain = null;
            _d3dContext?.Dispose(); _d3dContext = null;
            _dxgiAdapter?.Dispose(); _dxgiAdapter = null;
            _d3dDevice?.Dispose(); _d3dDevice = null;
        }

        

        /// <summary>
        /// Draws a box at the top right listing managed heap, working set, private memory and GPU
        /// memory in MB, followed by the GC metrics from StartupProfiler. The text is laid out at
        /// most 200 units wide.
        /// </summary>
        private void DrawPerformanceOverlay(ID2D1DeviceContext g)
        {
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
            {
                // Refresh discards the Process object's cached values, so the working-set and
                // private-memory readings are current.
                process.Refresh();
                // Integer division truncates to whole MB. For example, 157,286,400 bytes /
                // 1,048,576 = 150.
                long managedMemory = System.GC.GetTotalMemory(forceFullCollection: false) / (1024 * 1024);
                long workingSet = process.WorkingSet64 / (1024 * 1024);
                long privateBytes = process.PrivateMemorySize64 / (1024 * 1024);
                long gpuMemory = GetGpuMemoryUsageMb();

                string gcMetrics = StartupProfiler.GetGcMetrics();
                string memoryText = $"Mem (Managed): {managedMemory} MB\n" +
                                    $"Mem (Working Set): {workingSet} MB\n" +
                                    $"Mem (Commit Size): {privateBytes} MB\n" +
                                    $"GPU: {gpuMemory} MB\n" +
                                    gcMetrics;

                float dpiScale = GetDpiScale();
                // Client size is in pixels, and dividing by the DPI scale converts it to the
                // device-independent units the context draws in.
                var viewport = new Rect(0, 0, ClientSize.Width / dpiScale, ClientSize.Height / dpiScale);

                // If the text resources are missing, the figures are gathered but nothing is
                // drawn.
                if (_dwriteFactory == null || _perfTextFormat == null) return;

                // The width is capped at 200 and the height is unbounded, so the metrics give the
                // height of all the lines.
                using (var textLayout = _dwriteFactory.CreateTextLayout(memoryText, _perfTextFormat, 200, float.MaxValue))
                {
                    TextMetrics metrics = textLayout.Metrics;
                    // The padding is 5 pixels expressed in drawing units; at a DPI scale of 1.25
                    // that is 4 units. The box is offset one padding from the top, and its right
                    // edge sits on the viewport's right edge.
                    float padding = 5 / dpiScale;
                    var overlayBgRect = new Rect(
                        viewport.Right - metrics.Width - (padding * 2),
                        padding,
                        metrics.Width + (padding * 2),
                        metrics.Height + (padding * 2)
                    );

                    // Both brushes must exist, because the background and the text are drawn
                    // together or not at all.
                    if (_perfTextBackgroundBrush != null && _perfTextBrush != null)
                    {
                        g.FillRectangle(overlayBgRect, _perfTextBackgroundBrush);
                        g.DrawText(memoryText, _perfTextFormat,
                            new Rect(overlayBgRect.X + padding, overlayBgRect.Y + padding, metrics.Width, metrics.Height),
                            _perfTextBrush);
                    }
                }
            }
        }

        /// <summary>
        /// Draws one complete frame. Nothing happens until DirectX is ready, the context exists,
        /// the control is not disposed and the client area has a positive size. Content layers are
        /// drawn only after data has loaded, overlays and the toast come next, and the frame is
        /// presented at the end.
        /// </summary>
        public void Render()
        {
            // A zero-sized client area is skipped, which avoids a viewport with no area.
            if (!_isDirectXReady || _d2dContext == null || IsDisposed || ClientSize.Width <= 0 || ClientSize.Height <= 0)
            {
                return;
            }

            // Pending art is taken over on the render pass, so the image that is drawn and the
            // image that is disposed are always handled within the same frame.
            if (_artChanged)
            {
                // The outgoing image is disposed before its field is overwritten, and ownership of
                // the next image moves to the current field. Clearing the next field keeps one
                // image from being held in two places.
                _currentArtImage?.Dispose();
                _currentArtImage = _nextArtImage;
                _currentInfoText = _nextInfoText;
                _nextArtImage = null;
                _nextInfoText = null;
                _artChanged = false;
                _layoutDirty = true;
                // The focus request is one-shot: it is used for this update and then cleared.
                UpdateArtViewAndFocus(_giveFocusToTextViewOnUpdate);
                _giveFocusToTextViewOnUpdate = false;
            }

            try
            {
                _d2dContext.BeginDraw();
                // BackColor bytes are scaled to the 0–1 range Color4 expects; for example, 255
                // becomes 1.0.
                _d2dContext.Clear(new Color4(this.BackColor.R / 255f, this.BackColor.G / 255f, this.BackColor.B / 255f, this.BackColor.A / 255f));

                // Prefer the pre-built background brush; otherwise draw the background bitmap directly.
                float dpiScale = GetDpiScale();
                Rect viewportRect = new(0, 0, ClientSize.Width / dpiScale, ClientSize.Height / dpiScale);

                if (_d2dBackgroundBrush != null) // Rely on pre-converted D2D brush if available
                {
                    _d2dContext.FillRectangle(viewportRect, _d2dBackgroundBrush);
                }
                else if (_d2dBackground != null) // Fallback to the standard D2D resource draw path
                {
                    // The background bitmap is stretched over the whole viewport at full opacity,
                    // with cubic filtering.
                    _d2dContext.DrawBitmap(_d2dBackground, viewportRect, 1f, InterpolationMode.HighQualityCubic, null, null);
                }

                // Content is drawn only once data has loaded and RowHeight is positive.
                if (_dataLoaded && RowHeight > 0)
                {
                    if (_layoutDirty)
                    {
                        // The layout is rebuilt before the scrollbar thumb and before any drawing,
                        // so the draw calls below all work from the new layout.
                        RecalculateLayout();
                        UpdateScrollbarThumb();
                    }

                    if (GridViewMode)
                    {
                        DrawGrid(_d2dContext);
                    }
                    else
                    {
                        DrawList(_d2dContext);
                    }

                    // Art and the zoomed icon are drawn after the list or grid, so they appear on
                    // top of it.
                    DrawArt(_d2dContext);
                    DrawZoomedIconOverlay(_d2dContext);

                    // The scrollbar is drawn only when the content is taller than the client area,
                    // in pixels.
                    if (_contentHeight > ClientSize.Height)
                    {
                        DrawScrollbar(_d2dContext);
                    }
                }

                if (_showPerfOverlay)
                {
                    DrawPerformanceOverlay(_d2dContext);
                }

                // The toast is drawn only while it is active, has text, and its text format
                // exists.
                if (_toastActive && !string.IsNullOrEmpty(_toastText) && _toastTextFormat != null)
                {
                    float toastX, toastY, toastWidth;

                    // If an art area has been laid out, the toast covers its top-left corner and
                    // matches its width.
                    if (_imageArea.Width > 0)
                    {
                        toastX = _imageArea.X;
                        toastY = _imageArea.Y;
                        toastWidth = _imageArea.Width;
                    }
                    else
                    {
                        // Without an art area, the toast takes 40% of the width and ends 50 pixels
                        // from the right edge. For example, 1000 pixels at scale 1 gives width 400
                        // and x = 1000 - 400 - 50 = 550, with the top just below the parent list
                        // offset.
                        float viewportWidth = ClientSize.Width / dpiScale;
                        float topY = (SettingsManager.gamelist_offset_parent + 5) / dpiScale;
                        toastWidth = viewportWidth * 0.4f;
                        toastX = viewportWidth - toastWidth - 50 / dpiScale;
                        toastY = topY;
                    }
                    // The layout box is 100 units high whatever the text length is.
                    float fixedToastHeight = 100f;
                    // The brush takes the current toast colour each frame and is disposed in the
                    // finally block even if layout fails.
                    var textBrush = _d2dContext.CreateSolidColorBrush(_toastColor.ToColor4());
                    try
                    {
                        using (var layout = _dwriteFactory.CreateTextLayout(_toastText, _toastTextFormat, toastWidth, fixedToastHeight))
                        {
                            var targetRect = new Rect(toastX, toastY, toastWidth, fixedToastHeight);
                            _d2dContext.DrawTextLayout(targetRect.TopLeft, layout, textBrush);
                        }
                    }
                    finally { textBrush.Dispose(); }
                }

                // A failed EndDraw result is turned into an exception so the catch below can test
                // its code for device loss.
                var result = _d2dContext.EndDraw();
                if (result.Failure) throw new SharpGen.Runtime.SharpGenException(result);
                // A sync interval of 1 makes Present wait for one vertical blank before showing
                // the frame.
                _swapChain.Present(1, PresentFlags.None);

                // Subscribers are told only after a frame has been presented successfully.
                RenderComplete?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                if (ex is SharpGen.Runtime.SharpGenException dxEx
                    && (dxEx.ResultCode.Code == Vortice.DXGI.ResultCode.DeviceRemoved.Code
                        || dxEx.ResultCode.Code == Vortice.DXGI.ResultCode.DeviceReset.Code
                        || dxEx.ResultCode.Code == Vortice.Direct2D1.ResultCode.RecreateTarget.Code))
                {
                    LogDebug("DirectX device lost. Reinitializing...");
                    // Device removed or reset, or Direct2D asking for its target to be recreated,
                    // means every GPU resource is invalid. Any other error is only logged, and the
                    // frame is dropped.
                    InitializeDirectX();
                }
                else
                {
                    LogDebug($"Render Error: {ex}");
                }
            }

            // This is cleared even when the frame failed, so the flag alone does not cause a
            // failed frame to be drawn again.
            _isDirty = false;
        }

        /// <summary>
        /// These are Win32 edit-control and scroll-bar message and command values, used by
        /// ScrollOverlayText on Windows.
        /// </summary>
        private const int EM_GETFIRSTVISIBLELINE = 0x00CE, EM_LINESCROLL = 0x00B6, WM_VSCROLL = 0x0115, SB_PAGEUP = 2, SB_PAGEDOWN = 3, SB_TOP = 6, SB_BOTTOM = 7;

        /// <summary>
        /// Scrolls the overlay text box for one navigation key. A null handle is ignored. Other
        /// keys are ignored in the message-based path, and in the caret-based path they go to the
        /// last line.
        /// </summary>
        private void ScrollOverlayText(IntPtr hWnd, Keys key)
        {
            if (hWnd == IntPtr.Zero) return;
            // Off Windows, user32's SendMessage is a stub that reaches no text box, so the box is
            // scrolled by moving its caret to the line that must come into view.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT && Control.FromHandle(hWnd) is TextBoxBase box)
            {
                // The first and bottom visible lines are found by asking which character sits at
                // pixel (1,1) and which sits one pixel above the bottom edge.
                int first = box.GetLineFromCharIndex(box.GetCharIndexFromPosition(new DrawingPoint(1, 1)));
                int bottom = box.GetLineFromCharIndex(box.GetCharIndexFromPosition(new DrawingPoint(1, box.ClientSize.Height - 1))), last = box.GetLineFromCharIndex(box.TextLength);
                int line = key == Keys.Up ? first - 1 : key == Keys.Down ? bottom + 1 : key == Keys.PageUp ? 2 * first - bottom : key == Keys.PageDown ? 2 * bottom - first : key == Keys.Home ? 0 : last;
                // The target is clamped to 0..last before the caret moves there, so out-of-range
                // targets stop at the first or last line.
                box.SelectionStart = box.GetFirstCharIndexFromLine(Math.Max(0, Math.Min(line, last)));
                box.ScrollToCaret();
                return;
            }

            switch (key)
            {
                case Keys.Up:
                    // On Windows the box is scrolled by messages, and the caret does not move.
                    int firstVisibleLine = (int)SendMessage(hWnd, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);

                    if (firstVisibleLine > 0)
                    {
                        SendMessage(hWnd, EM_LINESCROLL, IntPtr.Zero, (IntPtr)(-1));
                    }
                    else
                    {
                        SendMessage(hWnd, WM_VSCROLL, (IntPtr)SB_TOP, IntPtr.Zero);
                    }
                    break;
                case Keys.Down:
                    // For EM_LINESCROLL, the fourth argument is the number of lines to scroll
                    // vertically.
                    SendMessage(hWnd, EM_LINESCROLL, IntPtr.Zero, (IntPtr)1);
                    break;
                case Keys.PageUp:
                    SendMessage(hWnd, WM_VSCROLL, (IntPtr)SB_PAGEUP, IntPtr.Zero);
                    break;
                case Keys.PageDown:
                    SendMessage(hWnd, WM_VSCROLL, (IntPtr)SB_PAGEDOWN, IntPtr.Zero);
                    break;
                case Keys.Home:
                    SendMessage(hWnd, WM_VSCROLL, (IntPtr)SB_TOP, IntPtr.Zero);
                    break;
                case Keys.End:
                    SendMessage(hWnd, WM_VSCROLL, (IntPtr)SB_BOTTOM, IntPtr.Zero);
                    break;
            }
        }

        /// <summary>
        /// Routes a key press in priority order: log and config overlays swallow everything, the
        /// dat overlay takes its keys, Ctrl with a scroll key refocuses an active text view, then
        /// dat-peek keys, Shift plus a digit, and finally list navigation, launch and
        /// type-to-search. Only unhandled, unsuppressed keys reach the base handler.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Low-latency GC is held while a key is down, and OnKeyUp switches back to
            // Interactive.
            GCSettings.LatencyMode = GCLatencyMode.LowLatency;
            LogDebug($"OnKeyDown fired: Key={e.KeyCode}, KeyData={e.KeyData}, Control={e.Control}, Shift={e.Shift}, Alt={e.Alt}");

            // Set ControlKeyPressed immediately on KeyDown
            if (e.Control)
            {
                ControlKeyPressed = true;
            }

            // The key returns without reaching the base handler, so the list and search do not
            // react while these overlays are open.
            if (_isLogOverlayActive || _isConfigOverlayActive)
            {
                return;
            }

            // KeyData includes modifiers, so a shortcut defined as Ctrl+D does not match a plain
            // D.
            bool isDatPeekKey = ShortcutManager.DatPeekKeys.Contains(e.KeyData);

            if (_isDatOverlayActive)
            {
                switch (e.KeyCode)
                {
                    // These keys are routed to the OVERLAY TEXTBOX (Scrolling)
                    case Keys.PageUp:
                    case Keys.PageDown:
                    case Keys.Up:
                    case Keys.Down:
                    case Keys.Home:
                    case Keys.End:
                        // Each scroll key scrolls the overlay text box instead of the list.
                        ScrollOverlayText(_infoTextBox.Handle, e.KeyCode);
                        e.Handled = true;
                        break;

                    // These keys are routed to the OVERLAY CYCLE/SIZE
                    case Keys.Left:
                        // Left steps the overlay size forward and Right steps it backward.
                        CycleDatOverlaySize(forward: true);
                        e.Handled = true;
                        break;
                    case Keys.Right:
                        CycleDatOverlaySize(forward: false);
                        e.Handled = true;
                        break;
                    case Keys.Escape:
                        // If Escape is itself a dat-peek key, nothing is handled here. Handled
                        // stays false, the overlay block does not return, and the peek-key branch
                        // below toggles the overlay once.
                        if (!ShortcutManager.DatPeekKeys.Contains(Keys.Escape))
                        {
                            ToggleDatOverlay();
                            e.Handled = true;
                        }
                        break;
                    case Keys.Tab:
                        // Cycle overlay backward (Shift) or forward
                        CycleDatOverlay(forward: !e.Shift);
                        e.Handled = true;
                        break;

                    default:
                        // The user's dat-viewing shortcut key(s) close the overlay.
                        if (isDatPeekKey)
                        {
                            // Pressing the peek shortcut again closes the overlay. Every other key
                            // is swallowed until it closes.
                            ToggleDatOverlay();
                            e.Handled = true;
                        }
                        else
                        {
                            // Suppress all other keys when overlay is active
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                        }
                        break;
                }
                // If preview handled, stop here unless it's the toggle key
                if (e.Handled) return;
            }

            // --- Route Ctrl key combos to TextView if active ---
            // If the user has the text view active, Ctrl+scroll keys give it focus.
            if (e.Control && IsTextArtViewActive())
            {
                // Only allow basic scroll/focus-out keys to be routed to the textbox while it is active.
                switch (e.KeyCode)
                {
                    // Ctrl with one of these keys hands focus to the text view and stops there, so
                    // the list does not move as well.
                    case Keys.PageUp:
                    case Keys.PageDown:
                    case Keys.Home:
                    case Keys.End:
                    case Keys.Up:
                    case Keys.Down:
                        ActivateTextView(); // Re-focus the text view
                        e.Handled = true;
                        return; // Stop processing in OnKeyDown with these specific keys
                }
            }

            // --- Main Gamelist Key Handling ---
            if (isDatPeekKey)
            {
                // Outside the overlay, a peek key opens it.
                ToggleDatOverlay();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            // --- Multi-Launch Count ---
            if (e.Shift)
            {
                // The count is the digit itself; Shift+5 gives Keys.D5 (53) - Keys.D0 (48) = 5.
                if (e.KeyCode >= Keys.D2 && e.KeyCode <= Keys.D9)
                {
                    _multiLaunchCount = (int)e.KeyCode - (int)Keys.D0;
                    LogDebug($"Multi-launch count set to: {_multiLaunchCount}");
                    e.Handled = true;
                    return;
                }
                if (e.KeyCode == Keys.D1)
                {
                    // Shift+1 puts the count back to a single launch.
                    _multiLaunchCount = 1;
                    e.Handled = true;
                    return;
                }
            }

            switch (e.KeyCode)
            {
                case Keys.Down:
                    NavigateDown(1);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    break;
                case Keys.Up:
                    NavigateUp(1);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    break;
                case Keys.PageDown:
                {
                    // Prevent a division by zero if _gridScrollRowHeight is zero/invalid.
                    int jumpSize = (_gridScrollRowHeight > 0)
                        ? ClientRectangle.Height / _gridScrollRowHeight
                        : Rows;
                    int gridPageJump = jumpSize;

                    // In grid mode one page is the client height divided by the grid row pitch;
                    // for example, 600 / 150 = 4 rows. List mode moves by Rows, which is also the
                    // fallback when the pitch is not positive.
                    NavigateDown(GridViewMode ? gridPageJump : Rows);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return; // Handled, exit method
                }
                case Keys.PageUp:
                {
                    // Prevent a division by zero if _gridScrollRowHeight is zero/invalid.
                    int jumpSize = (_gridScrollRowHeight > 0)
                        ? ClientRectangle.Height / _gridScrollRowHeight
                        : Rows;
                    int gridPageJump = jumpSize;

                    // This mirrors PageDown: the same jump size, moving upward.
                    NavigateUp(GridViewMode ? gridPageJump : Rows);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return; // Handled, exit method
                }
                case Keys.Home:
                    HandleHomeKey();
                    e.Handled = true;
                    return;
                case Keys.End:
                    HandleEndKey();
                    e.Handled = true;
                    return;
                case Keys.Left:
                    if (GridViewMode)
                    {
                        // In grid mode, Left and Right move one cell. In list mode they jump to
                        // the previous or next letter group.
                        NavigateTo(SelectedRow - 1);
                    }
                    else
                    {
                        NavigateByLetter(forward: false);
                    }
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return; // Handled, exit method
                case Keys.Right:
                    if (GridViewMode)
                    {
                        NavigateTo(SelectedRow + 1);
                    }
                    else
                    {
                        NavigateByLetter(forward: true);
                    }
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return; // Handled, exit method
                case Keys.Return: // Enter = Start Game
                    if (!e.Alt)
                    {
                        // The game starts as many times as the pending count, which then resets so
                        // the next launch is single.
                        StartGame(_multiLaunchCount);
                        _multiLaunchCount = 1;
                        e.Handled = true;
                        return; // Handled, exit method
                    }
                    // Alt+Enter is not handled here and goes on to the base handler.
                    break;
                case Keys.Escape:
                    // 1. If TextView is focused, Escape takes priority to exit it.
                    if (IsTextViewFocused())
                    {
                        DeactivateTextView();
                        e.Handled = true;
                        return; // Stop processing here
                    }
                    // 2. Normal search escape
                    _search.EndSearch();
                    // Escape ends the search but leaves the key unhandled, so the base handler
                    // still receives it.
                    break;
                case Keys.Back:
                    // Backspace logic: Escape TextView or SoftlistPart first
                    if (IsTextViewFocused())
                    {
                        DeactivateTextView();
                        e.Handled = true;
                        return; // Stop processing here
                    }
                    if (IsInSoftlistView)
                    {
                        ExitSoftlistView();
                        e.Handled = true;
                        return; // Stop processing here
                    }
                    // Backspace is always handled. It leaves the text view first, then the
                    // softlist view, and otherwise ends the search.
                    _search.EndSearch();
                    e.Handled = true;
                    return; // Stop processing here
                default:
                    // When any key other than a modifier is pressed, ensure the multi-launch count
                    // is reset unless the key is a modifier or a game launch key without shift.
                    if (!e.Shift && !e.Control && !e.Alt)
                    {
                        // A key with no modifier drops any pending multi-launch count.
                        _multiLaunchCount = 1;
                    }

                    // Search logic
                    if (!e.Control && !e.Alt)
                    {
                        // Only handle printable characters here for in-app search
                        char c = KeyToChar(e.KeyCode, e.Shift);
                        // KeyToChar returns '\0' for keys that produce no character, and those
                        // keys fall through to the base handler.
                        if (c != '\0')
                        {
                            _search.Search(c);
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            return; // Handled, exit method
                        }
                    }
                    break;
            }

            // Either flag is enough to keep the key from the base handler.
            if (!e.Handled && !e.SuppressKeyPress)
            {
                LogDebug($"Key {e.KeyData} not handled by Gamelist.OnKeyDown, calling base method.");
                base.OnKeyDown(e);
            }
            else
            {
                LogDebug($"Key {e.KeyData} was handled or suppressed by Gamelist.OnKeyDown.");
            }
        }

        /// <summary>
        /// Undoes the key-down state: the GC mode goes back to Interactive, Control released clears
        /// ControlKeyPressed, and Shift released resets the multi-launch count.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            GCSettings.LatencyMode = GCLatencyMode.Interactive;

            if (e.KeyCode == Keys.ControlKey)
            {
                ControlKeyPressed = false;
            }

            if (e.KeyCode == Keys.ShiftKey)
            {
                // Releasing Shift drops a count that was set but not yet used for a launch.
                _multiLaunchCount = 1;
                LogDebug("Multi-launch count reset to 1 (Shift released).");
            }

            if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return)
            {
                // Releasing Escape or Return calls this control's left-button mouse-up handling
                // with coordinates (0,0).
                this.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0));
            }

            base.OnKeyUp(e);
        }


        /// <summary>
        /// Home with favorites above games works in two steps. From deep in the games it jumps to
        /// the first game row, and from that row or anywhere in the favorites it jumps to row 0.
        /// Other layouts go straight to row 0, and an empty list is ignored.
        /// </summary>
        internal void HandleHomeKey()
        {
            if (Count == 0)
            {
                return;
            }

            // If we aren't using the special 2-part layout, just go to top
            if (FavoritesMode != FavoritesMode.FavoritesAndGames || FavoritesCount == 0)
            {
                // Without favorites listed first, there is a single section, so Home means the
                // first row.
                SelectAndCenterGame(GetNodeAtRow(0));
                return;
            }

            // Favorites take rows 0..FavoritesCount-1 and games start at row FavoritesCount.
            int firstFavRow = 0;
            int firstGameRow = FavoritesCount;

            // LOGIC: Jump between the specific "Part" start indices
            // If we are inside the Games section (below its first row), go to its first row.
            if (SelectedRow < firstGameRow)
            {
                // With 5 favorites, selected row 3 goes to row 0.
                SelectAndCenterGame(GetNodeAtRow(firstFavRow));
            }
            else if (SelectedRow == firstGameRow)
            {
                // At the first game row, row 5 in that example, Home goes on to row 0.
                SelectAndCenterGame(GetNodeAtRow(firstFavRow));
            }
            else
            {
                // Any deeper game row, such as row 12, goes back to row 5.
                SelectAndCenterGame(GetNodeAtRow(firstGameRow));
            }
        }

        /// <summary>
        /// End mirrors Home. From inside the favorites it jumps to the last favorite, and from the
        /// last favorite or anywhere in the games it jumps to the last row.
        /// </summary>
        internal void HandleEndKey()
        {
            if (Count == 0)
            {
                return;
            }

            if (FavoritesMode != FavoritesMode.FavoritesAndGames || FavoritesCount == 0)
            {
                SelectAndCenterGame(GetNodeAtRow(Count - 1));
                return;
            }

            // With 5 favorites and 50 rows, the last favorite is row 4 and the last game is row
            // 49.
            int lastFavRow = FavoritesCount - 1;
            int lastGameRow = Count - 1;

            // LOGIC: Jump between the specific "Part" end indices
            if (SelectedRow >= FavoritesCount)
            {
                // Rows 5 to 49 all go to row 49.
                SelectAndCenterGame(GetNodeAtRow(lastGameRow)); // We are in games, go to bottom
            }
            else if (SelectedRow == lastFavRow)
            {
                // Row 4 moves on past the favorites to row 49.
                SelectAndCenterGame(GetNodeAtRow(lastGameRow)); // We are at bottom of favs, go to bottom of games
            }
            else
            {
                // Rows 0 to 3 go to row 4.
                SelectAndCenterGame(GetNodeAtRow(lastFavRow)); // We are in favs, go to bottom of favs
            }
        }

        /// <summary>
        /// Turns a key into the character it would type under the current keyboard layout, with
        /// Shift state as given. It returns '\0' when the key types nothing.
        /// </summary>
        private char KeyToChar(Keys key, bool shift)
        {
            // This buffer receives the characters ToUnicode writes, and its capacity of 256 is
            // passed as the buffer size.
            StringBuilder sb = new(256);
            byte[] keyboardState = new byte[256];
            // If user32 cannot be reached, the catch below maps only a few keys by hand.
            try { GetKeyboardState(keyboardState); }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                // No user32 keyboard layout here (Mono): letters, digits and space as typed.
                if (key >= Keys.A && key <= Keys.Z) return shift ? (char)key : (char)(key + 32);
                // Letters are mapped by the line above: Keys.A is 65, so unshifted it becomes 65 +
                // 32 = 97, 'a'. Digits count only without Shift, and NumPad0..9 map to '0'..'9'.
                if (key >= Keys.D0 && key <= Keys.D9 && !shift) return (char)key;
                if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return (char)(key - Keys.NumPad0 + '0');
                return key == Keys.Space ? ' ' : '\0';
            }

            // Manually set the shift state. This is crucial because the keystate in this
            // application's own thread may not yet reflect the shift key being pressed.
            if (shift)
            {
                // 0x80 is the high bit that marks a key as down in a keyboard-state array.
                keyboardState[(int)Keys.ShiftKey] = 0x80;
            }
            else
            {
                keyboardState[(int)Keys.ShiftKey] = 0; // Ensure it's not pressed
            }

            // Convert the WinForms key to a raw Virtual Key code
            uint VirtualKey = (uint)key;

            // Map the VK code to a hardware scan code
            uint scanCode = MapVirtualKey(VirtualKey, 0 /* MAPVK_VK_TO_VSC */);

            // Flags: 0x4 prevents the function from changing the keyboard state.
            uint flags = 0x14;

            // Call the native Unicode translation function
            int result = ToUnicode(VirtualKey, scanCode, keyboardState, sb, sb.Capacity, flags);

            // ToUnicode returns the number of characters written. Zero means none, and a negative
            // value means a dead key. Either of those yields '\0'.
            if (result > 0)
            {
                // Only the first character is used, even if the layout produced more.
                return sb[0];
            }

            // The search receives '\0' for this key and ignores it.
            return '\0'; // No printable character
        }
    }
}
