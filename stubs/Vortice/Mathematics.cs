// Stand-in for the Vortice Direct2D/DirectWrite/DXGI libraries (renderer): the Vortice.Mathematics
// values the list uses. No Size/Color/Point/Rectangle here: they would clash with System.Drawing.
using System.Numerics;

namespace Vortice.Mathematics
{
    /// <summary>
    /// Plain field structs for colours, rectangles and integer sizes; Rect converts to and from
    /// System.Drawing.RectangleF.
    /// </summary>
    public struct Color4
    {
        public float R, G, B, A;

        public Color4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }

        public override string ToString() => $"R:{R} G:{G} B:{B} A:{A}";
    }

    public struct Rect
    {
        public float X, Y, Width, Height;

        public Rect(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }

        public float Left => X;
        public float Top => Y;
        public float Right => X + Width;
        public float Bottom => Y + Height;
        public Vector2 TopLeft => new Vector2(X, Y);

        public void Inflate(float dx, float dy) { X -= dx; Y -= dy; Width += 2 * dx; Height += 2 * dy; }

        public static implicit operator Rect(System.Drawing.RectangleF r) => new Rect(r.X, r.Y, r.Width, r.Height);

        internal System.Drawing.RectangleF ToRectangleF() => new System.Drawing.RectangleF(X, Y, Width, Height);
    }

    public struct SizeI
    {
        public int Width, Height;

        public SizeI(int width, int height) { Width = width; Height = height; }
    }
}
