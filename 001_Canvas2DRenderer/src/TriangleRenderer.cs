/*
 * Draws a triangle symbol with its apex at the top centre and its base along the bottom of the
 * scaled GeomSize box. It fills and then outlines one reused path with one reused paint, and the
 * base class then adds the label.
 */
using Android.Graphics;
using EasyCore;
using PointF = System.Drawing.PointF;
using Color = Android.Graphics.Color;
using Path = Android.Graphics.Path;

namespace Canvas2DRenderer
{
    /// <summary>
    /// Draws a filled, outlined triangle (apex up) of GeomSize centred on the feature, then its
    /// label.
    /// </summary>
    public class TriangleRenderer : GeomRenderer
    {
        private Paint _paint;
        private Path _path;

        public TriangleRenderer(ISurfaceBackedView surfaceBackedView, EquiRectangularProjectionCanvas2D mapProjection)
            : base(surfaceBackedView, mapProjection)
        {
            _paint = new Paint();
            _paint.AntiAlias = true;
            _path = new Path();
        }

        public override void Render(IFeature feature)
        {
            PointF centre = DevicePosition(feature);
            float halfWidth = GeomSize.Width * Scale.Factor / 2.0f;
            float halfHeight = GeomSize.Height * Scale.Factor / 2.0f;
            Canvas ctx = _surfaceBackedView.BackingSurfaceGC;

            // Reset drops the previous feature's triangle from the shared path.
            _path.Reset();
            _path.MoveTo(centre.X, centre.Y - halfHeight);
            _path.LineTo(centre.X + halfWidth, centre.Y + halfHeight);
            _path.LineTo(centre.X - halfWidth, centre.Y + halfHeight);
            // Close adds the third edge, so the stroke pass outlines all three sides.
            _path.Close();

            _paint.SetStyle(Paint.Style.Fill);
            _paint.Color = Color.Argb(FillColor.A, FillColor.R, FillColor.G, FillColor.B);
            ctx.DrawPath(_path, _paint);

            // The outline goes on after the fill so it stays visible; style, width and colour must
            // all be set again on the shared paint.
            _paint.SetStyle(Paint.Style.Stroke);
            _paint.StrokeWidth = (float)(PenWidth * Scale.Factor);
            _paint.Color = Color.Argb(PenColor.A, PenColor.R, PenColor.G, PenColor.B);
            ctx.DrawPath(_path, _paint);

            base.Render(feature);
        }
    }
}
