/*
 * Renders parts of the game list through a Direct2D device context: the artwork panel, one list
 * row at a time, the custom scrollbar and an enlarged icon for the selected row, and also computes
 * the scrollbar thumb geometry. DrawRow stores the selected game and a target rectangle in
 * _gameToDrawZoomed and _zoomedIconDestinationRect, which DrawZoomedIconOverlay then reads, so the
 * overlay has to be drawn after the rows of the same frame. UpdateScrollbarThumb writes
 * _scrollThumbRect, which DrawScrollbar reads. Pixel values from settings and GDI rectangles are
 * divided by GetDpiScale to get Direct2D device-independent units.
 */
using IV_Play.Data;
using IV_Play.Data.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Resources;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using IV_Play.Properties;
using SharpCompress;
using System.Text.Json;
using System.Numerics;
using System.Text.RegularExpressions;
using Vortice.DXGI;
using Vortice.Direct3D11;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Vortice.DCommon;
using InterpolationMode = Vortice.Direct2D1.InterpolationMode;
using static IV_Play.Data.DatabaseManager;
using static System.Collections.Specialized.BitVector32;
using static System.Resources.ResXFileRef;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.ToolTip;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        /// <summary>
        /// Draws _currentArtImage in the top-right corner of _imageArea, sized to an aspect ratio
        /// chosen by art type and display info, with an optional border and scanline overlay.
        /// </summary>
        private void DrawArt(ID2D1DeviceContext g)
        {
            // Returns early when there is nothing visible to draw: no image, opacity of zero or
            // less, or an empty art area.
            if (_currentArtImage == null || SettingsManager.art_opacity <= 0 || _imageArea.Width <= 0 || _imageArea.Height <= 0)
            {
                return;
            }
            // art_opacity is a percentage, so 75 becomes 0.75; the same value is later applied to
            // the scanline brush.
            float opacity = SettingsManager.art_opacity / 100.0f;
            float borderWidth = SettingsManager.art_border_width;
            System.Drawing.RectangleF artBounds = _imageArea;
            if (SettingsManager.art_border && borderWidth > 0)
            {
                // Shrinks the area by the border width on each side so the frame drawn around the
                // art stays inside _imageArea, e.g. 300x200 with a border of 4 becomes 292x192.
                artBounds.Inflate(-borderWidth, -borderWidth);
            }

            // A border wider than half the area leaves nothing to draw.
            if (artBounds.Width <= 0 || artBounds.Height <= 0) return;
            float aspectRatio;
            // ArtType indexes both the custom path list and DatabaseManager.ArtTypes;
            // ElementAtOrDefault gives null for an index past the end, which falls through to the
            // default type name or an empty string.
            string customPath = SettingsManager.ArtPaths.ElementAtOrDefault(ArtType);
            string finalTypeFolder;
            if (string.IsNullOrEmpty(customPath))
                finalTypeFolder = DatabaseManager.ArtTypes.ElementAtOrDefault(ArtType) ?? "";
            else
                finalTypeFolder = new DirectoryInfo(customPath).Name;
            // For an archive path the type name is the file name without extension, so a path
            // ending in "snaps.zip" yields "snaps" rather than "snaps.zip".
            if (!string.IsNullOrEmpty(customPath)) { if (customPath.EndsWith(".zip") || customPath.EndsWith(".7z"))
                    finalTypeFolder = System.IO.Path.GetFileNameWithoutExtension(customPath);
            }
            // Type names are matched case-insensitively; these screen-capture types are sized to
            // the game's display instead of the image's own ratio, and an active art fallback is
            // treated the same way.
            var snapTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
            "snap", "snaps", "titles", "title", "bosses", "boss", "gameover", "howto", "select", "score", "scores", "versus", "ends"
            };
            var isSnapOrTitle = snapTypes.Contains(finalTypeFolder) || _isArtFallbackActive;
            // A non-working snap is always shown at 4:3, whatever its pixel size.
            if (_isDisplayingNonWorkingSnap)
            {
                aspectRatio = 4.0f / 3.0f;
            }
            else if (!isSnapOrTitle)
            {
                if (_currentArtImage.Size.Width <= 0 || _currentArtImage.Size.Height <= 0) return;
                // Box art and other non-snap types keep the image's own width-to-height ratio.
                aspectRatio = _currentArtImage.Size.Width / _currentArtImage.Size.Height;
            }
            else
            {
                // Snap logic
                if (_currentArtImage.Size.Width <= 0 || _currentArtImage.Size.Height <= 0) return;
                // A 512x384 or 384x512 image is already 4:3 or 3:4 and is kept as it is.
                if ((_currentArtImage.Size.Width == 512 && _currentArtImage.Size.Height == 384) || (_currentArtImage.Size.Width == 384 && _currentArtImage.Size.Height == 512))
                {
                    aspectRatio = _currentArtImage.Size.Width / _currentArtImage.Size.Height;
                }
                else if (SelectedGame == null || string.IsNullOrEmpty(SelectedGame.Display))
                {
                    aspectRatio = _currentArtImage.Size.Width / _currentArtImage.Size.Height;
                }
                else if (SelectedGame.Display.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length > 1)
                {
                    var size = new System.Drawing.SizeF(_currentArtImage.Size.Width, _currentArtImage.Size.Height);
                    aspectRatio = GetMultiScreenAspectRatio(SelectedGame, size);
                }
                else
                {
                    // Softlist entries and entries with a system name are treated as horizontal
                    // displays.
                    var isHorizontal = IsInSoftlistView || !string.IsNullOrEmpty(SelectedGame.SystemName);
                    var rawAR = _currentArtImage.Size.Width / _currentArtImage.Size.Height;
                    // "(V)" in the display text marks a vertical screen.
                    var requiresDisplayInfoCheck = SelectedGame.Display.Contains("(V)");
                    // On horizontal displays an extreme raw ratio is kept, e.g. 2.0 from a 512x256
                    // image is above 1.85 and is used as is.
                    if (isHorizontal && (rawAR < 0.65f || rawAR > 1.85f))
                    {
                        aspectRatio = rawAR;
                    }
                    else if (isHorizontal && !requiresDisplayInfoCheck && rawAR < 0.8f)
                    {
                        // A tall image (ratio under 0.8) on a horizontal display keeps its own
                        // ratio.
                        aspectRatio = rawAR;
                    }
                    else if (isHorizontal && requiresDisplayInfoCheck && rawAR > 1.2f)
                    {
                        // A wide image (ratio over 1.2) on a vertical display keeps its own ratio.
                        aspectRatio = rawAR;
                    }
                    else
                    {
                        // Everything else is forced to the standard shape, e.g. an arcade 320x224
                        // snap (1.43) without "(V)" is drawn at 4:3, and with "(V)" at 3:4.
                        aspectRatio = requiresDisplayInfoCheck ? 0.75f : 4.0f / 3.0f;
                    }
                }
            }
            if (aspectRatio <= 0) aspectRatio = 1f;

            float finalArtWidth, finalArtHeight;
            // Fits the ratio into the area: a 300x300 area with ratio 4/3 is width-limited and
            // gives 300x225, while a 400x200 area gives about 266.7x200.
            if ((artBounds.Width / artBounds.Height) < aspectRatio)
            {
                finalArtWidth = artBounds.Width;
                finalArtHeight = (aspectRatio > 0) ? finalArtWidth / aspectRatio : artBounds.Height;
            }
            else
            {
                finalArtHeight = artBounds.Height;
                finalArtWidth = finalArtHeight * aspectRatio;
            }
            // The art is right- and top-aligned, offset by the border width when borders are on so
            // the frame lines up with the inset bounds.
            float finalArtX = _imageArea.Right - finalArtWidth - (SettingsManager.art_border ? borderWidth : 0);
            float finalArtY = _imageArea.Y + (SettingsManager.art_border ? borderWidth : 0);
            var destRect = new Rect(finalArtX, finalArtY, Math.Max(0, finalArtWidth), Math.Max(0, finalArtHeight));
            if (SettingsManager.art_border && borderWidth > 0)
            {
                // The border is four filled strips around the art; the side strips skip the
                // corners already covered by the top and bottom strips so no pixel is filled
                // twice.
                var borderRect = destRect;
                borderRect.Inflate(borderWidth, borderWidth);

                var oldMode = g.AntialiasMode;
                // Aliased mode keeps the strip edges crisp; the previous mode is restored
                // afterwards.
                g.AntialiasMode = AntialiasMode.Aliased;
                g.FillRectangle(new Rect(borderRect.Left, borderRect.Top, borderRect.Width, borderWidth), _borderBrush);
                g.FillRectangle(new Rect(borderRect.Left, borderRect.Bottom - borderWidth, borderRect.Width, borderWidth), _borderBrush);
                g.FillRectangle(new Rect(borderRect.Left, borderRect.Top + borderWidth, borderWidth, borderRect.Height - (borderWidth * 2)), _borderBrush);
                g.FillRectangle(new Rect(borderRect.Right - borderWidth, borderRect.Top + borderWidth, borderWidth, borderRect.Height - (borderWidth * 2)), _borderBrush);
                g.AntialiasMode = oldMode;
            }
            var destRectVortice = destRect;
            if (_currentArtImage.Size.Width <= 0 || _currentArtImage.Size.Height <= 0) return;
            var sourceRect = new Rect(0, 0, _currentArtImage.Size.Width, _currentArtImage.Size.Height);
            // Nearest-neighbour scaling is used only when the setting is on and both sides are
            // under 512; larger art always uses high-quality cubic.
            bool isSmallArt = _currentArtImage.Size.Width < 512 && _currentArtImage.Size.Height < 512;
            var interpolationMode = (SettingsManager.art_scaling_nearest && isSmallArt) ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityCubic;
            g.DrawBitmap(_currentArtImage, destRectVortice, opacity, interpolationMode, sourceRect);
            // Scanlines are laid only over snap-like art, and not over vector games, non-working
            // placeholders or images at the native 512x384 or 384x512 pixel size.
            if (SettingsManager.scanlines_enabled)
            {
                if (!isSnapOrTitle) return;
                var isVector = SelectedGame?.DisplayType == "vector";
                var isNonWorking = _isDisplayingNonWorkingSnap;
                var pixelWidth = _currentArtImage.PixelSize.Width;
                var pixelHeight = _currentArtImage.PixelSize.Height;
                var isNativeNonRotated = (pixelWidth == 512 && pixelHeight == 384) || (pixelWidth == 384 && pixelHeight == 512);

                if (isVector || isNonWorking || isNativeNonRotated)
                {
                    return;
                }
                // A taller-than-wide target uses the vertical scanline brush when one exists,
                // otherwise the horizontal brush.
                var scanlineBrush = (destRectVortice.Height > destRectVortice.Width && _verticalScanlineBrush != null) ? _verticalScanlineBrush : _horizontalScanlineBrush;
                if (scanlineBrush != null)
                {
                    // The shared brush's opacity is set to the art opacity for this fill and then
                    // put back, so later users of the brush see its own value.
                    float originalOpacity = scanlineBrush.Opacity;
                    scanlineBrush.Opacity = opacity;
                    g.FillRectangle(destRectVortice, scanlineBrush);
                    scanlineBrush.Opacity = originalOpacity;
                }
            }
        }
        /// <summary>
        /// Parses each display line of the form "256x224 (H)" into a screen, gives the largest one
        /// a standard 4:3 or 3:4 ratio and the others their raw ratio, then combines them side by
        /// side or stacked.
        /// </summary>
        private float GetMultiScreenAspectRatio(Game game, System.Drawing.SizeF rawSnapSize)
        {
            var screens = new List<(System.Drawing.Size Size, bool V, int Area)>();
            // Groups capture width, height and the single orientation letter in parentheses; lines
            // that don't match are skipped.
            var displayRegex = new Regex($@"(\d+)x(\d+)\s*\((\w)\)");
            foreach (var line in game.Display.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var match = displayRegex.Match(line);
                if (match.Success && int.TryParse(match.Groups[1].Value, out var w) && int.TryParse(match.Groups[2].Value, out var h))
                {
                    var isVertical = match.Groups[3].Value.Equals("V", StringComparison.OrdinalIgnoreCase);
                    screens.Add((new System.Drawing.Size(w, h), isVertical, w * h));
                }
            }
            // When no line parses, the snap's own ratio is used, or 1 if its height is zero.
            if (screens.Count == 0)
                return rawSnapSize.Height > 0 ? rawSnapSize.Width / rawSnapSize.Height : 1;
            // On equal areas OrderByDescending keeps list order, so the first such screen is
            // picked; the tuple comparison below is by value, so identical duplicates each get the
            // standard ratio.
            var largest = screens.OrderByDescending(s => s.Area).First();
            var combinedWidth = screens.Sum(s => s.Size.Width);
            var combinedHeight = screens.Sum(s => s.Size.Height);
            // Stacked when the snap height is closer to the summed heights than its width is to
            // the summed widths, e.g. two 256x192 screens with a 256x384 snap: height differs by
            // 0, width by 256, so stacked.
            bool isStacked = Math.Abs(rawSnapSize.Height - combinedHeight) < Math.Abs(rawSnapSize.Width - combinedWidth);
            var aspectRatios = new List<float>();
            foreach (var s in screens)
            {
                if (s.Equals(largest))
                {
                    aspectRatios.Add(s.V ? 0.75f : (4.0f / 3.0f));
                }
                else
                {
                    aspectRatios.Add(s.Size.Height > 0 ? (float)s.Size.Width / s.Size.Height : 1);
                }
            }
            float totalWidth = 0, totalHeight = 0;
            // Stacked screens are scaled to a common width of 1 and their heights (1/ratio) added;
            // for the two 256x192 screens that gives 0.75 + 0.75 = 1.5 and a result of about
            // 0.667.
            if (isStacked)
            {
                totalWidth = 1;
                totalHeight = aspectRatios.Sum(ar => ar > 0 ? 1f / ar : 0);
            }
            else
            {
                // Side-by-side screens share a height of 1, so the combined ratio is the sum of
                // the individual ratios.
                totalHeight = 1;
                totalWidth = aspectRatios.Sum(ar => ar);
            }
            return totalHeight > 0 ? totalWidth / totalHeight : 1;
        }
        /// <summary>
        /// Draws one list row: selection background, description text, optional part name and the
        /// game icon; rowBounds comes in device pixels and is converted to Direct2D units.
        /// </summary>
        private void DrawRow(ID2D1DeviceContext g, Game game, System.Drawing.Rectangle rowBounds)
        {
            float scaleFactor = GetDpiScale();
            var d2dRowBounds = new Rect(rowBounds.X / scaleFactor, rowBounds.Y / scaleFactor, rowBounds.Width / scaleFactor, rowBounds.Height / scaleFactor);
            var interpolationMode = InterpolationMode.HighQualityCubic;
            // Clips all drawing to the row; the matching pop at the end is reached on every path
            // because nothing in between returns.
            g.PushAxisAlignedClip(d2dRowBounds, AntialiasMode.PerPrimitive);
            // A game counts as a favourite when its Index is below the favourite count, as
            // favourites take the lowest indices.
            bool isSelected = game.Index == SelectedRow, isFavorite = game.Index < _favoriteGameList.Count, isEffectivelyNonWorking = IsEffectivelyNonWorking(game);
            float lineScrollbarWidthD2D = 0;
            // Reserves 28 pixels for the scrollbar only when the content is taller than the
            // control.
            if (_contentHeight > ClientSize.Height)
                lineScrollbarWidthD2D = 28f / scaleFactor;
            float rowAreaWidthD2D;
            // With art shown, the row area ends at the art panel's left edge; otherwise it spans
            // the client width.
            if (_imageArea.IsEmpty)
            {
                rowAreaWidthD2D = ClientSize.Width / scaleFactor - lineScrollbarWidthD2D;
            }
            else
            {
                rowAreaWidthD2D = _imageArea.X - lineScrollbarWidthD2D;
            }
            if (isSelected)
            {
                var highlightColor = _hasGamelistFocus ? System.Drawing.SystemColors.Highlight : System.Drawing.SystemColors.ControlDark;
                if (_highlightTextBrush != null)
                {
                    // The highlight brush is created for this draw with alpha from
                    // selection_transparency_percent and disposed at the end of the block.
                    using var backgroundBrush = g.CreateSolidColorBrush(new Color4(highlightColor.R / 255.0f, highlightColor.G / 255.0f, highlightColor.B / 255.0f, SettingsManager.selection_transparency_percent / 100.0f));
                    g.FillRectangle(new Rect(0, d2dRowBounds.Top, rowAreaWidthD2D, d2dRowBounds.Height), backgroundBrush);
                }
            }
            // Brush precedence is selected, then non-working, then favourite, then parent, then
            // clone.
            var textBrushForRow = isSelected ? _highlightTextBrush : isEffectivelyNonWorking ? _nonworkingTextBrush : isFavorite ? _favoriteTextBrush : !game.IsClone ? _textBrush : _cloneTextBrush;
            float textStartPos = 5 / scaleFactor;
            bool doDrawIcons = true;
            float parentOffsetD2D = SettingsManager.gamelist_offset_parent / scaleFactor, childOffsetD2D = SettingsManager.gamelist_offset_child / scaleFactor;
            // Clones are indented by the child offset only when grouping is on and they are not
            // shown among favourites.
            float currentIconXOffsetD2D = game.IsClone && SettingsManager.allow_grouping && !isFavorite ? childOffsetD2D : parentOffsetD2D;
            var iconSizeD2D = new System.Drawing.SizeF((SettingsManager.icon_size_mode == (int)IconSizeMode.Large ? SettingsManager.icon_size_large : SettingsManager.icon_size_regular) / scaleFactor, (SettingsManager.icon_size_mode == (int)IconSizeMode.Large ? SettingsManager.icon_size_large : SettingsManager.icon_size_regular) / scaleFactor);
            var textXOffsetD2D = currentIconXOffsetD2D + iconSizeD2D.Width + textStartPos;
            // In regular icon mode outside grid view the selected row's icon is not drawn here;
            // its game and a large, vertically centred rectangle are stored for
            // DrawZoomedIconOverlay, which draws it outside this row's clip so it can exceed the
            // row height.
            if (isSelected && SettingsManager.icon_size_mode == (int)IconSizeMode.Regular && !GridViewMode)
            {
                doDrawIcons = false;
                _gameToDrawZoomed = game;
                var iconSizePx = SettingsManager.icon_size_large;
                var zoomedIconSizeD2DVal = new System.Drawing.SizeF(iconSizePx / scaleFactor, iconSizePx / scaleFactor);
                var zoomedIconXOffsetD2D = parentOffsetD2D;
                _zoomedIconDestinationRect = new Rect(zoomedIconXOffsetD2D, d2dRowBounds.Top + (d2dRowBounds.Height - zoomedIconSizeD2DVal.Height) / 2f, zoomedIconSizeD2DVal.Width, zoomedIconSizeD2DVal.Height);
                textXOffsetD2D = zoomedIconXOffsetD2D + zoomedIconSizeD2DVal.Width + textStartPos;
            }
            // Text width is what remains after the icon and margins, e.g. 500 - 40 - 5 = 455, less
            // 100 more when a part name column is shown, and never below zero.
            var textAvailableWidth = rowAreaWidthD2D - textXOffsetD2D - textStartPos;
            const float partNameColumnWidth = 100f;
            if (IsInSoftlistView && !string.IsNullOrEmpty(game.PartName))
            {
                textAvailableWidth -= partNameColumnWidth;
            }
            if (textAvailableWidth < 0) textAvailableWidth = 0;
            var descBuilder = new StringBuilder(game.Description);
            // Optional suffixes give text such as "Some Game [somegame] 1980 Maker".
            if (SettingsManager.GameListName && !string.IsNullOrEmpty(game.Name)) descBuilder.Append($" [{game.Name.ToLower()}]");
            if (SettingsManager.GameListYear) descBuilder.Append($" {game.Year}");
            if (SettingsManager.GameListManufacturer) descBuilder.Append($" {game.Manufacturer}");
            // Carriage returns are dropped and line feeds become spaces so the description stays
            // on one line.
            var fullDescriptionText = descBuilder.ToString().Replace("\r", "").Replace("\n", " ");
            var textDrawRectD2DVal = new Rect(textXOffsetD2D, d2dRowBounds.Top, textAvailableWidth, d2dRowBounds.Height);
            if (textBrushForRow != null && _textFormat != null)
            {
                g.DrawText(fullDescriptionText, _textFormat, textDrawRectD2DVal, textBrushForRow, DrawTextOptions.NoSnap | DrawTextOptions.Clip);
            }
            if (IsInSoftlistView && !string.IsNullOrEmpty(game.PartName))
            {
                // PartName is known to be non-empty here, so indexing its first character is in
                // range.
                var capitalizedPartName = char.ToUpper(game.PartName[0]) + game.PartName.Substring(1);
                const float rightMargin = 24f;
                // The part name uses the right-aligned format in a rectangle ending 24 units short
                // of the row area, sitting in the 100-unit column taken from the description
                // width.
                var partNameRectD2D = new Rect(0, d2dRowBounds.Top, rowAreaWidthD2D - rightMargin, d2dRowBounds.Height);
                if (textBrushForRow != null && _textFormatRight != null)
                {
                    g.DrawText(capitalizedPartName, _textFormatRight, partNameRectD2D, textBrushForRow, DrawTextOptions.NoSnap | DrawTextOptions.Clip);
                }
            }
            if (_iconAtlasGpu != null && doDrawIcons)
            {
                var currentIconYOffsetD2D = d2dRowBounds.Top + (d2dRowBounds.Height - iconSizeD2D.Height) / 2f;
                var iconDestRectD2D = new Rect(
                    currentIconXOffsetD2D,
                    currentIconYOffsetD2D,
                    iconSizeD2D.Width,
                    iconSizeD2D.Height
                );

                // The atlas rectangle is in pixels and is scaled by the same DPI factor as
                // everything else.
                var iconRect = GetIconRectForGame(game);
                if (!iconRect.IsEmpty)
                {
                    // The fade opacity applies to every icon, and unselected non-favourite clones
                    // are further dimmed, e.g. 1.0 with a 50 percent setting gives 0.5.
                    var opacity = _isIconFading ? _iconOpacity : 1.0f;
                    if (game.IsClone && !isSelected && !isFavorite)
                    {
                        opacity = opacity * (SettingsManager.clone_icon_transparency_percent / 100.0f);
                    }
                    var iconSourceRectD2D = new Rect(iconRect.X / scaleFactor, iconRect.Y / scaleFactor, iconRect.Width / scaleFactor, iconRect.Height / scaleFactor);
                    g.DrawBitmap(_iconAtlasGpu, iconDestRectD2D, opacity, interpolationMode, iconSourceRectD2D);
                   
                    if (isEffectivelyNonWorking && SettingsManager.non_working_overlay && _nonWorkingOverlayGpu != null)
                    {
                        // The non-working badge is 37.5 percent of the icon size in its
                        // bottom-right corner, e.g. 12 units on a 32-unit icon, drawn at the
                        // icon's opacity.
                        var overlayWidthD2D = iconSizeD2D.Width * 0.375f;
                        var overlayRectD2D = new Rect(iconDestRectD2D.Right - overlayWidthD2D, iconDestRectD2D.Bottom - overlayWidthD2D, overlayWidthD2D, overlayWidthD2D);
                        var overlaySourceRectD2D = new Rect(0, 0, _nonWorkingOverlayGpu.Size.Width, _nonWorkingOverlayGpu.Size.Height);
                        g.DrawBitmap(_nonWorkingOverlayGpu, overlayRectD2D, opacity, InterpolationMode.HighQualityCubic, overlaySourceRectD2D);
                    }
                }
            }
            g.PopAxisAlignedClip();
        }
        /// <summary>
        /// Draws the track and then the thumb as rounded rectangles with a 5-pixel radius, using
        /// the active brush while the thumb is dragged; it draws whatever UpdateScrollbarThumb last
        /// stored.
        /// </summary>
        private void DrawScrollbar(ID2D1DeviceContext g)
        {
            if (_scrollbarRect.IsEmpty || _scrollbarTrackBrush == null) return;
            float scaleFactor = GetDpiScale();
            float cornerRadius = 5f / scaleFactor;
            var scrollbarRect = new RoundedRectangle
            {
                Rect = _scrollbarRect,
                RadiusX = cornerRadius,
                RadiusY = cornerRadius
            };
            g.FillRoundedRectangle(scrollbarRect, _scrollbarTrackBrush);
            if (_scrollThumbRect.Height > 0)
            {
                var thumbBrush = _isDraggingThumb ? _scrollThumbActiveBrush : _scrollThumbBrush;
                if (thumbBrush != null)
                {
                    var thumbRect = new RoundedRectangle
                    {
                        Rect = _scrollThumbRect,
                        RadiusX = cornerRadius,
                        RadiusY = cornerRadius
                    };
                    g.FillRoundedRectangle(thumbRect, thumbBrush);
                }
            }
        }
        /// <summary>
        /// Draws the icon stored by DrawRow at full opacity, with no fade or clone dimming, plus
        /// the non-working badge when it applies; grid view skips it because DrawRow stores nothing
        /// for it there.
        /// </summary>
        private void DrawZoomedIconOverlay(ID2D1DeviceContext g)
        {
            if (_gameToDrawZoomed == null || GridViewMode || _iconAtlasGpu == null) return;
            var iconRect = GetIconRectForGame(_gameToDrawZoomed);
            if (iconRect.IsEmpty) return;
            float scaleFactor = GetDpiScale();
            var iconSourceRectD2D = new Rect(iconRect.X / scaleFactor, iconRect.Y / scaleFactor, iconRect.Width / scaleFactor, iconRect.Height / scaleFactor);
            var interpolationMode = InterpolationMode.HighQualityCubic;
            g.DrawBitmap(_iconAtlasGpu, _zoomedIconDestinationRect, 1.0f, interpolationMode, iconSourceRectD2D);
            if (IsEffectivelyNonWorking(_gameToDrawZoomed) && SettingsManager.non_working_overlay && _nonWorkingOverlayGpu != null)
            {
                var overlayWidth = _zoomedIconDestinationRect.Width * 0.375f;
                var overlayRect = new Rect(_zoomedIconDestinationRect.Right - overlayWidth, _zoomedIconDestinationRect.Bottom - overlayWidth, overlayWidth, overlayWidth);
                var overlaySourceRectD2D = new Rect(0, 0, _nonWorkingOverlayGpu.Size.Width, _nonWorkingOverlayGpu.Size.Height);
                g.DrawBitmap(_nonWorkingOverlayGpu, overlayRect, 1.0f, InterpolationMode.HighQualityCubic, overlaySourceRectD2D);
            }
        }
        /// <summary>
        /// Sizes the thumb from the visible share of the content and places it by scroll offset,
        /// e.g. client 400, content 2000 and track 380 give ratio 0.2 and a 76-unit thumb, and
        /// scrolling to 800 of 1600 puts it 0.5 x 304 = 152 below the track top.
        /// </summary>
        internal void UpdateScrollbarThumb()
        {
            // An empty track, zero client height or a non-positive row height in the current view
            // mode clears the thumb so DrawScrollbar skips it.
            if (_scrollbarRect.IsEmpty || ClientSize.Height <= 0)
            {
                _scrollThumbRect = System.Drawing.RectangleF.Empty;
                return;
            }
            var scaleFactor = GetDpiScale();
            if (GridViewMode)
            {
                if (_gridScrollRowHeight <= 0)
                {
                    _scrollThumbRect = System.Drawing.RectangleF.Empty;
                    return;
                }
            }
            else
            {
                if (RowHeight <= 0)
                {
                    _scrollThumbRect = System.Drawing.RectangleF.Empty;
                    return;
                }
            }
            // With no items or no content height the ratio is 1 and the thumb fills the track.
            var ratio = Count > 0 && _contentHeight > 0 ? Math.Min(1f, (float)ClientSize.Height / _contentHeight) : 1f;
            // The thumb never gets shorter than 15 pixels, however long the list.
            float minThumbHeight = 15f / scaleFactor;
            float calculatedThumbHeight = _scrollbarRect.Height * ratio;
            float thumbHeight = Math.Max(minThumbHeight, calculatedThumbHeight);
            _scrollThumbRect.Width = _scrollbarRect.Width;
            _scrollThumbRect.Height = thumbHeight;
            _scrollThumbRect.X = _scrollbarRect.X;
            int maxScrollOffset = Math.Max(0, _contentHeight - ClientSize.Height);
            // No scrollable distance means the thumb rests at the top.
            float scrollPercent = maxScrollOffset > 0 ? (float)_scrollY / maxScrollOffset : 0;
            float availableThumbTravel = _scrollbarRect.Height - _scrollThumbRect.Height;
            availableThumbTravel = Math.Max(0, availableThumbTravel);
            _scrollThumbRect.Y = _scrollbarRect.Y + (scrollPercent * availableThumbTravel);
            // Clamps the thumb into the track in case _scrollY is outside the current scroll
            // range.
            _scrollThumbRect.Y = Math.Clamp(_scrollThumbRect.Y, _scrollbarRect.Y, _scrollbarRect.Y + availableThumbTravel);
        }
    }
}
