using IV_Play.Classes;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace IV_Play
{
    public partial class GameList : UserControl
    {
        /// <summary>
        /// Creates the device, the swap chain for this control's window, the Direct2D and
        /// DirectWrite factories, the device context and the five text formats, then the target
        /// bitmap, brushes and background that hang off them. It is also the way back after a lost
        /// device or a failed resize, so whatever an earlier call made is released first. On
        /// failure _isDirectXReady stays false and nothing is drawn.
        /// </summary>
        private void InitializeDirectX()
        {
            _isDirectXReady = false;
            if (_d2dContext != null) _d2dContext.Target = null;
            _d2dTargetBitmap?.Dispose(); _d2dTargetBitmap = null;
            _d2dContext?.Dispose(); _d2dContext = null;
            _d2dDevice?.Dispose(); _d2dDevice = null;
            _d2dFactory?.Dispose(); _d2dFactory = null;
            _dwriteFactory?.Dispose(); _dwriteFactory = null;
            _swapChain?.Dispose(); _swapChain = null;
            _d3dContext?.Dispose(); _d3dContext = null;
            _dxgiAdapter?.Dispose(); _dxgiAdapter = null;
            _d3dDevice?.Dispose(); _d3dDevice = null;
            _textFormat?.Dispose(); _textFormatRight?.Dispose(); _gridTextFormat?.Dispose(); _perfTextFormat?.Dispose(); _toastTextFormat?.Dispose();

            try
            {
                // BGRA support is what lets Direct2D draw on the Direct3D device.
                D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out _d3dDevice, out _d3dContext).CheckError();
                using (var dxgiDevice = _d3dDevice.QueryInterface<IDXGIDevice>())
                using (var adapter = dxgiDevice.GetAdapter())
                using (var dxgiFactory = adapter.GetParent<IDXGIFactory2>())
                {
                    _dxgiAdapter = adapter.QueryInterface<IDXGIAdapter3>();
                    // Two B8G8R8A8 buffers, as OnResize's ResizeBuffers keeps them.
                    _swapChain = dxgiFactory.CreateSwapChainForHwnd(_d3dDevice, Handle, new SwapChainDescription1((uint)ClientSize.Width, (uint)ClientSize.Height, Format.B8G8R8A8_UNorm));
                    _d2dFactory = D2D1.D2D1CreateFactory<ID2D1Factory1>();
                    _d2dDevice = _d2dFactory.CreateDevice(dxgiDevice);
                }
                _d2dContext = _d2dDevice.CreateDeviceContext(DeviceContextOptions.None);
                _dwriteFactory = DWrite.DWriteCreateFactory<IDWriteFactory>();

                IDWriteTextFormat CreateTextFormat(Font font, float scale, TextAlignment alignment, ParagraphAlignment paragraphAlignment, WordWrapping wrapping)
                {
                    // DirectWrite sizes are DIPs, 96 to the inch, so a point is 96/72 of one.
                    var format = _dwriteFactory.CreateTextFormat(font.Name, font.SizeInPoints * 96f / 72f * scale);
                    format.TextAlignment = alignment;
                    format.ParagraphAlignment = paragraphAlignment;
                    format.WordWrapping = wrapping;
                    return format;
                }
                // Rows and grid names stay on one line and are clipped; the part name column is
                // right-aligned; the perf overlay uses the info font; the toast is larger and wraps.
                _textFormat = CreateTextFormat(Font, 1f, TextAlignment.Leading, ParagraphAlignment.Center, WordWrapping.NoWrap);
                _textFormatRight = CreateTextFormat(Font, 1f, TextAlignment.Trailing, ParagraphAlignment.Center, WordWrapping.NoWrap);
                _gridTextFormat = CreateTextFormat(Font, 1f, TextAlignment.Center, ParagraphAlignment.Near, WordWrapping.NoWrap);
                _perfTextFormat = CreateTextFormat(SettingsManager.info_font, 1f, TextAlignment.Leading, ParagraphAlignment.Near, WordWrapping.Wrap);
                _toastTextFormat = CreateTextFormat(Font, 1.5f, TextAlignment.Center, ParagraphAlignment.Center, WordWrapping.Wrap);

                CreateDeviceDependentResources();
                CreateBackgroundResources();
                _isDirectXReady = true;
                _layoutDirty = true;
            }
            catch (Exception ex)
            {
                Logger.WriteToLog($"[GL] DirectX initialization failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds the text, selection, border, scrollbar and perf overlay brushes from the
        /// current theme colours, and the scanline brushes. Before InitializeDirectX has made a
        /// device context there is nothing to build them on; it calls this again when it has.
        /// </summary>
        private void CreateOrUpdateDeviceDependentBrushes()
        {
            if (_d2dContext == null) return;

            _textBrush?.Dispose(); _textBrush = _d2dContext.CreateSolidColorBrush(ParentColor.ToColor4());
            _cloneTextBrush?.Dispose(); _cloneTextBrush = _d2dContext.CreateSolidColorBrush(CloneColor.ToColor4());
            _favoriteTextBrush?.Dispose(); _favoriteTextBrush = _d2dContext.CreateSolidColorBrush(FavoriteColor.ToColor4());
            _nonworkingTextBrush?.Dispose(); _nonworkingTextBrush = _d2dContext.CreateSolidColorBrush(NonworkingColor.ToColor4());
            // The selected row is filled with the system highlight colour, so its text takes the
            // matching highlight text colour.
            _highlightTextBrush?.Dispose(); _highlightTextBrush = _d2dContext.CreateSolidColorBrush(SystemColors.HighlightText.ToColor4());
            _borderBrush?.Dispose(); _borderBrush = _d2dContext.CreateSolidColorBrush(SettingsManager.art_border_color.ToColor4(SettingsManager.art_border_opacity / 100f));
            _scrollbarTrackBrush?.Dispose(); _scrollbarTrackBrush = _d2dContext.CreateSolidColorBrush(_scrollbarTrackColor);
            _scrollThumbBrush?.Dispose(); _scrollThumbBrush = _d2dContext.CreateSolidColorBrush(_scrollThumbColor);
            _scrollThumbActiveBrush?.Dispose(); _scrollThumbActiveBrush = _d2dContext.CreateSolidColorBrush(_scrollThumbActiveColor);
            _perfTextBrush?.Dispose(); _perfTextBrush = _d2dContext.CreateSolidColorBrush(new Color4(1f, 1f, 1f, 1f));
            _perfTextBackgroundBrush?.Dispose(); _perfTextBackgroundBrush = _d2dContext.CreateSolidColorBrush(new Color4(0f, 0f, 0f, 0.6f));

            // Scanlines darken every other pixel row, or every other column for a vertical
            // picture; DrawArt sets their opacity to the art's.
            ID2D1BitmapBrush CreateScanlineBrush(int width, int height)
            {
                using (var pattern = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
                {
                    pattern.SetPixel(width - 1, height - 1, System.Drawing.Color.FromArgb(96, 0, 0, 0));
                    using (var bitmap = ImageLoader.GdiToD2dBitmap(_d2dContext, pattern))
                    {
                        return _d2dContext.CreateBitmapBrush(bitmap, new BitmapBrushProperties { ExtendModeX = ExtendMode.Wrap, ExtendModeY = ExtendMode.Wrap, InterpolationMode = BitmapInterpolationMode.NearestNeighbor }, default);
                    }
                }
            }
            _horizontalScanlineBrush?.Dispose(); _horizontalScanlineBrush = CreateScanlineBrush(1, 2);
            _verticalScanlineBrush?.Dispose(); _verticalScanlineBrush = CreateScanlineBrush(2, 1);
        }
    }

    internal static class ColorExtensions
    {
        /// <summary>
        /// The Direct2D colour for a System.Drawing colour, with the given alpha (opaque by default).
        /// </summary>
        public static Color4 ToColor4(this System.Drawing.Color color, float alpha = 1f) =>
            new Color4(color.R / 255f, color.G / 255f, color.B / 255f, alpha);
    }
}
