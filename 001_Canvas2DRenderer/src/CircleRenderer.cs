/*
 * Draws a circle symbol for one feature on the backing canvas. It finds the device position, fills
 * a circle whose diameter is GeomSize.Width scaled by Scale.Factor, and strokes its outline. It
 * then lets the base class draw the label, so the text lands over the symbol.
 */
using Android.Graphics;
using EasyCore;
using PointF = System.Drawing.PointF;
using Color = Android.Graphics.Color;

namespace Canvas2DRenderer
{
    /// <summary>
    /// Draws a filled, outlined circle of GeomSize centred on the feature, then its label.
    /// </summary>
    public class CircleRenderer : GeomRenderer
    {
        private Paint _paint;

        public CircleRenderer(ISurfaceBackedView surfaceBackedView, EquiRectangularProjectionCanvas2D mapProjection)
            : base(surfaceBackedView, mapProjection)
        {
            _paint = new Paint();
            _paint.AntiAlias = true;
        }

        public override void Render(IFeature feature)
        {
            PointF centre = DevicePosition(feature);
            // Only the width sets the radius, so a GeomSize of 12 by 20 at Scale.Factor 2 gives a
            // radius of 12.
            float radius = GeomSize.Width * Scale.Factor / 2.0f;
            Canvas ctx = _surfaceBackedView.BackingSurfaceGC;

            _paint.SetStyle(Paint.Style.Fill);
            _paint.Color = Color.Argb(FillColor.A, FillColor.R, FillColor.G, FillColor.B);
            ctx.DrawCircle(centre.X, centre.Y, radius, _paint);

            // One paint serves both passes, so style, width and colour are all set again here;
            // stroking after the fill keeps the outline on top.
            _paint.SetStyle(Paint.Style.Stroke);
            _paint.StrokeWidth = (float)(PenWidth * Scale.Factor);
            _paint.Color = Color.Argb(PenColor.A, PenColor.R, PenColor.G, PenColor.B);
            ctx.DrawCircle(centre.X, centre.Y, radius, _paint);

            base.Render(feature);
        }
    }
}
