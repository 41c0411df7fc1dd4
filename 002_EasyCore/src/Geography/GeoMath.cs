using System;

namespace EasyCore.Geography
{
    public struct GeoPoint
    {
        public GeoPoint(double lon, double lat) : this()
        {
            Lon = lon;
            Lat = lat;
        }

        /// <summary>
        /// Moves the point by the same number of degrees on both axes, north and west.
        /// </summary>
        public void ShiftNW(double shift)
        {
            Lon -= shift;
            Lat += shift;
        }

        public void ShiftSE(double shift)
        {
            Lon += shift;
            Lat -= shift;
        }

        public static GeoPoint operator -(GeoPoint a, GeoPoint b)
        {
            return new GeoPoint(a.Lon - b.Lon, a.Lat - b.Lat);
        }

        public static GeoPoint operator +(GeoPoint a, GeoPoint b)
        {
            return new GeoPoint(a.Lon + b.Lon, a.Lat + b.Lat);
        }

        public static GeoPoint operator *(GeoPoint a, double s)
        {
            return new GeoPoint(a.Lon * s, a.Lat * s);
        }

        public double Lon;
        public double Lat;
    }

    public struct GeoRect
    {
        public GeoRect(GeoPoint nw, GeoPoint se) : this()
        {
            NW = nw;
            SE = se;
        }

        public double LonExtent()
        {
            return Math.Abs(NW.Lon - SE.Lon);
        }

        public double LatExtent()
        {
            return Math.Abs(NW.Lat - SE.Lat);
        }

        public GeoPoint Center()
        {
            return (NW + SE) * 0.5;
        }

        public bool Intersects(GeoRect other)
        {
            // Always reports an intersection whatever the rectangles are.
            return true;
        }

        public bool Contains(GeoPoint point)
        {
            // Assumes NW is the smaller longitude and the larger latitude; a rectangle crossing
            // ±180° contains nothing.
            return (point.Lon >= NW.Lon) && (point.Lon <= SE.Lon) &&
                   (point.Lat <= NW.Lat) && (point.Lat >= SE.Lat);
        }

        public GeoPoint NW;
        public GeoPoint SE;
    }

    public class AviationForumla
    {
        public static double GreatCircleDistance(GeoPoint pt1, GeoPoint pt2)
        {
            // Reference: http://mathforum.org/library/drmath/view/54680.html

            double lon1 = Convert.DegreesToRadians(pt1.Lon);
            double lat1 = Convert.DegreesToRadians(pt1.Lat);

            double lon2 = Convert.DegreesToRadians(pt2.Lon);
            double lat2 = Convert.DegreesToRadians(pt2.Lat);

            // Spherical law of cosines for the central angle in radians; rounding can push the
            // argument just past 1 for nearly identical points, so it is held at 1.
            double centralAngle = Math.Acos (Math.Min(1.0, Math.Sin(lat1)*Math.Sin(lat2) + Math.Cos(lat1)*Math.Cos(lat2)*Math.Cos(lon1 - lon2)));

            return Convert.RadiansDistanceToMeters(centralAngle);
        }

        public static double RhumbLineTrueCourse(GeoPoint pt1, GeoPoint pt2)
        {
            // Longitudes are negated so that positive means west in this formula.
            double lon1 = Convert.DegreesToRadians(pt1.Lon) * -1;
            double lat1 = Convert.DegreesToRadians(pt1.Lat);
            double lon2 = Convert.DegreesToRadians(pt2.Lon) * -1;
            double lat2 = Convert.DegreesToRadians(pt2.Lat);

            // The log of the tangents is the stretched Mercator latitude difference, which gives a
            // constant-bearing course.
            // The longitude difference is taken the short way round, across 180 when that is shorter.
            double dLon = Math.IEEERemainder(lon1 - lon2, 2 * Math.PI);
            double u = Math.Atan2(dLon, Math.Log(Math.Tan(lat2 / 2 + Math.PI / 4) / Math.Tan(lat1 / 2 + Math.PI / 4)));

            u = fmod(u, 2 * Math.PI);

            // We now convert into degrees between 0 and 360
            u = GeomUtils.AngularAddition(Convert.RadiansToDegrees(u), 0.0);

            return u;
        }

        // returns a position with a given distance on a defined bearing
        public static GeoPoint PositionWithBearingAndDistance(GeoPoint currentPosition, double bearing, double distance)
        {
            // distance needs to be in meters
            // bearing in degrees

            double MeanEarthRadiusMetres = 6371 * 1000;

            double rDistance = distance / MeanEarthRadiusMetres;
            double rBearing = Convert.DegreesToRadians(bearing);
            double rCurrentLat = Convert.DegreesToRadians(currentPosition.Lat);
            double rCurrentLon = Convert.DegreesToRadians(currentPosition.Lon);

            double sinRLat1 = Math.Sin(rCurrentLat);
            double cosRLat1 = Math.Cos(rCurrentLat);
            double sinDistance = Math.Sin(rDistance);
            double cosDistance = Math.Cos(rDistance);
            double sinBearing = Math.Sin(rBearing);
            double cosBearing = Math.Cos(rBearing);

            double interim = sinRLat1 * cosDistance + cosRLat1 * sinDistance * cosBearing;
            double rLat2 = Math.Asin(interim);

            double y = sinBearing * sinDistance * cosRLat1;
            double x = cosDistance - sinRLat1 * interim;
            double rLon2 = rCurrentLon + Math.Atan2(y, x);

            // Adding 540, taking modulo 360 and subtracting 180 wraps the longitude into -180 to
            // 180; 190° becomes -170°.
            return new GeoPoint((((Convert.RadiansToDegrees(rLon2) + 540) % 360) - 180), Convert.RadiansToDegrees(rLat2));
        }

