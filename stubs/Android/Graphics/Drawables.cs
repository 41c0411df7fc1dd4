/*
 * Drawables drawn through the Canvas stub: CreateFromStream gives a BitmapDrawable or null, and
 * ColorDrawable scales its colour's alpha by Alpha when it draws.
 */
using System;

namespace Android.Graphics.Drawables
{
    public abstract class Drawable
    {
        public Rect Bounds { get; } = new Rect();

        public int Alpha { get; private set; } = 255;

        public virtual int IntrinsicWidth => -1;
        public virtual int IntrinsicHeight => -1;

        public void SetBounds(int left, int top, int right, int bottom)
        {
            Bounds.Set(left, top, right, bottom);
        }

        public virtual void SetAlpha(int alpha)
        {
            Alpha = Math.Clamp(alpha, 0, 255);
        }

        public abstract void Draw(Canvas canvas);

        /// <summary>A BitmapDrawable of the image in the stream, or null when it holds none.</summary>
        public static Drawable CreateFromStream(System.IO.Stream stream, string srcName)
        {
            Bitmap bitmap = BitmapFactory.DecodeStream(stream);
            return bitmap == null ? null : new BitmapDrawable(bitmap);
        }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }

        public override int IntrinsicWidth => Bitmap.Width;
        public override int IntrinsicHeight => Bitmap.Height;

        public override void Draw(Canvas canvas)
        {
            var paint = new Paint(PaintFlags.FilterBitmap) { Alpha = Alpha };
            canvas.DrawBitmap(Bitmap, null, new RectF(Bounds.Left, Bounds.Top, Bounds.Right, Bounds.Bottom), paint);
        }
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public override void Draw(Canvas canvas)
        {
            var paint = new Paint { Color = Color };
            paint.Alpha = paint.Alpha * Alpha / 255;
            canvas.DrawRect(Bounds, paint);
        }
    }
}
