/*
 * Exposes a drawing canvas, its pixel size and a geo-to-device transform with its scales;
 * renderers apply the transform before drawing in longitude/latitude units and call ResetState
 * afterwards.
 */
using Android.Graphics;


namespace Canvas2DRenderer
{
    public interface ISurfaceBackedView
    {
        int BackingSurfaceWidth { get; }
        int BackingSurfaceHeight { get; }
        Android.Graphics.Canvas BackingSurfaceGC { get; }
        Android.Graphics.Matrix GeoToDeviceTransform { get; }
        double GeoToDeviceScaleX { get; }
        double GeoToDeviceScaleY { get; }
        void UpdateGeoToDeviceTransform(EquiRectangularProjectionCanvas2D geoToStdPlaneTransform);
        void ApplyGeoToDeviceTransform();
        void ResetState();
    }
}
