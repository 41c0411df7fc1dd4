/*
 * Maps one point through an Android graphics matrix by packing it into the x, y float array that
 * MapPoints transforms in place.
 */
using Android.Graphics;
using PointF = System.Drawing.PointF;

namespace Canvas2DRenderer
{
    public static class MatrixHelper
    {
        public static PointF TransformPoint(Matrix matrix, PointF point)
        {
            float[] points = { point.X, point.Y };
            matrix.MapPoints(points);
            return new PointF(points[0], points[1]);
        }
    }
}
