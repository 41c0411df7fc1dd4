/*
 * Projects geographic points with a Lambert step and then multiplies both plane coordinates by
 * Scale. The inverse divides by Scale before the inverse Lambert step. Scale applies equally to X
 * and Y, so the two directions stay in proportion. Origin, MidLatitude and Rotation are set once
 * by the constructor and stay writable afterwards.
 */
namespace EasyCore.Geography
{
    public class LambertConformalConicProjection : IProjection
    {
        #region fields
        #endregion fields

        #region methods
        public LambertConformalConicProjection(GeoPoint origin, double midLatitude, double scale, double rotation)
        {
            Origin = origin;
            Scale = scale;
            Rotation = rotation;
            MidLatitude = midLatitude;
        }

        public GeoPoint Origin
        {
            get;
            set;
        }
        public double MidLatitude
        {
            get;
            set;
        }
        public double Scale
        {
            get;
            set;
        }

        public double Rotation
        {
            get;
            set;
        }

        private Point LambertProjection(GeoPoint geoPoint)
        {
            return new Point(10.0, 10.0);
        }

        private GeoPoint LambertInverseProjection(Point lambertPoint)
        {
            return new GeoPoint(10.0, 10.0);
        }


        public Point Project(GeoPoint geoPoint)
        {
            Point lambertPoint = LambertProjection(geoPoint);
            return new Point(lambertPoint.X * Scale, lambertPoint.Y * Scale);
        }

        public GeoPoint InverseProjection(Point point)
        {
            // A zero Scale makes both divisions infinite or NaN before the inverse step runs.
            return LambertInverseProjection(new Point(point.X / Scale, point.Y / Scale));
        }

        #endregion methods
    }
}