        private static double fmod(double dividend, double divisor)
        {
            // Keeps the dividend's sign like C fmod, so -7 mod 2π stays negative.
            return (Math.Abs(dividend) - Math.Abs(divisor) * Math.Floor(Math.Abs(dividend) / Math.Abs(divisor))) *
                   Math.Sign(dividend);
        }
    }


    public class QuadKey
    {
        //
        // Coarse estimation - conversion factor is only true at equator
        //

        private static double _metersPerDegreeAtEquator = 111200;

        //
        // Creates a unique ID for some given point that is based on a decimal-extended mercator system
        // ie: left-most long is 1, with integer increase eastwards, and right-most lat is 1 with increase
        // by whole decimal southwards.
        //

        public static int CalculateQuadKey(GeoPoint point)
        {
            // Longitudes run from -180 to 180, so add 180 to scale from 0 to 360, and

            double flon360 = point.Lon + 180;

            // Latitudes run from +90 to -90. Subtract from 2 x 90 to make them positive.

            double flat360 = (point.Lat * -1) + 180;

            // The latlon360 value is now on a mercator scale, ranging from 0 to 360. By
            // splitting the number into upper and lower 16-bits and shifting the upper 16
            // with zeros, we create a new number that combines both values in an integer.
            //
            // The actual mercator ranges are between 0x0 to 0x167 both for longitude and
            // latitude, so this number only uses 24 bits of total storage.

            int lon360 = (int)flon360;
            // The cast truncates toward zero, so values between -1 and 1 all fall into cell 0.
            int lat360 = (int)flat360;

            // Longitude sits in the upper 16 bits and row in the lower; FACT gives (198 << 16) |
            // 213.
            int latlon360 = (lon360 << 16) | lat360;
            return latlon360;
        }

        //
        // Identifies all QuadKeys for some given point at given range (in meters). This is a true
        // convenience method, because it is only a rough estimate that errs on the generous side.
        //

        public static Int32[] GetOverlappingQuadKeys(GeoPoint point, double range)
        {
            // convert range in meters to range in degrees. for rough estimate, take the degrees per meter at the equater,
            // and adjust for latitude towards the poles using a cosine function

            double degreeRange = (range / _metersPerDegreeAtEquator) / Math.Cos(Convert.DegreesToRadians(point.Lat));

            GeoPoint nwPoint = point;
            nwPoint.ShiftNW(degreeRange);

            GeoPoint sePoint = point;
            sePoint.ShiftSE(degreeRange);

            return GetOverlappingQuadKeys(new GeoRect(nwPoint, sePoint));
        }

        public static Int32[] GetOverlappingQuadKeys(GeoRect rect)
        {
            // this is convenient because lon and lat are linear aggregators in the way they are
            // stored into a quadkey, so we don't have to worry about the actual removal of
            // 8/16 bits when extracting individual values.

            GeoPoint NWPoint = rect.NW;
            GeoPoint SEPoint = rect.SE;

            int QuadkeyNW = CalculateQuadKey(NWPoint);
            int QuadkeySE = CalculateQuadKey(SEPoint);

            int QuadkeyNWx = QuadkeyNW >> 16;
            int QuadkeyNWy = QuadkeyNW & 0xffff;
            int QuadkeySEx = QuadkeySE >> 16;
            int QuadkeySEy = QuadkeySE & 0xffff;

            // Counts are inclusive; a rectangle inside one cell gives one key.
            int xcount = (QuadkeySEx - QuadkeyNWx) + 1;
            int ycount = (QuadkeySEy - QuadkeyNWy) + 1;

            // Needs SE east of and south of NW; otherwise a count is zero or negative, and a
            // negative count throws.
            int[] arr = new int[xcount * ycount];

            for (int x = QuadkeyNWx; x <= QuadkeySEx; x++)
            {
                for (int y = QuadkeyNWy; y <= QuadkeySEy; y++)
                {
                    int quadkey = (x << 16) | (y);

                    // Keys are stored column by column, with rows varying fastest.
                    arr[((x - QuadkeyNWx) * ycount) + (y - QuadkeyNWy)] = quadkey;
                }
            }

            return arr;
        }

        public static void Test()
        {
            // Find returns null if FACT is missing, and reading Position would then throw.
            GeoPoint fact = WayPoint.GetAllWaypoints().Find(waypoint => waypoint.ID == "FACT").Position;

            GetOverlappingQuadKeys(fact, 1000);
            GetOverlappingQuadKeys(fact, 5000);
            GetOverlappingQuadKeys(fact, 50000);
            GetOverlappingQuadKeys(fact, 100000);
            GetOverlappingQuadKeys(fact, 300000);
            GetOverlappingQuadKeys(fact, 600000);
        }
    };


    public struct Point
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Point(double x, double y) : this()
        {
            X = x;
            Y = y;
        }
    }

    public struct Line
    {
        public Point P0 { get; set; }
        public Point P1 { get; set; }

        public Line(Point p0, Point p1) : this()
        {
            P0 = p0;
            P1 = p1;
        }
    }
}
