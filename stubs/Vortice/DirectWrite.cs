// Stand-in for the Vortice Direct2D/DirectWrite/DXGI libraries (renderer): DirectWrite. A text
// format is a System.Drawing font (size in DIPs) plus alignment and wrapping; a text layout is
// measured with GDI+.
using System;
using System.Drawing;
using SharpGen.Runtime;

namespace Vortice.DirectWrite
{
    /// <summary>
    /// Imitates DirectWrite with GDI+: the factory measures text on a shared 1x1 bitmap, and a
    /// layout copies its format's settings and font.
    /// </summary>
    public enum TextAlignment { Leading = 0, Trailing = 1, Center = 2, Justified = 3 }

    public enum ParagraphAlignment { Near = 0, Far = 1, Center = 2 }

    /// <summary>
    /// This stub has only two wrapping modes. DirectWrite also has EmergencyBreak, WholeWord and
    /// Character.
    /// </summary>
    public enum WordWrapping { Wrap = 0, NoWrap = 1 }

    /// <summary>
    /// This stub has only Width and Height. DirectWrite's text metrics also carry left, top, layout
    /// size and line count.
    /// </summary>
    public struct TextMetrics
    {
        public float Width, Height;
    }

    public static class DWrite
    {
        public static T DWriteCreateFactory<T>() where T : IDWriteFactory => (T)new IDWriteFactory();
    }

    public class IDWriteFactory : ComObject
    {
        private static readonly Graphics Measure = Graphics.FromImage(new Bitmap(1, 1));

        internal IDWriteFactory() { }

        public IDWriteTextFormat CreateTextFormat(string fontFamilyName, float fontSize) => new IDWriteTextFormat(fontFamilyName, fontSize);

        public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth, float maxHeight)
        {
            // GDI+ cannot lay out in an unbounded box, so "no limit" becomes a very large one.
            var box = new SizeF(Math.Min(maxWidth, 100000f), Math.Min(maxHeight, 100000f));
            SizeF measured;
            using (var format = textFormat.CreateStringFormat(true))
            {
                measured = Measure.MeasureString(text, textFormat.GdiFont, box, format);
            }
            return new IDWriteTextLayout(textFormat, text, box.Width, box.Height,
                new TextMetrics { Width = Math.Min(measured.Width, box.Width), Height = Math.Min(measured.Height, box.Height) });
        }
    }

    public class IDWriteTextFormat : ComObject
    {
        private Font _font;
        internal readonly string FontFamilyName;

        internal IDWriteTextFormat(string fontFamilyName, float fontSize, Font font = null)
        {
            FontFamilyName = fontFamilyName;
            FontSize = fontSize;
            _font = font;
        }

        public float FontSize { get; }
        public TextAlignment TextAlignment { get; set; }
        public ParagraphAlignment ParagraphAlignment { get; set; }
        public WordWrapping WordWrapping { get; set; }

        // DIPs are pixels at 96 DPI; the render target scales them for other DPIs.
        internal Font GdiFont => _font ?? (_font = new Font(FontFamilyName, FontSize, GraphicsUnit.Pixel));

        /// <summary>
        /// Justified has no GDI+ counterpart and falls to Near, so it lays out as Leading, unlike
        /// DirectWrite, which justifies.
        /// </summary>
        internal StringFormat CreateStringFormat(bool clip)
        {
            var format = new StringFormat
            {
                Alignment = TextAlignment == TextAlignment.Trailing ? StringAlignment.Far : TextAlignment == TextAlignment.Center ? StringAlignment.Center : StringAlignment.Near,
                LineAlignment = ParagraphAlignment == ParagraphAlignment.Far ? StringAlignment.Far : ParagraphAlignment == ParagraphAlignment.Center ? StringAlignment.Center : StringAlignment.Near,
                Trimming = StringTrimming.None
            };
            if (WordWrapping == WordWrapping.NoWrap) format.FormatFlags |= StringFormatFlags.NoWrap;
            if (!clip) format.FormatFlags |= StringFormatFlags.NoClip;
            return format;
        }
    }

    public class IDWriteTextLayout : IDWriteTextFormat
    {
        internal readonly string Text;
        internal readonly float MaxWidth, MaxHeight;

        internal IDWriteTextLayout(IDWriteTextFormat format, string text, float maxWidth, float maxHeight, TextMetrics metrics)
            : base(format.FontFamilyName, format.FontSize, format.GdiFont)
        {
            TextAlignment = format.TextAlignment;
            ParagraphAlignment = format.ParagraphAlignment;
            WordWrapping = format.WordWrapping;
            Text = text;
            MaxWidth = maxWidth;
            MaxHeight = maxHeight;
            Metrics = metrics;
        }

        public TextMetrics Metrics { get; }
    }
}
