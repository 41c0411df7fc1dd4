/*
 * A TextView that draws a one-pixel black outline around its visible area after the normal text
 * drawing. The stroke paint is built once in Init and reused on every draw.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;

namespace EasyCockpitAndroid
{
    public class BorderedTextView : TextView
    {
        public BorderedTextView(Context context, IAttributeSet attrSet) : base(context,attrSet)
        {
            Init();
        }

        Paint _paint;

        void Init()
        {
            _paint = new Paint();
            _paint.Color = Color.Black;
            _paint.StrokeWidth = 1;
            _paint.SetStyle(Paint.Style.Stroke);
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            Rect r = new Rect();
            // Uses local coordinates, so the border follows only the on-screen part when the view
            // is clipped.
            GetLocalVisibleRect(r);
            canvas.DrawRect(r, _paint);
        }
    }
}
