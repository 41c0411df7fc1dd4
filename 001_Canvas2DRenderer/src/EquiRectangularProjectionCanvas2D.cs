using System;
using EasyCore.Geography;
using Matrix = Android.Graphics.Matrix;

namespace Canvas2DRenderer
{
    /// <summary>
    /// The map projection as a Canvas matrix from geographic units (x = lon, y = lat) to the
    /// standard plane [-1, 1]: centred on the rotation point, longitude shrunk by the cosine of
    /// its latitude, turned so the rotation angle points up, scaled to the view and shifted so
    /// the rotation point sits at the forward range factor of the view height.
    /// </summary>
    public class EquiRectangularProjectionCanvas2D : EquiRectangularProjection
    {
        private double _a, _b, _c, _d, _tx, _ty;

        public override void RecomputeMatrix()
        {
            double cosLat = Math.Cos(_rotationPoint.Lat * Math.PI / 180.0);
            double angle = _rotation * Math.PI / 180.0;
            double sx = ExportedScaleFactorX, sy = ExportedScaleFactorY;

            _a = sx * Math.Cos(angle) * cosLat;
            _b = -sx * Math.Sin(angle);
            _c = sy * Math.Sin(angle) * cosLat;
            _d = sy * Math.Cos(angle);
            _tx = -(_a * _rotationPoint.Lon + _b * _rotationPoint.Lat);
            _ty = -(_c * _rotationPoint.Lon + _d * _rotationPoint.Lat) + 1.0 - 2.0 * _forwardRangeFactor;
            _rotationPointChanged = _rotationChanged = _viewRectChanged = false;
        }

        /// <summary>
        /// A new matrix on each call, so the caller may change it.
        /// </summary>
        public Matrix ExportedMatrixTransorm
        {
            get
            {
                RecomputeMatrix();
                var matrix = new Matrix();
                matrix.SetValues(new float[] { (float)_a, (float)_b, (float)_tx, (float)_c, (float)_d, (float)_ty, 0f, 0f, 1f });
                return matrix;
            }
        }

        public override GeoPoint NormalSpacePointToGeoPoint(Point normalPoint)
        {
            RecomputeMatrix();
            double x = normalPoint.X - _tx, y = normalPoint.Y - _ty;
            double determinant = _a * _d - _b * _c;
            return new GeoPoint((_d * x - _b * y) / determinant, (_a * y - _c * x) / determinant);
        }
    }
}
