/*
 * Draws a bitmap icon at a feature's projected position, centred on the point and then shifted by
 * fractions of the icon's own size, before passing the feature to the base renderer.
 */
using System.Drawing;
using Android.Graphics;
using EasyCore;
using PointF = System.Drawing.PointF;

namespace Canvas2DRenderer

{
    public class IconRenderer : GeomRenderer
    {
        private Bitmap _icon;
        private float _xoffsetScale;
        private float _y_offsetScale;

        public IconRenderer(Bitmap icon, ISurfaceBackedView surfaceBackedView, EquiRectangularProjectionCanvas2D mapProjection, float xoff = 0, float yoff = 0)
            :base(surfaceBackedView, mapProjection)
        {
            _icon = icon;

            _xoffsetScale = xoff;
            _y_offsetScale = yoff;
        }



        public override void Render(IFeature feature)
        {
            PointF featurePoint = new PointF((float)feature.Lon, (float)feature.Lat);
            PointF transformedPoint = MatrixHelper.TransformPoint(_surfaceBackedView.GeoToDeviceTransform, featurePoint);

            // Offsets scale with the icon's size. A 32×32 icon with yoff -0.5 is drawn from
            // Y-16-16 = Y-32, so its bottom edge sits on the point.
            var xoff = _icon.Width * _xoffsetScale;
            var y_offset = _icon.Height * _y_offsetScale;

            _surfaceBackedView.BackingSurfaceGC.DrawBitmap(_icon, transformedPoint.X - _icon.Width/2+xoff, transformedPoint.Y - _icon.Height / 2+y_offset, null);

            _surfaceBackedView.ResetState();

            base.Render(feature);
        }

    }

}
