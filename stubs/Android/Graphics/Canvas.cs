/*
 * Each call turns its Android arguments into SkiaSharp ones and forwards them to the one SKCanvas
 * made over the bitmap.
 */
using System;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>
    /// Android's Canvas drawing into a Bitmap through an SKCanvas. The SKCanvas keeps the matrix and clip stack
    /// (Save/Restore); Matrix replaces the whole matrix, null meaning identity.
    /// </summary>
    public class Canvas
    {
        /// <summary>
        /// Bitmaps are always drawn with linear filtering in this stub, whatever the Paint's
        /// FilterBitmap flag says; on Android that flag decides it.
        /// </summary>
        static readonly SKSamplingOptions Filtered = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);

        readonly SKCanvas _canvas;
        readonly Bitmap _bitmap; // keeps the pixels alive while the canvas draws into them

        public Canvas(Bitmap bitmap)
        {
            _bitmap = bitmap;
            _canvas = new SKCanvas(bitmap.Native);
        }

        public Matrix Matrix
        {
            get => new Matrix(_canvas.TotalMatrix);
            set => _canvas.SetMatrix(value == null ? SKMatrix.Identity : value.ToSKMatrix());
        }

        public int Save() => _canvas.Save();

        public void Restore() => _canvas.Restore();

        public void Concat(Matrix matrix)
        {
            if (matrix != null)
                _canvas.Concat(matrix.ToSKMatrix());
        }

        public bool ClipPath(Path path)
        {
            _canvas.ClipPath(path.Native, SKClipOperation.Intersect, true);
            return !_canvas.IsClipEmpty;
        }

        public void DrawColor(Color color)
        {
            _canvas.DrawColor(color.ToSKColor(), SKBlendMode.SrcOver);
        }

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            _canvas.DrawBitmap(bitmap.Native, left, top, Filtered, paint?.Native);
        }

        public void DrawBitmap(Bitmap bitmap, Rect src, RectF dst, Paint paint)
        {
            SKRect s = src == null ? new SKRect(0, 0, bitmap.Width, bitmap.Height) : src.ToSKRect();
            _canvas.DrawBitmap(bitmap.Native, s, dst.ToSKRect(), Filtered, paint?.Native);
        }

        public void DrawBitmap(Bitmap bitmap, Matrix matrix, Paint paint)
        {
            _canvas.Save();
            Concat(matrix);
            _canvas.DrawBitmap(bitmap.Native, 0, 0, Filtered, paint?.Native);
            _canvas.Restore();
        }

        public void DrawPath(Path path, Paint paint) => _canvas.DrawPath(path.Native, paint.Native);

        public void DrawRect(RectF rect, Paint paint) => _canvas.DrawRect(rect.ToSKRect(), paint.Native);

        public void DrawRect(Rect rect, Paint paint) => _canvas.DrawRect(rect.ToSKRect(), paint.Native);

        public void DrawCircle(float cx, float cy, float radius, Paint paint) => _canvas.DrawCircle(cx, cy, radius, paint.Native);

        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
        {
            _canvas.DrawLine(startX, startY, stopX, stopY, paint.Native);
        }

        /// <summary>Draws text with its baseline at y; x is the left, centre or right end as Paint.TextAlign says.</summary>
        public void DrawText(string text, float x, float y, Paint paint)
        {
            _canvas.DrawText(text, x, y, paint.SKTextAlign, paint.Font, paint.Native);
        }
    }
}
