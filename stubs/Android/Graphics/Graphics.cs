// Android.Graphics for the Android stand-in. Like the rest of stubs/Android, it is written from the
// app's callers (001_Canvas2DRenderer, 003_EasyCockpitAndroid) and holds only what they use; the
// drawing itself is done by SkiaSharp, so the map is drawn for real and can be saved as PNG.
// Colour ints are ARGB (0xAARRGGBB), as on Android.
using System;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int _argb;

        public Color(int argb)
        {
            _argb = argb;
        }

        public byte A => (byte)(_argb >> 24);
        public byte R => (byte)(_argb >> 16);
        public byte G => (byte)(_argb >> 8);
        public byte B => (byte)_argb;

        public int ToArgb() => _argb;

        public static Color Argb(int alpha, int red, int green, int blue)
        {
            return new Color((alpha & 0xff) << 24 | (red & 0xff) << 16 | (green & 0xff) << 8 | (blue & 0xff));
        }

        public static implicit operator int(Color c) => c._argb;

        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public static Color Green => new Color(unchecked((int)0xFF008000));
        public static Color Blue => new Color(unchecked((int)0xFF0000FF));
        public static Color Fuchsia => new Color(unchecked((int)0xFFFF00FF));
        public static Color LightGray => new Color(unchecked((int)0xFFD3D3D3));

        internal SKColor ToSKColor() => new SKColor((uint)_argb);
    }

    public class Rect
    {
        public int Left, Top, Right, Bottom;

        public Rect()
        {
        }

        public Rect(int left, int top, int right, int bottom)
        {
            Set(left, top, right, bottom);
        }

        public void Set(int left, int top, int right, int bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }

        public int Width() => Right - Left;
        public int Height() => Bottom - Top;

        internal SKRect ToSKRect() => new SKRect(Left, Top, Right, Bottom);
    }

    public class RectF
    {
        public float Left, Top, Right, Bottom;

        public RectF()
        {
        }

        public RectF(float left, float top, float right, float bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }

        internal SKRect ToSKRect() => new SKRect(Left, Top, Right, Bottom);
    }

    public class Typeface
    {
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldItalic = 3,
    }

    [Flags]
    public enum PaintFlags
    {
        AntiAlias = 1,
        FilterBitmap = 2,
    }

    public class PathEffect
    {
        internal SKPathEffect Native;
    }

    public class DashPathEffect : PathEffect
    {
        public DashPathEffect(float[] intervals, float phase)
        {
            Native = SKPathEffect.CreateDash(intervals, phase);
        }
    }

    // SkiaSharp 4 marks SKPath's builder methods obsolete in favour of SKPathBuilder; a mutable SKPath is what Android's Path is.
#pragma warning disable CS0618
    public class Path
    {
        public enum Direction
        {
            Cw,
            Ccw,
        }

        internal readonly SKPath Native = new SKPath();

        public void Reset() => Native.Reset();
        public void MoveTo(float x, float y) => Native.MoveTo(x, y);
        public void LineTo(float x, float y) => Native.LineTo(x, y);
        public void Close() => Native.Close();

        public void AddCircle(float x, float y, float radius, Direction dir)
        {
            Native.AddCircle(x, y, radius, ToSK(dir));
        }

        public void AddRect(RectF rect, Direction dir)
        {
            Native.AddRect(rect.ToSKRect(), ToSK(dir));
        }

        public void Transform(Matrix matrix)
        {
            Native.Transform(matrix.ToSKMatrix());
        }

        /// <summary>Writes this path transformed into dst (this path stays as it is), or into this path when dst is null.</summary>
        public void Transform(Matrix matrix, Path dst)
        {
            if (dst == null || dst == this)
            {
                Transform(matrix);
                return;
            }
            Native.Transform(matrix.ToSKMatrix(), dst.Native);
        }

        static SKPathDirection ToSK(Direction dir) => dir == Direction.Cw ? SKPathDirection.Clockwise : SKPathDirection.CounterClockwise;
    }
#pragma warning restore CS0618
}
