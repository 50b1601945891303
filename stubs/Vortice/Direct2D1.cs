// Stand-in for the Vortice Direct2D/DirectWrite/DXGI libraries (renderer): Direct2D. Each drawing
// call does the nearest System.Drawing thing on the target bitmap (the swap chain's back buffer).
// Coordinates are DIPs; SetDpi scales them to pixels as Direct2D does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using GdiInterpolationMode = System.Drawing.Drawing2D.InterpolationMode;
using GdiPixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Vortice.Direct2D1
{
    public enum InterpolationMode { NearestNeighbor = 0, Linear = 1, Cubic = 2, MultiSampleLinear = 3, Anisotropic = 4, HighQualityCubic = 5 }

    public enum AntialiasMode { PerPrimitive = 0, Aliased = 1 }

    [Flags] public enum DrawTextOptions { None = 0, NoSnap = 1, Clip = 2 }

    [Flags] public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2 }

    public enum ExtendMode { Clamp = 0, Wrap = 1, Mirror = 2 }

    public enum BitmapInterpolationMode { NearestNeighbor = 0, Linear = 1 }

    public enum DeviceContextOptions { None = 0 }

    public static class ResultCode
    {
        public static readonly Result RecreateTarget = new Result(0x8899000Cu);
    }

    public struct BitmapProperties
    {
        public Vortice.DCommon.PixelFormat PixelFormat;
        public float DpiX, DpiY;

        public BitmapProperties(Vortice.DCommon.PixelFormat pixelFormat) : this(pixelFormat, 96, 96) { }

        public BitmapProperties(Vortice.DCommon.PixelFormat pixelFormat, float dpiX, float dpiY) { PixelFormat = pixelFormat; DpiX = dpiX; DpiY = dpiY; }
    }

    public struct BitmapProperties1
    {
        public Vortice.DCommon.PixelFormat PixelFormat;
        public float DpiX, DpiY;
        public BitmapOptions BitmapOptions;

        public BitmapProperties1(Vortice.DCommon.PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions)
        {
            PixelFormat = pixelFormat; DpiX = dpiX; DpiY = dpiY; BitmapOptions = bitmapOptions;
        }
    }

    public struct BitmapBrushProperties
    {
        public ExtendMode ExtendModeX { get; set; }
        public ExtendMode ExtendModeY { get; set; }
        public BitmapInterpolationMode InterpolationMode { get; set; }
    }

    public struct BrushProperties { }

    public struct RoundedRectangle
    {
        public Rect Rect { get; set; }
        public float RadiusX { get; set; }
        public float RadiusY { get; set; }
    }

    public static class D2D1
    {
        /// <summary>
        /// Always builds an ID2D1Factory1, so a T that is neither it nor its base throws
        /// InvalidCastException.
        /// </summary>
        public static T D2D1CreateFactory<T>() where T : ID2D1Factory => (T)(ID2D1Factory)new ID2D1Factory1();
    }

    public class ID2D1Factory : ComObject
    {
        public void GetDesktopDpi(out float dpiX, out float dpiY)
        {
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                dpiX = g.DpiX;
                dpiY = g.DpiY;
            }
        }
    }

    public class ID2D1Factory1 : ID2D1Factory
    {
        public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => new ID2D1Device();
    }

    public class ID2D1Resource : ComObject { }

    public class ID2D1Device : ID2D1Resource
    {
        public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options) => new ID2D1DeviceContext();
    }

    public class ID2D1Image : ID2D1Resource { }

    public class ID2D1Bitmap : ID2D1Image
    {
        internal Bitmap Pixels;
        internal readonly float DpiX, DpiY;
        private readonly bool _ownsPixels;
        private bool _disposed;

        internal ID2D1Bitmap(Bitmap pixels, float dpiX, float dpiY, bool ownsPixels)
        {
            Pixels = pixels;
            DpiX = dpiX > 0 ? dpiX : 96;
            DpiY = dpiY > 0 ? dpiY : 96;
            _ownsPixels = ownsPixels;
        }

        /// <summary>Size in DIPs (System.Drawing.SizeF: only Width/Height are read).</summary>
        public SizeF Size => new SizeF(Pixels.Width * 96f / DpiX, Pixels.Height * 96f / DpiY);

        public SizeI PixelSize => new SizeI(Pixels.Width, Pixels.Height);

        // There is no native pointer: the bitmap tracks its own disposal and frees the pixels it owns.
        protected override bool IsDisposed => _disposed;

        protected override void DisposeCore(IntPtr nativePointer, bool disposing)
        {
            _disposed = true;
            if (_ownsPixels) Pixels.Dispose();
        }
    }

    public class ID2D1Bitmap1 : ID2D1Bitmap
    {
        internal ID2D1Bitmap1(Bitmap pixels, float dpiX, float dpiY) : base(pixels, dpiX, dpiY, false) { }
    }

    public abstract class ID2D1Brush : ID2D1Resource
    {
        public float Opacity { get; set; } = 1f;

        internal abstract Brush CreateGdiBrush();
    }

    public class ID2D1SolidColorBrush : ID2D1Brush
    {
        private readonly Color4 _color;

        internal ID2D1SolidColorBrush(Color4 color) { _color = color; }

        internal override Brush CreateGdiBrush() => new SolidBrush(ID2D1RenderTarget.ToGdi(_color, Opacity));
    }

    public class ID2D1BitmapBrush : ID2D1Brush
    {
        private readonly Bitmap _pixels;
        private readonly float _dpiX, _dpiY;
        private readonly WrapMode _wrapMode;

        internal ID2D1BitmapBrush(ID2D1Bitmap bitmap, BitmapBrushProperties properties)
        {
            // The caller may release the bitmap once the brush holds it, so the brush keeps a copy.
            _pixels = new Bitmap(bitmap.Pixels);
            _dpiX = bitmap.DpiX;
            _dpiY = bitmap.DpiY;
            // Only ExtendModeX is read and used for both axes, and the InterpolationMode property
            // is ignored, whereas Direct2D applies an extend mode to each axis separately.
            _wrapMode = properties.ExtendModeX == ExtendMode.Clamp ? WrapMode.Clamp
                : properties.ExtendModeX == ExtendMode.Mirror ? WrapMode.TileFlipXY : WrapMode.Tile;
        }

        internal override Brush CreateGdiBrush()
        {
            TextureBrush brush;
            if (Opacity >= 1f)
            {
                brush = new TextureBrush(_pixels, _wrapMode);
            }
            else
            {
                using (var faded = new Bitmap(_pixels.Width, _pixels.Height, GdiPixelFormat.Format32bppPArgb))
                {
                    using (var g = Graphics.FromImage(faded))
                    using (var attributes = ID2D1RenderTarget.OpacityAttributes(Opacity))
                    {
                        g.DrawImage(_pixels, new Rectangle(0, 0, faded.Width, faded.Height), 0, 0, _pixels.Width, _pixels.Height, GraphicsUnit.Pixel, attributes);
                    }
                    brush = new TextureBrush(faded, _wrapMode);
                }
            }
            brush.ScaleTransform(96f / _dpiX, 96f / _dpiY);
            return brush;
        }
    }

    public class ID2D1RenderTarget : ID2D1Resource
    {
        private Graphics _g;
        private readonly Stack<GraphicsState> _clips = new Stack<GraphicsState>();
        private float _dpiX = 96, _dpiY = 96;

        public AntialiasMode AntialiasMode { get; set; }

        /// <summary>The bitmap drawn into between BeginDraw and EndDraw.</summary>
        internal virtual ID2D1Bitmap DrawingSurface => null;

        public void BeginDraw()
        {
            _g = Graphics.FromImage(DrawingSurface.Pixels);
            _g.PixelOffsetMode = PixelOffsetMode.Half;
            _g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            _g.ScaleTransform(_dpiX / 96f, _dpiY / 96f);
        }

        public Result EndDraw()
        {
            _clips.Clear();
            _g?.Dispose();
            _g = null;
            return Result.Ok;
        }

        public void Clear(Color4? clearColor) => _g.Clear(clearColor.HasValue ? ToGdi(clearColor.Value, 1f) : Color.Transparent);

        public void GetDpi(out float dpiX, out float dpiY) { dpiX = _dpiX; dpiY = _dpiY; }

        public void SetDpi(float dpiX, float dpiY) { _dpiX = dpiX; _dpiY = dpiY; }

        public ID2D1Bitmap CreateBitmap(SizeI size, IntPtr srcData, uint pitch, BitmapProperties bitmapProperties)
        {
            // The pixel format in bitmapProperties is ignored: the source is always read as 4
            // bytes per pixel, row by row at the given pitch, into a 32-bit premultiplied ARGB
            // bitmap.
            var pixels = new Bitmap(size.Width, size.Height, GdiPixelFormat.Format32bppPArgb);
            var data = pixels.LockBits(new Rectangle(0, 0, size.Width, size.Height), ImageLockMode.WriteOnly, GdiPixelFormat.Format32bppPArgb);
            var row = new byte[size.Width * 4];
            for (int y = 0; y < size.Height; y++)
            {
                Marshal.Copy(srcData + y * (int)pitch, row, 0, row.Length);
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            pixels.UnlockBits(data);
            return new ID2D1Bitmap(pixels, bitmapProperties.DpiX, bitmapProperties.DpiY, true);
        }

        public ID2D1BitmapBrush CreateBitmapBrush(ID2D1Bitmap bitmap, BitmapBrushProperties? bitmapBrushProperties, BrushProperties? brushProperties) =>
            new ID2D1BitmapBrush(bitmap, bitmapBrushProperties ?? new BitmapBrushProperties());

        public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color, BrushProperties? brushProperties = null) => new ID2D1SolidColorBrush(color);

        public void FillRectangle(Rect rect, ID2D1Brush brush)
        {
            ApplyAntialias();
            using (var b = brush.CreateGdiBrush()) _g.FillRectangle(b, rect.ToRectangleF());
        }

        public void FillRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush)
        {
            var r = roundedRect.Rect;
            float dx = Math.Min(roundedRect.RadiusX, r.Width / 2) * 2, dy = Math.Min(roundedRect.RadiusY, r.Height / 2) * 2;
            if (dx <= 0 || dy <= 0) { FillRectangle(r, brush); return; }
            ApplyAntialias();
            using (var path = new GraphicsPath())
            using (var b = brush.CreateGdiBrush())
            {
                path.AddArc(r.X, r.Y, dx, dy, 180, 90);
                path.AddArc(r.Right - dx, r.Y, dx, dy, 270, 90);
                path.AddArc(r.Right - dx, r.Bottom - dy, dx, dy, 0, 90);
                path.AddArc(r.X, r.Bottom - dy, dx, dy, 90, 90);
                path.CloseFigure();
                _g.FillPath(b, path);
            }
        }

        /// <summary>
        /// Text is laid out and drawn by GDI+ DrawString rather than DirectWrite, so line breaks,
        /// glyph positions and metrics can differ from Direct2D; of the options only Clip is read.
        /// </summary>
        public void DrawText(string text, IDWriteTextFormat textFormat, Rect layoutRect, ID2D1Brush defaultFillBrush, DrawTextOptions options = DrawTextOptions.None)
        {
            using (var format = textFormat.CreateStringFormat((options & DrawTextOptions.Clip) != 0))
            using (var b = defaultFillBrush.CreateGdiBrush())
            {
                _g.DrawString(text, textFormat.GdiFont, b, layoutRect.ToRectangleF(), format);
            }
        }

        /// <summary>
        /// The layout is drawn again from its text and format in a box of MaxWidth by MaxHeight at
        /// the origin, not from a stored DirectWrite layout.
        /// </summary>
        public void DrawTextLayout(System.Numerics.Vector2 origin, IDWriteTextLayout textLayout, ID2D1Brush defaultFillBrush, DrawTextOptions options = DrawTextOptions.None) =>
            DrawText(textLayout.Text, textLayout, new Rect(origin.X, origin.Y, textLayout.MaxWidth, textLayout.MaxHeight), defaultFillBrush, options);

        /// <summary>
        /// The antialiasMode argument is ignored; the clip follows the current GDI+ transform,
        /// including the DPI scale set in BeginDraw.
        /// </summary>
        public void PushAxisAlignedClip(Rect clipRect, AntialiasMode antialiasMode)
        {
            _clips.Push(_g.Save());
            _g.IntersectClip(clipRect.ToRectangleF());
        }

        public void PopAxisAlignedClip() => _g.Restore(_clips.Pop());

        internal void DrawBitmapCore(ID2D1Bitmap bitmap, Rect? destinationRectangle, float opacity, InterpolationMode interpolationMode, Rect? sourceRectangle)
        {
            var size = bitmap.Size;
            var dest = destinationRectangle ?? new Rect(0, 0, size.Width, size.Height);
            var src = sourceRectangle ?? new Rect(0, 0, size.Width, size.Height);
            // Source rectangles are DIPs of the bitmap; GDI+ wants its pixels.
            float sx = bitmap.DpiX / 96f, sy = bitmap.DpiY / 96f;
            var srcPixels = new RectangleF(src.X * sx, src.Y * sy, src.Width * sx, src.Height * sy);
            // Only NearestNeighbor keeps its meaning; every other mode, Linear included, becomes
            // high-quality bicubic, unlike Direct2D, which filters each mode its own way.
            _g.InterpolationMode = interpolationMode == InterpolationMode.NearestNeighbor ? GdiInterpolationMode.NearestNeighbor : GdiInterpolationMode.HighQualityBicubic;
            if (opacity >= 1f)
            {
                _g.DrawImage(bitmap.Pixels, dest.ToRectangleF(), srcPixels, GraphicsUnit.Pixel);
                return;
            }
            // libgdiplus honours image attributes only with a whole-pixel destination.
            using (var attributes = OpacityAttributes(opacity))
            {
                _g.DrawImage(bitmap.Pixels, Rectangle.Round(dest.ToRectangleF()), srcPixels.X, srcPixels.Y, srcPixels.Width, srcPixels.Height, GraphicsUnit.Pixel, attributes);
            }
        }

        private void ApplyAntialias() => _g.SmoothingMode = AntialiasMode == AntialiasMode.Aliased ? SmoothingMode.None : SmoothingMode.AntiAlias;

        internal static ImageAttributes OpacityAttributes(float opacity)
        {
            var attributes = new ImageAttributes();
            attributes.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Max(0f, opacity) });
            return attributes;
        }

        internal static Color ToGdi(Color4 c, float opacity) =>
            Color.FromArgb(ToByte(c.A * opacity), ToByte(c.R), ToByte(c.G), ToByte(c.B));

        private static int ToByte(float v) => (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
    }

    public class ID2D1DeviceContext : ID2D1RenderTarget
    {
        public ID2D1Image Target { get; set; }

        internal override ID2D1Bitmap DrawingSurface => (ID2D1Bitmap)Target;

        public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1? bitmapProperties) =>
            new ID2D1Bitmap1(surface.Pixels, bitmapProperties?.DpiX ?? 96, bitmapProperties?.DpiY ?? 96);

        public void DrawBitmap(ID2D1Bitmap bitmap, Rect destinationRectangle, float opacity, InterpolationMode interpolationMode, Rect sourceRectangle) =>
            DrawBitmapCore(bitmap, destinationRectangle, opacity, interpolationMode, sourceRectangle);

        /// <summary>
        /// The perspectiveTransform is ignored, so the bitmap is drawn flat into the destination
        /// rectangle, unlike Direct2D, which applies the 3D transform.
        /// </summary>
        public void DrawBitmap(ID2D1Bitmap bitmap, Rect? destinationRectangle, float opacity, InterpolationMode interpolationMode, Rect? sourceRectangle, System.Numerics.Matrix4x4? perspectiveTransform) =>
            DrawBitmapCore(bitmap, destinationRectangle, opacity, interpolationMode, sourceRectangle);
    }
}
