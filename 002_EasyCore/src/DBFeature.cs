/*
 * Represents one feature row of the map database. The constructor that takes only an id reads the
 * main fields with one query, while the other takes them ready-made and runs no query. The ordered
 * points come from a second table on the first read of Points and stay cached. The boundary tests
 * walk that list edge by edge as plane segments in lon, lat degrees. The extra descriptive fields
 * stay unloaded until LoadAllDBFields runs its own query.
 */
using EasyCore.Geography;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace EasyCore
{
    /// <summary>
    /// A feature of a map database, found by its Id. The ordered boundary or line points are read
    /// on first use, and the remaining fields only when LoadAllDBFields is called.
    /// </summary>
    public class DBFeature : IFeature
    {
        /// <summary>
        /// Null until Points is first read; after that it always holds at least one point.
        /// </summary>
        protected List<GeoPoint> _points;

        /// <summary>
        /// Reads the name, position, ident, elevation, frequency and layer type from the database.
        /// </summary>
        public DBFeature(SqliteConnection mapConnection, int dbId)
        {
            MapConnection = mapConnection;
            DBFeatureID = dbId;
            // These defaults remain when no row matches the id: empty strings, Height -1,
            // LayerType Unknown, and Lat and Lon 0.
            Name = Ident = Frequency = "";
            Height = -1.0;
            LayerType = LayerType.Unknown;

            // The left join keeps the feature row when it has no layer; the null TypeId then
            // leaves LayerType at Unknown.
            using (var command = new SqliteCommand("SELECT F.Name, F.Lat, F.Lon, F.Ident, F.Elevation, F.Freq, L.TypeId FROM Feature F LEFT JOIN Layer L ON F.LayerId = L.Id WHERE F.Id = @id", mapConnection))
            {
                command.Parameters.AddWithValue("@id", dbId);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        Name = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        Lat = reader.IsDBNull(1) ? 0.0 : reader.GetDouble(1);
                        Lon = reader.IsDBNull(2) ? 0.0 : reader.GetDouble(2);
                        Ident = reader.IsDBNull(3) ? "" : reader.GetString(3);
                        // The stored elevation is in feet and is converted to metres; a null
                        // elevation keeps -1 as the no-height value.
                        Height = reader.IsDBNull(4) ? -1.0 : Convert.FeetToMeters(reader.GetDouble(4));
                        Frequency = reader.IsDBNull(5) ? "" : reader.GetString(5);
                        LayerType = reader.IsDBNull(6) ? LayerType.Unknown : (LayerType)(ulong)reader.GetInt64(6);
                    }
                }
            }
        }

        public DBFeature(SqliteConnection mapConnection, int dbId, string name, double lat, double lon, string ident, LayerType layerType, double height, string frequency)
        {
            MapConnection = mapConnection;
            DBFeatureID = dbId;
            Name = name ?? "";
            Lat = lat;
            Lon = lon;
            Ident = ident ?? "";
            LayerType = layerType;
            Height = height;
            Frequency = frequency ?? "";
        }

        public SqliteConnection MapConnection { get; private set; }
        public int DBFeatureID { get; private set; }
        public string Ident { get; private set; }

        /// <summary>
        /// An empty Ident falls back to Name, so Label is the ident when there is one and the name
        /// otherwise.
        /// </summary>
        public string ID { get { return Ident.Length > 0 ? Ident : Name; } }
        public string Name { get; private set; }
        public string Label { get { return ID; } }
        public string Frequency { get; private set; }
        public double Lat { get; private set; }
        public double Lon { get; private set; }
        public double Height { get; private set; }
        public LayerType LayerType { get; private set; }

        /// <summary>
        /// The ordered points of the feature; a point feature without stored points gives its own
        /// position. The list is a List&lt;GeoPoint&gt;, which callers rely on.
        /// </summary>
        public IEnumerable<GeoPoint> Points
        {
            get
            {
                // Only the first read runs the query; later reads return the same list, so the
                // points are not refreshed if the database changes.
                if (_points == null)
                {
                    var points = new List<GeoPoint>();
                    using (var command = new SqliteCommand("SELECT Lat, Lon FROM FeaturePoint WHERE FeatureId = @id ORDER BY Seq", MapConnection))
                    {
                        command.Parameters.AddWithValue("@id", DBFeatureID);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The columns come back as Lat, Lon, but GeoPoint takes lon first,
                                // so index 1 goes first.
                                points.Add(new GeoPoint(reader.GetDouble(1), reader.GetDouble(0)));
                            }
                        }
                    }
                    // A feature with no point rows gets its own position as its single point,
                    // which keeps the list non-empty for the path and boundary code.
                    if (points.Count == 0)
                    {
                        points.Add(new GeoPoint(Lon, Lat));
                    }
                    _points = points;
                }
                return _points;
            }
        }

        // Fields read by LoadAllDBFields; Notes stays null until then.
        public string Notes { get; private set; }
        public double AltMin { get; private set; }
        public double AltMax { get; private set; }
        public double StartDate { get; private set; }
        public double EndDate { get; private set; }
        public string CategoryAbbrev { get; private set; } = "";
        public string CategoryDesc { get; private set; } = "";
        public string CountryCode { get; private set; } = "";
        public string IndemnityLink { get; private set; }
        public int? RunwayDirection { get; private set; }
        public double? RunwayLength { get; private set; }

        /// <summary>
        /// Each call runs the query again and overwrites the fields. If no row matches, every field
        /// keeps its previous value, so Notes stays null.
        /// </summary>
        public void LoadAllDBFields()
        {
            using (var command = new SqliteCommand("SELECT F.Notes, F.AltMin, F.AltMax, F.StartDate, F.EndDate, F.CategoryAbbrev, F.CategoryDesc, F.CountryCode, F.IndemnityLink, F.RunwayDirection, F.RunwayLength, L.TypeId FROM Feature F LEFT JOIN Layer L ON F.LayerId = L.Id WHERE F.Id = @id", MapConnection))
            {
                command.Parameters.AddWithValue("@id", DBFeatureID);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        Notes = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        AltMin = reader.IsDBNull(1) ? 0.0 : reader.GetDouble(1);
                        AltMax = reader.IsDBNull(2) ? 0.0 : reader.GetDouble(2);
                        StartDate = reader.IsDBNull(3) ? 0.0 : reader.GetDouble(3);
                        EndDate = reader.IsDBNull(4) ? 0.0 : reader.GetDouble(4);
                        CategoryAbbrev = reader.IsDBNull(5) ? "" : reader.GetString(5);
                        CategoryDesc = reader.IsDBNull(6) ? "" : reader.GetString(6);
                        CountryCode = reader.IsDBNull(7) ? "" : reader.GetString(7);
                        IndemnityLink = reader.IsDBNull(8) ? null : reader.GetString(8);
                        RunwayDirection = reader.IsDBNull(9) ? null : reader.GetInt32(9);
                        RunwayLength = reader.IsDBNull(10) ? null : reader.GetDouble(10);
                        // A null TypeId leaves in place the LayerType the constructor read.
                        if (!reader.IsDBNull(11))
                        {
                            LayerType = (LayerType)(ulong)reader.GetInt64(11);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Changes only Lat and Lon; a points list already built from the old position keeps the
        /// old point.
        /// </summary>
        public void AssignPosition(double lon, double lat)
        {
            Lon = lon;
            Lat = lat;
        }

        /// <summary>
        /// True when the segment a-b crosses the boundary; fraction is the share of a-b at the
        /// nearest crossing. closed joins the last point back to the first.
        /// </summary>
        public bool BoundaryIntersectsVector(GeoPoint a, GeoPoint b, bool closed, ref double fraction)
        {
            return BoundaryIntersectsVector(a, b, closed, ref fraction, null);
        }

        /// <summary>
        /// As above, and adds every crossing point (X = lon, Y = lat) to hits.
        /// </summary>
        public bool BoundaryIntersectsVector(GeoPoint a, GeoPoint b, bool closed, List<Point> hits)
        {
            double fraction = 0;
            return BoundaryIntersectsVector(a, b, closed, ref fraction, hits);
        }

        /// <summary>
        /// Treats a-b and each boundary edge p-q as segments a + t(b - a) and p + u(q - p) and
        /// solves for t and u with 2D cross products. A crossing counts when both lie in [0, 1],
        /// ends included.
        /// </summary>
        public bool BoundaryIntersectsVector(GeoPoint a, GeoPoint b, bool closed, ref double fraction, List<Point> hits)
        {
            // The cast gives indexed access and holds because Points always returns a List.
            List<GeoPoint> points = (List<GeoPoint>)Points;
            bool found = false;
            double nearest = double.MaxValue;
            // An open boundary of n points has n - 1 edges; a closed one has n, with the modulo
            // below joining the last point to the first. A lone point gives no edges when open and
            // one zero-length edge when closed, which the zero denominator skips.
            int count = closed ? points.Count : points.Count - 1;
            double dx = b.Lon - a.Lon, dy = b.Lat - a.Lat;

            for (int i = 0; i < count; i++)
            {
                GeoPoint p = points[i];
                GeoPoint q = points[(i + 1) % points.Count];
                double ex = q.Lon - p.Lon, ey = q.Lat - p.Lat;
                double denominator = dx * ey - dy * ex;
                // Parallel or collinear edges give a zero cross product and are skipped, so an
                // edge lying along a-b never counts as a crossing.
                if (denominator == 0)
                {
                    continue;
                }
                // For a = (0, 0), b = (2, 0) and the edge (1, -1) to (1, 1): denominator = 2*2 -
                // 0*0 = 4, t = (1*2 - (-1)*0)/4 = 0.5 and u = (1*0 - (-1)*2)/4 = 0.5, giving a
                // crossing at (1, 0).
                double t = ((p.Lon - a.Lon) * ey - (p.Lat - a.Lat) * ex) / denominator;
                double u = ((p.Lon - a.Lon) * dy - (p.Lat - a.Lat) * dx) / denominator;
                if (t >= 0 && t <= 1 && u >= 0 && u <= 1)
                {
                    found = true;
                    // The smallest t is the crossing closest to a, whatever order the edges are
                    // visited in.
                    nearest = Math.Min(nearest, t);
                    if (hits != null)
                    {
                        hits.Add(new Point(a.Lon + t * dx, a.Lat + t * dy));
                    }
                }
            }

            // With no crossing, fraction keeps whatever value the caller passed in.
            if (found)
            {
                fraction = nearest;
            }
            return found;
        }

        /// <summary>
        /// True when the boundary passes within distance (degrees) of point; closest is the
        /// nearest boundary point (X = lon, Y = lat).
        /// </summary>
        public bool BoundaryWithinDistanceOfPoint(GeoPoint point, double distance, bool closed, out Point closest)
        {
            // The first point seeds closest, so a boundary with no edges returns that point with
            // the result false.
            List<GeoPoint> points = (List<GeoPoint>)Points;
            double best = double.MaxValue;
            closest = new Point(points[0].Lon, points[0].Lat);
            int count = closed ? points.Count : points.Count - 1;
            var target = new Point(point.Lon, point.Lat);

            for (int i = 0; i < count; i++)
            {
                GeoPoint p = points[i];
                GeoPoint q = points[(i + 1) % points.Count];
                Point foot;
                // GeomUtils gives each edge's distance and foot point; the smallest distance wins
                // and its foot point becomes closest.
                double d = GeomUtils.DistanceOfPointFromLine(target, new Point(p.Lon, p.Lat), new Point(q.Lon, q.Lat), out foot);
                if (d < best)
                {
                    best = d;
                    closest = foot;
                }
            }
            // The test is strict, so a boundary exactly distance away does not count.
            return best < distance;
        }
    }
}
