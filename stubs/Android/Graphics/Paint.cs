/*
 * Wraps an SKPaint for the drawing state and an SKFont for text size and edging, so AntiAlias sets
 * both the paint's antialiasing and the font's edging.
 */
using System;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>Android's Paint over an SKPaint (colour, style, stroke, path effect) and an SKFont (text size).</summary>
    public class Paint
    {
        public enum Align
        {
            Left,
            Center,
            Right,
        }

        public enum Cap
        {
            Butt,
            Round,
            Square,
        }

        public enum Style
        {
            Fill,
            Stroke,
            FillAndStroke,
        }

        internal readonly SKPaint Native;
        internal readonly SKFont Font;

        public Paint()
        {
            Native = new SKPaint();
            Font = new SKFont(SKTypeface.Default, 12f);
            AntiAlias = false;
        }

        public Paint(PaintFlags flags) : this()
        {
            // Only AntiAlias is read from flags, so FilterBitmap and the rest are ignored here;
            // Android's paint keeps them, and FilterBitmap makes it filter scaled bitmaps.
            AntiAlias = (flags & PaintFlags.AntiAlias) != 0;
        }

        public Paint(Paint src)
        {
            Native = src.Native.Clone();
            Font = new SKFont(src.Font.Typeface, src.Font.Size, src.Font.ScaleX, src.Font.SkewX) { Edging = src.Font.Edging };
            TextAlign = src.TextAlign;
        }

        public bool AntiAlias
        {
            get => Native.IsAntialias;
            set
            {
                Native.IsAntialias = value;
                Font.Edging = value ? SKFontEdging.Antialias : SKFontEdging.Alias;
            }
        }

        public Color Color
        {
            get => new Color((int)(uint)Native.Color);
            set => Native.Color = value.ToSKColor();
        }

        public int Alpha
        {
            get => Native.Color.Alpha;
            set => Native.Color = Native.Color.WithAlpha((byte)Math.Clamp(value, 0, 255));
        }

        public float StrokeWidth
        {
            get => Native.StrokeWidth;
            set => Native.StrokeWidth = value;
        }

        public float TextSize
        {
            get => Font.Size;
            set => Font.Size = value;
        }

        public Align TextAlign { get; set; }

        public Cap StrokeCap
        {
            get => (Cap)(int)Native.StrokeCap;
            set => Native.StrokeCap = (SKStrokeCap)(int)value;
        }

        public void SetStyle(Style style)
        {
            Native.Style = style == Style.Fill ? SKPaintStyle.Fill : style == Style.Stroke ? SKPaintStyle.Stroke : SKPaintStyle.StrokeAndFill;
        }

        public PathEffect SetPathEffect(PathEffect effect)
        {
            Native.PathEffect = effect?.Native;
            return effect;
        }

        public float MeasureText(string text)
        {
            return Font.MeasureText(text);
        }

        /// <summary>Ink bounds of text[start..end) relative to the drawing origin (baseline), rounded out to whole pixels.</summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            Font.MeasureText(text.Substring(start, end - start), out SKRect r);
            bounds.Set((int)Math.Floor(r.Left), (int)Math.Floor(r.Top), (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));
        }

        internal SKTextAlign SKTextAlign => TextAlign == Align.Center ? SKTextAlign.Center : TextAlign == Align.Right ? SKTextAlign.Right : SKTextAlign.Left;
    }
}
